/*
 * Checks how the renderer session handles pointer input for a target. Each update replaces any
 * queued setPointerState with a newer sample revision. Hit events are accepted only for the latest
 * sample and a newer hit revision, and an accepted hit goes stale once another sample is sent. The
 * tests also cover refusal for a target without an owner, rejection of a negative frame revision,
 * and clicks being queued one per call.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Tests.Renderer;

public sealed class RendererPointerStateTests
{
    private const CharacterRendererTarget Desktop = CharacterRendererTarget.Desktop;

    /// <summary>
    /// Parses every queued command for the desktop target and keeps those of the given type, in
    /// queue order.
    /// </summary>
    private static JsonElement[] Pending(CharacterRendererSession session, string type) =>
        session.GetPendingCommandsForTesting(Desktop)
            .Select(json => JsonDocument.Parse(json).RootElement)
            .Where(command => command.GetProperty("type").GetString() == type)
            .ToArray();

    /// <summary>
    /// Builds a pointerHitState event reporting a hit with the given hit, sample and frame
    /// revisions.
    /// </summary>
    private static string HitJson(long hitRevision, long sampleRevision, long frameRevision) =>
        $$"""{"type":"pointerHitState","hit":true,"pointerHitRevision":{{hitRevision}},"pointerSampleRevision":{{sampleRevision}},"frameRevision":{{frameRevision}}}""";

    [Fact]
    public void OnlyAHitForTheLatestSampleIsAcceptedAndCarriesItsScreenPosition()
    {
        var session = new CharacterRendererSession();
        var hits = new List<RendererPointerHitStateEvent>();
        session.PointerHitStateChanged += hits.Add;

        // Two updates for frame 3: samples are numbered from one, so the second one is revision 2,
        // and its last two arguments are the screen coordinates later copied onto the accepted
        // hit.
        Assert.True(session.UpdatePointerState(Desktop, 0.5, 0.5, true, 3, 100, 200));
        Assert.True(session.UpdatePointerState(Desktop, 0.6, 0.5, true, 3, 110, 200));

        // The newer sample replaced the queued one.
        var command = Assert.Single(Pending(session, "setPointerState"));
        Assert.Equal(2, command.GetProperty("pointerSampleRevision").GetInt64());
        Assert.Equal(3, command.GetProperty("frameRevision").GetInt64());
        Assert.Equal(0.6, command.GetProperty("x").GetDouble());

        // Sample 1 was replaced, so a hit for it is ignored; the hit for sample 2 is accepted and
        // carries the screen position 110, 200 from the second update.
        session.HandleRendererEventForTesting(Desktop, HitJson(1, 1, 3));
        Assert.Empty(hits);

        session.HandleRendererEventForTesting(Desktop, HitJson(2, 2, 3));
        var hit = Assert.Single(hits);
        Assert.True(hit.Hit);
        Assert.Equal(110, hit.PointerScreenX);
        Assert.Equal(200, hit.PointerScreenY);
        Assert.True(session.IsCurrentRendererPointerHitInput(hit));

        // A later sample makes the accepted hit stale.
        session.UpdatePointerState(Desktop, 0.7, 0.5, true, 3, 120, 200);
        Assert.False(session.IsCurrentRendererPointerHitInput(hit));
    }

    [Fact]
    public void ARepeatedHitRevisionForTheCurrentSampleIsDropped()
    {
        var session = new CharacterRendererSession();
        var hits = new List<RendererPointerHitStateEvent>();
        session.PointerHitStateChanged += hits.Add;
        session.UpdatePointerState(Desktop, 0.5, 0.5, true, 0, 100, 200);

        // Hit revision 5 is accepted once; repeating 5 and then sending the lower 4 for the same
        // sample leave the list unchanged.
        session.HandleRendererEventForTesting(Desktop, HitJson(5, 1, 0));
        session.HandleRendererEventForTesting(Desktop, HitJson(5, 1, 0));
        session.HandleRendererEventForTesting(Desktop, HitJson(4, 1, 0));

        Assert.Single(hits);
    }

    [Fact]
    public void PointerStateIsNotSentForATargetWithoutAnOwner()
    {
        var session = new CharacterRendererSession();

        // A fresh session has no owner for the Wizard target, so the update is refused and nothing
        // is queued.
        Assert.False(session.UpdatePointerState(CharacterRendererTarget.Wizard, 0.5, 0.5, true, 0));
        Assert.Empty(session.GetPendingCommandsForTesting(CharacterRendererTarget.Wizard));
    }

    [Fact]
    public void NegativeFrameRevisionIsRejected()
    {
        var session = new CharacterRendererSession();

        Assert.Throws<ArgumentOutOfRangeException>(
            () => session.UpdatePointerState(Desktop, 0.5, 0.5, true, -1));
    }

    [Fact]
    public void ForwardedClickIsQueuedWithItsPositionAndFrame()
    {
        var session = new CharacterRendererSession();

        // Unlike pointer updates, two clicks for the same frame are both kept, in call order.
        session.ForwardGlobalClick(Desktop, 0.25, 0.75, 4);
        session.ForwardGlobalClick(Desktop, 0.3, 0.75, 4);

        var clicks = Pending(session, "globalClick");
        Assert.Equal(2, clicks.Length);
        Assert.Equal(0.25, clicks[0].GetProperty("x").GetDouble());
        Assert.Equal(0.75, clicks[0].GetProperty("y").GetDouble());
        Assert.Equal(4, clicks[0].GetProperty("frameRevision").GetInt64());
    }
}
