using Taldevan.Shared.BackendDesktop.Memory;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Character memory through the desktop backend, under api/characters/{characterId}/memory.
/// </summary>
public sealed class DesktopMemoryClient : IDesktopMemoryClient, IDisposable
{
    private readonly DesktopBackendJsonClient _client;

    /// <summary>
    /// This overload builds its own HttpClient for the base URI through the JSON client's factory.
    /// </summary>
    public DesktopMemoryClient(Uri backendBaseUri)
        : this(DesktopBackendJsonClient.CreateHttpClient(backendBaseUri))
    {
    }

    public DesktopMemoryClient(HttpClient httpClient)
    {
        // Failures are turned into an HttpRequestException that carries the numeric status in its
        // message and on StatusCode, so callers can branch on StatusCode without parsing the text.
        _client = new DesktopBackendJsonClient(
            httpClient,
            static (statusCode, detail) => new HttpRequestException(
                $"Memory request failed ({(int)statusCode}): {detail}",
                null,
                statusCode));
    }

    public Task<MemoryContextResponse> ComposeContextAsync(
        string accessToken,
        Guid characterId,
        MemoryContextRequest request,
        CancellationToken cancellationToken)
        => _client.SendAsync<MemoryContextResponse>(
            HttpMethod.Post,
            MemoryPath(characterId, "context"),
            accessToken,
            request,
            cancellationToken);

    public Task EnqueueTurnsAsync(
        string accessToken,
        Guid characterId,
        MemoryTurnsRequest request,
        CancellationToken cancellationToken)
        => _client.SendAsync(
            HttpMethod.Post,
            MemoryPath(characterId, "turns"),
            accessToken,
            request,
            cancellationToken);

    public Task<MemorySettingsResponse> GetSettingsAsync(
        string accessToken,
        Guid characterId,
        CancellationToken cancellationToken)
        => _client.SendAsync<MemorySettingsResponse>(
            HttpMethod.Get,
            MemoryPath(characterId, "settings"),
            accessToken,
            body: null,
            cancellationToken);

    public Task<MemorySettingsResponse> PutSettingsAsync(
        string accessToken,
        Guid characterId,
        MemorySettingsUpsertRequest request,
        CancellationToken cancellationToken)
        => _client.SendAsync<MemorySettingsResponse>(
            HttpMethod.Put,
            MemoryPath(characterId, "settings"),
            accessToken,
            request,
            cancellationToken);

    /// <summary>
    /// The D format writes the id as hyphenated 8-4-4-4-12 hex groups, so resource "settings" gives
    /// api/characters/{id}/memory/settings.
    /// </summary>
    internal static string MemoryPath(Guid characterId, string resource)
        => $"api/characters/{characterId:D}/memory/{resource}";

    /// <summary>
    /// Disposing this client disposes the JSON client that wraps the HttpClient.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
