/*
 * Shared fakes for the foundation tests: an HTTP handler that replays scripted replies and records
 * requests, a clock that moves only when a test sets it, and a temporary folder deleted on
 * dispose.
 */
using System.Net;
using System.Net.Http;
using System.Text;

namespace Taldevan.Tests.Foundation;

/// <summary>
/// Answers each request with the next scripted reply and records what was sent.
/// </summary>
internal sealed class ScriptedHandler(params Func<HttpRequestMessage, HttpResponseMessage>[] replies) : HttpMessageHandler
{
    private int _next;

    public List<HttpRequestMessage> Requests { get; } = [];

    public static HttpResponseMessage Json(HttpStatusCode status, string json)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request);
        // Replies are used in order and the last one repeats after the list runs out, so a single
        // reply answers every request; the request is recorded before its reply runs, even if that
        // reply throws.
        var reply = replies[Math.Min(_next++, replies.Length - 1)];
        return Task.FromResult(reply(request));
    }
}

internal sealed class ManualTimeProvider(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// GetUtcNow returns exactly this value, so time stands still until a test assigns a later one.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;

    public override DateTimeOffset GetUtcNow() => Now;
}

internal sealed class TemporaryDirectory : IDisposable
{
    /// <summary>
    /// Each instance creates a new, uniquely named folder under the system temp path, and Dispose
    /// removes it with everything inside.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("foundation-tests-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
