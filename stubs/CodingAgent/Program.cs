// Stand-in for the coding-agent CLIs that the desktop program starts (../../../shared/STANDINS.md):
//   codex app-server --listen stdio://|ws://HOST:PORT   (JSON-RPC; ws:// also serves GET /readyz)
//   copilot --acp --stdio                               (ACP over stdio)
//   opencode acp                                        (ACP over stdio)
// The wrapper scripts beside this project (codex, copilot, opencode) run it under those names.
// It is not a real agent: each turn only writes its prompt into a note in the workspace.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Taldevan.Stubs.CodingAgent;

var utf8 = new UTF8Encoding(false);
if (args is ["app-server", "--listen", var endpoint])
{
    if (endpoint.Equals("stdio://", StringComparison.OrdinalIgnoreCase))
    {
        var writer = StdoutWriter();
        await RunLinesAsync(new CodexAppServer(writer).HandleAsync);
        return 0;
    }

    if (Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && uri.Scheme == "ws")
    {
        await ServeWebSocketAsync(uri);
        return 0;
    }
}
else if (args is ["--acp", "--stdio"] or ["acp"])
{
    await RunLinesAsync(new AcpAgent(args[0] == "acp" ? "opencode" : "copilot", StdoutWriter()).HandleAsync);
    return 0;
}

Console.Error.WriteLine("usage: codex app-server --listen stdio://|ws://127.0.0.1:PORT | copilot --acp --stdio | opencode acp");
return 2;

Func<string, Task> StdoutWriter()
{
    var stdout = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true };
    return async line => await stdout.WriteLineAsync(line);
}

// One JSON-RPC message a line on stdin; each is handled in order, until stdin closes.
async Task RunLinesAsync(Func<string, Task> handle)
{
    using var stdin = new StreamReader(Console.OpenStandardInput(), utf8);
    while (await stdin.ReadLineAsync() is { } line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            continue;
        }

        try
        {
            await handle(line);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("coding-agent-stub: " + exception.Message);
        }
    }
}

// ws://HOST:PORT: GET /readyz answers 200; a WebSocket upgrade gets its own app server, one
// JSON-RPC message a text frame.
async Task ServeWebSocketAsync(Uri uri)
{
    using var listener = new HttpListener();
    listener.Prefixes.Add($"http://{uri.Host}:{uri.Port}/");
    listener.Start();
    while (true)
    {
        var context = await listener.GetContextAsync();
        if (context.Request.IsWebSocketRequest)
        {
            _ = ServeSocketAsync((await context.AcceptWebSocketAsync(null)).WebSocket);
            continue;
        }

        context.Response.StatusCode = context.Request.Url?.AbsolutePath == "/readyz" ? 200 : 404;
        context.Response.Close();
    }
}

async Task ServeSocketAsync(WebSocket socket)
{
    var server = new CodexAppServer(text => socket.SendAsync(utf8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None));
    var buffer = new byte[64 * 1024];
    var message = new MemoryStream();
    while (socket.State == WebSocketState.Open)
    {
        var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close)
        {
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", CancellationToken.None);
            return;
        }

        message.Write(buffer, 0, result.Count);
        if (result.EndOfMessage)
        {
            await server.HandleAsync(utf8.GetString(message.ToArray()));
            message.SetLength(0);
        }
    }
}
