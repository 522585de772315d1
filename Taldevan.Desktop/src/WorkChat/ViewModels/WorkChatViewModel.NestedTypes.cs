/*
 * Holds private helper types and two shared permission-mode options for the work chat view model.
 * The option instances are static, so every view model shares the same two objects.
 * WorkChatRebuildKey pairs a workspace snapshot with a normalized provider id, and Matches reports
 * whether two keys hold the same snapshot object and an identical provider id.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;

namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public sealed partial class WorkChatViewModel : ChatImageAttachmentComposerViewModel
{
    private static readonly CodexPermissionModeOptionView StandardCodexPermissionModeOption = new(
        "standard",
        "標準（推奨）",
        "必要に応じて、ファイル変更やコマンド実行前に確認します。");

    private static readonly CodexPermissionModeOptionView FullAccessCodexPermissionModeOption = new(
        "full-access",
        "フルアクセス",
        "ワークスペース外を含むファイル操作とコマンド実行を、都度確認なしで許可します。");

    private sealed record PendingWorkChatSubmission(
        WorkChatSubmission Submission,
        bool IsPersisted,
        WorkChatSendEnvelope? Envelope);

    private sealed record WorkerPanelMessageSpec(
        string Role,
        string Text,
        DateTimeOffset CreatedAt,
        WorkerPanelMessageKind Kind,
        bool IsPending = false);

    private sealed class WorkChatRebuildKey
    {
        public WorkChatRebuildKey(
            CharacterChatWorkspaceSnapshot workspace,
            string currentProviderId)
        {
            Workspace = workspace;
            // Matches compares the normalized form, so any two inputs that Normalize maps to the
            // same id count as equal.
            CurrentProviderId = WorkerAgentProviderIds.Normalize(currentProviderId);
        }

        public CharacterChatWorkspaceSnapshot Workspace { get; }

        public string CurrentProviderId { get; }

        public bool Matches(WorkChatRebuildKey other)
        {
            // This checks reference identity, so a separate snapshot object with identical
            // contents still fails the match.
            return ReferenceEquals(Workspace, other.Workspace)
                && string.Equals(
                    CurrentProviderId,
                    other.CurrentProviderId,
                    StringComparison.Ordinal);
        }
    }
}
