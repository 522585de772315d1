/*
 * Captures microphone audio and turns it into voice segments in one of two modes. In continuous
 * mode, each segment found by voice-activity detection is raised through SegmentCaptured as soon
 * as it completes. In push-to-talk mode, segments are held back and joined into one result when
 * the caller completes the session. The recorder callback only copies samples into a ring buffer;
 * a worker task started by StartCoreAsync reads that buffer, feeds the segmenter, and publishes
 * throttled state with level and waveform. Start, completion, stop and dispose are serialized by
 * _lifecycleGate, _gate guards the session fields, and int flags carry signals between the audio
 * callback, the worker and callers.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Taldevan.Desktop.Features.CodexAgent.Models;
using SoundFlow.Enums;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed class DesktopVoiceCaptureService : IDesktopVoiceCaptureService
{
    /// <summary>
    /// Room for three seconds of audio at the engine sample rate; when the worker falls behind,
    /// callback writes that do not fit fail and are counted as dropped samples.
    /// </summary>
    private const int BufferedCaptureCapacitySamples = DesktopAudioEngineHost.SampleRate * 3;
    /// <summary>
    /// Samples the worker reads per pass, and the chunk size StopCoreAsync uses when it drains
    /// leftovers on a Finalize stop.
    /// </summary>
    private const int VadWorkerReadBufferSamples = 4096;
    /// <summary>
    /// Upper bound on waveform buckets per state update; a chunk shorter than this gets one bucket
    /// per sample.
    /// </summary>
    private const int LiveWaveformSampleCount = 64;
    /// <summary>
    /// Sleep between worker polls while paused or while the buffer is empty.
    /// </summary>
    private static readonly TimeSpan WorkerIdleDelay = TimeSpan.FromMilliseconds(5);

    private readonly IDesktopAudioOperationHost _host;
    private readonly IDesktopAudioDeviceService? _audioDeviceService;
    /// <summary>
    /// When true, Dispose also disposes the host; the parameterless constructor sets it because it
    /// creates its own host.
    /// </summary>
    private readonly bool _ownsHost;
    private readonly Diagnostics.Services.DesktopAudioHealthCollector? _health;
    /// <summary>
    /// Short-held lock over the session fields; it is never held across an await.
    /// </summary>
    private readonly object _gate = new();
    private SoundFlow.Components.Recorder? _recorder;
    private StreamingVadSegmenter? _segmenter;
    private RealtimeAudioSampleBuffer? _sampleBuffer;
    private CancellationTokenSource? _processingCancellation;
    private Task<DesktopVoiceSegment?>? _processingTask;
    /// <summary>
    /// Device of the current session, which StopCoreAsync reads when draining on Finalize; stopping
    /// does not clear it.
    /// </summary>
    private string _captureDeviceId = string.Empty;
    private VoiceCaptureSessionId? _sessionId;
    private VoiceCapturePurpose _purpose;
    private CaptureMode _captureMode = CaptureMode.None;
    /// <summary>
    /// Lets only one lifecycle transition (start, push-to-talk completion, stop, dispose) run at a
    /// time; SetPaused does not take it.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Stopwatch timestamp of the last published state, used to limit unforced updates to about ten
    /// per second.
    /// </summary>
    private long _lastStateTimestamp;
    /// <summary>
    /// These flags are ints holding 0 or 1 so they can be read and written with Volatile and
    /// Interlocked from the audio callback thread, the worker and callers.
    /// </summary>
    private int _isRunning;
    private int _isPaused;
    /// <summary>
    /// Set on pause; the worker consumes it with Interlocked.Exchange to discard buffered audio and
    /// reset the segmenter once.
    /// </summary>
    private int _pauseResetRequested;
    /// <summary>
    /// Set only by StopCoreAsync for Finalize stops; it tells a continuous worker that completes a
    /// segment after _isRunning was cleared to still publish it.
    /// </summary>
    private int _finalizeOnStop;
    /// <summary>
    /// Set by CompletePushToTalkAsync after the recorder stops; the worker then flushes and returns
    /// the combined segment once the buffer is empty.
    /// </summary>
    private int _pushToTalkCompletionRequested;
    private int _disposed;

    /// <summary>
    /// Builds and owns a host with only Playback capability; a start without a device service
    /// switches it to mixed capability.
    /// </summary>
    public DesktopVoiceCaptureService()
        : this(new DesktopAudioEngineHost(Capability.Playback, null), true, null) { }

    public DesktopVoiceCaptureService(DesktopAudioEngineHost host, bool ownsHost = false, IDesktopAudioDeviceService? audioDeviceService = null)
        : this(host, health: null, ownsHost, audioDeviceService) { }

    /// <summary>
    /// The health collector is optional; every use goes through ?. so a null collector only turns
    /// metrics off.
    /// </summary>
    internal DesktopVoiceCaptureService(
        IDesktopAudioOperationHost host,
        Diagnostics.Services.DesktopAudioHealthCollector? health,
        bool ownsHost = false,
        IDesktopAudioDeviceService? audioDeviceService = null)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _health = health;
        _ownsHost = ownsHost;
        _audioDeviceService = audioDeviceService;
    }

    public event Action<DesktopVoiceCaptureState>? StateChanged;
    public event Action<DesktopVoiceSegment>? SegmentCaptured;

    /// <summary>
    /// Continuous capture: each completed segment is raised through SegmentCaptured.
    /// </summary>
    public async Task<VoiceCaptureSessionId> StartAsync(
        VoiceCaptureStartRequest request,
        CancellationToken cancellationToken)
        => await StartCoreAsync(request, CaptureMode.Continuous, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Push-to-talk capture: segments are returned together by CompletePushToTalkAsync instead of
    /// being raised.
    /// </summary>
    public async Task<VoiceCaptureSessionId> StartPushToTalkAsync(
        VoiceCaptureStartRequest request,
        CancellationToken cancellationToken)
        => await StartCoreAsync(request, CaptureMode.PushToTalk, cancellationToken).ConfigureAwait(false);

    private async Task<VoiceCaptureSessionId> StartCoreAsync(
        VoiceCaptureStartRequest request,
        CaptureMode captureMode,
        CancellationToken cancellationToken)
    {
        // Builds and publishes one capture session; only one may run at a time. All per-session
        // objects are created before the lock, so the session fields change in one step.
        ArgumentNullException.ThrowIfNull(request);
        ThrowIfDisposed();
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after the gate wait because Dispose sets its flag before it waits on
            // the same gate.
            ThrowIfDisposed();
            if (Volatile.Read(ref _isRunning) != 0)
                throw new InvalidOperationException("別の音声収録が実行中です。");
            // Push-to-talk asks the resolver to reject a silent fallback from the chosen
            // microphone to the system default.
            var captureDeviceId = ResolveCaptureDeviceIdForStart(
                request,
                _audioDeviceService,
                captureMode == CaptureMode.PushToTalk);
            var sessionId = VoiceCaptureSessionId.New();
            // Without a device service, the host is switched to mixed capability and pointed at
            // the requested device. With one, the id comes from the service's reconciled routing
            // and the host's device is left as it is.
            if (_audioDeviceService is null)
            {
                _host.EnsureMixedCapability();
                _host.SetCaptureDevice(captureDeviceId);
            }
            var segmenter = new StreamingVadSegmenter(sessionId, request.Purpose, request.VadProfile);
            var sampleBuffer = new RealtimeAudioSampleBuffer(BufferedCaptureCapacitySamples);
            var processingCancellation = new CancellationTokenSource();
            // The recorder uses whatever capture device the host has at this moment and delivers
            // each callback to ProcessSamples.
            var recorder = new SoundFlow.Components.Recorder(
                _host.GetCaptureDevice(),
                ProcessSamples);
            // Tells the catch below whether session fields were published and the worker launched;
            // if so, cleanup goes through StopCoreAsync, otherwise the local objects are disposed
            // directly.
            var didStart = false;
            try
            {
                lock (_gate)
                {
                    ThrowIfDisposed();
                    _segmenter = segmenter;
                    Volatile.Write(ref _sampleBuffer, sampleBuffer);
                    _processingCancellation = processingCancellation;
                    _recorder = recorder;
                    _captureDeviceId = captureDeviceId;
                    _sessionId = sessionId;
                    _purpose = request.Purpose;
                    _captureMode = captureMode;
                    Volatile.Write(ref _isPaused, 0);
                    Volatile.Write(ref _pauseResetRequested, 0);
                    Volatile.Write(ref _finalizeOnStop, 0);
                    Volatile.Write(ref _pushToTalkCompletionRequested, 0);
                    // Written after the other flags are cleared, so the callback and worker see a
                    // running session only with fresh pause, finalize and completion flags.
                    Volatile.Write(ref _isRunning, 1);
                    _health?.ResetCaptureCallbackClock();
                    // The worker gets the session objects as arguments rather than reading fields,
                    // so it keeps its own buffer and segmenter after StopCoreAsync clears the
                    // fields.
                    _processingTask = Task.Run(
                        () => ProcessBufferedSamplesAsync(
                            sampleBuffer,
                            segmenter,
                            captureDeviceId,
                            sessionId,
                            request.Purpose,
                            captureMode,
                            processingCancellation.Token));
                    didStart = true;
                }

                // Recording starts only after the buffer and worker exist, so the first callbacks
                // already have a buffer to write into.
                recorder.StartRecording();
            }
            catch (Exception)
            {
                if (didStart)
                {
                    try
                    {
                        // A discard stop tears down the worker and disposes the session objects;
                        // the rethrow below then reports the startup exception.
                        await StopCoreAsync(VoiceCaptureStopMode.Discard).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Preserve the original startup failure.
                    }
                }
                else
                {
                    recorder.Dispose();
                    segmenter.Dispose();
                    processingCancellation.Dispose();
                }

                throw;
            }

            // Forced so the initial Listening state is never lost to the throttle.
            PublishState(
                sessionId,
                request.Purpose,
                DesktopVoiceCaptureStatus.Listening,
                "待機中",
                level: 0,
                force: true);
            return sessionId;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Without a device service, the request's DeviceId must be non-blank and is used as given.
    /// With a service, routing is snapshotted, reconciled with a capture device required, and the
    /// effective microphone's id is returned. A pending route or a blank id throws. When asked, a
    /// switch from a specific device to the system default during reconciliation also throws, so
    /// push-to-talk does not record from a different microphone than the one chosen.
    /// </summary>
    internal static string ResolveCaptureDeviceIdForStart(
        VoiceCaptureStartRequest request,
        IDesktopAudioDeviceService? audioDeviceService,
        bool rejectSpecificMicrophoneFallback = false)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (audioDeviceService is null)
        {
            if (string.IsNullOrWhiteSpace(request.DeviceId))
                throw new ArgumentException("A capture device id is required.", nameof(request));
            return request.DeviceId;
        }

        var beforeRouting = audioDeviceService.CurrentRoutingState;
        var routing = audioDeviceService.ReconcileCurrentRouting(requireCaptureDevice: true);
        if (rejectSpecificMicrophoneFallback && DidSpecificMicrophoneFallback(beforeRouting, routing))
            throw new InvalidOperationException("選択したマイクが切断されたため、Push-to-Talkを開始できませんでした。");
        if (routing.IsMicrophoneRoutePending || string.IsNullOrWhiteSpace(routing.EffectiveMicrophone?.DeviceId))
            throw new InvalidOperationException("現在利用可能な録音デバイスを確定できません。");
        return routing.EffectiveMicrophone.DeviceId;
    }

    /// <summary>
    /// True only for the pair SpecificDevice before and SystemDefault after; for example,
    /// SpecificDevice before and after gives false.
    /// </summary>
    internal static bool DidSpecificMicrophoneFallback(
        AudioDeviceRoutingState before,
        AudioDeviceRoutingState after) =>
        before.Preference.MicrophoneSelectionMode == AudioDeviceSelectionMode.SpecificDevice
        && after.Preference.MicrophoneSelectionMode == AudioDeviceSelectionMode.SystemDefault;

    /// <summary>
    /// Ends a push-to-talk session and returns its combined segment. Returns null when the id does
    /// not match, the session is not push-to-talk, the session was already torn down, or nothing
    /// was captured. Session fields are cleared and Idle is published whether completion succeeds
    /// or fails.
    /// </summary>
    public async Task<DesktopVoiceSegment?> CompletePushToTalkAsync(
        VoiceCaptureSessionId sessionId,
        CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SoundFlow.Components.Recorder? recorder;
            StreamingVadSegmenter? segmenter;
            CancellationTokenSource? processingCancellation;
            Task<DesktopVoiceSegment?>? processingTask;
            VoiceCapturePurpose purpose;
            lock (_gate)
            {
                if (_sessionId != sessionId
                    || _captureMode != CaptureMode.PushToTalk
                    || _recorder is null
                    || _segmenter is null
                    || _processingCancellation is null
                    || _processingTask is null)
                {
                    return null;
                }

                recorder = _recorder;
                segmenter = _segmenter;
                processingCancellation = _processingCancellation;
                processingTask = _processingTask;
                purpose = _purpose;
                // A paused worker only discards and sleeps, so it would never reach the completion
                // check; clearing the flag lets it drain the buffer.
                Volatile.Write(ref _isPaused, 0);
            }

            DesktopVoiceSegment? completedSegment = null;
            Exception? completionFailure = null;
            try
            {
                // The recorder stops first so no new samples arrive. Then running is cleared and
                // completion requested, and the worker processes what is buffered, flushes and
                // returns.
                recorder.StopRecording();
                Volatile.Write(ref _isRunning, 0);
                _health?.ResetCaptureCallbackClock();
                Volatile.Write(ref _pushToTalkCompletionRequested, 1);
                // A cancelled token only abandons this wait; the catch then cancels the worker
                // itself and waits for it.
                completedSegment = await processingTask.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Any failure, including the caller's cancellation or an exception rethrown by the
                // push-to-talk worker, is kept and thrown only after cleanup.
                completionFailure = exception;
                Volatile.Write(ref _isRunning, 0);
                _health?.ResetCaptureCallbackClock();
                try { processingCancellation.Cancel(); }
                catch (ObjectDisposedException) { }
                // Waits for the worker to end before the segmenter it uses is disposed; its result
                // or error is ignored here.
                try { await processingTask.ConfigureAwait(false); } catch { }
            }
            finally
            {
                lock (_gate)
                {
                    _recorder = null;
                    _segmenter = null;
                    Volatile.Write(ref _sampleBuffer, null);
                    _processingCancellation = null;
                    _processingTask = null;
                    _sessionId = null;
                    _captureMode = CaptureMode.None;
                    Volatile.Write(ref _pushToTalkCompletionRequested, 0);
                }
                recorder.Dispose();
                segmenter.Dispose();
                processingCancellation.Dispose();
                // Playback capability is restored once capture ends.
                _host.EnsurePlaybackCapability();
                PublishState(
                    sessionId,
                    purpose,
                    DesktopVoiceCaptureStatus.Idle,
                    "停止",
                    level: 0,
                    force: true);
            }

            if (completionFailure is not null)
                throw completionFailure;
            return completedSegment;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Returns false with no effect when the id does not match or nothing is running. Otherwise it
    /// stops with the given mode, restores playback capability and publishes Idle.
    /// </summary>
    public async Task<bool> StopAsync(
        VoiceCaptureSessionId sessionId,
        VoiceCaptureStopMode mode,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            VoiceCapturePurpose purpose;
            lock (_gate)
            {
                if (_sessionId != sessionId || Volatile.Read(ref _isRunning) == 0)
                    return false;
                purpose = _purpose;
            }

            await StopCoreAsync(mode).ConfigureAwait(false);
            _host.EnsurePlaybackCapability();
            PublishState(
                sessionId,
                purpose,
                DesktopVoiceCaptureStatus.Idle,
                "停止",
                level: 0,
                force: true);
            return true;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// Toggles pause without the lifecycle gate. Returns false when the id does not match, capture
    /// is not running, or the session is already in the requested state, so repeated calls do
    /// nothing. The flag changes before the recorder call, so the callback starts dropping samples
    /// at once.
    /// </summary>
    public bool SetPaused(VoiceCaptureSessionId sessionId, bool paused)
    {
        SoundFlow.Components.Recorder? recorder;
        VoiceCapturePurpose purpose;
        lock (_gate)
        {
            if (_sessionId != sessionId || Volatile.Read(ref _isRunning) == 0 || (Volatile.Read(ref _isPaused) != 0) == paused)
                return false;
            Volatile.Write(ref _isPaused, paused ? 1 : 0);
            if (paused)
                Volatile.Write(ref _pauseResetRequested, 1);
            recorder = _recorder;
            purpose = _purpose;
        }

        // The recorder call runs outside the lock; if a concurrent stop already disposed the
        // recorder, no state is published.
        try
        {
            if (paused)
                recorder?.PauseRecording();
            else
                recorder?.ResumeRecording();
        }
        catch (ObjectDisposedException)
        {
            return false;
        }

        PublishState(
            sessionId,
            purpose,
            paused ? DesktopVoiceCaptureStatus.Paused : DesktopVoiceCaptureStatus.Listening,
            paused ? "発話中" : "待機中",
            level: 0,
            force: true);
        return true;
    }

    /// <summary>
    /// The flag is set before waiting on the gate, so a start that is waiting on the gate throws
    /// once it gets in. Any session is then discarded synchronously, and an owned host is disposed
    /// even if stopping throws.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _lifecycleGate.Wait();
        try
        {
            StopCoreAsync(VoiceCaptureStopMode.Discard)
                .GetAwaiter()
                .GetResult();
        }
        finally
        {
            _lifecycleGate.Release();
            if (_ownsHost)
                _host.Dispose();
        }
    }

    /// <summary>
    /// Runs on the audio callback thread, so it only copies into the ring buffer and never blocks;
    /// VAD work happens on the worker task. Samples are ignored unless capture is running, not
    /// paused, and the callback reports the Record capability.
    /// </summary>
    private void ProcessSamples(Span<float> samples, SoundFlow.Enums.Capability capability)
    {
        if (capability != SoundFlow.Enums.Capability.Record
            || Volatile.Read(ref _isRunning) == 0
            || Volatile.Read(ref _isPaused) != 0)
        {
            return;
        }

        // Read once into a local so a concurrent stop nulling the field cannot swap the buffer
        // mid-write.
        var buffer = Volatile.Read(ref _sampleBuffer);
        if (buffer is null)
            return;
        try
        {
            // False means the ring buffer lacked room; those samples are counted as dropped. An
            // exception from the write is caught and counted the same way.
            var wrote = buffer.TryWrite(samples);
            _health?.RecordCaptureCallback(samples.Length, buffer.Count);
            if (!wrote)
                _health?.RecordCaptureDroppedSamples(samples.Length);
        }
        catch
        {
            _health?.RecordCaptureDroppedSamples(samples.Length);
        }
    }

    /// <summary>
    /// Loops until cancelled. In continuous mode it publishes segments and returns null. In
    /// push-to-talk it collects segments and returns them combined once completion is requested and
    /// the buffer is empty. On errors, continuous mode resets the segmenter and goes on, while
    /// push-to-talk rethrows so CompletePushToTalkAsync receives the failure.
    /// </summary>
    private async Task<DesktopVoiceSegment?> ProcessBufferedSamplesAsync(
        RealtimeAudioSampleBuffer sampleBuffer,
        StreamingVadSegmenter segmenter,
        string deviceId,
        VoiceCaptureSessionId sessionId,
        VoiceCapturePurpose purpose,
        CaptureMode captureMode,
        CancellationToken cancellationToken)
    {
        var samples = new float[VadWorkerReadBufferSamples];
        var pushToTalkSegments = captureMode == CaptureMode.PushToTalk
            ? new List<DesktopVoiceSegment>()
            : null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Exchange clears the request, so the reset runs once per pause even though the
                // loop passes here many times.
                if (Interlocked.Exchange(ref _pauseResetRequested, 0) != 0)
                {
                    sampleBuffer.DiscardPending();
                    segmenter.Reset();
                }

                if (Volatile.Read(ref _isPaused) != 0)
                {
                    // Keeps discarding while paused, so samples written just before the callback
                    // saw the pause are not fed in after resume.
                    sampleBuffer.DiscardPending();
                    await Task.Delay(WorkerIdleDelay, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                var count = sampleBuffer.Read(samples);
                if (count == 0)
                {
                    // Completion is acted on only when a read returns nothing, so all samples
                    // written before StopRecording are processed first; for example, with 1000
                    // samples left, one more pass processes them and the next pass flushes.
                    if (captureMode == CaptureMode.PushToTalk
                        && Volatile.Read(ref _pushToTalkCompletionRequested) != 0)
                    {
                        var finalSegment = segmenter.Flush(deviceId);
                        if (finalSegment is not null)
                        {
                            _health?.RecordVadSegmentCompleted();
                            pushToTalkSegments!.Add(finalSegment);
                        }

                        // Yields null when no segment was collected.
                        return CombinePushToTalkSegments(pushToTalkSegments!, sessionId, purpose, deviceId);
                    }

                    await Task.Delay(WorkerIdleDelay, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                IReadOnlyList<DesktopVoiceSegment> completedSegments;
                try
                {
                    completedSegments = segmenter.ProcessSamples(
                        samples.AsSpan(0, count),
                        deviceId);
                    _health?.RecordVadProcessedSamples(count);
                    // Unforced update, so the throttle may drop it; level is the RMS of this chunk
                    // and the waveform comes from the same chunk.
                    PublishState(
                        sessionId,
                        purpose,
                        segmenter.IsSpeechActive
                            ? DesktopVoiceCaptureStatus.Speaking
                            : DesktopVoiceCaptureStatus.Listening,
                        segmenter.IsSpeechActive ? "検出中" : "待機中",
                        level: CalculateRms(samples.AsSpan(0, count)),
                        force: false,
                        waveformSource: samples.AsSpan(0, count));

                    foreach (var completedSegment in completedSegments)
                    {
                        if (captureMode == CaptureMode.PushToTalk)
                        {
                            _health?.RecordVadSegmentCompleted();
                            pushToTalkSegments!.Add(completedSegment);
                            continue;
                        }

                        // Once stopped, a completed segment is published only for a Finalize stop;
                        // a Discard stop makes the worker return and drop the rest. Processing is
                        // announced only while still running, so a stopped session does not appear
                        // active again.
                        var stillRunning = Volatile.Read(ref _isRunning) != 0;
                        if (!stillRunning && Volatile.Read(ref _finalizeOnStop) == 0)
                        {
                            return null;
                        }

                        _health?.RecordVadSegmentCompleted();
                        if (stillRunning)
                        {
                            PublishState(
                                sessionId,
                                purpose,
                                DesktopVoiceCaptureStatus.Processing,
                                "文字起こし中",
                                level: 0,
                                force: true);
                        }

                        try
                        {
                            // PublishSegment already isolates handler failures; this catch covers
                            // anything else, reports Error and moves on to the next segment.
                            PublishSegment(completedSegment);
                        }
                        catch
                        {
                            _health?.RecordVadFailure();
                            PublishState(
                                sessionId,
                                purpose,
                                DesktopVoiceCaptureStatus.Error,
                                "音声処理でエラー",
                                level: 0,
                                force: true);
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return null;
                }
                catch
                {
                    _health?.RecordVadFailure();
                    PublishState(
                        sessionId,
                        purpose,
                        DesktopVoiceCaptureStatus.Error,
                        "音声検出でエラー",
                        level: 0,
                        force: true);
                    // In push-to-talk the failure goes on to the outer catch, which records and
                    // reports it again and then rethrows it to the awaiting completion.
                    if (captureMode == CaptureMode.PushToTalk)
                        throw;
                    // Continuous capture recovers by resetting the segmenter; if the reset itself
                    // fails, the worker ends with null.
                    try { segmenter.Reset(); continue; }
                    catch { return null; }
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch
        {
            _health?.RecordVadFailure();
            PublishState(
                sessionId,
                purpose,
                DesktopVoiceCaptureStatus.Error,
                "音声検出でエラー",
                level: 0,
                force: true);
            if (captureMode == CaptureMode.PushToTalk)
                throw;
        }

        return null;
    }

    /// <summary>
    /// Takes and clears every session field in one lock, so the callback and later calls see no
    /// session. Then it stops the recorder, cancels the worker and awaits it. Worker failures are
    /// only recorded, but a recorder stop failure is rethrown after cleanup with its original
    /// stack. For Finalize, leftover samples are processed and flushed on the caller's thread
    /// before the objects are disposed.
    /// </summary>
    private async Task StopCoreAsync(VoiceCaptureStopMode mode)
    {
        StreamingVadSegmenter? segmenter;
        RealtimeAudioSampleBuffer? sampleBuffer;
        CancellationTokenSource? cancellation;
        Task<DesktopVoiceSegment?>? processingTask;
        SoundFlow.Components.Recorder? recorder;
        lock (_gate)
        {
            recorder = _recorder;
            segmenter = _segmenter;
            sampleBuffer = _sampleBuffer;
            cancellation = _processingCancellation;
            processingTask = _processingTask;
            _recorder = null;
            _segmenter = null;
            Volatile.Write(ref _sampleBuffer, null);
            _processingCancellation = null;
            _processingTask = null;
            _sessionId = null;
            _captureMode = CaptureMode.None;
            Volatile.Write(ref _isPaused, 0);
            Volatile.Write(ref _pauseResetRequested, 0);
            // Written before _isRunning is cleared, so a worker that sees the stop already knows
            // whether to publish.
            Volatile.Write(ref _finalizeOnStop, mode == VoiceCaptureStopMode.Finalize ? 1 : 0);
            Volatile.Write(ref _isRunning, 0);
            Volatile.Write(ref _pushToTalkCompletionRequested, 0);
            _health?.ResetCaptureCallbackClock();
        }

        Exception? stopException = null;
        try
        {
            try { recorder?.StopRecording(); }
            catch (Exception exception) { stopException = exception; }
            // Cancel comes after the recorder stops; a cancellation source that is already
            // disposed is ignored.
            try { cancellation?.Cancel(); }
            catch (ObjectDisposedException) { }

            if (processingTask is not null)
            {
                try
                {
                    // Awaited before draining so this method and the worker never use the
                    // segmenter at the same time.
                    await processingTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch
                {
                    _health?.RecordVadFailure();
                }
            }

            if (mode == VoiceCaptureStopMode.Finalize && segmenter is not null)
            {
                var samples = new float[VadWorkerReadBufferSamples];
                while (true)
                {
                    // Drains in fixed chunks; for example, 5000 leftover samples are read as 4096,
                    // then 904, then 0, which ends the loop.
                    var count = sampleBuffer?.Read(samples) ?? 0;
                    if (count == 0)
                        break;
                    PublishCompletedSegments(segmenter.ProcessSamples(samples.AsSpan(0, count), _captureDeviceId));
                }

                var finalSegment = segmenter.Flush(_captureDeviceId);
                if (finalSegment is not null)
                    PublishCompletedSegments([finalSegment]);
            }
        }
        finally
        {
            recorder?.Dispose();
            segmenter?.Dispose();
            cancellation?.Dispose();
            Volatile.Write(ref _finalizeOnStop, 0);
        }

        if (stopException is not null)
            ExceptionDispatchInfo.Throw(stopException);
    }

    /// <summary>
    /// Returns null for an empty list. One segment's WAV is reused as is, and several are
    /// concatenated into one mono WAV. Duration, peak and sample rate are read back from the
    /// resulting WAV rather than summed. The id joins a millisecond UTC stamp with a GUID, so two
    /// calls in the same millisecond still differ.
    /// </summary>
    internal static DesktopVoiceSegment? CombinePushToTalkSegments(
        IReadOnlyList<DesktopVoiceSegment> segments,
        VoiceCaptureSessionId sessionId,
        VoiceCapturePurpose purpose,
        string deviceId)
    {
        if (segments.Count == 0)
            return null;
        var wav = segments.Count == 1
            ? segments[0].WavBytes
            : Pcm16WavAudio.ConcatenateMonoWavs(
                segments.Select(segment => segment.WavBytes).ToArray());
        var metadata = Pcm16WavAudio.FromWav(wav);
        return new DesktopVoiceSegment(
            sessionId,
            purpose,
            SegmentId: $"voice_{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}_ptt_{Guid.NewGuid():N}",
            deviceId,
            wav,
            metadata.DurationMs,
            metadata.PeakLevel,
            metadata.SampleRate);
    }

    private void PublishCompletedSegments(IReadOnlyList<DesktopVoiceSegment> segments)
    {
        foreach (var segment in segments)
            PublishSegment(segment);
    }

    private void PublishSegment(DesktopVoiceSegment segment)
    {
        // The delegate is copied so an unsubscribe between the check and the calls cannot null it.
        // Each handler runs separately, so one that throws does not stop the others, and its
        // failure is counted.
        var callback = SegmentCaptured;
        if (callback is null)
            return;
        foreach (var handler in callback.GetInvocationList())
        {
            try { ((Action<DesktopVoiceSegment>)handler).Invoke(segment); }
            catch
            {
                _health?.RecordVadFailure();
            }
        }
    }

    private void PublishState(
        VoiceCaptureSessionId sessionId,
        VoiceCapturePurpose purpose,
        DesktopVoiceCaptureStatus status,
        string message,
        double level,
        bool force) =>
        PublishState(sessionId, purpose, status, message, level, force, ReadOnlySpan<float>.Empty);

    /// <summary>
    /// An unforced update is dropped when less than a tenth of a second of Stopwatch ticks has
    /// passed since the last published state of any kind; with a frequency of 10,000,000, that
    /// window is 1,000,000 ticks. A forced update always goes out and restarts the window. Speech
    /// probability comes from the current segmenter field, or 0 with none, and handler exceptions
    /// are swallowed.
    /// </summary>
    private void PublishState(
        VoiceCaptureSessionId sessionId,
        VoiceCapturePurpose purpose,
        DesktopVoiceCaptureStatus status,
        string message,
        double level,
        bool force,
        ReadOnlySpan<float> waveformSource)
    {
        var now = Stopwatch.GetTimestamp();
        if (!force)
        {
            var last = Volatile.Read(ref _lastStateTimestamp);
            if (last > 0
                && now > last
                && now - last < Stopwatch.Frequency / 10)
            {
                return;
            }
            Interlocked.Exchange(ref _lastStateTimestamp, now);
        }
        else
        {
            Interlocked.Exchange(ref _lastStateTimestamp, now);
        }

        var state = new DesktopVoiceCaptureState(
            sessionId,
            purpose,
            status,
            message,
            Math.Clamp(level, 0, 1),
            SpeechProbability: Math.Clamp(_segmenter?.LastSpeechProbability ?? 0, 0, 1),
            WaveformSamples: CreateWaveformSamples(waveformSource));
        var callback = StateChanged;
        if (callback is null)
            return;
        foreach (var handler in callback.GetInvocationList())
        {
            try { ((Action<DesktopVoiceCaptureState>)handler).Invoke(state); }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Splits the source into at most 64 near-equal buckets by integer division. Each bucket keeps
    /// its largest positive sample and its largest negative magnitude, both clamped to 0..1. For
    /// 100 samples, bucket 0 covers index 0 only (end is 100/64 = 1), and bucket 1 covers indexes 1
    /// and 2 (end is 200/64 = 3).
    /// </summary>
    internal static IReadOnlyList<DesktopVoiceWaveformSample> CreateWaveformSamples(
        ReadOnlySpan<float> source)
    {
        if (source.IsEmpty)
            return Array.Empty<DesktopVoiceWaveformSample>();

        var bucketCount = Math.Min(LiveWaveformSampleCount, source.Length);
        var samples = new DesktopVoiceWaveformSample[bucketCount];
        for (var bucket = 0; bucket < bucketCount; bucket++)
        {
            var start = bucket * source.Length / bucketCount;
            var end = Math.Max(start + 1, (bucket + 1) * source.Length / bucketCount);
            var maximum = 0f;
            var minimum = 0f;
            for (var index = start; index < end; index++)
            {
                var sample = Math.Clamp(source[index], -1f, 1f);
                maximum = Math.Max(maximum, sample);
                // Stores the negated value, so a sample of -0.4 gives 0.4 here.
                minimum = Math.Max(minimum, -sample);
            }
            samples[bucket] = new DesktopVoiceWaveformSample(maximum, minimum);
        }
        return samples;
    }

    private void ThrowIfDisposed()
    {
        if (Volatile.Read(ref _disposed) != 0)
            throw new ObjectDisposedException(nameof(DesktopVoiceCaptureService));
    }

    /// <summary>
    /// Square root of the mean of squares; for example, [0.5, -0.5] gives 0.5. An empty span gives
    /// 0.
    /// </summary>
    private static double CalculateRms(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0)
            return 0;

        double sum = 0;
        for (var index = 0; index < samples.Length; index++)
            sum += samples[index] * samples[index];

        return Math.Sqrt(sum / samples.Length);
    }

    /// <summary>
    /// None means no session is active; the worker branches on Continuous versus PushToTalk.
    /// </summary>
    private enum CaptureMode
    {
        None = 0,
        Continuous = 1,
        PushToTalk = 2,
    }
}
