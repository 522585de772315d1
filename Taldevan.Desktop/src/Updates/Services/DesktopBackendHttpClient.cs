using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Taldevan.Shared.BackendDesktop.Updates;

namespace Taldevan.Desktop.Features.Updates.Services;

/// <summary>
/// Builds the HttpClient every backend client uses: each request carries the running version, and
/// a "desktop update required" reply hands its policy to the backend's DesktopUpdateContext.
/// </summary>
public static class DesktopBackendHttpClient
{
    public static HttpClient Create(Uri backendBaseUri, HttpMessageHandler? handler = null, string? accessToken = null)
    {
        ArgumentNullException.ThrowIfNull(backendBaseUri);
        var context = DesktopUpdateContext.For(backendBaseUri);
        var client = new HttpClient(new UpdatePolicyHandler(context, handler ?? new HttpClientHandler()))
        {
            BaseAddress = context.BackendUri
        };
        client.DefaultRequestHeaders.TryAddWithoutValidation(DesktopUpdateContract.VersionHeader, context.CurrentVersion);
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        return client;
    }

    private sealed class UpdatePolicyHandler : DelegatingHandler
    {
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        private readonly DesktopUpdateContext _context;

        public UpdatePolicyHandler(DesktopUpdateContext context, HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
            _context = context;
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                // Reading buffers the body, so the caller can still read the same reply.
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    var required = JsonSerializer.Deserialize<DesktopUpdateRequiredResponse>(body, JsonOptions);
                    if (required?.Policy is not null
                        && string.Equals(required.Error, DesktopUpdateContract.RequiredError, StringComparison.Ordinal))
                    {
                        _context.ApplyPolicy(required.Policy);
                    }
                }
                catch (JsonException)
                {
                    // A body that is not the update-required reply leaves the policy unchanged.
                }
            }

            return response;
        }
    }
}
