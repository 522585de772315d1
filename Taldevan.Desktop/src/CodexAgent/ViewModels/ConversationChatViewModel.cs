/*
 * Drives the normal-chat composer: it holds the draft text, leaves image attachments to the base
 * composer, and sends both as one envelope through an injected send delegate. Agent snapshots
 * supply the character and conversation ids that a send needs, and a session stop clears them. Two
 * generation counters let a failed send put its text and attachments back only when the user has
 * neither edited the draft nor stopped the session in the meantime.
 */
using System.Threading;
using Avalonia.Media.Imaging;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.CodexAgent.ViewModels;

public sealed partial class ConversationChatViewModel : ChatImageAttachmentComposerViewModel
{
    private readonly Func<NormalChatSendEnvelope, CancellationToken, Task> _sendInstructionAsync;
    private readonly IUserNotificationService _notifications;
    private readonly CancellationToken _shutdownToken;
    /// <summary>
    /// Incremented on every DraftMessage change; a failed send compares it to tell whether the user
    /// has typed since the draft was cleared.
    /// </summary>
    private int _draftGeneration;
    /// <summary>
    /// Incremented by ResetForUserSessionStop so that an in-flight send which later fails discards
    /// its attachments instead of restoring them into the next session.
    /// </summary>
    private int _userSessionGeneration;
    private string _selectedCharacterId;
    private string _normalChatConversationId;

    public ConversationChatViewModel(
        LocalAgentDaemon agent,
        IUiDispatcher dispatcher,
        IUserNotificationService notifications,
        CancellationToken shutdownToken,
        Func<string, Bitmap> chatImagePreviewLoader = null)
        : this(
            (envelope, cancellationToken) => agent.SendNormalChatInstructionAsync(envelope, cancellationToken),
            dispatcher,
            notifications,
            shutdownToken,
            chatImagePreviewLoader)
    {
    }

    /// <summary>
    /// Adapts a delegate taking text and attachments to the envelope form, and seeds fixed
    /// character and conversation ids so sends pass the id check without a snapshot.
    /// </summary>
    internal ConversationChatViewModel(
        Func<string, IReadOnlyList<AgentImageAttachment>, CancellationToken, Task> sendInstructionAsync,
        IUiDispatcher dispatcher,
        IUserNotificationService notifications,
        CancellationToken shutdownToken,
        Func<string, Bitmap> chatImagePreviewLoader = null)
        : this(
            (envelope, cancellationToken) => sendInstructionAsync(
                envelope.Text,
                envelope.Attachments,
                cancellationToken),
            dispatcher,
            notifications,
            shutdownToken,
            chatImagePreviewLoader)
    {
        _selectedCharacterId = "test-character";
        _normalChatConversationId = "test-normal-conversation";
    }

    internal ConversationChatViewModel(
        Func<NormalChatSendEnvelope, CancellationToken, Task> sendInstructionAsync,
        IUiDispatcher dispatcher,
        IUserNotificationService notifications,
        CancellationToken shutdownToken,
        Func<string, Bitmap> chatImagePreviewLoader)
        : base(dispatcher, shutdownToken, chatImagePreviewLoader)
    {
        _sendInstructionAsync = sendInstructionAsync;
        _notifications = notifications;
        _shutdownToken = shutdownToken;
    }

    [ObservableProperty]
    private string _draftMessage = string.Empty;

    public void ApplyAgentSnapshot(AgentSnapshot snapshot)
    {
        _selectedCharacterId = snapshot.SelectedCharacterId;
        _normalChatConversationId = snapshot.NormalChatConversationId;
        ApplyChatImageAttachmentCapability(
            snapshot.CanAttachImages,
            snapshot.ImageAttachmentStatus);
    }

    /// <summary>
    /// Does nothing once disposed. Clearing DraftMessage here also bumps the draft generation.
    /// </summary>
    public void ResetForUserSessionStop()
    {
        if (IsDisposed) return;
        Interlocked.Increment(ref _userSessionGeneration);
        _selectedCharacterId = null;
        _normalChatConversationId = null;
        DraftMessage = string.Empty;
        ResetChatImageAttachmentComposer();
    }

    [RelayCommand]
    private async Task SendConversationMessageAsync()
    {
        InvalidateChatImageAttachmentOperation();

        var text = DraftMessage.Trim();
        if (text.Length == 0)
            return;

        // Copied before detaching, so the composer list can change later without altering what is
        // sent.
        var sentAttachmentViews = ChatImageAttachments.ToArray();
        var sentAttachments = sentAttachmentViews.Select(static attachment => attachment.Attachment).ToArray();
        // Limits cover the attachment count and the summed payload bytes; if they fail, nothing is
        // sent and the draft is left as it is.
        if (!ValidateChatImageAttachmentLimits(
                sentAttachments.Length,
                sentAttachments.Sum(GetChatImageAttachmentPayloadByteCount)))
        {
            return;
        }

        if (sentAttachments.Length > 0 && !CanAttachChatImages)
        {
            ChatImageAttachmentFeedbackText = ResolveChatImageAttachmentUnavailableReason();
            return;
        }

        // The ids come from ApplyAgentSnapshot and are null after a session stop, so sending is
        // refused until the next snapshot arrives.
        if (string.IsNullOrWhiteSpace(_selectedCharacterId) ||
            string.IsNullOrWhiteSpace(_normalChatConversationId))
        {
            _notifications.SetStatus(
                "通常チャット履歴を準備できていないため、メッセージを送信できません。",
                Avalonia.Controls.Notifications.NotificationType.Error);
            return;
        }

        var envelope = new NormalChatSendEnvelope(
            $"normal-chat-message-{Guid.NewGuid():N}",
            new ChatConversationTarget(
                ChatSourceKind.NormalChat,
                _selectedCharacterId,
                _normalChatConversationId),
            text,
            Attachments: Array.AsReadOnly(sentAttachments),
            CreatedAt: DateTimeOffset.UtcNow);
        // Captured before the composer is emptied so that a session stop during the await can be
        // detected afterwards.
        var userSessionGeneration = Volatile.Read(ref _userSessionGeneration);
        sentAttachmentViews = DetachChatImageAttachments(sentAttachmentViews);
        DraftMessage = string.Empty;

        // Read after the draft is cleared, because clearing it already incremented the counter; a
        // value read earlier would never match on failure, and restoring would never happen.
        var draftGeneration = Volatile.Read(ref _draftGeneration);
        var attachmentOperationGeneration = CaptureChatImageAttachmentOperationGeneration();
        try
        {
            await _sendInstructionAsync(envelope, _shutdownToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled send releases the bitmaps and neither restores nor reports anything.
            DisposeChatImageAttachments(sentAttachmentViews);
            return;
        }
        catch (Exception ex)
        {
            // After disposal or a session stop, the failure is dropped without restoring or
            // reporting anything.
            if (IsDisposed || userSessionGeneration != Volatile.Read(ref _userSessionGeneration))
            {
                DisposeChatImageAttachments(sentAttachmentViews);
                return;
            }

            // Restores only if the draft is untouched and still empty; through short-circuiting,
            // the base restore is attempted only then, and if it declines, the bitmaps are
            // disposed instead.
            if (draftGeneration == Volatile.Read(ref _draftGeneration) &&
                DraftMessage.Length == 0 &&
                TryRestoreChatImageAttachments(
                    sentAttachmentViews,
                    attachmentOperationGeneration))
            {
                DraftMessage = text;
            }
            else
            {
                DisposeChatImageAttachments(sentAttachmentViews);
            }

            _notifications.SetStatus(
                $"メッセージを送信できませんでした: {ex.Message}",
                Avalonia.Controls.Notifications.NotificationType.Error);
            return;
        }

        // After a successful send the detached views are no longer held by the composer, so their
        // bitmaps are released here.
        DisposeChatImageAttachments(sentAttachmentViews);
    }

    partial void OnDraftMessageChanged(string value)
    {
        // The generated setter calls this only when the value actually changes, so assigning
        // identical text leaves the counter unchanged.
        Interlocked.Increment(ref _draftGeneration);
    }
}
