/*
 * Controls the daemon's voice input: chat visibility, the choice between click-toggle capture and
 * push-to-talk, and each push-to-talk turn from press to queued submission. A mode change bumps a
 * generation counter, and operations capture that generation at entry and recheck it after each
 * await so a mid-flight switch makes them give up. A press registers a pending turn, waits on
 * _pushToTalkTransitionGate until no unclaimed turn is active, then under _microphoneDeviceGate
 * stops any capture, refreshes microphones, takes a capture lease, activates the turn and starts
 * capture. Completion claims the active turn, finalizes its segment and queues submission behind
 * earlier ones for the same target.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Hiding needs no session: it clears the flag under the lock and emits a snapshot only if the
    /// chat was visible while the session was Active, using the generation read in that same lock.
    /// Showing requires an Active session with a cancellation source and throws
    /// InvalidOperationException otherwise.
    /// </summary>
    public async Task SetChatVisibleAsync(bool visible)
    {
        if (!visible)
        {
            long? hideSnapshotGeneration = null;
            lock (_userSessionLock)
            {
                bool wasVisible = _isChatVisible;
                _isChatVisible = false;
                if (wasVisible && _userSessionState == UserSessionState.Active)
                    hideSnapshotGeneration = _userSessionGeneration;
            }
            // The snapshot is emitted after the lock is released, with the generation captured
            // inside it.
            if (hideSnapshotGeneration is { } snapshotGeneration)
                EmitSnapshot(snapshotGeneration);
            return;
        }

        using CancellationTokenSource operationCancellation = await CreateUserSessionOperationCancellationAsync(CancellationToken.None)
            .ConfigureAwait(false);
        // The token is checked before and again inside the lock, so a session that ended during
        // the await is never marked visible.
        operationCancellation.Token.ThrowIfCancellationRequested();
        long showSnapshotGeneration;
        lock (_userSessionLock)
        {
            operationCancellation.Token.ThrowIfCancellationRequested();
            if (_userSessionState != UserSessionState.Active || _userSessionCancellation is null)
                throw new InvalidOperationException("ログイン中のユーザーセッションがありません。");
            _isChatVisible = true;
            showSnapshotGeneration = _userSessionGeneration;
        }
        EmitSnapshot(showSnapshotGeneration);
    }

    /// <summary>
    /// The generation moves only on a real change, so repeating the current mode leaves in-flight
    /// operations valid. Example: 0 to 1 bumps the generation from 5 to 6; setting 1 again leaves
    /// it at 6.
    /// </summary>
    public void SetPushToTalkModeEnabled(bool enabled)
    {
        int nextValue = enabled ? 1 : 0;
        int previousValue = Interlocked.Exchange(ref _pushToTalkModeEnabled, nextValue);
        if (previousValue != nextValue)
            Interlocked.Increment(ref _voiceInputModeGeneration);
    }

    /// <summary>
    /// The generation is read before and after the mode flag; equal reads mean no toggle landed in
    /// between, so the returned generation belongs to the observed mode. A concurrent
    /// SetPushToTalkModeEnabled between the reads makes this return false.
    /// </summary>
    private bool TryCaptureClickToggleMode(out long generation)
    {
        generation = Interlocked.Read(ref _voiceInputModeGeneration);
        return Volatile.Read(ref _pushToTalkModeEnabled) == 0 &&
            generation == Interlocked.Read(ref _voiceInputModeGeneration);
    }

    /// <summary>
    /// Mirror of TryCaptureClickToggleMode for the push-to-talk side: the flag must be nonzero and
    /// the generation unchanged across the read.
    /// </summary>
    private bool TryCapturePushToTalkMode(out long generation)
    {
        generation = Interlocked.Read(ref _voiceInputModeGeneration);
        return Volatile.Read(ref _pushToTalkModeEnabled) != 0 &&
            generation == Interlocked.Read(ref _voiceInputModeGeneration);
    }

    /// <summary>
    /// Rechecks a captured generation after an await: false once the mode flag flipped or any
    /// toggle happened since capture.
    /// </summary>
    private bool IsCurrentClickToggleMode(long generation)
    {
        return Volatile.Read(ref _pushToTalkModeEnabled) == 0 &&
            generation == Interlocked.Read(ref _voiceInputModeGeneration);
    }

    private bool IsCurrentPushToTalkMode(long generation)
    {
        return Volatile.Read(ref _pushToTalkModeEnabled) != 0 &&
            generation == Interlocked.Read(ref _voiceInputModeGeneration);
    }

    /// <summary>
    /// True only while no InvalidateCharacterDisplayVoiceInputLifecycle call has happened since the
    /// generation was captured.
    /// </summary>
    private bool IsCurrentCharacterDisplayVoiceInputGeneration(long generation)
    {
        return generation == Interlocked.Read(ref _characterDisplayVoiceInputGeneration);
    }

    /// <summary>
    /// Generation and token are read under the same lock that Invalidate uses to swap them, so the
    /// returned pair always belongs together.
    /// </summary>
    private CharacterDisplayVoiceInputLifecycle CaptureCharacterDisplayVoiceInputLifecycle()
    {
        lock (_characterDisplayVoiceInputLock)
            return new CharacterDisplayVoiceInputLifecycle(
                Interlocked.Read(ref _characterDisplayVoiceInputGeneration),
                _characterDisplayVoiceInputCancellation.Token);
    }

    /// <summary>
    /// Bumps the generation and installs a fresh source under the lock, keeping the retired one in
    /// a list. Cancel runs after the lock is released, so callbacks registered on the old token do
    /// not run while it is held; an ObjectDisposedException from an already disposed source is
    /// ignored.
    /// </summary>
    private void InvalidateCharacterDisplayVoiceInputLifecycle()
    {
        CancellationTokenSource retiredCancellation;
        lock (_characterDisplayVoiceInputLock)
        {
            Interlocked.Increment(ref _characterDisplayVoiceInputGeneration);
            retiredCancellation = _characterDisplayVoiceInputCancellation;
            _characterDisplayVoiceInputCancellation = new CancellationTokenSource();
            _retiredCharacterDisplayVoiceInputCancellations.Add(retiredCancellation);
        }
        try { retiredCancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// The restriction check applies only when not already listening, so a restricted state blocks
    /// starting but not stopping. In push-to-talk mode the call returns without doing anything.
    /// </summary>
    public async Task ToggleVoiceCaptureAsync(
        ChatSourceKind sourceKind = ChatSourceKind.NormalChat)
    {
        if (!_isVoiceListening)
            _updateContext?.ThrowIfRestricted();
        if (!TryCaptureClickToggleMode(out long modeGeneration))
            return;
        // The source kind is stored before the await, so the capture started below picks up the
        // kind for this call.
        _voiceInputSourceKind = sourceKind;
        using CancellationTokenSource operationCancellation = await CreateUserSessionOperationCancellationAsync(
            CancellationToken.None).ConfigureAwait(false);
        CancellationToken cancellationToken = operationCancellation.Token;
        // The mode may have changed while the session operation was being created; a stale call
        // then does nothing and emits no snapshot.
        if (!IsCurrentClickToggleMode(modeGeneration))
            return;

        try
        {
            // While a stop is already running, the toggle neither starts nor stops; it only falls
            // through to the final cancellation check and snapshot.
            if (Volatile.Read(ref _voiceCaptureStopInProgress) != 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            else if (IsVoiceInterruptAvailable())
            {
                // When interrupting is available the toggle always means start: capture is ensured
                // and the character's turn is interrupted, even if capture was already on.
                bool started = await EnsureVoiceCaptureStartedAsync(
                    modeGeneration,
                    cancellationToken).ConfigureAwait(false);
                if (started)
                {
                    InterruptCharacterTurnForVoiceInput();
                    ForceEndVoiceInputSuppression();
                    // Listening follows _voiceCaptureEnabled, which the start path is expected to
                    // have set; if it stayed false the status shows stopped.
                    _isVoiceListening = _voiceCaptureEnabled;
                    _voiceStatus = _voiceCaptureEnabled ? "待機中" : "停止";
                }
            }
            else if (_voiceCaptureEnabled)
            {
                // Capture on and no interrupt available: the toggle stops capture.
                await StopVoiceCaptureCoreAsync(cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
            }
            else
            {
                bool started = await EnsureVoiceCaptureStartedAsync(
                    modeGeneration,
                    cancellationToken).ConfigureAwait(false);
                if (started)
                {
                    // After a plain start, suppression is applied, and listening stays false while
                    // input is suppressed, with the status set to match.
                    ApplyVoiceInputSuppressionToCaptureIfNeeded();
                    _isVoiceListening = !IsVoiceInputSuppressed();
                    _voiceStatus = IsVoiceInputSuppressed() ? "発話中" : "待機中";
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // If the session operation was canceled, the failure leaves as cancellation and none
            // of the error state below is recorded.
            cancellationToken.ThrowIfCancellationRequested();
            _voiceCaptureEnabled = false;
            _isVoiceListening = false;
            _voiceStatus = "停止";
            _lastError = "マイク開始/停止に失敗しました: " + ex.Message;
        }
        // A canceled call emits no snapshot.
        cancellationToken.ThrowIfCancellationRequested();
        EmitSnapshot();
    }

    /// <summary>
    /// Returns true only when capture has started and this turn is the active one; every refusal,
    /// cancellation or failure returns false, with non-cancellation failures written to _lastError.
    /// holdGeneration tags the press so a matching release can find it; 0 is the default.
    /// </summary>
    public async Task<bool> BeginPushToTalkAsync(
        ChatSourceKind sourceKind = ChatSourceKind.NormalChat,
        long holdGeneration = 0)
    {
        if (_updateContext?.IsRestricted == true)
            return false;
        // Shutdown, or a mode other than push-to-talk, refuses the press before any turn exists.
        if (_shutdown.IsCancellationRequested ||
            !TryCapturePushToTalkMode(out long modeGeneration))
            return false;
        long userSessionGeneration;
        PushToTalkVoiceTurn? turn;
        try
        {
            // No active user session means no turn; the session's token goes into the turn below.
            if (!TryCaptureActiveUserSession(
                    out userSessionGeneration,
                    out CancellationToken sessionCancellation))
                return false;
            CharacterDisplayVoiceInputLifecycle characterDisplayVoiceInputLifecycle =
                CaptureCharacterDisplayVoiceInputLifecycle();
            var createdAt = DateTimeOffset.UtcNow;
            string inputId = CreateId("push-to-talk");
            // The message id prefix depends on the source kind: work chat and normal chat voice
            // messages get different prefixes around the same input id.
            string userMessageId = sourceKind == ChatSourceKind.WorkChat
                ? "work-chat-voice-" + inputId
                : "normal-chat-voice-" + inputId;
            ChatConversationTarget target = CaptureCurrentChatTarget(sourceKind);
            ChatTurnContext context = CaptureInitialChatTurnContext(target, userMessageId, true);
            turn = new PushToTalkVoiceTurn(
                context,
                createdAt,
                userSessionGeneration,
                characterDisplayVoiceInputLifecycle.Generation,
                holdGeneration,
                sessionCancellation,
                characterDisplayVoiceInputLifecycle.CancellationToken,
                _shutdown.Token);
            // One turn per hold generation across pending and active. Example: a second press with
            // holdGeneration 7 while a turn tagged 7 exists disposes its new turn and returns
            // false; two default presses both tagged 0 collide the same way.
            if (!TryRegisterPendingPushToTalkTurn(turn))
            {
                turn.Dispose();
                return false;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation before registration ends quietly, with no error recorded.
            return false;
        }
        catch (Exception ex)
        {
            _lastError = "Push-to-Talkを開始できませんでした: " + ex.Message;
            EmitSnapshot();
            return false;
        }
        // The turn's token governs every later wait, so canceling the turn aborts the press at
        // whatever step it has reached.
        CancellationToken cancellationToken = turn.CancellationToken;
        try
        {
            // Leaves the loop holding _pushToTalkTransitionGate, which stays held through capture
            // start and is released by the finally at the end. An active turn not yet claimed for
            // completion refuses the new press; a claimed one is waited out by releasing the gate,
            // awaiting its finalization and retrying.
            while (true)
            {
                await _pushToTalkTransitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                if (!IsCurrentPushToTalkMode(modeGeneration) ||
                    !IsCurrentCharacterDisplayVoiceInputGeneration(
                        turn.CharacterDisplayVoiceInputGeneration))
                {
                    // Every early exit inside the loop releases the gate first, since the outer
                    // finally does not cover this loop.
                    _pushToTalkTransitionGate.Release();
                    CancelPushToTalkTurn(turn);
                    return false;
                }

                PushToTalkVoiceTurn? activeTurn = GetActivePushToTalkTurn();
                if (activeTurn is null)
                    break;
                if (!activeTurn.IsCompletionClaimed)
                {
                    _pushToTalkTransitionGate.Release();
                    CancelPushToTalkTurn(turn);
                    return false;
                }
                Task activeCaptureFinalized = activeTurn.CaptureFinalizedTask;
                _pushToTalkTransitionGate.Release();
                // CaptureFinalizedTask completes when the other turn is released, canceled or
                // finished, since each of those paths calls MarkCaptureFinalized.
                await activeCaptureFinalized.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation here may come from the gate wait itself, in which case the gate is not
            // held, so the turn is canceled without releasing it.
            CancelPushToTalkTurn(turn);
            return false;
        }

        // Tells the catch blocks whether a lease was taken and capture may be running for this
        // turn.
        bool captureStartAttempted = false;
        try
        {
            // Mode, character display lifecycle and session are rechecked now that the gate is
            // held, since the loop may have waited on another turn.
            if (!IsCurrentPushToTalkMode(modeGeneration) ||
                !IsCurrentCharacterDisplayVoiceInputGeneration(
                    turn.CharacterDisplayVoiceInputGeneration) ||
                !IsRunningUserSessionGeneration(userSessionGeneration))
            {
                throw new OperationCanceledException(
                    "The authenticated user session is no longer current.");
            }
            if (IsVoiceInterruptAvailable())
            {
                InterruptCharacterTurnForVoiceInput();
                ForceEndVoiceInputSuppression();
            }

            // The microphone device gate serializes stop, refresh, start and completion of capture
            // with CompletePushToTalkAsync.
            await _microphoneDeviceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!IsCurrentPushToTalkMode(modeGeneration) ||
                    !IsCurrentCharacterDisplayVoiceInputGeneration(
                        turn.CharacterDisplayVoiceInputGeneration))
                    throw new OperationCanceledException("Push-to-Talk mode is no longer current.");
                // Any running capture, such as one started by the click toggle, is stopped first
                // so push-to-talk starts on a fresh device state.
                if (_voiceCaptureEnabled)
                    await StopVoiceCaptureCoreAsync(cancellationToken, false, turn).ConfigureAwait(false);
                // The routing state before refresh is kept to compare against the state after it.
                AudioDeviceRoutingState routingStateBeforeRefresh =
                    _audioDeviceService.CurrentRoutingState;
                Exception? refreshFailure = await RefreshMicrophonesCoreAsync(
                        cancellationToken,
                        true,
                        false,
                        false,
                        turn)
                    .ConfigureAwait(false);
                if (refreshFailure is not null)
                {
                    throw new InvalidOperationException(
                        "マイク一覧の再読み込みに失敗しました。",
                        refreshFailure);
                }
                // If refreshing fell back away from the chosen specific microphone, the press is
                // dropped without recording an error.
                if (DesktopVoiceCaptureService.DidSpecificMicrophoneFallback(
                        routingStateBeforeRefresh,
                        _audioDeviceService.CurrentRoutingState))
                {
                    CancelPushToTalkTurn(turn);
                    return false;
                }
                // A null lease means another owner holds the microphone, so the press is refused.
                IDisposable? microphoneLease = _microphoneCaptureCoordinator.TryAcquire(
                    MicrophoneCaptureOwnerKind.PushToTalk,
                    "Push-to-Talk");
                if (microphoneLease is null)
                {
                    CancelPushToTalkTurn(turn);
                    return false;
                }
                _microphoneCaptureLease = microphoneLease;
                captureStartAttempted = true;
                // After the lease is taken the checks run again; a stale press gives the lease
                // back before throwing.
                if (cancellationToken.IsCancellationRequested ||
                    turn.CancellationToken.IsCancellationRequested ||
                    !IsCurrentPushToTalkMode(modeGeneration) ||
                    !IsCurrentCharacterDisplayVoiceInputGeneration(
                        turn.CharacterDisplayVoiceInputGeneration) ||
                    !IsRunningUserSessionGeneration(userSessionGeneration))
                {
                    ReleaseMicrophoneCaptureLease();
                    throw new OperationCanceledException(
                        "The authenticated user session is no longer current.");
                }
                // Activation fails if another turn became active, this turn was removed from
                // pending by a cancel path, or its token is canceled.
                if (!TryActivatePushToTalkTurn(turn))
                {
                    ReleaseMicrophoneCaptureLease();
                    CancelPushToTalkTurn(turn);
                    return false;
                }

                // The capture generation tags this start; cleanup elsewhere stops capture and
                // releases the lease only while the counter still equals it, so a newer capture is
                // never torn down.
                turn.CaptureGeneration = Interlocked.Increment(ref _voiceCaptureGeneration);
                try
                {
                    VoiceCaptureSessionId captureSessionId =
                        await _voiceCaptureService.StartPushToTalkAsync(
                            CreateConversationCaptureRequest(
                                _settings.SelectedMicrophoneDeviceId),
                            cancellationToken).ConfigureAwait(false);
                    // The session id is stored before the checks below so the catch can discard a
                    // session that did start.
                    turn.CaptureSessionId = captureSessionId;
                    cancellationToken.ThrowIfCancellationRequested();
                    turn.CancellationToken.ThrowIfCancellationRequested();
                    if (!IsCurrentPushToTalkMode(modeGeneration) ||
                        !IsCurrentCharacterDisplayVoiceInputGeneration(
                            turn.CharacterDisplayVoiceInputGeneration) ||
                        !IsActivePushToTalkTurn(turn) ||
                        !IsRunningUserSessionGeneration(userSessionGeneration))
                    {
                        throw new OperationCanceledException(
                            "The Push-to-Talk session is no longer current.");
                    }
                    _voiceCaptureEnabled = true;
                    // Capture is marked enabled only after every check passed, and the watchdog is
                    // started for this turn.
                    StartPushToTalkWatchdog(turn);
                }
                catch
                {
                    // Startup failure: the turn is canceled and any started session is discarded
                    // with CancellationToken.None so cleanup itself cannot be canceled; a stop
                    // error is only traced.
                    CancelPushToTalkTurn(turn);
                    try
                    {
                        VoiceCaptureSessionId? startedSessionId = turn.CaptureSessionId;
                        if (startedSessionId is { } capturedSessionId)
                        {
                            await _voiceCaptureService
                                .StopAsync(
                                    capturedSessionId,
                                    VoiceCaptureStopMode.Discard,
                                    CancellationToken.None)
                                .ConfigureAwait(false);
                        }
                    }
                    catch (Exception stopEx)
                    {
                        System.Diagnostics.Trace.TraceWarning(
                            "[voice-input] Failed to stop Push-to-Talk after startup failure: " +
                            stopEx.Message);
                    }
                    // Bumping the generation here also makes the outer catch skip its own stop.
                    // Example: this turn tagged 12, the counter goes to 13, and the outer check 13
                    // == 12 fails.
                    if (Interlocked.Read(ref _voiceCaptureGeneration) == turn.CaptureGeneration)
                    {
                        Interlocked.Increment(ref _voiceCaptureGeneration);
                        ReleaseMicrophoneCaptureLease();
                        SetVoiceCaptureStoppedState();
                    }
                    // Rethrows so the outer handlers record an error or, for cancellation, return
                    // false quietly.
                    throw;
                }
            }
            finally
            {
                // The device gate is released here, while the transition gate stays held until the
                // method ends.
                _microphoneDeviceGate.Release();
            }

            // Interrupt and suppression are applied again after capture started, since the
            // character's state may have changed during startup.
            if (IsVoiceInterruptAvailable())
            {
                InterruptCharacterTurnForVoiceInput();
                ForceEndVoiceInputSuppression();
            }
            else
            {
                ApplyVoiceInputSuppressionToCaptureIfNeeded();
            }
            // Listening requires capture enabled and no suppression; the status text follows
            // suppression.
            bool suppressed = IsActiveVoiceCaptureSuppressed();
            _isVoiceListening = _voiceCaptureEnabled && !suppressed;
            _voiceStatus = suppressed ? "発話中" : "待機中";
            EmitSnapshot(userSessionGeneration);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The turn is canceled; capture is stopped only if a start was attempted and this
            // turn's capture is still the latest.
            if (turn is not null) CancelPushToTalkTurn(turn);
            if (captureStartAttempted &&
                turn is not null &&
                Interlocked.Read(ref _voiceCaptureGeneration) == turn.CaptureGeneration)
            {
                // If the stop fails, the trace records it and the stopped state is set directly so
                // the UI does not show capture as running.
                try { await StopVoiceCaptureCoreAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception stopEx)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        "[voice-input] Failed to stop Push-to-Talk after begin failure: " + stopEx.Message);
                    SetVoiceCaptureStoppedState();
                }
            }
            _lastError = "Push-to-Talkを開始できませんでした: " + ex.Message;
            EmitSnapshot();
            return false;
        }
        catch (OperationCanceledException)
        {
            // Same cleanup as the failure path, but cancellation records no error and emits no
            // snapshot.
            if (turn is not null) CancelPushToTalkTurn(turn);
            if (captureStartAttempted &&
                turn is not null &&
                Interlocked.Read(ref _voiceCaptureGeneration) == turn.CaptureGeneration)
            {
                try { await StopVoiceCaptureCoreAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (Exception stopEx)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        "[voice-input] Failed to stop canceled Push-to-Talk: " + stopEx.Message);
                    SetVoiceCaptureStoppedState();
                }
            }
            return false;
        }
        finally
        {
            // Releases the transition gate acquired in the loop; every path that reaches this try
            // holds it.
            _pushToTalkTransitionGate.Release();
        }
    }

    /// <summary>
    /// holdGeneration 0 matches whatever turn is active; a nonzero value must equal the turn's tag.
    /// TryBeginCompletion lets one caller proceed and marks the turn claimed, which makes a new
    /// press wait rather than be refused.
    /// </summary>
    public async Task CompletePushToTalkAsync(long holdGeneration = 0)
    {
        PushToTalkVoiceTurn? turn = GetActivePushToTalkTurn(holdGeneration);
        if (turn is null || !turn.TryBeginCompletion())
            return;

        DesktopVoiceSegment? recordingSegment = null;
        Exception? completionFailure = null;
        PushToTalkSubmissionQueueEntry? submissionQueueEntry = null;
        // The transition gate is awaited without cancellation; the turn is rechecked after it
        // because a cancel path may have cleared it meanwhile.
        await _pushToTalkTransitionGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (!IsActivePushToTalkTurn(turn)) return;
            bool gateEntered = false;
            try
            {
                // The device gate wait uses the turn token; a cancellation there, like any
                // exception in this block, is stored as completionFailure instead of propagating.
                await _microphoneDeviceGate.WaitAsync(turn.CancellationToken).ConfigureAwait(false);
                gateEntered = true;
                // A missing session id passes the default value; the check below then rejects any
                // segment returned for it.
                recordingSegment = await _voiceCaptureService.CompletePushToTalkAsync(
                    turn.CaptureSessionId.GetValueOrDefault(),
                    turn.CancellationToken).ConfigureAwait(false);
                // A segment from another session or of a purpose other than a conversation message is
                // dropped and treated as a failure, so stale audio is never submitted for this
                // turn.
                if (recordingSegment is not null &&
                    (!turn.CaptureSessionId.HasValue ||
                     recordingSegment.SessionId != turn.CaptureSessionId.Value ||
                     recordingSegment.Purpose != VoiceCapturePurpose.ConversationMessage))
                {
                    recordingSegment = null;
                    completionFailure = new InvalidOperationException(
                        "Push-to-Talkの音声セッションが開始要求と一致しません。");
                }
            }
            catch (Exception ex)
            {
                completionFailure = ex;
            }
            finally
            {
                // The device gate is released only if entered, and capture state is reset only
                // while this turn's capture generation is still current.
                if (gateEntered) _microphoneDeviceGate.Release();
                if (Interlocked.Read(ref _voiceCaptureGeneration) == turn.CaptureGeneration)
                {
                    Interlocked.Increment(ref _voiceCaptureGeneration);
                    ReleaseMicrophoneCaptureLease();
                    SetVoiceCaptureStoppedState();
                }
            }
            // Releasing the turn completes its CaptureFinalizedTask, unblocking a waiting press;
            // the submission is queued while the gate is still held, so queue order follows
            // completion order.
            ReleaseActivePushToTalkTurn(turn);
            if (completionFailure is null)
            {
                if (recordingSegment is not null)
                    submissionQueueEntry = EnqueuePushToTalkSubmission(turn.Context);
            }
        }
        finally
        {
            _pushToTalkTransitionGate.Release();
        }

        // Cancellations, and failures after the turn token was canceled, are not reported as
        // errors; the turn is finished either way.
        if (completionFailure is not null)
        {
            if (completionFailure is not OperationCanceledException)
            {
                if (!turn.CancellationToken.IsCancellationRequested)
                {
                    _lastError = "Push-to-Talkの音声を確定できませんでした: " +
                        completionFailure.Message;
                }
            }
            FinishPushToTalkTurn(turn);
            EmitSnapshot(turn.UserSessionGeneration);
            return;
        }
        // No segment and no failure means nothing was recorded, so the turn just finishes without
        // a submission.
        if (recordingSegment is null)
        {
            FinishPushToTalkTurn(turn);
            EmitSnapshot(turn.UserSessionGeneration);
            return;
        }
        try
        {
            // Waits until the previous submission for the same target key completes, keeping
            // per-target order.
            await submissionQueueEntry!.Predecessor
                .WaitAsync(turn.CancellationToken)
                .ConfigureAwait(false);
            await TrackVoiceInputTask(
                    new VoiceInputSubmission(
                        turn.Context,
                        turn.CreatedAt,
                        turn.UserSessionGeneration,
                        turn.CancellationToken,
                        null,
                        turn.CharacterDisplayVoiceInputGeneration,
                        true,
                        submissionQueueEntry),
                    recordingSegment)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (turn.CancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            FinishPushToTalkTurn(turn);
            // The queue entry is always completed, even on failure, so later submissions waiting
            // on it are not blocked.
            CompletePushToTalkSubmission(submissionQueueEntry);
        }
    }

    private bool HasActivePushToTalkTurn()
    {
        lock (_pushToTalkStateLock)
            return _activePushToTalkTurn is not null;
    }

    /// <summary>
    /// The optional turn is left out of the pending check, letting a caller that owns one pending
    /// turn ask whether anything else is in flight.
    /// </summary>
    private bool HasActiveOrPendingPushToTalkTurn(
        PushToTalkVoiceTurn? pendingPushToTalkTurnToPreserve = null)
    {
        lock (_pushToTalkStateLock)
        {
            return _activePushToTalkTurn is not null ||
                _pendingPushToTalkTurns.Any(
                    turn => !ReferenceEquals(turn, pendingPushToTalkTurnToPreserve));
        }
    }

    /// <summary>
    /// Example: the active turn is tagged 4; a request for 5 gets null, a request for 4 or 0 gets
    /// the turn.
    /// </summary>
    private PushToTalkVoiceTurn? GetActivePushToTalkTurn(long holdGeneration = 0)
    {
        lock (_pushToTalkStateLock)
        {
            PushToTalkVoiceTurn? turn = _activePushToTalkTurn;
            return turn is null ||
                (holdGeneration != 0 && turn.HoldGeneration != holdGeneration)
                ? null
                : turn;
        }
    }

    private bool TryRegisterPendingPushToTalkTurn(PushToTalkVoiceTurn turn)
    {
        lock (_pushToTalkStateLock)
        {
            if (_pendingPushToTalkTurns.Any(
                    candidate => candidate.HoldGeneration == turn.HoldGeneration) ||
                _activePushToTalkTurn?.HoldGeneration == turn.HoldGeneration)
            {
                return false;
            }
            _pendingPushToTalkTurns.Add(turn);
            return true;
        }
    }

    /// <summary>
    /// Activation removes the turn from pending in the same lock step, so it is never both pending
    /// and active.
    /// </summary>
    private bool TryActivatePushToTalkTurn(PushToTalkVoiceTurn turn)
    {
        lock (_pushToTalkStateLock)
        {
            if (_activePushToTalkTurn is not null ||
                !_pendingPushToTalkTurns.Remove(turn) ||
                turn.CancellationToken.IsCancellationRequested)
            {
                return false;
            }
            _activePushToTalkTurn = turn;
            return true;
        }
    }

    private bool IsActivePushToTalkTurn(PushToTalkVoiceTurn turn)
    {
        lock (_pushToTalkStateLock)
            return ReferenceEquals(_activePushToTalkTurn, turn);
    }

    /// <summary>
    /// The slot is cleared only if it still holds this turn, but the capture lifetime is ended and
    /// finalization marked regardless; the turn is not disposed, since completion still uses it.
    /// </summary>
    private void ReleaseActivePushToTalkTurn(PushToTalkVoiceTurn turn)
    {
        lock (_pushToTalkStateLock)
        {
            if (ReferenceEquals(_activePushToTalkTurn, turn))
                _activePushToTalkTurn = null;
        }
        turn.EndCaptureLifetime();
        turn.MarkCaptureFinalized();
    }

    /// <summary>
    /// Clears the active turn and every pending turn except the preserved one under the lock, then
    /// removes bubbles and cancels outside it so callbacks do not run under the lock.
    /// </summary>
    private void CancelActivePushToTalkTurn(PushToTalkVoiceTurn? pendingPushToTalkTurnToPreserve = null)
    {
        PushToTalkVoiceTurn? active;
        PushToTalkVoiceTurn[] pendingTurns;
        lock (_pushToTalkStateLock)
        {
            active = _activePushToTalkTurn;
            _activePushToTalkTurn = null;
            pendingTurns = _pendingPushToTalkTurns.Where(
                    pendingTurn => !ReferenceEquals(
                        pendingTurn,
                        pendingPushToTalkTurnToPreserve))
                .ToArray();
            foreach (PushToTalkVoiceTurn pendingTurn in pendingTurns)
                _pendingPushToTalkTurns.Remove(pendingTurn);
        }
        if (active is not null)
        {
            EndVoiceTranscriptionPendingBubble(active.Context, remove: true);
            active.MarkCaptureFinalized();
            active.CancelAndDispose();
        }
        foreach (PushToTalkVoiceTurn pendingTurn in pendingTurns)
        {
            EndVoiceTranscriptionPendingBubble(pendingTurn.Context, remove: true);
            pendingTurn.MarkCaptureFinalized();
            pendingTurn.CancelAndDispose();
        }
    }

    /// <summary>
    /// holdGeneration 0 selects every pending turn; the active turn is never touched. Nothing is
    /// done when no turn matches.
    /// </summary>
    private void CancelPendingPushToTalkTurns(long holdGeneration)
    {
        PushToTalkVoiceTurn[] turns;
        lock (_pushToTalkStateLock)
        {
            turns = _pendingPushToTalkTurns
                .Where(turn => holdGeneration == 0 || turn.HoldGeneration == holdGeneration)
                .ToArray();
            if (turns.Length == 0)
                return;
            foreach (PushToTalkVoiceTurn turn in turns)
                _pendingPushToTalkTurns.Remove(turn);
        }
        foreach (PushToTalkVoiceTurn turn in turns)
        {
            EndVoiceTranscriptionPendingBubble(turn.Context, remove: true);
            turn.MarkCaptureFinalized();
            turn.CancelAndDispose();
        }
    }

    /// <summary>
    /// Removal is a no-op for a turn already gone from both places; the turn's token is canceled
    /// before disposal, unlike FinishPushToTalkTurn.
    /// </summary>
    private void CancelPushToTalkTurn(PushToTalkVoiceTurn turn)
    {
        lock (_pushToTalkStateLock)
        {
            if (ReferenceEquals(_activePushToTalkTurn, turn))
                _activePushToTalkTurn = null;
            _pendingPushToTalkTurns.Remove(turn);
        }
        EndVoiceTranscriptionPendingBubble(turn.Context, remove: true);
        turn.MarkCaptureFinalized();
        turn.CancelAndDispose();
    }

    /// <summary>
    /// Ends a turn normally: same bookkeeping as CancelPushToTalkTurn, but it disposes without
    /// canceling.
    /// </summary>
    private void FinishPushToTalkTurn(PushToTalkVoiceTurn turn)
    {
        lock (_pushToTalkStateLock)
        {
            if (ReferenceEquals(_activePushToTalkTurn, turn))
                _activePushToTalkTurn = null;
            _pendingPushToTalkTurns.Remove(turn);
        }
        EndVoiceTranscriptionPendingBubble(turn.Context, remove: true);
        turn.MarkCaptureFinalized();
        turn.Dispose();
    }

    /// <summary>
    /// Each target key has one queue state; a new entry takes the current Tail as its predecessor
    /// and becomes the new Tail. Example: the second entry for a key waits on the first entry's
    /// CompletionTask; PendingCount goes from 1 to 2.
    /// </summary>
    private PushToTalkSubmissionQueueEntry EnqueuePushToTalkSubmission(
        ChatTurnContext context)
    {
        var key = PushToTalkSubmissionTargetKey.Create(context);
        lock (_pushToTalkSubmissionQueueLock)
        {
            if (!_pushToTalkSubmissionQueues.TryGetValue(
                    key,
                    out PushToTalkSubmissionQueueState? state))
            {
                state = new PushToTalkSubmissionQueueState();
                _pushToTalkSubmissionQueues.Add(key, state);
            }
            var entry = new PushToTalkSubmissionQueueEntry(key, state, state.Tail);
            state.Tail = entry.CompletionTask;
            state.PendingCount++;
            return entry;
        }
    }

    /// <summary>
    /// Only work-chat contexts with a blank conversation id are rewritten; they take the
    /// ResolvedTarget stored on their queue state, if any.
    /// </summary>
    private ChatTurnContext ResolvePushToTalkSubmissionQueueTarget(
        PushToTalkSubmissionQueueEntry entry,
        ChatTurnContext context)
    {
        if (context.Target.SourceKind != ChatSourceKind.WorkChat ||
            !string.IsNullOrWhiteSpace(context.Target.ConversationId))
            return context;
        ChatConversationTarget? resolvedTarget;
        lock (_pushToTalkSubmissionQueueLock)
            resolvedTarget = entry.State.ResolvedTarget;
        if (resolvedTarget is null)
            return context;
        // The workspace comes from the resolved target and falls back to the context's own when
        // the target has none.
        var resolvedContext = context with
        {
            Target = resolvedTarget,
            Settings = context.Settings with
            {
                Workspace = resolvedTarget.WorkspacePath ?? context.Settings.Workspace
            }
        };
        // The work-chat selection id and generation are copied only when the currently selected
        // character, workspace and active conversation all match the resolved target; character
        // and workspace compare ignoring case, the conversation id exactly.
        lock (_workChatSelectionLock)
        {
            if (string.Equals(
                    _selectedCharacter.Id,
                    resolvedTarget.CharacterId,
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(
                    _settings.Workspace,
                    resolvedTarget.WorkspacePath,
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(
                    _activeWorkConversationId,
                    resolvedTarget.ConversationId,
                    StringComparison.Ordinal))
            {
                resolvedContext = resolvedContext with
                {
                    WorkChatSelectionId = _activeWorkConversationId,
                    WorkChatSelectionGeneration = _workChatSelectionGeneration
                };
            }
        }
        return resolvedContext;
    }
}
