/*
 * Holds an endpoint string, an optional standard-output reader and standard-input writer, and
 * flags that classify the endpoint as stdio or WebSocket.
 */
using System.Text.Json;
using System.Threading.Channels;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record CodexAppServerConnection(
    string Endpoint,
    TextReader? StandardOutput = null,
    TextWriter? StandardInput = null)
{
    public bool IsStdio => string.Equals(Endpoint, "stdio://", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Checks the prefix only, so any other scheme leaves both flags false.
    /// </summary>
    public bool IsWebSocket => Endpoint.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)
                              || Endpoint.StartsWith("wss://", StringComparison.OrdinalIgnoreCase);
}
