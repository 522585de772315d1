/*
 * Checks that the app-server client reassembles a WebSocket text message whose UTF-8 bytes are
 * split across two frames before parsing it. An HttpListener on a free local port plays the
 * server. The connect call starts before the listener accepts, so the upgrade request is there to
 * accept. The client's NotificationReceived event completes a TaskCompletionSource that the test
 * awaits for up to ten seconds.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Tests.Clients;

namespace Taldevan.Tests.CodexAgent;

public sealed class CodexAppServerClientTests
{
    [Fact]
    public async Task WebSocket_DecodesACharacterSplitAcrossTwoFrames()
    {
        var endpoint = $"127.0.0.1:{LocalBackend.FreePort()}/";
        using var listener = new HttpListener { Prefixes = { "http://" + endpoint } };
        listener.Start();
        await using var client = new CodexAppServerClient();
        var received = new TaskCompletionSource<JsonElement>();
        client.NotificationReceived += message => received.TrySetResult(message);

        var connect = client.ConnectAsync("ws://" + endpoint, CancellationToken.None);
        var socket = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
        await connect;
        var bytes = Encoding.UTF8.GetBytes("{\"method\":\"item/agentMessage/delta\",\"params\":{\"delta\":\"こんにちは\"}}");
        // The JSON before the delta is ASCII, so the first 0xE3 byte starts the first Japanese
        // character; cutting one byte past it leaves that character incomplete at the end of the
        // first frame.
        var split = Array.IndexOf(bytes, (byte)0xE3) + 1;
        await socket.SendAsync(bytes.AsMemory(0, split), WebSocketMessageType.Text, false, CancellationToken.None);
        await socket.SendAsync(bytes.AsMemory(split), WebSocketMessageType.Text, true, CancellationToken.None);

        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("こんにちは", message.GetProperty("params").GetProperty("delta").GetString());
    }
}
