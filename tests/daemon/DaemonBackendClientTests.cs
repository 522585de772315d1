/*
 * Tests the three desktop backend clients against a fake message handler, with no network
 * involved. The memory test checks the verb, the path built from the character id and the bearer
 * header of the captured request. The other tests check how each client turns a response status
 * into its result or exception.
 */
using System.Net;
using System.Text;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Shared.BackendDesktop.Llm;
using Taldevan.Shared.BackendDesktop.Memory;

namespace Taldevan.Tests.Daemon;

public sealed class DaemonBackendClientTests
{
    /// <summary>
    /// Keeps the last request it was sent and answers every send with the same status and body as
    /// UTF-8 JSON, so a test can check both what the client sent and how it read the reply.
    /// </summary>
    private sealed class RecordingHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public HttpRequestMessage? Request { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            return Task.FromResult(new HttpResponseMessage(status)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            });
        }
    }

    /// <summary>
    /// The base address lets the clients send relative paths. The tests then compare only
    /// `AbsolutePath`, so the host name never enters an assertion.
    /// </summary>
    private static HttpClient Client(HttpMessageHandler handler) => new(handler) { BaseAddress = new Uri("https://backend.test/") };

    [Fact]
    public async Task MemoryClient_PostsTurnsUnderTheCharacterWithTheBearerToken()
    {
        var handler = new RecordingHandler(HttpStatusCode.Accepted, "{}");
        // A fixed id makes the expected path `/api/characters/{id}/memory/turns` reproducible in
        // the assertion.
        var characterId = Guid.Parse("11111111-2222-3333-4444-555555555555");
        var client = new DesktopMemoryClient(Client(handler));

        await client.EnqueueTurnsAsync("token", characterId, new MemoryTurnsRequest("c", []), CancellationToken.None);

        Assert.Equal(HttpMethod.Post, handler.Request!.Method);
        Assert.Equal($"/api/characters/{characterId}/memory/turns", handler.Request.RequestUri!.AbsolutePath);
        Assert.Equal("Bearer", handler.Request.Headers.Authorization!.Scheme);
        Assert.Equal("token", handler.Request.Headers.Authorization.Parameter);
    }

    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, true)]
    [InlineData(HttpStatusCode.PaymentRequired, true)]
    [InlineData(HttpStatusCode.InternalServerError, false)]
    public async Task CharacterAiClient_MapsAnExhaustedQuotaToTheQuotaException(HttpStatusCode status, bool quota)
    {
        // The body "limit" is not JSON, and it must come back unchanged as the exception's
        // `Detail`.
        var client = new DesktopCharacterAiClient(Client(new RecordingHandler(status, "limit")));

        // `ThrowsAnyAsync` also accepts subclasses, so one assertion covers both the plain and the
        // quota exception. The next line tells the two apart.
        var exception = await Assert.ThrowsAnyAsync<DesktopCharacterAiException>(() =>
            client.PreviewAsync("token", new CharacterAiCompletionRequest { Operation = CharacterAiOperations.ResponseTest }, CancellationToken.None));

        // 429 and 402 must yield the quota subtype, and 500 only the base exception. In every case
        // the status is kept on the exception.
        Assert.Equal(quota, exception is DesktopCharacterAiQuotaException);
        Assert.Equal(status, exception.StatusCode);
        Assert.Equal("limit", exception.Detail);
    }

    [Fact]
    public async Task LlmChatClient_ReadsTheCompletionAndReportsFailuresWithTheirStatus()
    {
        var ok = new DesktopLlmChatClient(Client(new RecordingHandler(HttpStatusCode.OK, """{"content":"こんにちは","provider":"openai","model":"m"}""")));
        var response = await ok.CompleteAsync("token", new LlmChatCompletionRequest { Model = "m" }, CancellationToken.None);
        Assert.Equal("こんにちは", response.Content);

        // A 502 with an empty body must still raise the chat exception and carry its status.
        var failing = new DesktopLlmChatClient(Client(new RecordingHandler(HttpStatusCode.BadGateway, string.Empty)));
        var exception = await Assert.ThrowsAsync<DesktopLlmChatException>(() =>
            failing.CompleteAsync("token", new LlmChatCompletionRequest(), CancellationToken.None));
        Assert.Equal(HttpStatusCode.BadGateway, exception.StatusCode);
    }
}
