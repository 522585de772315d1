using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Sends LLM spans to the backend's observability ledger (POST api/observability/llm-spans).
/// </summary>
public sealed class DesktopLlmObservabilityClient : IDesktopLlmObservabilityClient, IDisposable
{
    internal const string SpansPath = "api/observability/llm-spans";

    private readonly DesktopBackendJsonClient _client;

    public DesktopLlmObservabilityClient(Uri backendBaseUri)
        : this(DesktopBackendJsonClient.CreateHttpClient(backendBaseUri))
    {
    }

    public DesktopLlmObservabilityClient(HttpClient httpClient)
    {
        _client = new DesktopBackendJsonClient(
            httpClient,
            static (statusCode, detail) => new HttpRequestException(
                $"LLM span upload failed ({(int)statusCode}): {detail}",
                null,
                statusCode));
    }

    public Task TrackAsync(
        string accessToken,
        LlmObservabilitySpanRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The reply body is ignored. Success completes with no value.
        return _client.SendAsync(HttpMethod.Post, SpansPath, accessToken, request, cancellationToken);
    }

    /// <summary>
    /// This also disposes the HttpClient, including one the caller passed in.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
