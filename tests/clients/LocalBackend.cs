using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Taldevan.Tests.Clients;

/// <summary>
/// A backend on 127.0.0.1 that answers every request with one fixed reply (or one per path) and keeps what it got.
/// </summary>
internal sealed class LocalBackend : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _serving;

    public LocalBackend(int status, string body, string contentType = "application/json")
        : this(_ => (status, Encoding.UTF8.GetBytes(body), contentType))
    {
    }

    /// <summary>
    /// Answers each request with the reply chosen for its path.
    /// </summary>
    public LocalBackend(Func<string, (int Status, byte[] Body, string ContentType)> reply)
    {
        BaseUri = new Uri($"http://127.0.0.1:{FreePort()}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        _serving = ServeAsync(reply);
    }

    public Uri BaseUri { get; }

    /// <summary>A port on 127.0.0.1 that was free a moment ago.</summary>
    public static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public List<ReceivedRequest> Requests { get; } = [];

    private async Task ServeAsync(Func<string, (int Status, byte[] Body, string ContentType)> reply)
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            lock (Requests)
            {
                Requests.Add(new ReceivedRequest(
                    context.Request.HttpMethod,
                    context.Request.Url!.PathAndQuery,
                    context.Request.Headers["Authorization"],
                    context.Request.Headers["X-Daldalix-Desktop-Version"],
                    reader.ReadToEnd()));
            }

            var (status, bytes, contentType) = reply(context.Request.Url!.AbsolutePath);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    // Close alone: a Close after Stop looks the port up again and binds it anew, which fails
    // when another test has taken that port in the meantime.
    public void Dispose() => _listener.Close();
}

internal sealed record ReceivedRequest(string Method, string Path, string? Authorization, string? Version, string Body);
