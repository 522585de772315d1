using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Taldevan.Desktop.Features.Updates.Services;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Sends one JSON request with the caller's bearer token to the desktop backend and reads the JSON
/// reply. A failed status becomes the exception the error factory builds from the status and body.
/// </summary>
internal sealed class DesktopBackendJsonClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly Func<HttpStatusCode, string, Exception> _errorFactory;

    public DesktopBackendJsonClient(HttpClient httpClient, Func<HttpStatusCode, string, Exception> errorFactory)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _errorFactory = errorFactory;
    }

    public static HttpClient CreateHttpClient(Uri backendBaseUri) => DesktopBackendHttpClient.Create(backendBaseUri);

    /// <summary>
    /// Disposes the HttpClient it was given; repeated calls are harmless.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();

    public async Task<TResponse> SendAsync<TResponse>(
        HttpMethod method,
        string path,
        string accessToken,
        object? body,
        CancellationToken cancellationToken)
    {
        using var response = await SendCoreAsync(method, path, accessToken, body, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<TResponse>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw _errorFactory(response.StatusCode, "The backend returned an empty response.");
    }

    public async Task SendAsync(
        HttpMethod method,
        string path,
        string accessToken,
        object? body,
        CancellationToken cancellationToken)
    {
        using var response = await SendCoreAsync(method, path, accessToken, body, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns as soon as the headers of a successful reply arrive; the caller reads the body as it
    /// streams in and disposes the response.
    /// </summary>
    public Task<HttpResponseMessage> OpenStreamAsync(
        HttpMethod method,
        string path,
        string accessToken,
        object? body,
        CancellationToken cancellationToken)
        => SendCoreAsync(method, path, accessToken, body, cancellationToken, HttpCompletionOption.ResponseHeadersRead);

    private async Task<HttpResponseMessage> SendCoreAsync(
        HttpMethod method,
        string path,
        string accessToken,
        object? body,
        CancellationToken cancellationToken,
        HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
    {
        using var request = new HttpRequestMessage(method, path);
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        }

        var response = await _httpClient.SendAsync(request, completionOption, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        using (response)
        {
            var detail = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            throw _errorFactory(response.StatusCode, detail);
        }
    }
}
