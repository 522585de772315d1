/*
 * Fetches a remote markdown image URI through a given pinned IP address with a connect timeout.
 */
using System.Net;
using System.Net.Http;

namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal interface IWorkerMarkdownRemoteTransport
{
    Task<WorkerMarkdownRemoteResponse> GetAsync(
        Uri uri,
        IPAddress pinnedAddress,
        TimeSpan connectTimeout,
        CancellationToken cancellationToken);
}
