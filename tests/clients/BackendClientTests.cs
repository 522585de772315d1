/*
 * Tests the desktop HTTP clients for LLM chat, character AI, memory, LLM observability and emotion
 * analysis. Each runs against a local listener that records every request. The tests check the
 * method, path and headers sent, and how the JSON or server-sent-event reply is read. They also
 * cover error replies and the cases where no request should be sent at all.
 */
using System.Net;
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Shared.BackendDesktop.Llm;
using Taldevan.Shared.BackendDesktop.Memory;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Tests.Clients;

public sealed class BackendClientTests
{
    /// <summary>
    /// One request shared by the chat tests; its serialized form must carry a messages field in the
    /// body.
    /// </summary>
    private static readonly LlmChatCompletionRequest ChatRequest = new()
    {
        Provider = "cerebras",
        Model = "m1",
        Messages = [new LlmChatMessage("user", "こんにちは")]
    };

    [Fact]
    public async Task LlmChat_Complete_PostsWithBearerAndVersion_AndReadsReply()
    {
        using var backend = new LocalBackend(200, """{"provider":"cerebras","model":"m1","content":"やあ","finishReason":"stop"}""");
        var client = new DesktopLlmChatClient(backend.BaseUri);

        var response = await client.CompleteAsync("token-1", ChatRequest, CancellationToken.None);

        Assert.Equal("やあ", response.Content);
        var request = Assert.Single(backend.Requests);
        // The token travels as a Bearer Authorization header; the version header only has to be
        // present, whatever its value.
        Assert.Equal(("POST", "/api/llm/chat/completions", "Bearer token-1"), (request.Method, request.Path, request.Authorization));
        Assert.False(string.IsNullOrEmpty(request.Version));
        Assert.Contains("\"messages\"", request.Body);
    }

    [Fact]
    public async Task LlmChat_Stream_YieldsEachDataLine_UntilDone()
    {
        // The stream mixes an event line, a colon-prefixed keep-alive comment, data lines and a
        // [DONE] marker followed by one more delta. Only data payloads become chunks, and reading
        // stops at [DONE], so "late" never appears. That leaves three chunks whose deltas join to
        // "やあ", the last one carrying 7 total tokens.
        const string events = "event: delta\ndata: {\"type\":\"delta\",\"delta\":\"や\"}\n\n: keep-alive\n\n"
            + "data: {\"type\":\"delta\",\"delta\":\"あ\"}\n\n"
            + "data: {\"type\":\"completed\",\"model\":\"m1\",\"usage\":{\"totalTokens\":7}}\n\n"
            + "data: [DONE]\n\ndata: {\"type\":\"delta\",\"delta\":\"late\"}\n\n";
        using var backend = new LocalBackend(200, events, "text/event-stream");
        IDesktopLlmChatClient client = new DesktopLlmChatClient(backend.BaseUri);

        var chunks = new List<LlmChatCompletionStreamChunk>();
        await foreach (var chunk in client.StreamAsync("token-1", ChatRequest, CancellationToken.None))
            chunks.Add(chunk);

        Assert.Equal(["delta", "delta", "completed"], chunks.Select(chunk => chunk.Type));
        Assert.Equal("やあ", string.Concat(chunks.Select(chunk => chunk.Delta)));
        Assert.Equal(7, chunks[^1].Usage.TotalTokens);
        Assert.Equal("/api/llm/chat/completions/stream", Assert.Single(backend.Requests).Path);
    }

    [Fact]
    public async Task LlmChat_Stream_ErrorChunk_Throws()
    {
        // The error chunk arrives under status 200, so the failure is detected from the payload
        // type, and its message reaches the exception text.
        using var backend = new LocalBackend(200, "data: {\"type\":\"error\",\"error\":\"llm_model_unavailable\",\"message\":\"model gone\"}\n\n", "text/event-stream");
        var client = new DesktopLlmChatClient(backend.BaseUri);

        var exception = await Assert.ThrowsAsync<DesktopLlmChatException>(async () =>
        {
            await foreach (var _ in client.StreamAsync("token-1", ChatRequest, CancellationToken.None))
            {
            }
        });

        Assert.Contains("model gone", exception.Message);
    }

    [Fact]
    public async Task CharacterAi_GeneratePrompt_PostsToItsPath()
    {
        using var backend = new LocalBackend(200, """{"provider":"p","model":"m","content":"prompt"}""");
        var client = new DesktopCharacterAiClient(backend.BaseUri);

        var response = await client.GeneratePromptAsync(
            "token-2",
            new CharacterAiCompletionRequest { Operation = CharacterAiOperations.Generation, Prompt = "猫" },
            CancellationToken.None);

        Assert.Equal("prompt", response.Content);
        Assert.Equal("/api/llm/character-ai/generate-prompt", Assert.Single(backend.Requests).Path);
    }

    [Fact]
    public async Task Memory_ComposeContext_PostsUnderTheCharacter()
    {
        using var backend = new LocalBackend(200, """{"memoryBlock":"覚えていること","sections":[]}""");
        var client = new DesktopMemoryClient(backend.BaseUri);
        var characterId = Guid.NewGuid();

        // The character id is placed in the path in hyphenated D format, ahead of /memory/context.
        var response = await client.ComposeContextAsync(
            "token-3",
            characterId,
            new MemoryContextRequest("猫", []),
            CancellationToken.None);

        Assert.Equal("覚えていること", response.MemoryBlock);
        Assert.Equal($"/api/characters/{characterId:D}/memory/context", Assert.Single(backend.Requests).Path);
    }

    [Fact]
    public async Task LlmObservability_Track_PostsSpan_AndFailsOnRefusal()
    {
        var span = new LlmObservabilitySpanRequest { TraceId = "t1", SpanId = "s1", Name = "character" };
        // A 202 with an empty body counts as success, and the span is sent with a camelCase
        // traceId. The inner using closes this listener before the refusing one starts.
        using (var backend = new LocalBackend(202, string.Empty))
        {
            await new DesktopLlmObservabilityClient(backend.BaseUri).TrackAsync("token-4", span, CancellationToken.None);
            var request = Assert.Single(backend.Requests);
            Assert.Equal("/api/observability/llm-spans", request.Path);
            Assert.Contains("\"traceId\":\"t1\"", request.Body);
        }

        // A 400 reply surfaces as an HttpRequestException that carries the BadRequest status.
        using var refusing = new LocalBackend(400, "bad span");
        var exception = await Assert.ThrowsAsync<HttpRequestException>(
            () => new DesktopLlmObservabilityClient(refusing.BaseUri).TrackAsync("token-4", span, CancellationToken.None));
        Assert.Equal(HttpStatusCode.BadRequest, exception.StatusCode);
    }

    [Fact]
    public async Task Emotion_Analyze_ReadsTopEmotion_WithTheCurrentToken()
    {
        using var backend = new LocalBackend(200, """{"topEmotion":"joy"}""");
        // The token is fetched through a callback on each call instead of being passed in.
        var client = new DesktopEmotionClient(backend.BaseUri, _ => Task.FromResult<string?>("token-5"));

        Assert.Equal("joy", await client.AnalyzeTopEmotionAsync("うれしい！", CancellationToken.None));
        var request = Assert.Single(backend.Requests);
        Assert.Equal(("/api/voice/emotion/analyze", "Bearer token-5"), (request.Path, request.Authorization));
        Assert.Equal("うれしい！", JsonDocument.Parse(request.Body).RootElement.GetProperty("text").GetString());
    }

    [Fact]
    public async Task Emotion_BlankTextOrSignedOut_FindsNone_WithoutAsking()
    {
        using var backend = new LocalBackend(200, """{"topEmotion":"joy"}""");
        // A null token or blank text returns null before any HTTP call, which is why the listener
        // records nothing.
        var signedOut = new DesktopEmotionClient(backend.BaseUri, _ => Task.FromResult<string?>(null));
        var signedIn = new DesktopEmotionClient(backend.BaseUri, _ => Task.FromResult<string?>("token-5"));

        Assert.Null(await signedOut.AnalyzeTopEmotionAsync("うれしい", CancellationToken.None));
        Assert.Null(await signedIn.AnalyzeTopEmotionAsync("  ", CancellationToken.None));
        Assert.Empty(backend.Requests);
    }
}
