/*
 * Exercises the VAD settings view model and its microphone test: saved sensitivity reaching the
 * capture request, microphone choice, and the shared coordinator lease on start and stop. It also
 * covers refusal, capture errors, leaving the screen, dispose, save rollback and sealing.
 * In-memory fakes replace the store, dispatcher, device list and capture service. The capture fake
 * records every start and stop and lets a test raise state events by hand.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.VoiceInput.Models;
using Taldevan.Desktop.Features.VoiceInput.Services;
using Taldevan.Desktop.Features.VoiceInput.ViewModels;

namespace Taldevan.Tests.Voice;

public sealed class VadTestTests
{
    private readonly FakeCaptureService _capture = new();
    private readonly MicrophoneCaptureCoordinator _coordinator = new();
    private readonly MemoryVadStore _store = new();
    /// <summary>
    /// These fields are mutable so a test can change the selection and device list before calling
    /// CreateSettings. xUnit builds a new instance for each test, so changes never carry over.
    /// </summary>
    private string? _selectedMicrophone = "usb";
    private IReadOnlyList<MicrophoneDeviceView> _microphones =
        [new("builtin", "内蔵マイク", IsDefault: true), new("usb", "USBマイク")];

    /// <summary>
    /// The selection and the device list are passed as delegates, so the view model reads the
    /// fields when it asks for them, not once here.
    /// </summary>
    private VadSettingsViewModel CreateSettings() => new(
        _store,
        new InlineDispatcher(),
        CancellationToken.None,
        _capture,
        new FakeAudioDevices(() => _microphones),
        _coordinator,
        () => _selectedMicrophone);

    [Fact]
    public async Task SavedStepReachesTheTest_AndStopGivesTheMicrophoneBack()
    {
        using var settings = CreateSettings();
        // Raising sensitivity saves a new step first. The start below must carry that saved value,
        // 0.55, into the capture request.
        await settings.IncreaseSensitivityCommand.ExecuteAsync(null);
        var test = settings.Test;

        await test.StartCommand.ExecuteAsync(null);

        var request = Assert.Single(_capture.Starts);
        Assert.Equal(("usb", VoiceCapturePurpose.VadTest, 0.55), (request.DeviceId, request.Purpose, request.VadProfile.Sensitivity));
        Assert.Equal(MicrophoneCaptureOwnerKind.VadTest, _coordinator.CurrentState.OwnerKind);
        Assert.True(test.IsRecording);
        Assert.False(test.CanStart);

        // A Speaking state for the live session, with speech probability 0.375, drives the
        // detection flag, the confidence text and one waveform sample.
        _capture.Raise(new DesktopVoiceCaptureState(
            _capture.LastSessionId, VoiceCapturePurpose.VadTest, DesktopVoiceCaptureStatus.Speaking, string.Empty, 0.5,
            SpeechProbability: 0.375, WaveformSamples: [new DesktopVoiceWaveformSample(1f, 0.001f)]));
        Assert.True(test.IsSpeechDetected);
        // 0.375 is shown as 38%, so the 37.5 percent value is rounded up, not truncated.
        Assert.Equal("検出の確かさ 38%", test.ConfidenceText);
        Assert.Equal(new VadWaveformSampleView(52d, 0d), Assert.Single(test.WaveformSamples));

        await test.StopCommand.ExecuteAsync(null);

        Assert.Equal((_capture.LastSessionId, VoiceCaptureStopMode.Discard), Assert.Single(_capture.Stops));
        Assert.False(_coordinator.CurrentState.IsAcquired);
        Assert.True(test.CanStart);
    }

    [Theory]
    [InlineData("unplugged", true, "builtin")]
    [InlineData(null, false, "builtin")]
    public async Task Start_UsesTheChosenMicrophoneWhileListed_ElseTheDefault_ElseTheFirst(
        string? selected,
        bool builtinIsDefault,
        string expected)
    {
        _selectedMicrophone = selected;
        _microphones = [new("builtin", "内蔵マイク", builtinIsDefault), new("usb", "USBマイク")];
        using var settings = CreateSettings();

        await settings.Test.StartCommand.ExecuteAsync(null);

        Assert.Equal(expected, Assert.Single(_capture.Starts).DeviceId);
    }

    [Fact]
    public async Task Start_RefusedByTheCaptureService_ShowsItsTextAndReleasesTheLease()
    {
        // The capture service's refusal message is expected verbatim as the state detail.
        _capture.StartFailure = new InvalidOperationException("別の音声収録が実行中です。");
        using var settings = CreateSettings();

        await settings.Test.StartCommand.ExecuteAsync(null);

        Assert.Equal("テストを開始できません", settings.Test.StateTitleText);
        Assert.Equal("別の音声収録が実行中です。", settings.Test.StateDetailText);
        // Whatever coordinator lease the start took must be released after the refusal.
        Assert.False(_coordinator.CurrentState.IsAcquired);
        Assert.True(settings.Test.CanStart);
    }

    [Fact]
    public async Task Start_WhileConversationHoldsTheMicrophone_NeverReachesTheService()
    {
        // The coordinator is held as Conversation with this description, so the start is stopped
        // before the service is called. The description then leads the detail text.
        using var conversation = _coordinator.TryAcquire(MicrophoneCaptureOwnerKind.Conversation, "会話の音声入力");
        using var settings = CreateSettings();

        await settings.Test.StartCommand.ExecuteAsync(null);

        Assert.Empty(_capture.Starts);
        Assert.Equal("マイクは使用中です", settings.Test.StateTitleText);
        Assert.StartsWith("会話の音声入力がマイクを使用中です", settings.Test.StateDetailText);
    }

    [Fact]
    public async Task CaptureError_StopsTheSessionAndTellsWhy()
    {
        using var settings = CreateSettings();
        await settings.Test.StartCommand.ExecuteAsync(null);

        _capture.Raise(new DesktopVoiceCaptureState(
            _capture.LastSessionId, VoiceCapturePurpose.VadTest, DesktopVoiceCaptureStatus.Error, "マイクが切断されました。", 0));
        // The view model reacts to the Error state on its own, not inside an awaited call. The
        // test therefore polls up to 100 times at 20 ms, about two seconds, until a stop appears.
        for (var attempt = 0; attempt < 100 && _capture.Stops.Count == 0; attempt++)
            await Task.Delay(20);
        // A second stop after the automatic one must not call the service again, which the single
        // recorded stop confirms.
        await settings.Test.StopAndDiscardAsync(CancellationToken.None);

        Assert.Single(_capture.Stops);
        Assert.Equal("VADテストでエラーが発生しました", settings.Test.StateTitleText);
        // The detail joins the service's error message with a fixed advice suffix.
        Assert.Equal("マイクが切断されました。VADテストを停止しました。もう一度お試しください。", settings.Test.StateDetailText);
        Assert.False(_coordinator.CurrentState.IsAcquired);
    }

    [Fact]
    public async Task ErrorDuringARefusedStart_DoesNotStopTheNextStart()
    {
        using var settings = CreateSettings();
        _capture.StartFailure = new InvalidOperationException("別の音声収録が実行中です。");
        // An Error state for an unrelated new session is raised during the refused start. It must
        // not be applied to the session opened by the next start.
        _capture.ErrorDuringStart = new DesktopVoiceCaptureState(
            VoiceCaptureSessionId.New(), VoiceCapturePurpose.VadTest, DesktopVoiceCaptureStatus.Error, "音声検出でエラー", 0);
        await settings.Test.StartCommand.ExecuteAsync(null);
        (_capture.StartFailure, _capture.ErrorDuringStart) = (null, null);

        await settings.Test.StartCommand.ExecuteAsync(null);

        Assert.True(settings.Test.IsRecording);
        Assert.Empty(_capture.Stops);
        Assert.Equal(MicrophoneCaptureOwnerKind.VadTest, _coordinator.CurrentState.OwnerKind);
    }

    [Fact]
    public async Task LeaveScreen_StopsTheTest_AndARefusedNavigationAllowsStartAgain()
    {
        using var settings = CreateSettings();
        await settings.Test.StartCommand.ExecuteAsync(null);

        // The navigation callback returns false, refusing the move. The test is stopped anyway and
        // can be started again.
        var left = await settings.Test.LeaveScreenAsync(() => Task.FromResult(false), CancellationToken.None);

        Assert.False(left);
        Assert.Single(_capture.Stops);
        Assert.False(settings.Test.IsRecording);
        Assert.True(settings.Test.CanStart);
    }

    [Fact]
    public async Task Dispose_StopsARunningTestAndSealsTheSettings()
    {
        var settings = CreateSettings();
        await settings.Test.StartCommand.ExecuteAsync(null);

        settings.Dispose();

        Assert.Single(_capture.Stops);
        Assert.False(_coordinator.CurrentState.IsAcquired);
        // After Dispose, even a settings change command fails with ObjectDisposedException.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => settings.IncreasePreRollCommand.ExecuteAsync(null));
    }

    [Fact]
    public async Task FailedSave_RollsBackToTheLastSavedValues()
    {
        using var settings = CreateSettings();
        // The store now faults every save, so the end-silence increase below must be undone in
        // both the displayed value and the current profile.
        _store.Failure = new IOException("disk full");

        await settings.IncreaseEndSilenceCommand.ExecuteAsync(null);

        Assert.Equal(VadSettingsState.Default.EndSilenceMs, settings.EndSilenceMs);
        Assert.Equal(VadSettingsState.Default.EndSilenceMs, settings.CurrentProfile.EndSilenceMs);
        Assert.True(settings.HasSaveError);
        Assert.EndsWith("disk full", settings.StatusMessage);
    }

    [Fact]
    public async Task SealedQueue_RefusesChangesDuringShutdown()
    {
        using var settings = CreateSettings();
        // After sealing, a change command throws InvalidOperationException and nothing reaches the
        // store.
        await settings.SealAndFlushPendingSavesAsync();

        await Assert.ThrowsAsync<InvalidOperationException>(() => settings.DecreaseSensitivityCommand.ExecuteAsync(null));
        Assert.Empty(_store.Saved);
    }

    /// <summary>
    /// Runs each action at once on the calling thread, so view-model updates are visible as soon as
    /// a command's await completes.
    /// </summary>
    private sealed class InlineDispatcher : IUiDispatcher
    {
        public void Dispatch(Action action) => action();

        public Task DispatchAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Load always returns the defaults. A set Failure makes every save fault without recording it;
    /// otherwise each saved state is appended to Saved.
    /// </summary>
    private sealed class MemoryVadStore : IVadSettingsStore
    {
        public List<VadSettingsState> Saved { get; } = [];
        public Exception? Failure { get; set; }

        public VadSettingsState Load() => VadSettingsState.Default;

        public Task SaveAsync(VadSettingsState settings, CancellationToken cancellationToken)
        {
            if (Failure is not null)
                return Task.FromException(Failure);
            Saved.Add(settings);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The supplied delegate is called on every GetCaptureDevices, so the list reflects the test's
    /// field at that moment.
    /// </summary>
    internal sealed class FakeAudioDevices(Func<IReadOnlyList<MicrophoneDeviceView>> microphones) : IDesktopAudioDeviceService
    {
        public string PreferredPlaybackDeviceName => string.Empty;
        public IReadOnlyList<MicrophoneDeviceView> GetCaptureDevices() => microphones();
        public IReadOnlyList<SpeakerDeviceView> GetPlaybackDevices() => [];
        public void SetPlaybackDevice(string? deviceName, int? deviceNameOrdinal = null) { }
        public void Dispose() { }
    }

    internal sealed class FakeCaptureService : IDesktopVoiceCaptureService
    {
        /// <summary>
        /// Every start request is recorded, even one that then fails.
        /// </summary>
        public List<VoiceCaptureStartRequest> Starts { get; } = [];
        public List<(VoiceCaptureSessionId, VoiceCaptureStopMode)> Stops { get; } = [];
        public VoiceCaptureSessionId LastSessionId { get; private set; }
        public Exception? StartFailure { get; set; }
        /// <summary>
        /// Raised synchronously inside StartAsync before StartFailure is returned as a faulted
        /// task. This models an error event that arrives while a start is being refused.
        /// </summary>
        public DesktopVoiceCaptureState? ErrorDuringStart { get; set; }

        public event Action<DesktopVoiceCaptureState>? StateChanged;
        public event Action<DesktopVoiceSegment>? SegmentCaptured;

        public void Raise(DesktopVoiceCaptureState state) => StateChanged?.Invoke(state);

        public void Raise(DesktopVoiceSegment segment) => SegmentCaptured?.Invoke(segment);

        public Task<VoiceCaptureSessionId> StartAsync(VoiceCaptureStartRequest request, CancellationToken cancellationToken)
        {
            Starts.Add(request);
            if (ErrorDuringStart is not null)
                Raise(ErrorDuringStart);
            if (StartFailure is not null)
                return Task.FromException<VoiceCaptureSessionId>(StartFailure);
            // A fresh session id is issued only for a successful start. A failed start leaves
            // LastSessionId unchanged.
            LastSessionId = VoiceCaptureSessionId.New();
            return Task.FromResult(LastSessionId);
        }

        public Task<bool> StopAsync(VoiceCaptureSessionId sessionId, VoiceCaptureStopMode mode, CancellationToken cancellationToken)
        {
            // Every stop is recorded with its mode and reported as successful.
            Stops.Add((sessionId, mode));
            return Task.FromResult(true);
        }

        public Task<VoiceCaptureSessionId> StartPushToTalkAsync(VoiceCaptureStartRequest request, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<DesktopVoiceSegment> CompletePushToTalkAsync(VoiceCaptureSessionId sessionId, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public bool SetPaused(VoiceCaptureSessionId sessionId, bool paused) => false;

        public void Dispose() { }
    }
}
