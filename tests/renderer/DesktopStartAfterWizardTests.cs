/*
 * Checks that a new publish still loads the VRM and ends in exactly one accepted terminal outcome.
 * This holds even after the desktop renderer page has reported ready twice, with body motion
 * deactivated and the active model context cleared in between. The session, playback, orchestrator
 * and model-context host are joined by hand. Outgoing commands are captured as JSON, and renderer
 * events are fed back through the session.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Motion.Services;

namespace Taldevan.Tests.Renderer;

public sealed class DesktopStartAfterWizardTests
{
    private const CharacterRendererTarget Desktop = CharacterRendererTarget.Desktop;

    [Fact]
    public async Task StartAfterASecondDisplayClose_TakesOverTheRecoveryOfTheClosedPage()
    {
        // The session, motion and model-context host joined as DesktopRuntimeServices joins them.
        var session = new CharacterRendererSession();
        var playback = new MotionPlaybackController(new MotionPlaybackService(session), new MotionAssetCatalog());
        await using var body = new BodyMotionOrchestrator(session, playback);
        using var host = new RendererModelContextHost(session, new RendererMotionSourceActivationService(playback, body));
        session.SetAssetServerBaseUriForTesting(new Uri("http://127.0.0.1:1/"));
        var sent = new List<JsonElement>();
        session.SetRendererDispatchForTesting(Desktop, json =>
        {
            // Each root element is cloned so it stays readable independently of the parsed
            // document it came from.
            sent.Add(JsonDocument.Parse(json).RootElement.Clone());
            return Task.FromResult(true);
        });
        var terminals = new List<RendererLoadTerminalOutcome>();
        host.TerminalObserved += terminal => terminals.Add(terminal.Outcome);
        void Renderer(string json) => session.HandleRendererEventForTesting(Desktop, json);
        // The desktop target already has an owner lease, which the clear and the publish below
        // both use.
        Assert.True(session.TryGetCurrentOwnerLease(Desktop, out var lease));
        var vrm = Path.Combine(Path.GetTempPath(), "aoi.vrm");

        Renderer("""{"type":"ready"}""");
        // The page goes away with the display (its endpoint resets), and opening the wizard closes
        // the display a second time.
        Renderer("""{"type":"ready"}""");
        body.DeactivateTarget(Desktop);
        host.ClearActiveModelContext(lease);

        Assert.True(host.Publish(new RendererModelContextPublishRequest(lease, "c1", new VrmIdentity(null, vrm),
            VrmLoadSpec.FromExpressionMap(vrm, "aoi.vrm", null), new RendererMotionSourceSnapshot("c1", Path.GetTempPath(), []))));
        Renderer("""{"type":"ready"}""");
        await session.FlushPendingCommandsForTestingAsync(Desktop);
        // The latest loadVrm command's request id is echoed back in the loaded state so the host
        // can match the load to its publish.
        var load = sent.Last(command => command.GetProperty("type").GetString() == "loadVrm");
        Renderer($$"""{"type":"vrmLoadState","requestId":"{{load.GetProperty("requestId").GetString()}}","fileName":"aoi.vrm","state":"loaded"}""");

        // Exactly one terminal is expected, and it must be the accepted current-desired-ready
        // outcome.
        Assert.Equal([RendererLoadTerminalOutcome.AcceptedCurrentDesiredReady], terminals);
    }
}
