/*
 * Exercises a tracker that turns presentation and window-visibility signals into display-session
 * start and stop transitions. The same tests cover the JSON lease file the tracker keeps on disk
 * while a session is active. Each test has its own temp directory, deleted on dispose, and a
 * settable clock so that durations come out exact. An optional account scope decides which tracker
 * may recover a lease left by an earlier run.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Tests.Renderer;

public sealed class CharacterDisplaySessionTests : IDisposable
{
    /// <summary>
    /// A GUID in the folder name keeps test instances apart; xUnit creates a new instance per test,
    /// so each test gets its own folder.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "renderer-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A fixed start time that tests advance by hand; only the differences between readings matter.
    /// </summary>
    private DateTimeOffset _now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    private string LeasePath => Path.Combine(_directory, "active-character-display.json");

    public void Dispose()
    {
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    /// <summary>
    /// The clock is read through a delegate, so moving _now after the tracker is created changes
    /// the tracker's later readings.
    /// </summary>
    private CharacterDisplaySessionTracker CreateTracker(string? accountScope = null) =>
        new(new CharacterDisplaySessionLeaseStore(LeasePath), () => _now, () => accountScope);

    [Fact]
    public void SessionStartsOnlyOnceRenderAndVisibleWindowBothArrive()
    {
        var tracker = CreateTracker();
        tracker.PrepareNextPresentation(CharacterDisplayStartReasons.Library);
        tracker.RegisterLoadStarted("load-1");

        // Presenting while the window is not yet visible yields the shared Empty transition; the
        // session starts only when visibility turns true, and the lease file then holds the same
        // session id.
        Assert.Same(CharacterDisplaySessionTransition.Empty, tracker.MarkPresented("load-1"));
        var transition = tracker.SetWindowVisible(true);

        Assert.Null(transition.Stopped);
        Assert.Equal(CharacterDisplayStartReasons.Library, transition.Started!.StartReason);
        Assert.True(tracker.HasActiveSession);
        Assert.Equal(transition.Started.DisplaySessionId, new CharacterDisplaySessionLeaseStore(LeasePath).Read()!.DisplaySessionId);
    }

    [Fact]
    public void RenderOfSupersededRequestIsIgnored()
    {
        var tracker = CreateTracker();
        tracker.SetWindowVisible(true);
        tracker.PrepareNextPresentation(CharacterDisplayStartReasons.Restored);
        tracker.RegisterLoadStarted("old");
        // Registering "new" supersedes "old", so presenting "old" is ignored and only "new" starts
        // a session.
        tracker.RegisterLoadStarted("new");

        Assert.Same(CharacterDisplaySessionTransition.Empty, tracker.MarkPresented("old"));
        Assert.NotNull(tracker.MarkPresented("new").Started);
    }

    [Fact]
    public void PresentingAnotherCharacterStopsAndStartsAsCharacterSwitched()
    {
        var tracker = CreateTracker();
        tracker.SetWindowVisible(true);
        tracker.PrepareNextPresentation(CharacterDisplayStartReasons.Library);
        tracker.RegisterLoadStarted("first");
        var first = tracker.MarkPresented("first").Started!;

        // Five minutes is 300,000 ms, which the stop reports exactly and which lands in the
        // five-to-thirty-minute bucket, so that bucket includes its lower bound.
        _now = _now.AddMinutes(5);
        tracker.PrepareNextPresentation(CharacterDisplayStartReasons.Library);
        tracker.RegisterLoadStarted("second");
        var transition = tracker.MarkPresented("second");

        Assert.Equal(first.DisplaySessionId, transition.Stopped!.DisplaySessionId);
        Assert.Equal(CharacterDisplayStopReasons.CharacterSwitched, transition.Stopped.StopReason);
        Assert.Equal(300_000, transition.Stopped.DurationMilliseconds);
        Assert.Equal(CharacterDisplayDurationBuckets.FiveToThirtyMinutes, transition.Stopped.DurationBucket);
        Assert.Equal(CharacterDisplayStartReasons.CharacterSwitched, transition.Started!.StartReason);
    }

    [Fact]
    public void HidingTheWindowStopsTheSessionButKeepsTheLeaseUntilAcknowledged()
    {
        var tracker = CreateTracker();
        tracker.SetWindowVisible(true);
        tracker.PrepareNextPresentation(CharacterDisplayStartReasons.Library);
        tracker.RegisterLoadStarted("load");
        tracker.MarkPresented("load");

        var stopped = tracker.SetWindowVisible(false).Stopped!;

        Assert.Equal(CharacterDisplayStopReasons.WindowClosed, stopped.StopReason);
        // Stopping leaves the lease file in place; an acknowledgement with an unrelated id keeps
        // it, and only the stopped session's own id removes it.
        Assert.True(File.Exists(LeasePath));
        tracker.AcknowledgeStoppedPersisted(Guid.NewGuid().ToString("D"));
        Assert.True(File.Exists(LeasePath));
        tracker.AcknowledgeStoppedPersisted(stopped.DisplaySessionId);
        Assert.False(File.Exists(LeasePath));
    }

    [Fact]
    public void LeaseOfPreviousRunIsReportedAsAbnormalExitOnlyForItsAccount()
    {
        var sessionId = Guid.NewGuid().ToString("D");
        new CharacterDisplaySessionLeaseStore(LeasePath).Write(sessionId, _now, "account-a");

        // A lease written for account-a is ignored by a tracker scoped to account-b, which returns
        // Empty; account-a's tracker reports it as an abnormal exit without a known duration.
        Assert.Same(CharacterDisplaySessionTransition.Empty, CreateTracker("account-b").RecoverPreviousAbnormalExit());
        var stopped = CreateTracker("account-a").RecoverPreviousAbnormalExit().Stopped!;

        Assert.Equal(sessionId, stopped.DisplaySessionId);
        Assert.Equal(CharacterDisplayStopReasons.AbnormalExit, stopped.StopReason);
        Assert.False(stopped.DurationKnown);
    }

    [Fact]
    public void CrashTakesTheLeaseAndMeasuresFromItsStart()
    {
        var sessionId = Guid.NewGuid().ToString("D");
        new CharacterDisplaySessionLeaseStore(LeasePath).Write(sessionId, _now);

        // Three hours after the lease's start falls in the two-to-eight-hour bucket, and taking
        // the lease deletes the file.
        var stopped = CreateTracker().TakeLeaseForCrash(_now.AddHours(3)).Stopped!;

        Assert.Equal(CharacterDisplayStopReasons.Crash, stopped.StopReason);
        Assert.Equal(CharacterDisplayDurationBuckets.TwoToEightHours, stopped.DurationBucket);
        Assert.False(File.Exists(LeasePath));
    }

    [Fact]
    public void InvalidLeaseIsNeitherReadNorKeptWhenTaken()
    {
        Directory.CreateDirectory(_directory);
        // The session id is not a GUID, so Read returns null, and Take also returns null but still
        // deletes the file.
        File.WriteAllText(LeasePath, """{"schemaVersion":1,"displaySessionId":"not-a-guid","startedAt":"2026-01-01T00:00:00Z"}""");
        var store = new CharacterDisplaySessionLeaseStore(LeasePath);

        Assert.Null(store.Read());
        Assert.Null(store.Take());
        Assert.False(File.Exists(LeasePath));
    }

    [Fact]
    public void UnknownStartReasonIsRejected()
    {
        // The plain word "Library" is rejected even though a Library reason exists, so the
        // constant's value differs from that word and callers must pass the constant itself.
        Assert.Throws<ArgumentOutOfRangeException>(() => CreateTracker().PrepareNextPresentation("Library"));
    }
}
