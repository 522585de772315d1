/*
 * Handles microphone and speaker selection for the local agent daemon. It refreshes device lists,
 * reconciles routing state through the microphone capture coordinator, switches and persists the
 * chosen devices, and rolls back when a switch or a settings commit fails. Refresh methods hold
 * gates that are awaited with WaitAsync and released in finally blocks. They update the shared
 * _microphones and _speakers lists and the settings through CommitSettingsMutationAsync, then emit
 * a snapshot. Switch methods record the previous device first, attempt the switch and the commit,
 * and on failure call a restore helper. When the restore also fails, both errors are joined into
 * an InvalidOperationException that wraps an AggregateException. A failed manual routing change is
 * classified as committed, restored or unrecoverable, and that result decides whether a suspended
 * continuous capture is resumed or abandoned.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Shared.BackendDesktop;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;


namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Finishes a manual routing change that has failed, using the resolution computed by
    /// HandleFailedManualAudioRouting. It returns true when the attempted preference ended up
    /// saved, so the caller treats the change as applied, and false when it was rolled back or
    /// lost. Resume errors are thrown only when the change was not committed.
    /// </summary>
    private async Task<bool> CompleteFailedManualAudioRoutingAsync(
        ManualAudioRoutingFailureResolution resolution,
        SuspendedContinuousCapture? suspendedCapture,
        Exception originalException)
    {
        // Unrecoverable means neither the attempted routing nor the previous routing could be
        // established. Resuming capture on an unknown route is skipped, and any suspended capture
        // is dropped instead.
        if (resolution == ManualAudioRoutingFailureResolution.Unrecoverable)
        {
            if (suspendedCapture is not null)
            {
                await AbandonSuspendedContinuousCaptureAsync(suspendedCapture).ConfigureAwait(false);
            }

            return false;
        }

        try
        {
            // For the Committed and Restored resolutions, capture resumes against whatever routing
            // state the device service publishes now, not against the state that was attempted.
            await ResumeContinuousCaptureAfterAudioRoutingAsync(
                    suspendedCapture,
                    _audioDeviceService.CurrentRoutingState)
                .ConfigureAwait(false);
        }
        catch (Exception restartException)
        {
            // With Restored, the change did not stick and capture could not come back either, so
            // the caller receives the original failure and the resume failure together.
            if (resolution != ManualAudioRoutingFailureResolution.Committed)
            {
                throw new AggregateException(originalException, restartException);
            }

            // With Committed, the settings are kept despite the resume failure. The suspended
            // capture is abandoned, the error is only recorded in _lastError, and true is
            // returned.
            if (suspendedCapture is not null)
            {
                await AbandonSuspendedContinuousCaptureAsync(suspendedCapture).ConfigureAwait(false);
            }

            _lastError = "音声デバイス設定は保存されましたが、音声入力を再開できませんでした: " + restartException.Message;
            return true;
        }

        // Restored with a successful resume means the previous routing is live again. Returning
        // false tells the caller the requested change was not saved.
        if (resolution != ManualAudioRoutingFailureResolution.Committed)
        {
            return false;
        }

        // A cancellation of the original operation is not reported to the user as an error,
        // although the committed result still stands.
        if (originalException is not OperationCanceledException)
        {
            _lastError = "音声デバイス設定は保存されましたが、音声入力を再開できませんでした: " + originalException.Message;
        }

        return true;
    }

    /// <summary>
    /// Classifies a failed manual routing attempt. If the persisted settings already match the
    /// attempted preference, the change counts as committed, and the newest equivalent routing
    /// state is applied in memory when one can be resolved. Otherwise it tries to roll back to
    /// previousPreference, using the attempted revision as the expected revision.
    /// </summary>
    private ManualAudioRoutingFailureResolution HandleFailedManualAudioRouting(
        AudioDeviceRoutingPreference previousPreference,
        AudioDeviceRoutingState attemptedState,
        bool requireCaptureDevice)
    {
        if (AudioRoutingPreferenceMatchesSettings(attemptedState.Preference))
        {
            if (TryResolveLatestEquivalentRoutingState(attemptedState, out var resolvedState))
            {
                ApplyAudioRoutingStateInMemory(resolvedState);
            }
            return ManualAudioRoutingFailureResolution.Committed;
        }

        return TryRestoreAudioRouting(previousPreference, attemptedState.Revision, requireCaptureDevice)
            ? ManualAudioRoutingFailureResolution.Restored
            : ManualAudioRoutingFailureResolution.Unrecoverable;
    }

    /// <summary>
    /// Rolls routing back with a compare-and-exchange loop of at most
    /// AudioRoutingCompareExchangeAttemptCount attempts. Each attempt runs inside the coordinator's
    /// routing decision, so reading the capture state and updating the routing happen as one step
    /// against the same capture state.
    /// </summary>
    private bool TryRestoreAudioRouting(
        AudioDeviceRoutingPreference previousPreference,
        long expectedRevision,
        bool requireCaptureDevice)
    {
        try
        {
            for (var attempt = 0; attempt < AudioRoutingCompareExchangeAttemptCount; attempt++)
            {
                // Reset on each attempt; the decision callback sets it from the capture state it
                // observes.
                var stagedForActiveExternalCapture = false;
                var (restored, publishedState) = _microphoneCaptureCoordinator.ExecuteRoutingDecision(
                    captureState =>
                    {
                        // While an external microphone capture is active, the previous preference
                        // is only staged, and the routing is marked as deferred until the
                        // microphone is free. Otherwise routing is reconciled immediately, and the
                        // capture-device requirement is passed through.
                        stagedForActiveExternalCapture = IsExternalMicrophoneCapture(captureState);
                        var outcome = stagedForActiveExternalCapture
                            ? _audioDeviceService.TryStageRoutingPreference(
                                previousPreference,
                                expectedRevision,
                                out var stagedState)
                            : _audioDeviceService.TryReconcileRouting(
                                previousPreference,
                                expectedRevision,
                                requireCaptureDevice,
                                out stagedState);
                        if (outcome && stagedForActiveExternalCapture)
                        {
                            MarkAudioRoutingDeferredUntilMicrophoneAvailable();
                        }
                        return (outcome, stagedState);
                    });
                // The published state is applied in memory even when the attempt lost the
                // exchange, so the daemon's view always follows the service.
                ApplyAudioRoutingStateInMemory(publishedState);
                if (restored)
                {
                    return true;
                }
                // Another writer may already have moved routing to a preference that the settings
                // match; that outcome also counts as restored.
                if (AudioRoutingPreferenceMatchesSettings(publishedState.Preference))
                {
                    return true;
                }
                // Retries against the revision that won. For example, if the exchange expected
                // revision 5 and the service now reports 6, the next attempt expects 6.
                expectedRevision = publishedState.Revision;
            }

            return false;
        }
        catch (Exception exception)
        {
            // When the restore throws, the result depends only on whether the service's current
            // preference already matches the settings.
            Trace.TraceWarning("[audio-routing] Failed to restore routing: " + exception.Message);
            return AudioRoutingPreferenceMatchesSettings(_audioDeviceService.CurrentRoutingState.Preference);
        }
    }

    /// <summary>
    /// Returns an empty string for SystemDefault, meaning no specific device, and the trimmed id
    /// otherwise. For example, (SpecificDevice, "  mic-1 ") gives "mic-1". Undefined enum values
    /// and blank ids under SpecificDevice throw.
    /// </summary>
    private static string NormalizeMicrophoneSelection(AudioDeviceSelectionMode selectionMode, string? deviceId)
    {
        if (!Enum.IsDefined(selectionMode))
        {
            throw new ArgumentOutOfRangeException(nameof(selectionMode));
        }

        if (selectionMode == AudioDeviceSelectionMode.SystemDefault)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            return deviceId.Trim();
        }

        throw new ArgumentException("マイクを選択してください。", nameof(deviceId));
    }

    /// <summary>
    /// Speaker counterpart of the microphone normalizer. SystemDefault also clears the ordinal
    /// through the ref parameter. For a specific device, a negative ordinal throws, while a null
    /// ordinal passes because a lifted comparison with null is false.
    /// </summary>
    private static string NormalizeSpeakerSelection(
        AudioDeviceSelectionMode selectionMode,
        string? deviceName,
        ref int? deviceNameOrdinal)
    {
        if (!Enum.IsDefined(selectionMode))
        {
            throw new ArgumentOutOfRangeException(nameof(selectionMode));
        }

        if (selectionMode == AudioDeviceSelectionMode.SystemDefault)
        {
            deviceNameOrdinal = null;
            return string.Empty;
        }

        if (deviceNameOrdinal < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(deviceNameOrdinal));
        }

        if (!string.IsNullOrWhiteSpace(deviceName))
        {
            return deviceName.Trim();
        }

        throw new ArgumentException("スピーカーを選択してください。", nameof(deviceName));
    }

    /// <summary>
    /// Refreshes microphone routing, or the microphone list, and returns the caught failure or
    /// null; cancellation propagates as an exception. Callers that already hold a gate can skip
    /// taking it. The push-to-talk transition gate is always entered before the microphone device
    /// gate, and the two are released in reverse order by the nested finally blocks.
    /// </summary>
    private async Task<Exception> RefreshMicrophonesCoreAsync(
        CancellationToken cancellationToken,
        bool emitSnapshot = true,
        bool acquireMicrophoneDeviceGate = true,
        bool acquirePushToTalkTransitionGate = true,
        PushToTalkVoiceTurn? pendingPushToTalkTurnToPreserve = null)
    {
        Exception failure = null;
        var transitionGateEntered = false;
        var gateEntered = false;
        if (acquirePushToTalkTransitionGate)
        {
            await _pushToTalkTransitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            transitionGateEntered = true;
        }
        try
        {
            if (acquireMicrophoneDeviceGate)
            {
                await _microphoneDeviceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                gateEntered = true;
            }
            try
            {
                try
                {
                    // The user-session generation is captured first, so the later apply and
                    // snapshot are tied to the session that was running when the refresh began.
                    var userSessionGeneration = CaptureRunningUserSessionGeneration(cancellationToken);
                    var observedState = _audioDeviceService.CurrentRoutingState;
                    AudioDeviceRoutingState publishedState = null;
                    var deferredForActiveCapture = false;
                    publishedState = _microphoneCaptureCoordinator.ExecuteRoutingDecision(captureState =>
                    {
                        // With routing revision 0 and a capture held, this throws
                        // NotSupportedException. It is caught just below, and control falls
                        // through to plain device enumeration.
                        if (observedState.Revision == 0 && captureState.IsAcquired)
                        {
                            throw new NotSupportedException();
                        }

                        // While a capture is held, reconciliation is deferred and the callback
                        // returns null. The deferred branch below then returns before anything
                        // tries to apply that null state.
                        if (captureState.IsAcquired)
                        {
                            deferredForActiveCapture = true;
                            MarkAudioRoutingDeferredUntilMicrophoneAvailable();
                            return null;
                        }

                        return _audioDeviceService.ReconcileCurrentRouting(false);
                    });
                    if (deferredForActiveCapture)
                    {
                        if (emitSnapshot)
                        {
                            EmitSnapshot(userSessionGeneration);
                        }
                        // Returning here still runs the finally blocks that release both gates,
                        // but it skips the snapshot at the end of the method, so exactly one
                        // snapshot is emitted, carrying the generation.
                        return null;
                    }
                    await ApplyPublishedAudioRoutingStateCoreAsync(
                            userSessionGeneration,
                            publishedState,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (emitSnapshot)
                    {
                        EmitSnapshot(userSessionGeneration);
                    }
                    return null;
                }
                catch (NotSupportedException)
                {
                }

                // Enumeration path, reached only after the NotSupportedException case above.
                var microphones = _audioDeviceService.GetCaptureDevices();
                var audioBackendAvailable = _audioDeviceService.IsAudioBackendAvailable;
                // Cancellation is checked before the shared list is cleared, so a cancelled
                // refresh leaves the previous list intact.
                cancellationToken.ThrowIfCancellationRequested();
                _microphones.Clear();
                _microphones.AddRange(microphones);
                var currentMicrophoneExists = _microphones.Any(device =>
                    device.DeviceId == _settings.SelectedMicrophoneDeviceId);
                // Falls back to the first listed microphone when the backend is available and the
                // stored selection is empty or no longer present. If push-to-talk had to be
                // stopped, the active capture is not switched; only the settings change.
                if (audioBackendAvailable &&
                    _microphones.FirstOrDefault() is { } microphone &&
                    (string.IsNullOrWhiteSpace(_settings.SelectedMicrophoneDeviceId) ||
                     !currentMicrophoneExists))
                {
                    var stoppedPushToTalk = await StopActivePushToTalkForMicrophoneChangeAsync(
                            pendingPushToTalkTurnToPreserve)
                        .ConfigureAwait(false);
                    // Captured after push-to-talk has stopped, so the switch is checked against
                    // the session that is current at that point.
                    var userSessionGeneration = CaptureRunningUserSessionGeneration(cancellationToken);
                    await SwitchAndPersistMicrophoneCoreAsync(
                            microphone.DeviceId,
                            switchActiveCapture: !stoppedPushToTalk && _voiceCaptureEnabled,
                            userSessionGeneration,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                else if (audioBackendAvailable &&
                         _microphones.Count == 0 &&
                         !string.IsNullOrWhiteSpace(_settings.SelectedMicrophoneDeviceId))
                {
                    // The backend reports no microphones while one is still stored, so
                    // push-to-talk is stopped and the stored id is cleared to empty.
                    await StopActivePushToTalkForMicrophoneChangeAsync(pendingPushToTalkTurnToPreserve)
                        .ConfigureAwait(false);
                    await CommitSettingsMutationAsync(current => current with
                    {
                        SelectedMicrophoneDeviceId = string.Empty
                    }, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // If cancellation was requested while the failure happened, the cancellation is
                // thrown in place of recording the error.
                cancellationToken.ThrowIfCancellationRequested();
                _lastError = "マイク一覧の取得に失敗しました: " + error.Message;
                failure = error;
            }
            finally
            {
                if (gateEntered)
                {
                    _microphoneDeviceGate.Release();
                }
            }
        }
        finally
        {
            if (transitionGateEntered)
            {
                _pushToTalkTransitionGate.Release();
            }
        }

        // Reached only after the enumeration path or a recorded failure; this snapshot carries no
        // generation.
        if (emitSnapshot)
        {
            EmitSnapshot();
        }
        return failure;
    }

    /// <summary>
    /// Returns whether a push-to-talk turn was active or pending and has therefore been stopped.
    /// The given pending turn is preserved, and CancellationToken.None keeps the stop from being
    /// abandoned partway.
    /// </summary>
    private async Task<bool> StopActivePushToTalkForMicrophoneChangeAsync(
        PushToTalkVoiceTurn? pendingPushToTalkTurnToPreserve = null)
    {
        if (!HasActiveOrPendingPushToTalkTurn(pendingPushToTalkTurnToPreserve))
        {
            return false;
        }

        await StopVoiceCaptureCoreAsync(
                CancellationToken.None,
                pendingPushToTalkTurnToPreserve: pendingPushToTalkTurnToPreserve)
            .ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Refreshes the speaker list and reconciles the selection under _speakerDeviceGate. When an
    /// explicit playback preference is active, its name wins, and a partial match is allowed.
    /// Otherwise the stored name plus ordinal is tried, then the stored name alone.
    /// </summary>
    private async Task<Exception?> RefreshSpeakersCoreAsync(CancellationToken cancellationToken, bool emitSnapshot = true)
    {
        Exception failure = null;
        await _speakerDeviceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var speakers = _audioDeviceService.GetPlaybackDevices();
            var audioBackendAvailable = _audioDeviceService.IsAudioBackendAvailable;
            cancellationToken.ThrowIfCancellationRequested();
            _speakers.Clear();
            _speakers.AddRange(speakers);

            var selectedName = _settings.SelectedSpeakerDeviceName;
            var selectedOrdinal = _settings.SelectedSpeakerDeviceNameOrdinal;
            var explicitPlaybackName = _isExplicitPlaybackDevicePreferenceActive
                ? _audioDeviceService.ExplicitPlaybackDeviceName
                : null;
            var hasExplicitPlaybackPreference = !string.IsNullOrWhiteSpace(explicitPlaybackName);
            var selected = hasExplicitPlaybackPreference
                ? FindSpeakerDevice(explicitPlaybackName, allowPartialMatch: true)
                : FindSpeakerDeviceByNameOrdinal(selectedName, selectedOrdinal) ??
                    FindSpeakerDevice(selectedName);
            // No device matched. Service-preferred names are consulted only when nothing is stored
            // or explicit, and the system default device comes last. For example, a stored
            // "Speakers" that has disappeared is replaced by the default device, and that device
            // is persisted. An explicit preference is applied without being persisted.
            if (audioBackendAvailable && selected == null && _speakers.Count > 0)
            {
                selected = hasExplicitPlaybackPreference || !string.IsNullOrWhiteSpace(selectedName)
                    ? null
                    : FindSpeakerDeviceByNameOrdinal(
                        _audioDeviceService.PreferredPlaybackDeviceName,
                        _audioDeviceService.PreferredPlaybackDeviceNameOrdinal) ??
                      FindSpeakerDevice(_audioDeviceService.PreferredPlaybackDeviceName, allowPartialMatch: true);
                selected ??= _speakers.FirstOrDefault(device => device.IsDefault);
                if (selected != null && hasExplicitPlaybackPreference)
                {
                    ApplySpeakerSelection(selected);
                }
                else if (selected != null)
                {
                    await SwitchAndPersistSpeakerCoreAsync(selected.DeviceName, cancellationToken, selected.NameOrdinal)
                        .ConfigureAwait(false);
                }
            }
            else if (audioBackendAvailable && _speakers.Count == 0 &&
                     !hasExplicitPlaybackPreference &&
                     !string.IsNullOrWhiteSpace(_settings.SelectedSpeakerDeviceName))
            {
                // The backend lists no speakers while a name is stored, so both the settings and
                // the in-memory selection are cleared.
                await CommitSettingsMutationAsync(current => current with
                {
                    SelectedSpeakerDeviceName = string.Empty,
                    SelectedSpeakerDeviceNameOrdinal = null
                }, cancellationToken).ConfigureAwait(false);
                _selectedSpeakerDeviceName = string.Empty;
                _selectedSpeakerDeviceNameOrdinal = null;
            }
            else if (audioBackendAvailable && selected != null)
            {
                // A device matched, but its canonical name or ordinal differs from what is stored,
                // so the canonical values are persisted. For example, a stored "speakers" with a
                // null ordinal that matches a device "Speakers" with ordinal 0 is rewritten. When
                // nothing differs, or the preference is explicit, the selection is only applied to
                // the service.
                if (!hasExplicitPlaybackPreference &&
                    (!string.Equals(selectedName, selected.DeviceName, StringComparison.OrdinalIgnoreCase) ||
                     selectedOrdinal != selected.NameOrdinal))
                {
                    await SwitchAndPersistSpeakerCoreAsync(selected.DeviceName, cancellationToken, selected.NameOrdinal)
                        .ConfigureAwait(false);
                }
                else
                {
                    ApplySpeakerSelection(selected);
                }
            }
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _lastError = "スピーカー一覧の取得に失敗しました: " + error.Message;
            failure = error;
        }
        finally
        {
            // Released on every path, including cancellation, before the optional snapshot.
            _speakerDeviceGate.Release();
        }

        if (emitSnapshot)
        {
            EmitSnapshot();
        }
        return failure;
    }

    /// <summary>
    /// Prefers the name and ordinal the service reports after the change, so the in-memory
    /// selection matches what the service resolved, and falls back to the view's own values.
    /// </summary>
    private void ApplySpeakerSelection(SpeakerDeviceView selected)
    {
        _audioDeviceService.SetPlaybackDevice(selected.DeviceName, selected.NameOrdinal);
        _selectedSpeakerDeviceName = _audioDeviceService.PreferredPlaybackDeviceName ?? selected.DeviceName;
        _selectedSpeakerDeviceNameOrdinal = _audioDeviceService.PreferredPlaybackDeviceNameOrdinal
                                          ?? selected.NameOrdinal;
    }

    /// <summary>
    /// A case-insensitive exact match on the trimmed name comes first. A substring match is used
    /// only when allowed, and among duplicates the first device in list order wins.
    /// </summary>
    private SpeakerDeviceView? FindSpeakerDevice(string deviceName, bool allowPartialMatch = false)
    {
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return null;
        }

        var exact = _speakers.FirstOrDefault(device =>
            string.Equals(device.DeviceName, deviceName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (exact != null)
        {
            return exact;
        }

        return allowPartialMatch
            ? _speakers.FirstOrDefault(device => device.DeviceName.Contains(deviceName.Trim(), StringComparison.OrdinalIgnoreCase))
            : null;
    }

    /// <summary>
    /// Needs both a name and an ordinal; this tells apart devices that share a display name.
    /// </summary>
    private SpeakerDeviceView? FindSpeakerDeviceByNameOrdinal(string? deviceName, int? nameOrdinal)
    {
        if (string.IsNullOrWhiteSpace(deviceName) || nameOrdinal is null)
        {
            return null;
        }

        return _speakers.FirstOrDefault(device =>
            string.Equals(device.DeviceName, deviceName.Trim(), StringComparison.OrdinalIgnoreCase) &&
            device.NameOrdinal == nameOrdinal.Value);
    }

    /// <summary>
    /// The previous device is captured before switching so it can be restored. The order is the
    /// service's preference, then the in-memory selection if it is still listed, then the default
    /// device.
    /// </summary>
    private async Task SwitchAndPersistSpeakerCoreAsync(
        string deviceName,
        CancellationToken cancellationToken,
        int? deviceNameOrdinal = null)
    {
        var previousDeviceName = _audioDeviceService.PreferredPlaybackDeviceName
                                 ?? FindSpeakerDevice(_selectedSpeakerDeviceName)?.DeviceName
                                 ?? _speakers.FirstOrDefault(device => device.IsDefault)?.DeviceName;
        var previousDeviceNameOrdinal = _audioDeviceService.PreferredPlaybackDeviceNameOrdinal
                                        ?? _selectedSpeakerDeviceNameOrdinal;
        var switched = false;
        try
        {
            _audioDeviceService.SetPlaybackDevice(deviceName, deviceNameOrdinal);
            // Set only after the service accepted the device, so a restore is attempted only when
            // the playback device actually changed.
            switched = true;
            cancellationToken.ThrowIfCancellationRequested();
            // The persisted values come from what the service resolved, falling back to the
            // requested name and ordinal and finally to a list lookup.
            var selectedDeviceName = _audioDeviceService.PreferredPlaybackDeviceName ?? deviceName;
            var selectedDeviceNameOrdinal = _audioDeviceService.PreferredPlaybackDeviceNameOrdinal
                                            ?? deviceNameOrdinal
                                            ?? FindSpeakerDevice(selectedDeviceName)?.NameOrdinal;
            await CommitSettingsMutationAsync(current => current with
            {
                SpeakerSelectionMode = AudioDeviceSelectionMode.SpecificDevice,
                SelectedSpeakerDeviceName = selectedDeviceName,
                SelectedSpeakerDeviceNameOrdinal = selectedDeviceNameOrdinal
            }, cancellationToken).ConfigureAwait(false);
            // In-memory fields change only after the settings commit succeeds, so a failed commit
            // leaves them as they were, ready for the restore.
            _selectedSpeakerDeviceName = selectedDeviceName;
            _selectedSpeakerDeviceNameOrdinal = selectedDeviceNameOrdinal;
        }
        catch (OperationCanceledException)
        {
            // On cancellation the previous device is restored, any restore error is ignored, and
            // the cancellation is rethrown.
            RestorePlaybackDeviceAfterFailedSelection(switched, previousDeviceName, previousDeviceNameOrdinal);
            throw;
        }
        catch (Exception selectionError)
        {
            var restoreError = RestorePlaybackDeviceAfterFailedSelection(
                switched, previousDeviceName, previousDeviceNameOrdinal);
            if (restoreError != null)
            {
                // The selection error and the restore error are combined, so the caller sees that
                // the output was left on the new device.
                throw new InvalidOperationException(
                    selectionError.Message + " 元の出力先にも戻せませんでした: " + restoreError.Message,
                    new AggregateException(selectionError, restoreError));
            }
            throw;
        }
    }

    /// <summary>
    /// Switches the microphone and persists it. When switchActiveCapture is set, the running
    /// conversation capture is moved to the new device before the settings are committed, and on
    /// failure the capture is returned to the previous device.
    /// </summary>
    private async Task SwitchAndPersistMicrophoneCoreAsync(
        string deviceId,
        bool switchActiveCapture,
        long userSessionGeneration,
        CancellationToken cancellationToken)
    {
        var previousDeviceId = _settings.SelectedMicrophoneDeviceId;
        var captureSwitchAttempted = false;
        try
        {
            if (switchActiveCapture)
            {
                captureSwitchAttempted = true;
                // The old session is discarded with CancellationToken.None so the stop cannot be
                // cut short. Its id is cleared even when the stop reports failure, and that
                // failure aborts the switch.
                if (_conversationCaptureSessionId is { } previous)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var stopped = await _voiceCaptureService.StopAsync(
                        previous,
                        VoiceCaptureStopMode.Discard,
                        CancellationToken.None).ConfigureAwait(false);
                    _conversationCaptureSessionId = null;
                    if (!stopped)
                    {
                        throw new InvalidOperationException("切替前の入力セッションを停止できませんでした。");
                    }
                }

                // The new session id is stored before cancellation is checked, so cleanup on
                // cancellation can still find and stop it.
                var sessionId = await _voiceCaptureService.StartAsync(
                        CreateConversationCaptureRequest(deviceId),
                        cancellationToken).ConfigureAwait(false);
                _conversationCaptureSessionId = sessionId;
                cancellationToken.ThrowIfCancellationRequested();
                ApplyVoiceInputSuppressionToCaptureIfNeeded();
            }

            // Settings are committed last, so they name the new device only after any capture on
            // it is running.
            await CommitSettingsMutationAsync(current => current with
            {
                MicrophoneSelectionMode = AudioDeviceSelectionMode.SpecificDevice,
                SelectedMicrophoneDeviceId = deviceId
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Cancellation stops whatever capture exists. If stopping throws, the state is
                // forced to stopped anyway before rethrowing.
                await StopVoiceCaptureCoreAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception cleanupException)
            {
                Trace.TraceWarning("[user-session] Failed to stop a canceled microphone selection: " + cleanupException.Message);
                SetVoiceCaptureStoppedState();
            }
            throw;
        }
        catch (Exception selectionError)
        {
            // Capture is restored to the previous device first. If no session remains afterwards,
            // the capture lease is released and the stopped state is set, whatever the restore
            // produced.
            var restoreError = await RestoreMicrophoneAfterFailedSelectionAsync(
                    captureSwitchAttempted, previousDeviceId, userSessionGeneration, cancellationToken)
                .ConfigureAwait(false);

            if (_conversationCaptureSessionId == null)
            {
                ReleaseMicrophoneCaptureLease();
                SetVoiceCaptureStoppedState();
            }

            if (restoreError != null)
            {
                throw new InvalidOperationException(
                    selectionError.Message + " 元の入力先にも戻せませんでした: " + restoreError.Message,
                    new AggregateException(selectionError, restoreError));
            }
            throw;
        }
    }

    /// <summary>
    /// Returns null when there is nothing to restore, meaning no capture switch or no previous id,
    /// or when the restore succeeds. Any other failure is returned instead of thrown, so the caller
    /// can combine it with the selection error.
    /// </summary>
    private async Task<Exception?> RestoreMicrophoneAfterFailedSelectionAsync(
        bool captureSwitchAttempted,
        string previousDeviceId,
        long userSessionGeneration,
        CancellationToken cancellationToken)
    {
        if (!captureSwitchAttempted || string.IsNullOrWhiteSpace(previousDeviceId))
        {
            return null;
        }

        try
        {
            if (_conversationCaptureSessionId is { } failed)
            {
                var stopped = await _voiceCaptureService.StopAsync(
                    failed,
                    VoiceCaptureStopMode.Discard,
                    CancellationToken.None).ConfigureAwait(false);
                if (!stopped)
                {
                    // The id is cleared in both outcomes; a session that will not stop is given up
                    // rather than kept.
                    _conversationCaptureSessionId = null;
                    throw new InvalidOperationException("切替後の入力セッションを停止できませんでした。");
                }

                _conversationCaptureSessionId = null;
            }

            // The generation is checked before starting on the previous device, and again under
            // _userSessionLock before the id is published. A session that ended in between never
            // gets a capture attached.
            EnsureRunningUserSessionGeneration(userSessionGeneration, cancellationToken);
            var restored = await _voiceCaptureService.StartAsync(
                    CreateConversationCaptureRequest(previousDeviceId),
                    cancellationToken)
                .ConfigureAwait(false);
            try
            {
                lock (_userSessionLock)
                {
                    EnsureRunningUserSessionGenerationLocked(userSessionGeneration, cancellationToken);
                    _conversationCaptureSessionId = restored;
                }
            }
            catch (Exception publishError)
            {
                // If publishing fails, the freshly started session is discarded. A failed discard
                // is combined with the publish error, otherwise the publish error is rethrown, and
                // the outer catch returns either one.
                try
                {
                    var cleaned = await _voiceCaptureService.StopAsync(
                            restored,
                            VoiceCaptureStopMode.Discard,
                            CancellationToken.None)
                        .ConfigureAwait(false);
                    if (!cleaned)
                    {
                        throw new InvalidOperationException("復旧後の入力セッションを停止できませんでした。");
                    }
                }
                catch (Exception cleanupError)
                {
                    throw new InvalidOperationException(
                        publishError.Message + " 復旧後の入力セッションの破棄にも失敗しました: " + cleanupError.Message,
                        new AggregateException(publishError, cleanupError));
                }
                throw;
            }
            ApplyVoiceInputSuppressionToCaptureIfNeeded();
            return null;
        }
        catch (Exception error)
        {
            return error;
        }
    }

    /// <summary>
    /// Playback counterpart of the microphone restore: it does nothing unless the device was
    /// switched and a previous name exists, and it returns any restore error rather than throwing
    /// it.
    /// </summary>
    private Exception? RestorePlaybackDeviceAfterFailedSelection(
        bool switched,
        string previousDeviceName,
        int? previousDeviceNameOrdinal)
    {
        if (!switched || string.IsNullOrWhiteSpace(previousDeviceName))
        {
            return null;
        }

        try
        {
            _audioDeviceService.SetPlaybackDevice(previousDeviceName, previousDeviceNameOrdinal);
            _selectedSpeakerDeviceName = previousDeviceName;
            _selectedSpeakerDeviceNameOrdinal = previousDeviceNameOrdinal;
            return null;
        }
        catch (Exception restoreError)
        {
            return restoreError;
        }
    }

    /// <summary>
    /// Toggles chat visibility within a user-session operation scope and then emits a snapshot. It
    /// throws if the scope's token is already cancelled.
    /// </summary>
    public async Task ToggleChatAsync()
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(CancellationToken.None)
            .ConfigureAwait(false);
        operationCancellation.Token.ThrowIfCancellationRequested();
        _isChatVisible = !_isChatVisible;
        EmitSnapshot();
    }
}
