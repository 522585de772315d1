/*
 * Tests how a character reply is parsed into a route, how text tokens are estimated, and how
 * conversation history is compacted before it is sent to the model. The compaction tests build a
 * real SQLite history in a per-test temporary folder and use a fake model client that records
 * every request. Raw and compacted preparations run against the same stored history, so only the
 * options differ between them.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Shared.BackendDesktop.Llm;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Tests.Daemon;

public sealed class RoutingAndCompactionTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per test-class instance gives each test its own folder and database.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "daemon-compaction-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, and the recursive delete
        // below would then fail. The pools are therefore cleared first.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    /// <summary>
    /// Stands in for the model. It answers every request with the same content and keeps the
    /// requests, so a test can check that no call was made, or inspect the prompt that was sent.
    /// </summary>
    private sealed class FakeLlm(string content) : IDesktopLlmChatClient
    {
        public List<LlmChatCompletionRequest> Requests { get; } = [];

        public Task<LlmChatCompletionResponse> CompleteAsync(string accessToken, LlmChatCompletionRequest request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(new LlmChatCompletionResponse { Content = content });
        }
    }

    [Fact]
    public void ParseRoute_ReadsTheJsonAroundProseAndStartsWorkOnlyWithAPrompt()
    {
        // The route JSON sits after a prose lead-in, and the parser must find it there. The work
        // prompt " ログを確認 " comes back trimmed, and the image flag is carried through.
        var route = CharacterRoutingService.ParseRoute(
            """はい。{"spokenText":"調べます","shouldStartWork":true,"shouldPassImagesToWork":true,"workPrompt":" ログを確認 ","title":"ログ"}""",
            "了解しました。");
        Assert.Equal(new CharacterRoute("調べます", true, "ログを確認", "ログ", true), route);

        // An empty `spokenText` takes the fallback text. `shouldStartWork` is true, but the work
        // prompt is empty, so no work starts.
        var withoutPrompt = CharacterRoutingService.ParseRoute("""{"spokenText":"","shouldStartWork":true,"workPrompt":""}""", "了解しました。");
        Assert.Equal("了解しました。", withoutPrompt.SpokenText);
        Assert.False(withoutPrompt.ShouldStartWork);

        // With no JSON at all, the whole reply becomes the spoken text, with no work, prompt or
        // title.
        var prose = CharacterRoutingService.ParseRoute("ただの返事です", "了解しました。");
        Assert.Equal(new CharacterRoute("ただの返事です", false, string.Empty, string.Empty), prose);
    }

    [Fact]
    public void EstimateTextTokens_CountsFourAsciiCharactersPerTokenAndOneTokenPerOtherCharacter()
    {
        // Worked values: null gives 0. "abcdefgh" has 8 ASCII characters, which gives 8/4 = 2.
        // "ab日本語" has 2 ASCII characters, a partial group that still costs 1 token, plus 3 other
        // characters at 1 token each, which gives 4.
        Assert.Equal(0, ConversationCompactionService.EstimateTextTokens(null));
        Assert.Equal(2, ConversationCompactionService.EstimateTextTokens("abcdefgh"));
        Assert.Equal(4, ConversationCompactionService.EstimateTextTokens("ab日本語"));
    }

    [Fact]
    public async Task Prepare_SendsShortHistoryRawAndFoldsLongHistoryIntoAStoredState()
    {
        var store = new CharacterChatHistoryStore(Path.Combine(_directory, "chat.sqlite3"));
        var conversation = await store.CreateConversationAsync(_directory, "alice", CharacterConversationKind.ProjectChat, "t", "openai-codex", CancellationToken.None);
        CharacterChatMessage last = null!;
        for (var index = 0; index < 10; index++)
        {
            // Ten messages alternate user and assistant. Each is 400 "x" characters plus one
            // digit, 401 ASCII characters in all, or about 101 tokens. The whole history is
            // therefore about 1010 tokens.
            last = await store.AddMessageAsync(conversation.Id, index % 2 == 0 ? TranscriptRole.User : TranscriptRole.Assistant, new string('x', 400) + index, null, CancellationToken.None);
        }

        var fallback = new[] { new LlmObservabilityMessage("user", "fallback") };
        // The preparation points at the last stored message, so all ten messages are in scope.
        var request = new ConversationCompactionPreparationRequest(conversation.Id, "alice", last.Id, "openai", "m", 0, fallback);
        var llm = new FakeLlm("""{"version":1,"summary":"older turns"}""");

        // With default options, about 1010 tokens stays below the trigger. All ten messages go
        // through raw, and the model is never asked.
        var raw = await new ConversationCompactionService(store, llm, static _ => Task.FromResult<string?>("t"))
            .PrepareAsync(request, CancellationToken.None);
        Assert.False(raw.Compacted);
        Assert.Equal(10, raw.RecentMessages.Count);
        Assert.Empty(llm.Requests);

        // A 500-token trigger is exceeded by about 1010 tokens. A 200-token raw tail fits about
        // two 101-token messages, and the minimum of 2 keeps at least that many. The other eight
        // are folded into the summary.
        var options = new ConversationCompactionOptions { TriggerTokens = 500, TargetRawTailTokens = 200, MinimumRawTailMessages = 2 };
        var compacted = await new ConversationCompactionService(store, llm, static _ => Task.FromResult<string?>("t"), options)
            .PrepareAsync(request, CancellationToken.None);
        Assert.True(compacted.Compacted);
        Assert.Equal(2, compacted.RecentMessages.Count);
        // The summary that the fake model returned becomes the stored continuation state.
        Assert.Equal("older turns", JsonDocument.Parse(compacted.ContinuationStateJson).RootElement.GetProperty("summary").GetString());
        // The first message of the compaction request carries the fixed compaction instructions.
        Assert.Equal(ConversationCompactionPrompt.SystemInstructions, llm.Requests[0].Messages[0].Content);
    }

    [Fact]
    public async Task Prepare_FallsBackToTheRecentMessagesWhenCompactionFailsAndFailuresAreNotThrown()
    {
        var store = new CharacterChatHistoryStore(Path.Combine(_directory, "chat.sqlite3"));
        var fallback = new[] { new LlmObservabilityMessage("user", "a"), new LlmObservabilityMessage("assistant", "b") };
        // Neither the conversation nor the message exists, and the token provider returns null.
        // Preparation therefore fails at some step.
        var request = new ConversationCompactionPreparationRequest("missing", "alice", "no-such-message", "openai", "m", 10, fallback);
        var service = new ConversationCompactionService(
            store,
            new FakeLlm("{}"),
            static _ => Task.FromResult<string?>(null),
            new ConversationCompactionOptions { ThrowOnFailure = false, FallbackRecentMessageCount = 1 });

        var result = await service.PrepareAsync(request, CancellationToken.None);

        Assert.False(result.Compacted);
        Assert.Equal(["b"], result.RecentMessages.Select(message => message.Content));
    }
}
