/*
 * Walks the voicepacket creation view model through its wizard into sequential recording. Capture,
 * validation, auth, UI dispatch and notifications are scripted fakes, and the local backend
 * answers only the TTS kind list. Starting asks the capture fake to begin on the selected device
 * and takes the shared microphone coordinator. Stopping finalizes, and the fake raises
 * SegmentCaptured with a one-second WAV. The view model sends it to validation and, on a pass,
 * stores it as the sentence's take. A rejected take leaves the sentence unrecorded and advancing
 * disabled. Auth, Inline and Notifications are internal so other test classes reuse them.
 */
using System.Text;
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Tests.Clients;
using Taldevan.Tests.Voice;

namespace Taldevan.Tests.VoiceMarket;

public sealed class VoicepacketRecordingTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"voicemarket-{Guid.NewGuid():N}");
    /// <summary>
    /// Only the TTS kind list returns data; every other path returns 404 with an empty object.
    /// </summary>
    private readonly LocalBackend _backend = new(path => path == "/api/voice/tts-kinds"
        ? (200, Encoding.UTF8.GetBytes("""[{"kind":"mio","display_name":"Mio","is_public":true,"created_at":"2026-01-01T00:00:00Z","updated_at":"2026-01-01T00:00:00Z"}]"""), "application/json")
        : (404, Encoding.UTF8.GetBytes("{}"), "application/json"));
    private readonly Capture _capture = new();
    private readonly MicrophoneCaptureCoordinator _microphone = new();
    private readonly Validation _validation = new();
    private readonly VoicepacketCreationViewModel _creation;

    public VoicepacketRecordingTests()
    {
        // The device list offers a default and "mic-sink", and the device selector returns
        // "mic-sink". The capture request is therefore expected to name the non-default device.
        _creation = new VoicepacketCreationViewModel(
            new DesktopVoicepacketClient(_backend.BaseUri),
            new Auth(), new Inline(), new Notifications(), null!, CancellationToken.None, () => [],
            null, _capture, new VadTestTests.FakeAudioDevices(() => [new("default", "既定", IsDefault: true), new("mic-sink", "マイク")]), _microphone, null,
            new VoiceRecordingSessionStore(Path.Combine(_root, "sessions")), () => "mic-sink",
            _validation, new VoiceSourceAcknowledgementSettingsStore(Path.Combine(_root, "ack.json")));
    }

    public void Dispose()
    {
        _backend.Dispose();
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task A_sentence_is_recorded_from_the_microphone_and_next_enables()
    {
        await OpenRecordingAtFirstSentenceAsync();
        // No take exists yet for the first sentence, so advancing is off.
        Assert.False(_creation.CanAdvanceSequentialRecording);

        await _creation.StartSequentialVoicepacketRecordingCommand.ExecuteAsync(null);
        var request = Assert.Single(_capture.Starts);
        Assert.Equal(("mic-sink", VoiceCapturePurpose.VoiceRecording), (request.DeviceId, request.Purpose));
        // While recording, the microphone coordinator is owned by voice recording. After stop it
        // must be released again.
        Assert.Equal(MicrophoneCaptureOwnerKind.VoiceRecording, _microphone.CurrentState.OwnerKind);
        Assert.True(_creation.VoiceRecording.IsRecording);

        await _creation.VoiceRecording.StopRecordingCommand.ExecuteAsync(null);

        var sentence = _creation.VoiceRecording.CurrentSentence!;
        Assert.Equal((1, true), (sentence.Number, sentence.IsRecorded));
        // The stored file has to hold exactly the bytes the capture fake raised.
        Assert.Equal(Take, await File.ReadAllBytesAsync(sentence.WavPath));
        Assert.Equal(sentence.Text, Assert.Single(_validation.Texts));
        // The recording is stopped in Finalize mode, and that mode is what makes the fake hand
        // back a segment.
        Assert.Equal(VoiceCaptureStopMode.Finalize, Assert.Single(_capture.Stops).Item2);
        Assert.False(_microphone.CurrentState.IsAcquired);
        Assert.True(_creation.CanAdvanceSequentialRecording);
    }

    [Fact]
    public async Task A_rejected_take_is_not_kept_and_next_stays_off()
    {
        // Set before opening, so the first validation rejects the take.
        _validation.Outcome = VoiceRecordingValidationOutcome.Rejected;
        await OpenRecordingAtFirstSentenceAsync();

        await _creation.StartSequentialVoicepacketRecordingCommand.ExecuteAsync(null);
        await _creation.VoiceRecording.StopRecordingCommand.ExecuteAsync(null);

        Assert.False(_creation.VoiceRecording.CurrentSentence!.IsRecorded);
        Assert.Equal("録音が異なります。もう一度録音してください。", _creation.VoiceRecording.StatusText);
        Assert.False(_creation.CanAdvanceSequentialRecording);
    }

    /// <summary>
    /// One second of a 220 Hz sine at 0.3 amplitude, sampled at 16000 Hz. Validation is faked here,
    /// so the bytes matter only for the file comparison.
    /// </summary>
    private static readonly byte[] Take = Pcm16WavAudio.ToMonoWav(
        Enumerable.Range(0, 16000).Select(i => (float)(0.3 * Math.Sin(2 * Math.PI * 220 * i / 16000))).ToArray(), 16000);

    /// <summary>
    /// Signs in, names the draft, chooses a new recording, ticks and confirms the voice source
    /// acknowledgement, and advances the wizard in between. The final assertion checks that the
    /// sequential recording view is visible.
    /// </summary>
    private async Task OpenRecordingAtFirstSentenceAsync()
    {
        _creation.SetAuthState(true);
        await _creation.OpenVoicepacketCreateCommand.ExecuteAsync(null);
        _creation.VoicepacketCreateDraft.Name = "収録テスト";
        await _creation.GoToNextVoicepacketCreationStepCommand.ExecuteAsync(null);
        _creation.SelectNewVoicepacketRecordingCommand.Execute(null);
        await _creation.GoToNextVoicepacketCreationStepCommand.ExecuteAsync(null);
        _creation.IsVoiceSourceAcknowledgementChecked = true;
        await _creation.ConfirmVoiceSourceAcknowledgementCommand.ExecuteAsync(null);
        Assert.True(_creation.IsVoicepacketSequentialRecordingVisible);
    }

    /// <summary>Hands back one take when a recording is finalized, as the VAD does at the end of speech.</summary>
    private sealed class Capture : IDesktopVoiceCaptureService
    {
        public List<VoiceCaptureStartRequest> Starts { get; } = [];
        public List<(VoiceCaptureSessionId, VoiceCaptureStopMode)> Stops { get; } = [];
        /// <summary>
        /// The purpose is remembered from the start request so the finalized segment carries the
        /// same purpose.
        /// </summary>
        private VoiceCapturePurpose _purpose;

        /// <summary>
        /// The accessors are empty, so subscribers to StateChanged never receive state changes.
        /// </summary>
        public event Action<DesktopVoiceCaptureState>? StateChanged { add { } remove { } }
        public event Action<DesktopVoiceSegment>? SegmentCaptured;

        public Task<VoiceCaptureSessionId> StartAsync(VoiceCaptureStartRequest request, CancellationToken cancellationToken)
        {
            Starts.Add(request);
            _purpose = request.Purpose;
            return Task.FromResult(VoiceCaptureSessionId.New());
        }

        public Task<bool> StopAsync(VoiceCaptureSessionId sessionId, VoiceCaptureStopMode mode, CancellationToken cancellationToken)
        {
            Stops.Add((sessionId, mode));
            // Only Finalize produces a segment; other stop modes are just recorded.
            if (mode == VoiceCaptureStopMode.Finalize)
                SegmentCaptured?.Invoke(new DesktopVoiceSegment(sessionId, _purpose, "s1", "mic-sink", Take, 1000, 0.3, 16000));
            return Task.FromResult(true);
        }

        public Task<VoiceCaptureSessionId> StartPushToTalkAsync(VoiceCaptureStartRequest request, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<DesktopVoiceSegment> CompletePushToTalkAsync(VoiceCaptureSessionId sessionId, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public bool SetPaused(VoiceCaptureSessionId sessionId, bool paused) => false;

        public void Dispose() { }
    }

    private sealed class Validation : IVoiceRecordingValidationService
    {
        public VoiceRecordingValidationOutcome Outcome { get; set; } = VoiceRecordingValidationOutcome.Passed;
        public List<string> Texts { get; } = [];
        public string Version => "voice-recording-v3";

        public Task<VoiceRecordingValidationResult> ValidateAsync(byte[] wav, string text, string reading, CancellationToken cancellationToken)
        {
            Texts.Add(text);
            // Any outcome other than Passed carries "text_mismatch"; the hash and version are
            // fixed strings.
            return Task.FromResult(new VoiceRecordingValidationResult(Outcome, Outcome == VoiceRecordingValidationOutcome.Passed ? "" : "text_mismatch", "hash", Version));
        }
    }

    internal sealed class Auth : IVoicepacketAuthService
    {
        /// <summary>
        /// Static, so every Auth instance in a run reports the same user id.
        /// </summary>
        private static readonly Guid UserId = Guid.NewGuid();
        public bool IsAuthenticated => true;
        public Guid? CurrentUserId => UserId;

        public Task<AuthSession> GetValidSessionAsync(CancellationToken cancellationToken) => Task.FromResult(new AuthSession(
            new AuthenticatedUser(UserId, "sub", null, null, null, null), "Bearer", "token", "refresh", DateTimeOffset.UtcNow.AddHours(1)));
    }

    internal sealed class Inline : IUiDispatcher
    {
        /// <summary>
        /// Actions run immediately on the calling thread, so UI state is updated by the time a
        /// command's task completes.
        /// </summary>
        public void Dispatch(Action action) => action();

        public Task DispatchAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }
    }

    internal sealed class Notifications : IUserNotificationService
    {
        /// <summary>
        /// Status and alerts are discarded.
        /// </summary>
        public void SetStatus(string message) { }
        public void SetStatus(string message, NotificationType type) { }
        public void RequestUserAlert(UserAlertView alert) { }
    }
}
