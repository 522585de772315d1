/*
 * Runs the SQLite-backed character chat history store against a fresh file in a per-test temporary
 * directory. Each test builds a new store on that path, and the first call into the store prepares
 * its schema or refuses one whose user_version is too new. Normal chat keeps one active
 * conversation per character, and a reset replaces it. Work chats keep images in a separate image
 * store and move submissions through states such as Sending, Interrupted and ProcessingFailed. The
 * Count helper queries tables directly to check rows the store API does not expose.
 */
using Microsoft.Data.Sqlite;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Tests.CodexAgent;

public sealed class CharacterChatHistoryStoreTests : IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// A random folder name keeps each test instance on its own database file.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "chat-store-" + Guid.NewGuid().ToString("N"));

    private string DatabasePath => Path.Combine(_directory, "character-chat.sqlite3");

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open, so they are cleared before the
        // directory is deleted.
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    private static NormalChatSendEnvelope NormalEnvelope(string conversationId, string messageId, string text)
        => new(
            messageId,
            new ChatConversationTarget(ChatSourceKind.NormalChat, "alice", conversationId),
            text,
            Array.Empty<AgentImageAttachment>(),
            DateTimeOffset.UtcNow);

    [Fact]
    public async Task NormalChat_SavesMessagesIdempotentlyAndResetStartsANewWritableConversation()
    {
        var store = new CharacterChatHistoryStore(DatabasePath);
        var first = await store.LoadNormalChatAsync("alice", None);
        // Padding around the character id does not create a second conversation; the same active
        // conversation comes back.
        Assert.Equal(first.ActiveConversation.Id, (await store.LoadNormalChatAsync(" alice ", None)).ActiveConversation.Id);

        var envelope = NormalEnvelope(first.ActiveConversation.Id, "msg-1", "こんにちは");
        await store.SaveNormalChatMessageAsync(envelope, TranscriptRole.User, null, None);
        // Saving the same message id with the same text again returns the stored message instead
        // of failing, while a changed text under that id is rejected.
        var retried = await store.SaveNormalChatMessageAsync(envelope, TranscriptRole.User, null, None);
        Assert.Equal("こんにちは", retried.Text);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveNormalChatMessageAsync(
            envelope with { Text = "別の本文" }, TranscriptRole.User, null, None));

        // The retry added no row: the single message appears once in both the display list and the
        // context list.
        var loaded = await store.LoadNormalChatAsync("alice", None);
        Assert.Single(loaded.DisplayMessages);
        Assert.Single(loaded.ContextMessages);

        var reset = await store.ResetNormalChatContextAsync("alice", None);
        Assert.NotEqual(first.ActiveConversation.Id, reset.ActiveConversation.Id);
        Assert.Empty(reset.DisplayMessages);
        // The old conversation keeps its messages but is no longer writable.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveNormalChatMessageAsync(
            NormalEnvelope(first.ActiveConversation.Id, "msg-2", "まだ？"), TranscriptRole.User, null, None));
    }

    [Fact]
    public async Task NormalChatContext_KeepsOnlyTheNewestUserAndAssistantMessagesInOrder()
    {
        var store = new CharacterChatHistoryStore(DatabasePath);
        var conversationId = (await store.LoadNormalChatAsync("alice", None)).ActiveConversation.Id;
        var start = DateTimeOffset.UtcNow;
        // Fourteen alternating user and assistant messages, m0 to m13, one second apart, followed
        // by a System note at twenty seconds.
        for (var index = 0; index < 14; index++)
        {
            var role = index % 2 == 0 ? TranscriptRole.User : TranscriptRole.Assistant;
            await store.SaveNormalChatMessageAsync(
                NormalEnvelope(conversationId, $"m{index}", $"text {index}") with { CreatedAt = start.AddSeconds(index) },
                role,
                null,
                None);
        }

        await store.SaveNormalChatMessageAsync(
            NormalEnvelope(conversationId, "system", "note") with { CreatedAt = start.AddSeconds(20) },
            TranscriptRole.System,
            null,
            None);

        var context = await store.LoadNormalChatContextMessagesAsync("alice", conversationId, None);

        // Of the fourteen, the context keeps the newest twelve, text 2 through text 13, oldest
        // first, and leaves out the System note even though it is the newest.
        Assert.Equal(Enumerable.Range(2, 12).Select(index => $"text {index}"), context.Select(message => message.Text));
    }

    [Fact]
    public async Task Compaction_SavesWithGenerationCheckAndIsReturnedWithItsSource()
    {
        var store = new CharacterChatHistoryStore(DatabasePath);
        var conversationId = (await store.LoadNormalChatAsync("alice", None)).ActiveConversation.Id;
        await store.SaveNormalChatMessageAsync(NormalEnvelope(conversationId, "u1", "質問"), TranscriptRole.User, null, None);

        // The save that expects generation 0 succeeds and moves the compaction to generation 1;
        // the second save still expects 0, so it fails the check and returns null.
        var saved = await store.TrySaveConversationCompactionAsync(
            conversationId, "alice", "{}", "u1", "fp", "provider", "model", 10, null, expectedGeneration: 0, None);
        var stale = await store.TrySaveConversationCompactionAsync(
            conversationId, "alice", "{\"v\":2}", "u1", "fp", "provider", "model", 10, null, expectedGeneration: 0, None);
        // Loading the source for u1 returns the saved compaction with the messages it covers; an
        // id not in the conversation raises InvalidOperationException.
        var source = await store.LoadConversationCompactionSourceAsync(conversationId, "alice", "u1", None);

        Assert.Equal(1, saved!.Generation);
        Assert.Null(stale);
        Assert.Equal("u1", source.Compaction.CoveredThroughMessageId);
        Assert.Equal("質問", Assert.Single(source.Messages).Text);
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => store.LoadConversationCompactionSourceAsync(conversationId, "alice", "missing", None));
    }

    /// <summary>
    /// Builds a small attachment whose DataUri holds the bytes base64-encoded and whose size is the
    /// byte count.
    /// </summary>
    private static AgentImageAttachment PngAttachment(string id)
    {
        var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        return new AgentImageAttachment(
            id, "shot.png", "image/png", "data:image/png;base64," + Convert.ToBase64String(bytes), bytes.Length);
    }

    [Fact]
    public async Task WorkChatImages_AreStoredMaterializedAndPurgedWithTheConversation()
    {
        var store = new CharacterChatHistoryStore(DatabasePath);
        // A blank title and the provider name Codex are stored as the default title and
        // openai-codex, as the assertions below show.
        var conversation = await store.CreateConversationAsync(
            _directory, "alice", CharacterConversationKind.ProjectChat, " ", "Codex", None);
        var attachment = PngAttachment("image-1");

        var message = await store.AddMessageAsync(
            conversation.Id, TranscriptRole.User, "見て", null, None, [attachment]);
        var stored = Assert.Single(message.ImageAttachments!);
        var materialized = await store.MaterializeAttachmentAsync(stored, includeDataUri: true, None);

        Assert.Equal("openai-codex", conversation.WorkerProvider);
        Assert.Equal("新規チャット", conversation.Title);
        // Stored attachments carry a storage key instead of the inline data URI; materializing
        // with includeDataUri rebuilds the same data URI from the image store.
        Assert.Null(stored.DataUri);
        Assert.NotNull(stored.StorageKey);
        Assert.Equal(attachment.DataUri, materialized.DataUri);
        Assert.True(await store.ImageStore.HasConversationImagesAsync(conversation.Id, None));

        await store.DeleteConversationAsync(conversation.Id, None);

        Assert.False(await store.ImageStore.HasConversationImagesAsync(conversation.Id, None));
        Assert.Null(await store.FindConversationAsync(conversation.Id, "alice", None));
        // Deleting the conversation removes its images and leaves no pending row in
        // image_purge_operations, and the old storage key can no longer be materialized.
        Assert.Equal(0L, Count("SELECT COUNT(*) FROM image_purge_operations"));
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => store.MaterializeAttachmentAsync(stored, includeDataUri: true, None));
    }

    [Fact]
    public async Task WorkChatSubmission_IsSavedOnceAcceptedAsAMessageAndRecoveredWhenInterrupted()
    {
        var store = new CharacterChatHistoryStore(DatabasePath);
        var conversation = await store.CreateConversationAsync(
            _directory, "alice", CharacterConversationKind.ProjectChat, "作業", "openai-codex", None);
        var location = await store.FindConversationAsync(conversation.Id, "alice", None);
        // The workspace is stored as a full path, and lookups are scoped to the owning character,
        // so another character id finds nothing.
        Assert.Equal(Path.GetFullPath(_directory), location!.Project.WorkspacePath);
        Assert.Null(await store.FindConversationAsync(conversation.Id, "bob", None));

        var target = new ChatConversationTarget(ChatSourceKind.WorkChat, "alice", conversation.Id);
        var envelope = new WorkChatSendEnvelope("submission-1", "直して", [PngAttachment("image-1")], DateTimeOffset.UtcNow, target);
        var saved = await store.SaveSubmissionAsync(conversation, "alice", envelope, None);
        // Replaying the same envelope returns the same submission and reuses the stored image, as
        // the equal storage keys show; a different text under that message id is rejected.
        var replayed = await store.SaveSubmissionAsync(conversation, "alice", envelope, None);
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => store.SaveSubmissionAsync(conversation, "alice", envelope with { Text = "別件" }, None));

        // Accepting writes the message row with the accepted display text and one attachment
        // metadata row, which the Count queries below check.
        await store.AcceptSubmissionAsync("submission-1", "alice", conversation.Id, "直して [画像1枚]", None);
        var second = await store.SaveSubmissionAsync(
            conversation, "alice", envelope with { MessageId = "submission-2", ImageAttachments = [] }, None);
        // The test expects recovery to report 2 and to leave submission-2 Interrupted.
        var recovered = await store.RecoverInterruptedSubmissionsAsync(None);

        Assert.Equal(WorkChatSubmissionState.Sending, saved.State);
        Assert.Equal(saved.ImageAttachments[0].StorageKey, replayed.ImageAttachments[0].StorageKey);
        Assert.Equal(2, recovered);
        Assert.Equal(WorkChatSubmissionState.Interrupted, (await store.LoadSubmissionAsync("submission-2", None))!.State);
        Assert.Equal(1L, Count("SELECT COUNT(*) FROM messages WHERE id = 'submission-1' AND text = '直して [画像1枚]'"));
        Assert.Equal(1L, Count("SELECT COUNT(*) FROM work_chat_message_attachment_metadata WHERE message_id = 'submission-1'"));
        // A failed submission keeps its error message, and accepting it afterwards is rejected.
        var failed = await store.MarkSubmissionStateAsync(
            second.MessageId, "alice", conversation.Id, WorkChatSubmissionState.ProcessingFailed, "失敗", None);
        Assert.Equal("失敗", failed.ErrorMessage);
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => store.AcceptSubmissionAsync("submission-2", "alice", conversation.Id, "text", None));
    }

    [Fact]
    public async Task Schema_FromANewerBuildIsRefused()
    {
        Directory.CreateDirectory(_directory);
        // Pooling is off so this raw connection releases the file as soon as it is disposed,
        // before the store opens it.
        using (var connection = new SqliteConnection($"Data Source={DatabasePath};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The test expects a user_version of 5 to be treated as a newer schema, so the first
            // load throws NotSupportedException.
            command.CommandText = "PRAGMA user_version = 5";
            command.ExecuteNonQuery();
        }

        var store = new CharacterChatHistoryStore(DatabasePath);

        await Assert.ThrowsAsync<NotSupportedException>(() => store.LoadNormalChatAsync("alice", None));
    }

    /// <summary>
    /// Runs a scalar query on its own unpooled connection and casts to long, the type SQLite
    /// returns for COUNT(*).
    /// </summary>
    private long Count(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={DatabasePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return (long)command.ExecuteScalar()!;
    }
}
