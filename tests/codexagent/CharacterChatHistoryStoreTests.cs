using Microsoft.Data.Sqlite;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Tests.CodexAgent;

public sealed class CharacterChatHistoryStoreTests : IDisposable
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "chat-store-" + Guid.NewGuid().ToString("N"));

    private string DatabasePath => Path.Combine(_directory, "character-chat.sqlite3");

    public void Dispose()
    {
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
        Assert.Equal(first.ActiveConversation.Id, (await store.LoadNormalChatAsync(" alice ", None)).ActiveConversation.Id);

        var envelope = NormalEnvelope(first.ActiveConversation.Id, "msg-1", "こんにちは");
        await store.SaveNormalChatMessageAsync(envelope, TranscriptRole.User, null, None);
        var retried = await store.SaveNormalChatMessageAsync(envelope, TranscriptRole.User, null, None);
        Assert.Equal("こんにちは", retried.Text);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.SaveNormalChatMessageAsync(
            envelope with { Text = "別の本文" }, TranscriptRole.User, null, None));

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

        Assert.Equal(Enumerable.Range(2, 12).Select(index => $"text {index}"), context.Select(message => message.Text));
    }

    [Fact]
    public async Task Compaction_SavesWithGenerationCheckAndIsReturnedWithItsSource()
    {
        var store = new CharacterChatHistoryStore(DatabasePath);
        var conversationId = (await store.LoadNormalChatAsync("alice", None)).ActiveConversation.Id;
        await store.SaveNormalChatMessageAsync(NormalEnvelope(conversationId, "u1", "質問"), TranscriptRole.User, null, None);

        var saved = await store.TrySaveConversationCompactionAsync(
            conversationId, "alice", "{}", "u1", "fp", "provider", "model", 10, null, expectedGeneration: 0, None);
        var stale = await store.TrySaveConversationCompactionAsync(
            conversationId, "alice", "{\"v\":2}", "u1", "fp", "provider", "model", 10, null, expectedGeneration: 0, None);
        var source = await store.LoadConversationCompactionSourceAsync(conversationId, "alice", "u1", None);

        Assert.Equal(1, saved!.Generation);
        Assert.Null(stale);
        Assert.Equal("u1", source.Compaction.CoveredThroughMessageId);
        Assert.Equal("質問", Assert.Single(source.Messages).Text);
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => store.LoadConversationCompactionSourceAsync(conversationId, "alice", "missing", None));
    }

    [Fact]
    public async Task WorkChatImages_AreStoredMaterializedAndPurgedWithTheConversation()
    {
        var store = new CharacterChatHistoryStore(DatabasePath);
        var project = await store.UpsertProjectAsync(_directory, None);
        Assert.Equal(project.Id, (await store.UpsertProjectAsync(_directory, None)).Id);
        InsertWorkChatConversation("conversation-1", project.Id);
        var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        var attachment = new AgentImageAttachment(
            "image-1", "shot.png", "image/png", "data:image/png;base64," + Convert.ToBase64String(bytes), bytes.Length);

        var message = await store.AddMessageAsync(
            "conversation-1", TranscriptRole.User, "見て", null, None, [attachment]);
        var stored = Assert.Single(message.ImageAttachments!);
        var materialized = await store.MaterializeAttachmentAsync(stored, includeDataUri: true, None);

        Assert.Null(stored.DataUri);
        Assert.NotNull(stored.StorageKey);
        Assert.Equal(attachment.DataUri, materialized.DataUri);
        Assert.True(await store.ImageStore.HasConversationImagesAsync("conversation-1", None));

        await store.DeleteConversationAsync("conversation-1", None);

        Assert.False(await store.ImageStore.HasConversationImagesAsync("conversation-1", None));
        Assert.Equal(0L, Count("SELECT COUNT(*) FROM conversations WHERE id = 'conversation-1'"));
        Assert.Equal(0L, Count("SELECT COUNT(*) FROM image_purge_operations"));
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => store.MaterializeAttachmentAsync(stored, includeDataUri: true, None));
    }

    [Fact]
    public async Task Schema_FromANewerBuildIsRefused()
    {
        Directory.CreateDirectory(_directory);
        using (var connection = new SqliteConnection($"Data Source={DatabasePath};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA user_version = 5";
            command.ExecuteNonQuery();
        }

        var store = new CharacterChatHistoryStore(DatabasePath);

        await Assert.ThrowsAsync<NotSupportedException>(() => store.LoadNormalChatAsync("alice", None));
    }

    private void InsertWorkChatConversation(string conversationId, string projectId)
    {
        using var connection = new SqliteConnection($"Data Source={DatabasePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO conversations (id, project_id, character_id, kind, title, created_at, updated_at)
            VALUES ($id, $project_id, 'alice', 'ProjectChat', 'work', $now, $now)
            """;
        command.Parameters.AddWithValue("$id", conversationId);
        command.Parameters.AddWithValue("$project_id", projectId);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    private long Count(string sql)
    {
        using var connection = new SqliteConnection($"Data Source={DatabasePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return (long)command.ExecuteScalar()!;
    }
}
