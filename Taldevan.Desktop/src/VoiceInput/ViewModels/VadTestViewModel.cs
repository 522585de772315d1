/*
 * Runs a voice activity detection test screen: it starts a capture session for the VadTest
 * purpose, reserves the microphone through a coordinator lease, and turns capture state events
 * into status text, a confidence percentage and waveform bar heights. Start, stop, leave, enter
 * and error-driven stops each take _operationGate first, so only one of them changes the session
 * at a time. The installed session id and its lease are read and written together under
 * _sessionStateGate, because capture events and Dispose can arrive outside the gate. A start
 * finished while the screen is leaving or after Dispose discards its new session rather than
 * installing it. Dispose unsubscribes, stops any installed session synchronously and returns the
 * lease.
 */
using System.Globalization;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.VoiceInput.ViewModels;

/// <summary>VAD practice screen state.</summary>
public sealed partial class VadTestViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Number of zero-height bars shown whenever there are no samples, so the view keeps a fixed
    /// width while idle.
    /// </summary>
    private const int EmptyWaveformSampleCount = 64;
    /// <summary>
    /// Bar height that a full-scale peak maps to; quieter peaks scale down from here.
    /// </summary>
    private const double WaveformHalfHeight = 52d;
    /// <summary>
    /// Peaks at or below this level draw as zero height, and it is also the span that maps to the
    /// full bar height.
    /// </summary>
    private const double WaveformNoiseFloorDecibels = -45d;
    /// <summary>
    /// When this or the device service is null, a start fails with an InvalidOperationException
    /// that is shown as a start error.
    /// </summary>
    private readonly IDesktopVoiceCaptureService? _captureService;
    private readonly IDesktopAudioDeviceService? _audioDeviceService;
    /// <summary>
    /// Optional; without it no lease is taken and the microphone always counts as free.
    /// </summary>
    private readonly MicrophoneCaptureCoordinator? _captureCoordinator;
    private readonly Func<string?> _selectedMicrophoneDeviceIdProvider;
    private readonly Func<VadProfile> _profileProvider;
    private readonly IUiDispatcher _dispatcher;
    private readonly CancellationToken _shutdownToken;
    /// <summary>
    /// One permit, so only one session-changing operation runs at a time; every holder releases it
    /// in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Guards _sessionId and _captureLease so they change together, plus the
    /// _disposed/_pendingStartError checks done from the capture event.
    /// </summary>
    private readonly object _sessionStateGate = new();
    /// <summary>
    /// Set only after a start succeeds while the screen is not leaving and the object is not
    /// disposed; cleared by ReleaseInstalledSession, failed starts and Dispose.
    /// </summary>
    private VoiceCaptureSessionId? _sessionId;
    /// <summary>
    /// Error event for the VadTest purpose that arrived while a start was running and before its
    /// session id was installed; the start reads and clears it after the service returns.
    /// </summary>
    private DesktopVoiceCaptureState? _pendingStartError;
    /// <summary>
    /// Lease stored before the service call so Dispose can return it mid-start; released together
    /// with the session id.
    /// </summary>
    private IDisposable? _captureLease;
    /// <summary>
    /// An int so it can be swapped with Interlocked; it is 1 while StartAsync runs and blocks a
    /// second concurrent start.
    /// </summary>
    private int _isStarting;
    /// <summary>
    /// Volatile because CanStart and the capture event read these flags without holding the gate.
    /// </summary>
    private volatile bool _isLeavingScreen;
    private volatile bool _disposed;

    /// <summary>
    /// Changing IsRecording raises change notifications for CanStart and CanStop as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    [NotifyPropertyChangedFor("CanStop")]
    private bool _isRecording;

    [ObservableProperty]
    private bool _isSpeechDetected;

    [ObservableProperty]
    private string _stateTitleText = "テスト停止中";

    [ObservableProperty]
    private string _stateDetailText = "開始すると発話の検出状態を確認できます";

    [ObservableProperty]
    private string _confidenceText = "検出の確かさ 0%";


    [ObservableProperty]
    private IReadOnlyList<VadWaveformSampleView> _waveformSamples = Array.Empty<VadWaveformSampleView>();

    /// <summary>
    /// dispatcher and profileProvider are required; every service is optional. Both event
    /// subscriptions made here are removed in Dispose.
    /// </summary>
    public VadTestViewModel(
        IUiDispatcher dispatcher,
        CancellationToken shutdownToken,
        Func<VadProfile> profileProvider,
        IDesktopVoiceCaptureService? captureService = null,
        IDesktopAudioDeviceService? audioDeviceService = null,
        MicrophoneCaptureCoordinator? captureCoordinator = null,
        Func<string?>? selectedMicrophoneDeviceIdProvider = null)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _shutdownToken = shutdownToken;
        _profileProvider = profileProvider ?? throw new ArgumentNullException(nameof(profileProvider));
        _captureService = captureService;
        _audioDeviceService = audioDeviceService;
        _captureCoordinator = captureCoordinator;
        // A null device id lets the start choose among the listed input devices.
        _selectedMicrophoneDeviceIdProvider = selectedMicrophoneDeviceIdProvider ?? (() => null);
        // Assigned through the property so the view starts with the fixed row of empty bars.
        WaveformSamples = CreateEmptyWaveform();

        if (_captureService is not null)
        {
            _captureService.StateChanged += OnCaptureStateChanged;
        }
        if (_captureCoordinator is not null)
        {
            _captureCoordinator.StateChanged += OnMicrophoneCaptureStateChanged;
        }
    }

    /// <summary>
    /// Any acquired microphone blocks a start, including one held by this test; a null coordinator
    /// compares as not acquired.
    /// </summary>
    public bool CanStart =>
        !IsRecording &&
        GetInstalledSessionId() is null &&
        (_captureCoordinator?.CurrentState.IsAcquired != true) &&
        !_isLeavingScreen && !_disposed;

    /// <summary>
    /// Stop is offered while a test records or a capture session is still installed.
    /// </summary>
    public bool CanStop => IsRecording || GetInstalledSessionId() is not null;

    /// <summary>
    /// Empty when the microphone is free or held by the VAD test itself; otherwise returns text
    /// naming the other owner, with a general message for unlisted owners.
    /// </summary>
    public string MicrophoneUnavailableMessage
    {
        get
        {
            var state = _captureCoordinator?.CurrentState ?? MicrophoneCaptureState.Available;
            // A null owner kind is compared as the enum's default value.
            if (!state.IsAcquired || state.OwnerKind.GetValueOrDefault() == MicrophoneCaptureOwnerKind.VadTest)
            {
                return string.Empty;
            }
            return state.OwnerKind switch
            {
                MicrophoneCaptureOwnerKind.VoiceRecording => "ボイス収録がマイクを使用中です。収録を終了してからお試しください。",
                MicrophoneCaptureOwnerKind.Conversation => "会話の音声入力がマイクを使用中です。マイクをオフにしてからお試しください。",
                MicrophoneCaptureOwnerKind.PushToTalk => "Push-to-Talkがマイクを使用中です。終了してからお試しください。",
                _ => "別の音声入力が実行中です。停止してからもう一度お試しください。"
            };
        }
    }

    /// <summary>
    /// Recomputed on every read, so it follows the coordinator state without a stored field.
    /// </summary>
    public bool HasMicrophoneUnavailableMessage => !string.IsNullOrWhiteSpace(MicrophoneUnavailableMessage);

    [RelayCommand]
    private async Task StartAsync()
    {
        // A second start while one is running returns at once instead of queueing behind the gate.
        if (Interlocked.Exchange(ref _isStarting, 1) != 0)
        {
            return;
        }

        // Waits up to 150 ms for the gate. If a stop still holds it, the start gives up and shows
        // a "wait for stop" message instead of blocking the UI.
        var startOperation = _operationGate.WaitAsync(CancellationToken.None);
        var completedStartOperation = await Task.WhenAny(
            startOperation,
            Task.Delay(TimeSpan.FromMilliseconds(150), CancellationToken.None)).ConfigureAwait(false);
        if (completedStartOperation != startOperation)
        {
            // The wait cannot be cancelled, so when it finally gets the permit this continuation
            // releases it again; otherwise the gate would stay taken for good.
            _ = startOperation.ContinueWith(task =>
            {
                if (task.IsCompletedSuccessfully)
                {
                    _operationGate.Release();
                }
            }, TaskScheduler.Default);
            _ = _dispatcher.DispatchAsync(() =>
            {
                StateTitleText = "停止処理完了待ち";
                StateDetailText = "直前のVADテスト停止処理が終わってからもう一度試してください";
            });
            // Cleared here because this early return skips the finally block that normally resets
            // it.
            Volatile.Write(ref _isStarting, 0);
            return;
        }
        // The wait has already completed; GetResult surfaces any fault it had.
        startOperation.GetAwaiter().GetResult();

        try
        {
            // Returning here still runs the finally block, which releases the gate.
            if (_disposed)
            {
                return;
            }
            // Another owner already holds the microphone, so the start shows the owner message
            // without trying to take a lease.
            var initialMicrophoneState = _captureCoordinator?.CurrentState ?? MicrophoneCaptureState.Available;
            if (initialMicrophoneState.IsAcquired &&
                initialMicrophoneState.OwnerKind != MicrophoneCaptureOwnerKind.VadTest)
            {
                SetLeavingScreen(false);
                await _dispatcher.DispatchAsync(() =>
                {
                    IsRecording = false;
                    IsSpeechDetected = false;
                    StateTitleText = "マイクは使用中です";
                    StateDetailText = MicrophoneUnavailableMessage;
                    ConfidenceText = "検出の確かさ 0%";
                    WaveformSamples = CreateEmptyWaveform();
                });
                return;
            }
            IDisposable? scopedCaptureLease = null;
            // TryAcquire returns null when the microphone was taken after the check above, which
            // is reported the same way.
            if (_captureCoordinator is not null && (scopedCaptureLease = _captureCoordinator.TryAcquire(MicrophoneCaptureOwnerKind.VadTest, "VADテスト")) is null)
            {
                SetLeavingScreen(false);
                await _dispatcher.DispatchAsync(() =>
                {
                    IsRecording = false;
                    IsSpeechDetected = false;
                    StateTitleText = "マイクは使用中です";
                    StateDetailText = MicrophoneUnavailableMessage;
                    ConfidenceText = "検出の確かさ 0%";
                    WaveformSamples = CreateEmptyWaveform();
                });
                return;
            }
            try
            {
                SetLeavingScreen(false);
                var profile = _profileProvider() ?? throw new InvalidOperationException("VAD profile provider returned null.");
                if (_captureService is null || _audioDeviceService is null)
                {
                    throw new InvalidOperationException("VAD capture service is unavailable.");
                }

                // Stored before the service call so Dispose during the start can find and return
                // the lease.
                lock (_sessionStateGate)
                {
                    _captureLease = scopedCaptureLease;
                }
                VadCaptureStartException? startException = null;
                try
                {
                    // Shutdown that has already begun aborts before any device query; the outer
                    // handler then stops and cleans up.
                    if (_shutdownToken.CanBeCanceled)
                    {
                        _shutdownToken.ThrowIfCancellationRequested();
                    }
                    var inputDevices = _audioDeviceService.GetCaptureDevices();
                    // Example: when the requested id is no longer listed, the device marked
                    // IsDefault is used, and an empty list leads to an empty device id.
                    var requestedMicrophoneDeviceId = _selectedMicrophoneDeviceIdProvider();
                    // The chosen device while it is listed, else the default device, else the first.
                    var selectedMicrophone = inputDevices.FirstOrDefault(device => device.DeviceId == requestedMicrophoneDeviceId)
                        ?? inputDevices.FirstOrDefault(device => device.IsDefault)
                        ?? inputDevices.FirstOrDefault();
                    VoiceCaptureSessionId sessionId;
                    // An error left by an earlier, refused start belongs to no session of this one.
                    Volatile.Write(ref _pendingStartError, null);
                    try
                    {
                        sessionId = await _captureService.StartAsync(new VoiceCaptureStartRequest(
                            selectedMicrophone?.DeviceId ?? string.Empty,
                            VoiceCapturePurpose.VadTest,
                            profile), CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException refusal)
                    {
                        // The capture service refuses a start (another capture running, no usable
                        // device) with its own user-facing text.
                        throw new VadCaptureStartException(refusal.Message);
                    }

                    // Dispose or a screen leave may arrive while the service call is awaited; in
                    // that case the new session is discarded and its lease returned instead of
                    // being installed.
                    var abandonInstalledSession = false;
                    lock (_sessionStateGate)
                    {
                        if (_disposed || _isLeavingScreen)
                        {
                            _sessionId = null;
                            _captureLease = null;
                            abandonInstalledSession = true;
                        }
                        else
                        {
                            _sessionId = sessionId;
                        }
                    }
                    if (abandonInstalledSession)
                    {
                        scopedCaptureLease?.Dispose();
                        await _captureService.StopAsync(sessionId, VoiceCaptureStopMode.Discard, CancellationToken.None).ConfigureAwait(false);
                        return;
                    }

                    // Takes and clears in one step any error the capture event recorded while this
                    // start was running.
                    var pendingError = Interlocked.Exchange(ref _pendingStartError, null);
                    if (pendingError is not null)
                    {
                        lock (_sessionStateGate)
                        {
                            _sessionId = null;
                            _captureLease = null;
                        }
                        // The lease is returned before the stop, so it is freed even if the stop
                        // fails.
                        scopedCaptureLease?.Dispose();
                        try
                        {
                            await _captureService.StopAsync(sessionId, VoiceCaptureStopMode.Discard, CancellationToken.None).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception exception)
                        {
                            // Trims the text and drops one trailing '。' before appending, so "X。"
                            // becomes "X。VADテストを開始できませんでした。" rather than doubling the mark.
                            var stopFailedDetail = string.IsNullOrWhiteSpace(pendingError.Message)
                                ? "音声入力でエラーが発生したため、VADテストを開始できませんでした。"
                                : pendingError.Message.Trim().TrimEnd('。') + "。VADテストを開始できませんでした。";
                            await SetCaptureErrorAsync(stopFailedDetail + " 録音の停止にも失敗しました: " + exception.Message).ConfigureAwait(false);
                            return;
                        }

                        var detail = string.IsNullOrWhiteSpace(pendingError.Message)
                            ? "音声入力でエラーが発生したため、VADテストを開始できませんでした。もう一度お試しください。"
                            : pendingError.Message.Trim().TrimEnd('。') + "。VADテストを開始できませんでした。もう一度お試しください。";
                        await SetCaptureErrorAsync(detail).ConfigureAwait(false);
                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    // Clears the session and lease fields together so later stops and Dispose do
                    // not act on a start that failed, and gives the lease back.
                    lock (_sessionStateGate)
                    {
                        _sessionId = null;
                        _captureLease = null;
                    }
                    scopedCaptureLease?.Dispose();
                    // A refused start keeps the service's own text; any other failure gets a
                    // prefix telling the user to update the audio module.
                    var message = exception is VadCaptureStartException
                        ? exception.Message
                        : "VADテストを開始できませんでした。音声モジュールを更新してからもう一度お試しください。: " + exception.Message;
                    await SetErrorAsync(message).ConfigureAwait(false);
                    return;
                }

                // Reached only when a session was installed and no pending error was found.
                await _dispatcher.DispatchAsync(() =>
                {
                    IsRecording = true;
                    IsSpeechDetected = false;
                    StateTitleText = "音声を待っています";
                    StateDetailText = "マイクに向かって話してください";
                    ConfidenceText = "検出の確かさ 0%";
                    WaveformSamples = CreateEmptyWaveform();
                });
                return;
            }
            catch
            {
                scopedCaptureLease?.Dispose();
                throw;
            }
        }
        catch (OperationCanceledException)
        {
            await StopCoreAsync(CancellationToken.None).ConfigureAwait(false);
            SetLeavingScreen(false);
        }
        finally
        {
            // _isStarting is reset before the gate is released, so a start that takes the gate
            // next is not turned away.
            Volatile.Write(ref _isStarting, 0);
            _operationGate.Release();
        }
    }

    [RelayCommand]
    private async Task StopAsync()
    {
        // Uses the shutdown token; a cancellation propagates to the command, while other failures
        // are shown as a stop error.
        await _operationGate.WaitAsync(_shutdownToken).ConfigureAwait(false);
        try
        {
            await StopCoreAsync(_shutdownToken).ConfigureAwait(false);
            SetLeavingScreen(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await SetStopErrorAsync("VADテストを停止できませんでした: " + exception.Message).ConfigureAwait(false);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Returns false only when stopping failed for a reason other than cancellation; the failure is
    /// shown on screen.
    /// </summary>
    public async Task<bool> StopAndDiscardAsync(CancellationToken cancellationToken)
    {
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (GetInstalledSessionId() is not null)
            {
                await StopCoreAsync(cancellationToken).ConfigureAwait(false);
            }
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await SetStopErrorAsync("VADテストを停止できませんでした: " + exception.Message).ConfigureAwait(false);
            return false;
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Sets the leaving flag first, so a start that completes later discards its session. The flag
    /// stays set after return until EnterScreenAsync or a start clears it.
    /// </summary>
    public async Task<bool> PrepareToLeaveScreenAsync(CancellationToken cancellationToken)
    {
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SetLeavingScreen(true);
            if (GetInstalledSessionId() is not null)
            {
                await StopCoreAsync(cancellationToken).ConfigureAwait(false);
            }
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await SetStopErrorAsync("VADテストを停止できませんでした: " + exception.Message).ConfigureAwait(false);
            return false;
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Stops the test and then runs navigation while holding the gate, so no start can slip in
    /// between. A failed stop returns false without navigating and leaves the leaving flag set; a
    /// refused or failed navigation clears it.
    /// </summary>
    public async Task<bool> LeaveScreenAsync(Func<Task<bool>> navigation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(navigation);
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            SetLeavingScreen(true);
            try
            {
                if (GetInstalledSessionId() is not null)
                {
                    await StopCoreAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                await SetStopErrorAsync("VADテストを停止できませんでした: " + exception.Message).ConfigureAwait(false);
                return false;
            }

            try
            {
                var left = await navigation().ConfigureAwait(false);
                if (!left)
                {
                    SetLeavingScreen(false);
                }
                return left;
            }
            catch
            {
                SetLeavingScreen(false);
                throw;
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Makes the screen startable again after a leave; throws ObjectDisposedException once
    /// disposed.
    /// </summary>
    public async Task EnterScreenAsync(CancellationToken cancellationToken)
    {
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            SetLeavingScreen(false);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Returns true when nothing is installed. Otherwise it stops the test with a title and detail
    /// that name the conversation input as the reason.
    /// </summary>
    public async Task<bool> StopForConversationStartAsync(CancellationToken cancellationToken)
    {
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (GetInstalledSessionId() is null)
            {
                return true;
            }
            await StopCoreAsync(
                cancellationToken,
                stateTitle: "テストを終了しました",
                stateDetail: "会話入力のマイクがONになったため、VADテストを終了しました").ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            await SetStopErrorAsync("会話入力を開始する前にVADテストを終了できませんでした: " + exception.Message).ConfigureAwait(false);
            return false;
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Callers must hold _operationGate. The session is released and the UI reset only after the
    /// service stop returns, so a failed stop leaves the session installed for the caller to
    /// report.
    /// </summary>
    private async Task StopCoreAsync(
        CancellationToken cancellationToken,
        string stateTitle = "テスト停止中",
        string stateDetail = "開始すると発話の検出状態を確認できます")
    {
        var sessionId = GetInstalledSessionId();
        if (sessionId is not null && _captureService is not null)
        {
            await _captureService
                .StopAsync(sessionId.Value, VoiceCaptureStopMode.Discard, cancellationToken)
                .ConfigureAwait(false);
        }
        // Passes the same id it stopped, so only that session's lease is returned.
        ReleaseInstalledSession(sessionId);

        await _dispatcher.DispatchAsync(() =>
        {
            IsRecording = false;
            IsSpeechDetected = false;
            StateTitleText = stateTitle;
            StateDetailText = stateDetail;
            ConfidenceText = "検出の確かさ 0%";
            WaveformSamples = CreateEmptyWaveform();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Events for other sessions or purposes are ignored, except a VadTest error during a start.
    /// That error cannot match yet because the session id is not installed, so it is kept for the
    /// start to read.
    /// </summary>
    private void OnCaptureStateChanged(DesktopVoiceCaptureState state)
    {
        lock (_sessionStateGate)
        {
            if (_sessionId != state.SessionId || state.Purpose != VoiceCapturePurpose.VadTest)
            {
                if (_isStarting != 0 && state.Purpose == VoiceCapturePurpose.VadTest &&
                    state.Status == DesktopVoiceCaptureStatus.Error)
                {
                    _pendingStartError = state;
                }
                return;
            }
        }

        // An error for the installed session stops it through the gate on a separate task, so this
        // handler never waits on the gate.
        if (state.Status == DesktopVoiceCaptureStatus.Error)
        {
            _ = StopAfterCaptureErrorAsync(state);
            return;
        }

        _dispatcher.Dispatch(() =>
        {
            IsSpeechDetected = state.Status == DesktopVoiceCaptureStatus.Speaking;
            StateTitleText = IsSpeechDetected ? "発話を検出しています" : "音声を待っています";
            StateDetailText = IsSpeechDetected ? "マイクは正常に声を拾っています" : "マイクに向かって話してください";
            // Example: probability 0.734 gives 73.4, rounded to 73, shown as 73%; 0.125 gives
            // 12.5, rounded away from zero to 13%.
            ConfidenceText = "検出の確かさ " + Math
                .Round(state.SpeechProbability * 100d, MidpointRounding.AwayFromZero)
                .ToString(CultureInfo.InvariantCulture) + "%";
            WaveformSamples = CreateWaveform(state.WaveformSamples);
        });
    }

    /// <summary>
    /// Raises change notifications through the dispatcher for the members that read the coordinator
    /// state.
    /// </summary>
    private void OnMicrophoneCaptureStateChanged(MicrophoneCaptureState state)
    {
        _dispatcher.Dispatch(() =>
        {
            OnPropertyChanged(nameof(CanStart));
            OnPropertyChanged(nameof(MicrophoneUnavailableMessage));
            OnPropertyChanged(nameof(HasMicrophoneUnavailableMessage));
        });
    }

    private async Task StopAfterCaptureErrorAsync(DesktopVoiceCaptureState state)
    {
        // Yields first so the event handler that started this task returns before the gate wait.
        await Task.Yield();
        await _operationGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);

        try
        {
            // Checked again after getting the gate, because a stop in between may have removed or
            // replaced the session; in that case nothing is done.
            if (_disposed || GetInstalledSessionId() != state.SessionId)
            {
                return;
            }
            await StopAfterCaptureErrorCoreAsync(state).ConfigureAwait(false);
        }
        catch
        {
            // Native callbacks must not fault an unobserved UI task.
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Builds the detail text once, so the fallback message reuses it when the stop itself fails.
    /// </summary>
    private async Task StopAfterCaptureErrorCoreAsync(DesktopVoiceCaptureState state)
    {
        var detail = string.IsNullOrWhiteSpace(state.Message)
            ? "音声入力でエラーが発生したため、VADテストを停止しました。もう一度お試しください。"
            : state.Message.Trim().TrimEnd('。') + "。VADテストを停止しました。もう一度お試しください。";
        try
        {
            await StopCoreAsync(
                CancellationToken.None,
                stateTitle: "VADテストでエラーが発生しました",
                stateDetail: detail).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            await SetCaptureErrorAsync(detail + " 録音の停止にも失敗しました: " + exception.Message).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Produces one view per sample from its positive and negative peaks; null or empty input gives
    /// the fixed empty row.
    /// </summary>
    private static IReadOnlyList<VadWaveformSampleView> CreateWaveform(
        IReadOnlyList<DesktopVoiceWaveformSample>? samples)
    {
        if (samples is null || samples.Count == 0)
        {
            return CreateEmptyWaveform();
        }

        var views = new VadWaveformSampleView[samples.Count];
        for (var index = 0; index < samples.Count; index++)
        {
            var amplitudeSample = samples[index];
            views[index] = new VadWaveformSampleView(
                CreateWaveformHeight(amplitudeSample.PositivePeak),
                CreateWaveformHeight(amplitudeSample.NegativePeak));
        }

        return views;
    }

    /// <summary>
    /// Clamps the peak to 0..1, converts it to decibels, and maps -45..0 dB onto 0..52. Example:
    /// 1.0 gives 0 dB and 52; 0.1 gives -20 dB, (−20+45)/45 ≈ 0.556, about 28.9; 0.005 gives about
    /// -46 dB, which is 0.
    /// </summary>
    private static double CreateWaveformHeight(float peak)
    {
        var amplitude = Math.Clamp((double)peak, 0d, 1d);
        // Returns early because Log10 of zero would be negative infinity.
        if (amplitude <= 0d)
        {
            return 0d;
        }

        var decibels = 20d * Math.Log10(amplitude);
        if (decibels <= WaveformNoiseFloorDecibels)
        {
            return 0d;
        }

        var normalized = (decibels - WaveformNoiseFloorDecibels) / -WaveformNoiseFloorDecibels;
        return Math.Clamp(normalized, 0d, 1d) * WaveformHalfHeight;
    }

    /// <summary>
    /// Returns a new array on each call, filled with zero-height samples.
    /// </summary>
    private static IReadOnlyList<VadWaveformSampleView> CreateEmptyWaveform()
    {
        var samples = new VadWaveformSampleView[EmptyWaveformSampleCount];
        Array.Fill(samples, new VadWaveformSampleView(0d, 0d));
        return samples;
    }

    /// <summary>
    /// Shown when a start fails; it resets the same fields as the other two error setters and
    /// differs only in title.
    /// </summary>
    private Task SetErrorAsync(string message)
    {
        return _dispatcher.DispatchAsync(() =>
        {
            IsRecording = false;
            IsSpeechDetected = false;
            StateTitleText = "テストを開始できません";
            StateDetailText = message;
            ConfidenceText = "検出の確かさ 0%";
            WaveformSamples = CreateEmptyWaveform();
        });
    }

    /// <summary>
    /// Shown when the capture itself reported an error, including when the stop after that error
    /// also failed.
    /// </summary>
    private Task SetCaptureErrorAsync(string message)
    {
        return _dispatcher.DispatchAsync(() =>
        {
            IsRecording = false;
            IsSpeechDetected = false;
            StateTitleText = "VADテストでエラーが発生しました";
            StateDetailText = message;
            ConfidenceText = "検出の確かさ 0%";
            WaveformSamples = CreateEmptyWaveform();
        });
    }

    /// <summary>
    /// Shown when stopping failed; the title reads as stopped even though the session may still be
    /// installed.
    /// </summary>
    private Task SetStopErrorAsync(string message)
    {
        return _dispatcher.DispatchAsync(() =>
        {
            IsRecording = false;
            IsSpeechDetected = false;
            StateTitleText = "テスト停止中";
            StateDetailText = message;
            ConfidenceText = "検出の確かさ 0%";
            WaveformSamples = CreateEmptyWaveform();
        });
    }

    /// <summary>
    /// Reads under the lock so the value is consistent with the lease the other methods see.
    /// </summary>
    private VoiceCaptureSessionId? GetInstalledSessionId()
    {
        lock (_sessionStateGate)
        {
            return _sessionId;
        }
    }

    /// <summary>
    /// Does nothing if another session replaced the expected one. The lease is disposed outside the
    /// lock.
    /// </summary>
    private void ReleaseInstalledSession(VoiceCaptureSessionId? expectedSessionId)
    {
        IDisposable? lease = null;
        lock (_sessionStateGate)
        {
            if (_sessionId != expectedSessionId)
            {
                return;
            }
            _sessionId = null;
            lease = _captureLease;
            _captureLease = null;
        }
        lease?.Dispose();
    }

    /// <summary>
    /// Notifies only on an actual change; CanStart is raised through the dispatcher because callers
    /// may run off the UI thread.
    /// </summary>
    private void SetLeavingScreen(bool value)
    {
        if (_isLeavingScreen == value)
        {
            return;
        }
        _isLeavingScreen = value;
        _dispatcher.Dispatch(() => OnPropertyChanged(nameof(CanStart)));
    }

    /// <summary>
    /// Runs its body once; the flags are set under the lock so a start in flight sees them and
    /// discards its session. It blocks synchronously on the service stop and ignores any failure
    /// there, then returns the lease last.
    /// </summary>
    public void Dispose()
    {
        VoiceCaptureSessionId? sessionId;
        IDisposable? lease;
        lock (_sessionStateGate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _isLeavingScreen = true;
            sessionId = _sessionId;
            _sessionId = null;
            lease = _captureLease;
            _captureLease = null;
        }

        if (_captureService is not null)
        {
            _captureService.StateChanged -= OnCaptureStateChanged;
        }
        if (_captureCoordinator is not null)
        {
            _captureCoordinator.StateChanged -= OnMicrophoneCaptureStateChanged;
        }

        if (sessionId is not null && _captureService is not null)
        {
            try
            {
                _captureService
                    .StopAsync(sessionId.Value, VoiceCaptureStopMode.Discard, CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
            }
            catch
            {
                // Shutdown cleanup is best-effort.
            }
        }
        lease?.Dispose();
    }
}
