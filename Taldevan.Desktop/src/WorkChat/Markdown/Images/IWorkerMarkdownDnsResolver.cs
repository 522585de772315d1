/*
 * Resolves a host name to IP addresses for markdown image loading, with cancellation.
 */
using System.Net;
using System.Net.Http;
using Avalonia.Media.Imaging;
using Taldevan.Desktop.Features.Vrm.Services;

namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal interface IWorkerMarkdownDnsResolver
{
    Task<IPAddress[]> ResolveAsync(string host, CancellationToken cancellationToken);
}
