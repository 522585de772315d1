using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Taldevan.Desktop.Features.Billing.Models;
using Taldevan.Desktop.Features.Updates.Services;

namespace Taldevan.Desktop.Features.Billing.Services;

/// <summary>
/// Reads the plan and the signed-in user's subscription from the backend and opens checkout
/// sessions. Every answer about premium comes from the backend; this client grants nothing itself.
/// </summary>
public sealed class DesktopBillingClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private bool _disposed;

    public DesktopBillingClient(Uri backendBaseUri)
        : this(backendBaseUri, handler: null)
    {
    }

    public DesktopBillingClient(Uri backendBaseUri, HttpMessageHandler? handler)
    {
        _httpClient = DesktopBackendHttpClient.Create(backendBaseUri, handler);
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    public async Task<DesktopBillingPlan> GetPlanAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync("api/billing/plan", cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "料金プランの取得に失敗しました", cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<DesktopBillingPlan>(JsonOptions, cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidOperationException("料金プランのレスポンスが空です。");
    }

    public async Task<DesktopBillingSubscription> GetSubscriptionAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/billing/subscription");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "課金状態の取得に失敗しました", cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<DesktopBillingSubscription>(JsonOptions, cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidOperationException("課金状態のレスポンスが空です。");
    }

    /// <summary>
    /// Only an absolute https URL from the backend is returned, so the browser never opens
    /// anything else.
    /// </summary>
    public async Task<Uri> CreateCheckoutSessionAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/billing/checkout-session");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, "決済セッションの作成に失敗しました", cancellationToken).ConfigureAwait(false);
        var session = await response.Content.ReadFromJsonAsync<DesktopBillingCheckoutSession>(JsonOptions, cancellationToken)
            .ConfigureAwait(false);
        if (!Uri.TryCreate(session?.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("決済ページのURLが不正です。");
        }

        return url;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _httpClient.Dispose();
    }

    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        string message,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        var detail = string.IsNullOrWhiteSpace(body)
            ? $"{(int)response.StatusCode} {response.ReasonPhrase}"
            : body;
        throw new HttpRequestException($"{message}: {detail}", null, response.StatusCode);
    }
}
