/*
 * Converts between SQLite row text and the store's typed values. Reader helpers map fixed column
 * positions into message and worker-run records, and enum parsers fall back to a fixed default for
 * unknown text. Normalizers replace blank strings with defaults, and times round-trip through UTC
 * ISO 8601 strings. A payload check rejects a reused WorkChat MessageId whose content differs, and
 * private records describe image purge operations and legacy attachment rows.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;
using Microsoft.Data.Sqlite;

namespace Taldevan.Desktop.Features.CodexAgent.Services;
public sealed partial class CharacterChatHistoryStore
{
    /// <summary>
    /// Columns are read by position, so the query feeding this reader must select them in this
    /// order. Only column 5 may be NULL, and image attachments are never filled in here.
    /// </summary>
    private static CharacterChatMessage ReadMessage(SqliteDataReader reader)
        => new(
            reader.GetString(0),
            reader.GetString(1),
            ParseRole(reader.GetString(2)),
            reader.GetString(3),
            ParseTime(reader.GetString(4)),
            reader.IsDBNull(5) ? null : reader.GetString(5),
            ImageAttachments: null);
    /// <summary>
    /// Ten positional columns, of which 2, 3, 4 and 9 may be NULL. A blank provider in column 2
    /// becomes null instead of being normalized.
    /// </summary>
    private static WorkerRunRecord ReadWorkerRun(SqliteDataReader reader)
        => new(
            reader.GetString(0),
            reader.GetString(1),
            NormalizeProviderOrNull(reader.IsDBNull(2) ? null : reader.GetString(2)),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            reader.IsDBNull(4) ? null : reader.GetString(4),
            reader.GetString(5),
            reader.GetString(6),
            ParseTime(reader.GetString(7)),
            ParseTime(reader.GetString(8)),
            reader.IsDBNull(9) ? null : reader.GetString(9));

    /// <summary>
    /// TryParse also accepts numeric text such as "42" that matches no member; IsDefined rejects
    /// that, so any unrecognized value reads as ProjectChat.
    /// </summary>
    private static CharacterConversationKind ParseKind(string value)
        => Enum.TryParse<CharacterConversationKind>(value, ignoreCase: true, out var kind)
            && Enum.IsDefined(kind)
                ? kind
                : CharacterConversationKind.ProjectChat;

    /// <summary>
    /// Same fallback pattern as ParseKind: text naming no defined role reads as System.
    /// </summary>
    private static TranscriptRole ParseRole(string value)
        => Enum.TryParse<TranscriptRole>(value, ignoreCase: true, out var role)
            && Enum.IsDefined(role)
                ? role
                : TranscriptRole.System;

    private static WorkChatSubmissionState ParseSubmissionState(string value)
        => Enum.TryParse<WorkChatSubmissionState>(value, ignoreCase: true, out var state)
            && Enum.IsDefined(state)
                ? state
                : WorkChatSubmissionState.NotAccepted;

    private static CharacterConversationLifecycleState ParseLifecycleState(string value)
        => Enum.TryParse<CharacterConversationLifecycleState>(value, ignoreCase: true, out var state)
            && Enum.IsDefined(state)
                ? state
                : CharacterConversationLifecycleState.Active;

    /// <summary>
    /// Null, empty or whitespace-only providers become null; anything else is passed to
    /// WorkerAgentProviderIds.Normalize.
    /// </summary>
    private static string? NormalizeProviderOrNull(string? value)
        => string.IsNullOrWhiteSpace(value)
            ? null
            : WorkerAgentProviderIds.Normalize(value);

	private static PurgeCompletionAction ParsePurgeCompletionAction(string value)
    	=> Enum.TryParse<PurgeCompletionAction>(value, ignoreCase: true, out var action)
        	&& Enum.IsDefined(action)
            	? action
            	: PurgeCompletionAction.Archive;

	static PurgeOperationState ParsePurgeOperationState(string value)
    	=> Enum.TryParse<PurgeOperationState>(value, ignoreCase: true, out var state)
        	&& Enum.IsDefined(state)
            	? state
            	: PurgeOperationState.Pending;

    /// <summary>
    /// Guards an idempotent resend. Project, character, conversation, target kind, text and
    /// attachment count must all match exactly, or the call throws. The envelope's character id is
    /// normalized first, so a blank target id matches "default".
    /// </summary>
    private static void ValidateSubmissionPayload(
        WorkChatSubmission existing,
        CharacterChatConversation conversation,
        string projectId,
        string characterId,
        WorkChatSendEnvelope envelope)
    {
        if (!string.Equals(existing.ProjectId, projectId, StringComparison.Ordinal)
            || !string.Equals(existing.CharacterId, characterId, StringComparison.Ordinal)
            || !string.Equals(existing.ConversationId, conversation.Id, StringComparison.Ordinal)
            || envelope.Target.SourceKind != ChatSourceKind.WorkChat
            || !string.Equals(
                NormalizeCharacterId(envelope.Target.CharacterId),
                characterId,
                StringComparison.Ordinal)
            || !string.Equals(
                envelope.Target.ConversationId,
                conversation.Id,
                StringComparison.Ordinal)
            || !string.Equals(existing.Text, envelope.Text, StringComparison.Ordinal)
            || existing.ImageAttachments.Count != envelope.ImageAttachments.Count)
        {
            throw new InvalidOperationException(
                $"WorkChat MessageId was reused with a different payload: {envelope.MessageId}");
        }

        // The counts were already checked equal, so indexing both lists is in range. Attachments
        // are compared in order, and only the media type ignores case, so "image/PNG" matches
        // "image/png".
        for (var index = 0; index < existing.ImageAttachments.Count; index++)
        {
            var attachment = existing.ImageAttachments[index];
            var requestedAttachment = envelope.ImageAttachments[index];
            if (!string.Equals(attachment.Id, requestedAttachment.Id, StringComparison.Ordinal)
                || !string.Equals(
                    attachment.FileName,
                    requestedAttachment.FileName,
                    StringComparison.Ordinal)
                || !string.Equals(
                    attachment.MediaType,
                    requestedAttachment.MediaType,
                    StringComparison.OrdinalIgnoreCase)
                || attachment.ByteCount != requestedAttachment.ByteCount)
            {
                throw new InvalidOperationException(
                    $"WorkChat MessageId was reused with a different payload: {envelope.MessageId}");
            }
        }
    }

    /// <summary>
    /// A blank path falls back to the default workspace; otherwise it is trimmed and made absolute,
    /// relative paths resolving against the current directory.
    /// </summary>
    private static string NormalizeWorkspacePath(string value)
        => string.IsNullOrWhiteSpace(value)
            ? AgentSettingsStore.ResolveDefaultWorkspace()
            : System.IO.Path.GetFullPath(value.Trim());

    /// <summary>
    /// For example, "  c1 " becomes "c1", and "" or "   " becomes "default".
    /// </summary>
    internal static string NormalizeCharacterId(string value)
        => string.IsNullOrWhiteSpace(value) ? "default" : value.Trim();

    /// <summary>
    /// A blank title gets a default chosen by kind: InstantChat conversations get "InstantChat",
    /// and every other kind gets the Japanese new-chat label.
    /// </summary>
    private static string NormalizeTitle(string value, CharacterConversationKind kind)
        => !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : kind == CharacterConversationKind.InstantChat ? "InstantChat" : "新規チャット";

    private static string NormalizeStatus(string value)
        => string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();

    /// <summary>
    /// Trailing separators are stripped so "/work/proj/" yields "proj". A root such as "/" trims to
    /// an empty name, so the full path is returned instead.
    /// </summary>
    private static string FormatProjectDisplayName(string workspacePath)
    {
        var name = System.IO.Path.GetFileName(
            workspacePath.TrimEnd(
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar));
        return string.IsNullOrWhiteSpace(name) ? workspacePath : name;
    }

    /// <summary>
    /// The value is converted to UTC first, so every stored string carries a +00:00 offset in
    /// round-trip "O" format.
    /// </summary>
    private static string FormatTime(DateTimeOffset value)
        => value.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the offset written by FormatTime. Malformed text throws FormatException
    /// rather than falling back.
    /// </summary>
    private static DateTimeOffset ParseTime(string value)
        => DateTimeOffset.Parse(
            value,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);

    /// <summary>
    /// The "N" format is 32 hex digits without hyphens, so ids look like prefix_ followed by 32
    /// characters.
    /// </summary>
    private static string CreateId(string prefix)
        => $"{prefix}_{Guid.NewGuid():N}";

    private sealed record ImagePurgeOperation(
        string Id,
        string ConversationId,
        string TrashStorageKey,
        PurgeCompletionAction CompletionAction,
        PurgeOperationState State,
        int AttemptCount,
        string? LastError);

    private sealed record PurgeCompletionResult(bool Completed, string? ErrorMessage);

    private sealed record LegacyAttachmentRow(
        int Ordinal,
        string? AttachmentId,
        string FileName,
        string MediaType,
        string? DataUri,
        long ByteCount,
        string? LocalPath);
}
