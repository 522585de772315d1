/*
 * Builds a preview renderer session with an activated owner lease and a restored normal state, and
 * routes its outgoing commands to an in-memory recorder. A motion playback controller and a body
 * motion orchestrator are joined to that session over one catalog waiting motion written to a
 * temporary folder. Tests drive the harness by feeding renderer playback events through Report and
 * by waiting for the nth recorded playMotion with NextPlayedAsync. StartBaseAsync runs the fixed
 * opening sequence of entry and then base. The recorded list is guarded by a lock because both the
 * dispatch callback and NextPlayedAsync touch it.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Tests.Desktop;

namespace Taldevan.Tests.PreviewMotion;

/// <summary>
/// The preview renderer session and the body motion orchestrator joined as the editor's preview joins
/// them, over one catalog waiting motion, with the renderer's playMotion commands recorded.
/// </summary>
internal sealed class PreviewMotionHarness : IAsyncDisposable
{
    private const CharacterRendererTarget Preview = CharacterRendererTarget.Preview;
    /// <summary>
    /// Holds the playback id and issuance revision of each playMotion command in dispatch order;
    /// NextPlayedAsync indexes it starting from one.
    /// </summary>
    private readonly List<(string Id, string Revision)> _played = [];

    public PreviewMotionHarness()
    {
        Session.SetAssetServerBaseUriForTesting(new Uri("http://127.0.0.1:1/"));
        Lease = Session.AcquirePreviewOwnerForPage().Lease;
        Session.CompleteOwnerActivation(Lease);
        var endpoint = Session.GetEndpointLifecycleForTesting(Preview).Generation;
        var identity = new ModelIntentIdentity("c1", new VrmIdentity(null, "/aoi.vrm"), 1);
        // The proof is built from the lease generation, the current endpoint generation and the
        // model identity, with both trailing values at zero. The same lease, endpoint and identity
        // are registered as the expected resident context just before normal is restored with this
        // proof.
        Proof = new RendererResidentContextProof(Lease.Generation.Value, endpoint.Value, identity, 0, 0);
        Session.RegisterPreviewResidentContextExpectation(Lease, endpoint, identity);
        Session.RestorePreviewNormal(Lease, Proof);
        // Every command is acknowledged by returning true; only playMotion commands are recorded,
        // and every other type is parsed and dropped.
        Session.SetRendererDispatchForTesting(Preview, json =>
        {
            using var command = JsonDocument.Parse(json);
            var root = command.RootElement;
            if (root.GetProperty("type").GetString() == "playMotion")
            {
                // Taken under the same lock that NextPlayedAsync uses when it reads the list.
                lock (_played) _played.Add((root.GetProperty("playbackId").GetString()!,
                    root.GetProperty("normalMotionIssuanceRevision").GetString()!));
            }
            return Task.FromResult(true);
        });
        var folder = Directory.CreateTempSubdirectory("motion-preview-").FullName;
        MotionPath = Path.Combine(folder, "motions", "standing", "base", "waiting", "m1.vrma");
        Directory.CreateDirectory(Path.GetDirectoryName(MotionPath)!);
        File.WriteAllBytes(MotionPath, [0]);
        Assignment = new MotionAssignmentSpec(MotionStateKey.StandingBaseWaiting.Value, MotionPlaybackRequestKind.Base,
            new MotionAssetRef("catalog", Path: "motions/standing/base/waiting/m1.vrma", MotionId: Guid.NewGuid()));
        // The catalog is rooted at the same temp folder that the motion source below names as its
        // directory.
        Playback = new MotionPlaybackController(new MotionPlaybackService(Session), new MotionAssetCatalog(folder));
        Playback.SetCharacterMotionSource(Preview, new CharacterMotionSourceView("c1", folder, [Assignment]));
        // The sink and the orchestrator refer to each other, so the sink is created first and
        // given the orchestrator once the orchestrator exists.
        var sink = new StableConvergenceBehindActivationTests.StandingSink();
        Orchestrator = new BodyMotionOrchestrator(Session, Playback,
            new RendererMotionPlayer(Session, Playback.PlaybackTransport), new SystemMotionWatchdogScheduler(), sink);
        sink.Body = Orchestrator;
    }

    public CharacterRendererSession Session { get; } = new();
    public RendererOwnerLease Lease { get; }
    public RendererResidentContextProof Proof { get; }
    public string MotionPath { get; }
    public MotionAssignmentSpec Assignment { get; }
    public MotionPlaybackController Playback { get; }
    public BodyMotionOrchestrator Orchestrator { get; }

    /// <summary>
    /// Feeds a motionPlaybackState event for the given playback id into the session as the preview
    /// renderer would send it; tests use the states playing, completed and canceled.
    /// </summary>
    public void Report(string playbackId, string state) => Session.HandleRendererEventForTesting(Preview,
        $$"""{"type":"motionPlaybackState","requestId":"{{playbackId}}","state":"{{state}}"}""");

    /// <summary>The count-th playMotion the renderer was sent, waiting for it.</summary>
    public async Task<(string Id, string Revision)> NextPlayedAsync(int count)
    {
        // Polls up to 100 times with 50 ms between tries, about five seconds in all, and flushes
        // queued commands each time so they reach the recorder. The count is one-based, so count 3
        // returns _played[2].
        for (var i = 0; i < 100; i++, await Task.Delay(50))
        {
            await Session.FlushPendingCommandsForTestingAsync(Preview);
            lock (_played) if (_played.Count >= count) return _played[count - 1];
        }
        throw new TimeoutException("no motion was played");
    }

    /// <summary>Activates the motion source and plays through the entry into the base; returns the playing base segment.</summary>
    public async Task<(string Id, string Revision)> StartBaseAsync()
    {
        // A fresh id is used for both the begin and complete calls of this one activation.
        var activation = new RendererMotionSourceActivationId(Guid.NewGuid());
        Orchestrator.BeginMotionSourceActivation(Preview, activation, RendererMotionSourceActivationKind.MotionMapOnly, Lease);
        Orchestrator.CompleteMotionSourceActivation(Preview, activation, null);
        // The first playMotion is the entry. Reporting it as playing and then completed leads to a
        // second playMotion, the base segment, which is left playing for the caller.
        var entry = await NextPlayedAsync(1);
        Report(entry.Id, "playing");
        Report(entry.Id, "completed");
        var baseSegment = await NextPlayedAsync(2);
        Report(baseSegment.Id, "playing");
        return baseSegment;
    }

    public ValueTask DisposeAsync() => Orchestrator.DisposeAsync();
}
