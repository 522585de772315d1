/*
 * Loads and saves a character's agentic memory toggle through a backend memory client, rebuilds
 * the voicepacket option list, and starts the character editor's live preview. The memory methods
 * resolve a backend character id from the draft, get an auth session, call the client, and apply
 * the results inside dispatcher callbacks. Flags are set around programmatic assignments of the
 * enabled toggle and the selected voicepacket option, and are cleared in finally blocks. Preview
 * start increments a lifecycle version under _previewLifecycleGate, reserves a presentation id,
 * waits out any pending owner deactivation, acquires a renderer owner lease, then activates the
 * host and publishes the model context. Every stage rechecks the version, the presentation and the
 * authoring operation, so a superseded start returns quietly, and a failure after the lease is
 * acquired goes through AbortPreviewOperation.
 */
using System.Runtime;
using System.IO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Shared.BackendDesktop.Memory;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Shell.Services;
using Avalonia.Controls.Notifications;
using MarketplaceCharacterVoiceReferenceDto = Taldevan.Shared.BackendDesktop.Characters.MarketplaceCharacterVoiceReferenceDto;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// UI-facing state is changed only inside dispatcher callbacks, because ConfigureAwait(false)
    /// lets continuations run off the UI thread. The whole fetched settings array is cached in
    /// _memorySettings so that a later save can upsert into it rather than replace it.
    /// </summary>
    public async Task LoadAgenticMemorySettingsAsync()
    {
        var characterId = ResolveEditorBackendCharacterId();
        if (characterId is null)
        {
            await _dispatcher.DispatchAsync(() =>
            {
                ResetAgenticMemoryState();
                AgenticMemoryStatusText = "Backend同期済みキャラで利用できます。";
            }).ConfigureAwait(false);
            return;
        }

        await _dispatcher.DispatchAsync(() =>
        {
            IsAgenticMemoryBackendCharacter = true;
            IsAgenticMemorySettingsBusy = true;
            AgenticMemoryStatusText = "記憶設定を読み込み中...";
        }).ConfigureAwait(false);

        try
        {
            // The session may be null, in which case a null access token is passed to the client.
            var session = await _voicepacketAuth.GetValidSessionAsync(_shutdownToken).ConfigureAwait(false);
            var response = await _memoryClient.GetSettingsAsync(session?.AccessToken, characterId.Value, _shutdownToken).ConfigureAwait(false);
            // The response is materialized once, so the cached array and the entry searched for
            // the toggle come from the same snapshot.
            var settings = response.Settings.ToArray();
            var agentic = settings.FirstOrDefault(setting => string.Equals(setting.SystemType, AgenticMemorySystemType, StringComparison.Ordinal));
            await _dispatcher.DispatchAsync(() =>
            {
                _memorySettings = settings;
                _suppressAgenticMemorySettingUpdates = true;
                try
                {
                    // When no entry matches AgenticMemorySystemType, the toggle shows as disabled.
                    IsAgenticMemoryEnabled = agentic?.IsEnabled ?? false;
                }
                finally
                {
                    _suppressAgenticMemorySettingUpdates = false;
                }
                IsAgenticMemoryBackendCharacter = true;
                AgenticMemoryStatusText = string.Empty;
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // A failure other than cancellation changes only the status text; _memorySettings and
            // IsAgenticMemoryEnabled keep their previous values.
            await _dispatcher.DispatchAsync(() =>
            {
                AgenticMemoryStatusText = "記憶設定の取得に失敗しました。";
            }).ConfigureAwait(false);
        }
        finally
        {
            // This runs on success, on failure and on cancellation, so the busy flag is cleared
            // even when the shutdown token cancels the request and no status message is shown.
            await _dispatcher.DispatchAsync(() =>
            {
                IsAgenticMemorySettingsBusy = false;
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rebuilds the options as Empty first, then the voicepackets with the newest UpdatedAt first,
    /// then a Missing placeholder if the selected id is not among them. A marketplace voice
    /// replaces selectedVoicepacketId with its ItemId. For example, packets A (updated later) and B
    /// with selected id C give [Empty, A, B, Missing(C)], and Missing(C) is selected.
    /// </summary>
    public void SyncCharacterVoicepacketOptions(IReadOnlyList<DesktopVoicepacket> voicepackets, Guid? selectedVoicepacketId, MarketplaceCharacterVoiceReferenceDto? selectedMarketplaceVoice = null)
    {
        var normalizedSelectedId = selectedMarketplaceVoice is null
            ? NormalizeVoicepacketId(selectedVoicepacketId)
            : selectedMarketplaceVoice.ItemId;
        var currentUserId = _voicepacketPickerService.CurrentUserId;

        // The flag covers the Clear, every Add and the selection assignment, and the finally block
        // restores it even if one of them throws.
        _suppressCharacterVoicepacketOptionUpdates = true;
        try
        {
            CharacterVoicepacketOptions.Clear();
            CharacterVoicepacketOptions.Add(VoicepacketOptionView.Empty);

            foreach (var voicepacket in voicepackets.OrderByDescending(item => item.UpdatedAt))
            {
                CharacterVoicepacketOptions.Add(VoicepacketOptionView.FromVoicepacket(voicepacket, currentUserId));
            }

            // The Missing entry keeps a stored selection visible when its voicepacket is absent
            // from the fetched list, instead of falling back to Empty.
            if (normalizedSelectedId is { } selectedId &&
                !CharacterVoicepacketOptions.Any(option => option.Id == selectedId))
            {
                CharacterVoicepacketOptions.Add(VoicepacketOptionView.Missing(selectedId));
            }

            // Falls back to Empty when no option's Id equals the normalized id.
            SelectedCharacterVoicepacketOption = CharacterVoicepacketOptions.FirstOrDefault(option => option.Id == normalizedSelectedId)
                ?? VoicepacketOptionView.Empty;
            // The count is taken from the input list, not from the options, so the Empty and
            // Missing entries are not counted; zero gives empty text.
            CharacterVoicepacketStatusText = FormatVoicepacketListStatus(voicepackets.Count);
            VoicepacketPicker.SyncVoicepackets(voicepackets, currentUserId, normalizedSelectedId, selectedMarketplaceVoice);
        }
        finally
        {
            _suppressCharacterVoicepacketOptionUpdates = false;
        }
    }

    /// <summary>
    /// Unlike the full sync, this appends a Missing entry to the existing list without rebuilding
    /// it, and it does so before the suppression flag is set.
    /// </summary>
    private void SelectCharacterVoicepacketOption(Guid? voicepacketId)
    {
        var normalizedVoicepacketId = NormalizeVoicepacketId(voicepacketId);
        var option = CharacterVoicepacketOptions.FirstOrDefault(item => item.Id == normalizedVoicepacketId);
        if (option is null && normalizedVoicepacketId is { } selectedId)
        {
            option = VoicepacketOptionView.Missing(selectedId);
            CharacterVoicepacketOptions.Add(option);
        }

        _suppressCharacterVoicepacketOptionUpdates = true;
        try
        {
            SelectedCharacterVoicepacketOption = option ?? VoicepacketOptionView.Empty;
        }
        finally
        {
            _suppressCharacterVoicepacketOptionUpdates = false;
        }
    }

    /// <summary>
    /// Null and Guid.Empty both become null, so an all-zero id is treated as no selection. A real
    /// id passes through unchanged.
    /// </summary>
    private static Guid? NormalizeVoicepacketId(Guid? voicepacketId)
    {
        return voicepacketId.HasValue && voicepacketId.Value != Guid.Empty
            ? voicepacketId
            : null;
    }

    private static string FormatVoicepacketListStatus(int voicepacketCount)
    {
        return voicepacketCount == 0
            ? string.Empty
            : $"{voicepacketCount} 件のボイス";
    }

    /// <summary>
    /// Runs on the calling thread without dispatching. IsAgenticMemoryBackendCharacter is
    /// recomputed from the draft, so it can be true here even though the cached settings have just
    /// been emptied.
    /// </summary>
    private void ResetAgenticMemoryState()
    {
        _memorySettings = Array.Empty<MemorySettingDto>();
        _suppressAgenticMemorySettingUpdates = true;
        try
        {
            IsAgenticMemoryBackendCharacter = ResolveEditorBackendCharacterId() is not null;
            IsAgenticMemorySettingsBusy = false;
            IsAgenticMemoryEnabled = false;
            AgenticMemoryStatusText = IsAgenticMemoryBackendCharacter ? string.Empty : "Backend同期済みキャラで利用できます。";
        }
        finally
        {
            _suppressAgenticMemorySettingUpdates = false;
        }
    }

    /// <summary>
    /// The busy flag and status text are set on the calling thread before the first await; later
    /// changes go through the dispatcher. On failure the toggle is set back to the opposite of the
    /// requested value, and the exception message is also reported through _notifications.
    /// </summary>
    private async Task SaveAgenticMemoryEnabledAsync(bool isEnabled)
    {
        var characterId = ResolveEditorBackendCharacterId();
        if (characterId is null)
        {
            ResetAgenticMemoryState();
            return;
        }

        IsAgenticMemorySettingsBusy = true;
        AgenticMemoryStatusText = "記憶設定を保存中...";
        try
        {
            var session = await _voicepacketAuth.GetValidSessionAsync(_shutdownToken).ConfigureAwait(false);
            // The request is built from the cached _memorySettings. If that cache is empty, for
            // example after ResetAgenticMemoryState, the request holds only the new agentic entry.
            var request = new MemorySettingsUpsertRequest(UpsertAgenticMemorySetting(_memorySettings, isEnabled));
            var response = await _memoryClient.PutSettingsAsync(session?.AccessToken, characterId.Value, request, _shutdownToken).ConfigureAwait(false);
            var settings = response.Settings.ToArray();
            await _dispatcher.DispatchAsync(() =>
            {
                _memorySettings = settings;
                _suppressAgenticMemorySettingUpdates = true;
                try
                {
                    // The toggle takes its value from the server response, not from the requested
                    // value.
                    IsAgenticMemoryEnabled = settings.FirstOrDefault(setting => string.Equals(setting.SystemType, AgenticMemorySystemType, StringComparison.Ordinal))?.IsEnabled ?? false;
                }
                finally
                {
                    _suppressAgenticMemorySettingUpdates = false;
                }
                AgenticMemoryStatusText = string.Empty;
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await _dispatcher.DispatchAsync(() =>
            {
                _suppressAgenticMemorySettingUpdates = true;
                try
                {
                    IsAgenticMemoryEnabled = !isEnabled;
                }
                finally
                {
                    _suppressAgenticMemorySettingUpdates = false;
                }
                AgenticMemoryStatusText = "記憶設定の保存に失敗しました。";
            }).ConfigureAwait(false);
            // This is called outside the dispatcher, on whatever context the continuation runs on.
            _notifications.SetStatus("記憶設定の保存に失敗しました: " + ex.Message, NotificationType.Error);
        }
        finally
        {
            await _dispatcher.DispatchAsync(() =>
            {
                IsAgenticMemorySettingsBusy = false;
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns a new list and leaves the input untouched. Every entry whose SystemType matches is
    /// copied with the new IsEnabled and keeps its other fields. If none matches, one entry with
    /// the constant values shown is appended. For example, [X, Agentic(off)] with true gives [X,
    /// Agentic(on)], and [X] gives [X, new Agentic(on)].
    /// </summary>
    private static IReadOnlyList<MemorySettingDto> UpsertAgenticMemorySetting(IReadOnlyList<MemorySettingDto> settings, bool isEnabled)
    {
        // Capacity is one more than the input count, to leave room for the possible appended
        // entry.
        var updated = new List<MemorySettingDto>(settings.Count + 1);
        var found = false;
        foreach (var setting in settings)
        {
            if (string.Equals(setting.SystemType, AgenticMemorySystemType, StringComparison.Ordinal))
            {
                updated.Add(setting with { IsEnabled = isEnabled });
                found = true;
            }
            else
            {
                updated.Add(setting);
            }
        }

        if (!found)
        {
            updated.Add(new MemorySettingDto(
                AgenticMemorySystemType,
                isEnabled,
                1,
                JsonSerializer.SerializeToElement(new { memoryLimit = 1600 })));
        }

        return updated;
    }

    /// <summary>
    /// A null draft, or a CharacterId that is null or not a Guid, yields null, which the memory
    /// methods treat as a character that is not on the backend.
    /// </summary>
    private Guid? ResolveEditorBackendCharacterId()
    {
        return Guid.TryParse(CharacterEditorDraft?.CharacterId, out var characterId)
            ? characterId
            : null;
    }

    /// <summary>
    /// Used when the draft's VRM path is already set. A blank or missing file resets the preview
    /// flags; otherwise the start runs with ContinueCurrent and the returned token is discarded.
    /// </summary>
    public async Task StartCharacterEditorPreviewIfReadyAsync()
    {
        var path = CharacterEditorDraft?.VrmPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            await _dispatcher.DispatchAsync(() =>
            {
                IsPreviewActive = false;
                IsPreviewPresentationPrepared = false;
                IsPreviewPresentationReady = false;
                IsPreviewRetryAvailable = false;
                PreviewVrmPath = path;
                PreviewStatusText = "VRM未設定";
            }).ConfigureAwait(false);
            return;
        }

        await StartCharacterEditorPreviewAsync(path, RendererModelContextPublishCause.ContinueCurrent).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a token only if this run is still current at the end. It returns null when the run
    /// is superseded, when the object is disposed, or when the file is missing. Exceptions raised
    /// after the lease is acquired abort the presentation and are rethrown.
    /// </summary>
    private async Task<PreviewOperationToken?> StartCharacterEditorPreviewAsync(
        string path,
        RendererModelContextPublishCause publishCause,
        LocalAuthoringOperation? authoringOperation = null)
    {
        // This first check avoids file I/O for an operation that is already stale; it is repeated
        // under the lock because the operation can be superseded in the meantime.
        if (!IsCurrentLocalAuthoringOperation(authoringOperation))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            await _dispatcher.DispatchAsync(() =>
            {
                IsPreviewActive = false;
                IsPreviewPresentationPrepared = false;
                IsPreviewPresentationReady = false;
                IsPreviewRetryAvailable = false;
                PreviewVrmPath = path;
                PreviewStatusText = "VRMファイルが見つかりません";
            }).ConfigureAwait(false);
            return null;
        }

        RendererOwnerLease? preparedOwnerLease = null;
        long lifecycleVersion;
        string presentationId;
        lock (_previewLifecycleGate)
        {
            if (_disposed || !IsCurrentLocalAuthoringOperation(authoringOperation))
            {
                return null;
            }

            // checked makes overflow throw instead of wrapping. Each newer start or abort
            // increments this counter, which makes every later version comparison in this run
            // fail.
            lifecycleVersion = checked(_previewLifecycleVersion + 1);
            _previewLifecycleVersion = lifecycleVersion;
            // Methods with the Unsafe suffix are called here only while _previewLifecycleGate is
            // held.
            presentationId = ReservePreviewPresentationUnsafe(clearBaseMotionRecovery: true);

            // If the existing lease is still current, the prepare request is queued under the same
            // lock, and preparedOwnerLease records this so the same lease is not prepared a second
            // time below.
            if (_previewOwnerLease is { } existingOwnerLease &&
                _renderer.IsCurrentOwnerLease(existingOwnerLease) &&
                _renderer.QueuePreparePreviewPresentation(existingOwnerLease, presentationId))
            {
                preparedOwnerLease = existingOwnerLease;
            }
        }

        // The UI flags change only if this run's version and presentation are still current.
        // prepared reflects whether a prepared receipt for this presentation has already been
        // accepted.
        await _dispatcher.DispatchAsync(() =>
        {
            var prepared = false;
            lock (_previewLifecycleGate)
            {
                if (!IsCurrentPreviewPresentationUnsafe(lifecycleVersion, presentationId))
                {
                    return;
                }

                prepared = HasCurrentPreviewPresentationPreparedReceiptUnsafe();
            }

            IsPreviewPresentationPrepared = prepared;
            IsPreviewPresentationReady = false;
            IsPreviewRetryAvailable = false;
        }).ConfigureAwait(false);

        RendererOwnerLease ownerLease;
        // The loop ends only once the stored deactivation task has completed successfully. Until
        // then it awaits that task outside the lock, because a lock cannot span an await, and
        // tries again. If the task faults or is cancelled, the await throws and the exception
        // leaves the method before any lease is acquired.
        while (true)
        {
            Task? pendingDeactivation;
            lock (_previewLifecycleGate)
            {
                if (_disposed || _previewLifecycleVersion != lifecycleVersion || !IsCurrentLocalAuthoringOperation(authoringOperation))
                {
                    return null;
                }

                pendingDeactivation = _previewOwnerDeactivationTask;
                if (pendingDeactivation.IsCompletedSuccessfully)
                {
                    // The field is reset only if no newer deactivation task was stored while this
                    // one was read.
                    if (ReferenceEquals(_previewOwnerDeactivationTask, pendingDeactivation))
                    {
                        _previewOwnerDeactivationTask = Task.CompletedTask;
                    }

                    ownerLease = _renderer.AcquirePreviewOwnerForPage(_previewOwnerLease).Lease;
                    _renderer.SuspendPreviewForModelContextPending(ownerLease);
                    _previewOwnerLease = ownerLease;
                    Interlocked.Increment(ref _motionLibraryPreviewVersion);
                    Session.IsCharacterEditorPreviewMode = true;
                    break;
                }
            }

            try
            {
                await pendingDeactivation.ConfigureAwait(false);
            }
            finally
            {
                // ResetCompletedPreviewOwnerDeactivation runs even when awaiting the task threw.
                ResetCompletedPreviewOwnerDeactivation(pendingDeactivation);
            }
        }

        var operation = new PreviewOperationToken(ownerLease, lifecycleVersion);
        try
        {
            // Prepare is queued again only when the acquired lease differs from the one prepared
            // earlier. If L1 was prepared and L1 is acquired, nothing is queued; if L2 is
            // acquired, prepare is queued on L2, and a rejection throws.
            if (preparedOwnerLease != ownerLease &&
                !_renderer.QueuePreparePreviewPresentation(ownerLease, presentationId))
            {
                throw new InvalidOperationException("Preview presentation preparation was rejected.");
            }

            await ContinueCharacterEditorPreviewStartAsync(ownerLease, lifecycleVersion, presentationId, path, publishCause, authoringOperation).ConfigureAwait(false);
            // Returns null when a newer start superseded this run during the continuation, even
            // though the continuation finished without error.
            return IsCurrentPreviewOperation(operation) ? operation : null;
        }
        catch
        {
            // AbortPreviewOperation checks whether this presentation is current itself, so a run
            // that was already superseded is not torn down again.
            AbortPreviewOperation(ownerLease, lifecycleVersion, presentationId);
            throw;
        }
    }

    private async Task ContinueCharacterEditorPreviewStartAsync(
        RendererOwnerLease ownerLease,
        long lifecycleVersion,
        string presentationId,
        string path,
        RendererModelContextPublishCause publishCause,
        LocalAuthoringOperation? authoringOperation)
    {
        // Cancelling the authoring operation, or shutdown when there is none, makes WaitAsync
        // throw, and the caller's catch then aborts the presentation.
        var hostTransitionCancellationToken = authoringOperation?.CancellationToken ?? _shutdownToken;
        await _previewHostTransitionGate.WaitAsync(hostTransitionCancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after the semaphore is acquired, because another start may have
            // advanced the state while this one waited.
            if (!IsCurrentPreviewPresentation(ownerLease, lifecycleVersion, presentationId) ||
                !IsCurrentLocalAuthoringOperation(authoringOperation))
            {
                // Leaves the whole continuation without an error, and the caller then returns
                // null.
                return;
            }

            _previewHost.ActivatePreview();
        }
        finally
        {
            _previewHostTransitionGate.Release();
        }

        await _dispatcher.DispatchAsync(() =>
        {
            if (!IsCurrentPreviewPresentation(ownerLease, lifecycleVersion, presentationId) ||
                !IsCurrentLocalAuthoringOperation(authoringOperation))
            {
                return;
            }

            IsPreviewActive = true;
            IsPreviewPresentationReady = false;
            IsPreviewRetryAvailable = false;
            PreviewVrmPath = path;
            PreviewStatusText = "Live Previewを起動中";
            IsMotionPlaybackInProgress = false;
            MotionLibraryPicker.ClearPlayingState();
        }).ConfigureAwait(false);

        lock (_previewLifecycleGate)
        {
            if (!IsCurrentPreviewPresentationUnsafe(ownerLease, lifecycleVersion, presentationId) ||
                !IsCurrentLocalAuthoringOperation(authoringOperation))
            {
                return;
            }

            _previewHost.QueuePreviewDisplaySettings(ownerLease);
            _renderer.QueueSetPettingSettings(ownerLease, CharacterEditorDraft?.ToCharacterPettingSettings() ?? CharacterPettingSettings.Default);
            // On the Expression tab any expression preview is kept; on every other tab it is
            // cleared.
            if (SelectedCharacterEditorTab != CharacterEditorTab.Expression)
            {
                _renderer.QueueClearExpressionPreview(ownerLease);
            }

            _renderer.QueueSetPettingCalibrationPreview(
                ownerLease,
                ShouldEnablePettingCalibrationPreview(),
                ShouldShowPettingCalibrationGuide());
            _previewHost.QueuePreviewWindowInteraction(ownerLease);
            _renderer.CompleteOwnerActivation(ownerLease);
            // A failed publish, a null identity, or a refused binding all throw, so the caller
            // aborts this presentation.
            if (!_previewHost.PublishModelContext(
                    CreatePreviewModelContextRequest(ownerLease, path, publishCause),
                    out var publishedModelContextIdentity) ||
                publishedModelContextIdentity is null ||
                !TryBindPreviewPresentationToModelIntentUnsafe(
                    ownerLease,
                    lifecycleVersion,
                    presentationId,
                    publishedModelContextIdentity))
            {
                throw new InvalidOperationException("Preview model context was rejected.");
            }

            // The commit is queued here only when a resident context proof exists and its identity
            // equals the identity just published. Only a commit that was attempted and rejected
            // throws.
            if (_previewHost.TryCreateResidentContextProof(
                    CharacterRendererTarget.Preview,
                    out var residentContextProof) &&
                residentContextProof is not null &&
                Equals(residentContextProof.Identity, publishedModelContextIdentity) &&
                !QueueCommitPreviewPresentationForModelIntentUnsafe(
                    ownerLease,
                    lifecycleVersion,
                    presentationId,
                    publishedModelContextIdentity,
                    allowCurrentMotion: true))
            {
                throw new InvalidOperationException("Preview presentation commit was rejected.");
            }
        }

        // Awaited after the lock is released, because an await cannot run inside a lock.
        await SyncPreviewWindowAsync(ownerLease, lifecycleVersion).ConfigureAwait(false);
        IsCurrentPreviewOperation(ownerLease, lifecycleVersion);
    }

    /// <summary>
    /// Under the lock it increments the version so that every pending check in this run fails,
    /// clears the lease, the presentation and the related state, and stores a deactivation task
    /// that the next start waits on before it acquires a lease. It does nothing if this
    /// presentation is no longer current.
    /// </summary>
    private void AbortPreviewOperation(RendererOwnerLease ownerLease, long lifecycleVersion, string presentationId)
    {
        lock (_previewLifecycleGate)
        {
            if (!IsCurrentPreviewPresentationUnsafe(ownerLease, lifecycleVersion, presentationId))
            {
                return;
            }

            // Read before the state is cleared, so that the deactivation is tied to this load
            // request id.
            var conditionalModelLoadRequestId = _previewHost.GetCurrentModelLoadRequestId(ownerLease);
            _previewLifecycleVersion = checked(_previewLifecycleVersion + 1);
            _previewOwnerLease = null;
            _previewPresentationId = null;
            _previewPresentationExpectedModelIntentIdentity = null;
            _acceptedPreviewPresentationPreparedReceipt = null;
            _acceptedPreviewNormalMotionIssuance = null;
            ClearPendingPreviewModelContextPublicationUnsafe();
            ClearPreviewBaseMotionRecoveryUnsafe();
            Interlocked.Increment(ref _motionLibraryPreviewVersion);
            _previewOwnerDeactivationTask = DeactivatePreviewOwnerAfterHostTransitionAsync(
                ownerLease,
                null,
                conditionalModelLoadRequestId,
                () =>
                {
                    Session.IsCharacterEditorPreviewMode = false;
                    _bodyMotion.DeactivateTarget(CharacterRendererTarget.Preview);
                    _motionPlaybackController.SetCharacterMotionSource(CharacterRendererTarget.Preview, null);
                });
        }

        // The dispatch is not awaited. The Prepared flag is cleared only if no new start has set a
        // lease or presentation id by the time the callback runs.
        _dispatcher.Dispatch(() =>
        {
            lock (_previewLifecycleGate)
            {
                if (_previewOwnerLease is not null ||
                    _previewPresentationId is not null)
                {
                    return;
                }
            }

            IsPreviewPresentationPrepared = false;
        });
    }
}
