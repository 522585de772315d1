/*
 * Verifies that a model-context load whose source is a file URI reaches the renderer as a loadVrm
 * command whose assetUrl serves the file's content over HTTP. This exercises the branch of
 * TryEnqueueLoadVrm that takes a file URI's local path and registers it with the asset server.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Motion.Services;

namespace Taldevan.Tests.Renderer;

public sealed class RendererVrmLoadSourceTests
{
    private const CharacterRendererTarget Desktop = CharacterRendererTarget.Desktop;

    [Fact]
    public async Task AFileUriSourceIsServedFromItsLocalPath()
    {
        await using var session = new CharacterRendererSession();
        var playback = new MotionPlaybackController(new MotionPlaybackService(session), new MotionAssetCatalog());
        await using var body = new BodyMotionOrchestrator(session, playback);
        using var host = new RendererModelContextHost(session, new RendererMotionSourceActivationService(playback, body));
        await session.StartAsync(CancellationToken.None);
        var sent = new List<JsonElement>();
        // Sent JSON is captured here instead of going to a renderer. Clone keeps each element
        // usable after its JsonDocument is gone.
        session.SetRendererDispatchForTesting(Desktop, json =>
        {
            sent.Add(JsonDocument.Parse(json).RootElement.Clone());
            return Task.FromResult(true);
        });
        // The temp file has a unique name, and its text, glTF, is what the asset URL must return.
        var vrm = Path.Combine(Path.GetTempPath(), "vrm-source-" + Guid.NewGuid().ToString("N") + ".vrm");
        await File.WriteAllTextAsync(vrm, "glTF");
        try
        {
            Assert.True(session.TryGetCurrentOwnerLease(Desktop, out var lease));
            session.HandleRendererEventForTesting(Desktop, """{"type":"ready"}""");

            Assert.True(host.Publish(new RendererModelContextPublishRequest(lease, "c1", new VrmIdentity(null, vrm),
                new VrmLoadSpec(new Uri(vrm).AbsoluteUri, Path.GetFileName(vrm), null),
                new RendererMotionSourceSnapshot("c1", Path.GetTempPath(), []))));
            await session.FlushPendingCommandsForTestingAsync(Desktop);
            var load = sent.Last(command => command.GetProperty("type").GetString() == "loadVrm");

            using var client = new HttpClient();
            // Fetching the assetUrl shows that the path was registered with the running asset
            // server, rather than passed on as the file URI itself.
            Assert.Equal("glTF", await client.GetStringAsync(load.GetProperty("assetUrl").GetString()));
        }
        finally
        {
            File.Delete(vrm);
        }
    }
}
