/*
 * Runs the last stages of the character creation wizard: the few-shot question walk-through, the
 * card image generation, the birth save and greeting playback, and the exits from the birth
 * screen. Card image generation is split in two: the start method awaits the source capture and
 * hands back the generation task unawaited, and a later apply step waits for that task and sets
 * the image on the draft. The birth save holds a session save lease from start to finish and
 * writes to view-model state only through DispatchAsync. Greeting playback shares a lock-guarded
 * set of fields: the current playback source, the current synthesis source, a one-entry audio
 * cache and an enabled flag. Cancelling playback leaves synthesis running, so a replay can reuse
 * audio that is already being made.
 */
using System.IO;
using Avalonia.Media;
using Avalonia.Threading;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Shared.BackendDesktop.Characters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls.Notifications;
using Taldevan.Shared.BackendDesktop;
using Taldevan.Desktop.Features.Shell.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

public sealed partial class CharacterWizardViewModel : ObservableObject, IDisposable
{
    [RelayCommand]
    private void SubmitCharacterWizardFewShotCustomReply()
    {
        var question = SelectedCharacterWizardFewShotQuestion;
        var customReply = CharacterWizardFewShotCustomReply.Trim();
        if (question == null || customReply.Length == 0) return;
        // The examples array is indexed in step with the question list, so this slot holds the
        // answer to the question now shown.
        _characterWizardSelectedFewShotExamples[_characterWizardFewShotQuestionIndex] = new Models.CharacterFewShotExample(question.UserText, customReply);
        AdvanceCharacterWizardFewShotQuestion();
    }

    [RelayCommand]
    private void SkipCharacterWizardFewShotQuestion()
    {
        // A null slot marks the question as skipped, so it yields no example.
        if (SelectedCharacterWizardFewShotQuestion == null) return;
        _characterWizardSelectedFewShotExamples[_characterWizardFewShotQuestionIndex] = null;
        AdvanceCharacterWizardFewShotQuestion();
    }

    [RelayCommand]
    private void SkipAllCharacterWizardFewShotQuestions()
    {
        // Clears every slot from the current question to the end and keeps earlier answers. With
        // five questions at index 2, slots 2, 3 and 4 become null and slots 0 and 1 are kept.
        // Completion then runs at once, without stepping through the remaining questions.
        if (!IsCharacterWizardFewShotCalibrationVisible) return;
        for (var index = _characterWizardFewShotQuestionIndex; index < _characterWizardSelectedFewShotExamples.Length; index++)
            _characterWizardSelectedFewShotExamples[index] = null;
        CompleteCharacterWizardFewShotSelection();
    }

    private void AdvanceCharacterWizardFewShotQuestion()
    {
        // The reply box is cleared before the index moves, so text typed for one question never
        // carries over to the next.
        CharacterWizardFewShotCustomReply = string.Empty;
        _characterWizardFewShotQuestionIndex++;
        // Completes once the index passes the last question. With 3 questions, moving from index 2
        // to 3 completes instead of selecting a question.
        if (_characterWizardFewShotQuestionIndex >= CharacterWizardFewShotQuestions.Count)
        {
            CompleteCharacterWizardFewShotSelection();
            return;
        }
        SelectedCharacterWizardFewShotQuestion = CharacterWizardFewShotQuestions[_characterWizardFewShotQuestionIndex];
        // The progress text is raised only on this path, because completion replaces the question
        // panel.
        OnPropertyChanged(nameof(CharacterWizardFewShotProgressText));
    }

    private void CompleteCharacterWizardFewShotSelection()
    {
        // A recovered selection skips the finishing state and goes straight to naming, and it
        // never signals the completion source.
        if (_recoveredFewShotSelection)
        {
            _recoveredFewShotSelection = false;
            IsCharacterWizardFewShotFinishing = false;
            CharacterWizardScreen = CharacterWizardScreen.Naming;
            return;
        }

        SelectedCharacterWizardFewShotQuestion = null;
        IsCharacterWizardFewShotLoading = false;
        IsCharacterWizardFewShotFinishing = true;
        // TrySetResult is used so that a source that has already completed is left as it is
        // instead of throwing; when no one is waiting, the source is null and nothing happens.
        _characterWizardFewShotSelectionCompletion?.TrySetResult(true);
    }

    /// <summary>
    /// The outer null means generation never started, either because there is no generation service
    /// or because the existing preview is kept. Otherwise the capture step is awaited here and the
    /// generation task is returned unawaited, so the caller can go on and await it later. Failures
    /// and cancellation before generation come back as an inner task that is already complete with
    /// null.
    /// </summary>
    private async Task<Task<string?>?> StartCharacterWizardCardImageGenerationAsync(
        string characterName, bool preserveExistingPreview, CancellationToken completionCancellationToken)
    {
        if (_characterCardImageGeneration == null || preserveExistingPreview) return null;
        // Cancels any earlier generation before this one's linked source becomes the current one.
        CancelCharacterCardImageGeneration();
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            _shutdownToken, completionCancellationToken);
        _characterCardImageGenerationCancellation = cancellation;
        var startedAt = DateTimeOffset.UtcNow;
        RaiseCharacterCardImageGenerationStarted();
        try
        {
            var capturePath = await _characterCardImageGeneration.CaptureSourceImageAsync(
                cancellation.Token, CharacterRendererTarget.Wizard).ConfigureAwait(false);
            // The capture can finish after cancellation was requested, so this stops a generation
            // from starting on a stale request.
            cancellation.Token.ThrowIfCancellationRequested();
            return GenerateCharacterWizardCardImageAsync(
                capturePath, characterName, startedAt, cancellation);
        }
        catch (OperationCanceledException) when (
            _shutdownToken.IsCancellationRequested || cancellation.IsCancellationRequested)
        {
            // A cancel records no analytics; the source is disposed here because no generation
            // task will take ownership of it.
            CompleteCharacterCardImageGenerationCancellation(cancellation);
            return Task.FromResult<string?>(null);
        }
        catch
        {
            // Any other capture failure, including a cancel raised by some token other than these
            // two, is recorded as Failed with the elapsed time.
            RaiseCharacterCardImageGenerationCompleted(new CharacterCardImageGenerationAnalytics(
                CurrentCharacterCreationRoute,
                CharacterCardImageGenerationResult.Failed,
                DateTimeOffset.UtcNow - startedAt));
            CompleteCharacterCardImageGenerationCancellation(cancellation);
            return Task.FromResult<string?>(null);
        }
    }

    /// <summary>
    /// Owns the cancellation source from here on; the finally disposes it on every path. The
    /// timeout source is linked to the cancellation source, so a user or shutdown cancel also
    /// cancels the timeout. For that reason the cancel filter must come before the timeout filter,
    /// or a cancel would be reported as a Timeout.
    /// </summary>
    private async Task<string?> GenerateCharacterWizardCardImageAsync(
        string capturePath, string characterName, DateTimeOffset startedAt,
        CancellationTokenSource cancellation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
        try
        {
            timeout.CancelAfter(CharacterWizardCardImageGenerationTimeout);
            try
            {
                var imagePath = await _characterCardImageGeneration!.GenerateFromImageAsync(
                    capturePath, null, characterName, timeout.Token).ConfigureAwait(false);
                // A cancel that arrives just after the image returns throws here and is caught by
                // the first filter, so success is neither recorded nor returned.
                cancellation.Token.ThrowIfCancellationRequested();
                RaiseCharacterCardImageGenerationCompleted(new CharacterCardImageGenerationAnalytics(
                    CurrentCharacterCreationRoute,
                    CharacterCardImageGenerationResult.Success,
                    DateTimeOffset.UtcNow - startedAt));
                return imagePath;
            }
            catch (OperationCanceledException) when (
                _shutdownToken.IsCancellationRequested || cancellation.IsCancellationRequested)
            {
                return null;
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested)
            {
                RaiseCharacterCardImageGenerationCompleted(new CharacterCardImageGenerationAnalytics(
                    CurrentCharacterCreationRoute,
                    CharacterCardImageGenerationResult.Timeout,
                    DateTimeOffset.UtcNow - startedAt));
                return null;
            }
            catch (DesktopCharacterAiQuotaException)
            {
                RaiseCharacterCardImageGenerationCompleted(new CharacterCardImageGenerationAnalytics(
                    CurrentCharacterCreationRoute,
                    CharacterCardImageGenerationResult.Failed,
                    DateTimeOffset.UtcNow - startedAt));
                return null;
            }
            catch
            {
                RaiseCharacterCardImageGenerationCompleted(new CharacterCardImageGenerationAnalytics(
                    CurrentCharacterCreationRoute,
                    CharacterCardImageGenerationResult.Failed,
                    DateTimeOffset.UtcNow - startedAt));
                return null;
            }
        }
        finally
        {
            CompleteCharacterCardImageGenerationCancellation(cancellation);
        }
    }

    private async Task ApplyCharacterWizardCardImageIfAvailableAsync(
        CharacterEditorDraftView draft, Task<string?> cardImageTask, CancellationToken cancellationToken)
    {
        // A preview the draft already has is never replaced.
        if (!string.IsNullOrWhiteSpace(draft.PreviewImagePath)) return;
        // WaitAsync bounds only this wait; cancelling the token abandons the result without
        // cancelling the generation itself.
        var imagePath = await cardImageTask.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Null, blank or missing-file results are ignored, so a failed or timed-out generation
        // leaves the draft unchanged.
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath)) return;
        // The draft is a view object, so the path is set on the UI thread.
        await DispatchAsync(() => draft.SetPreviewImagePath(imagePath)).ConfigureAwait(false);
    }

    private void RaiseCharacterCardImageGenerationStarted() =>
        TryRaiseAnalytics(() => CharacterCardImageGenerationStarted?.Invoke(CurrentCharacterCreationRoute));
    private void RaiseCharacterCardImageGenerationCompleted(CharacterCardImageGenerationAnalytics analytics) =>
        TryRaiseAnalytics(() => CharacterCardImageGenerationCompleted?.Invoke(analytics));

    private void CancelCharacterCardImageGeneration() =>
        CancelIgnoringObjectDisposed(_characterCardImageGenerationCancellation);

    /// <summary>
    /// Clears the field only while it still points at this source, so a newer generation started in
    /// the meantime keeps its own. This source is disposed whether or not it is still current.
    /// </summary>
    private void CompleteCharacterCardImageGenerationCancellation(CancellationTokenSource cancellation)
    {
        if (ReferenceEquals(_characterCardImageGenerationCancellation, cancellation))
            _characterCardImageGenerationCancellation = null;
        cancellation.Dispose();
    }

    [RelayCommand]
    private Task RetrySaveCharacterWizardBirthAsync() => SaveCharacterWizardBirthAsync();

    private async Task SaveCharacterWizardBirthAsync()
    {
        // Only one save runs at a time, and a saved birth is never saved again. The retry command
        // therefore acts only once a save has left those two states, for example after Failed.
        if (CharacterWizardBirthSaveState is CharacterWizardBirthSaveState.Saving or CharacterWizardBirthSaveState.Saved)
            return;
        var draft = CharacterEditorDraft;
        if (draft == null) return;
        var createsCharacter = draft.Mode == CharacterEditorMode.Create;
        CharacterAuthoringSaveLease? saveLease = null;
        await DispatchAsync(() =>
        {
            // A null lease means the session refused to start a save; then no state is touched and
            // the method returns before any work.
            saveLease = Session.TryBeginSave(draft);
            if (saveLease == null) return;
            CharacterWizardBirthSavedCharacterId = string.Empty;
            CharacterWizardBirthSaveErrorMessage = string.Empty;
            CharacterWizardBirthSaveState = CharacterWizardBirthSaveState.Saving;
        }).ConfigureAwait(false);
        if (saveLease == null) return;
        var validationFailure = false;
        try
        {
            // Unless a marketplace VRM is set, a local VRM file must exist. This failure is
            // flagged so that analytics report ValidationFailed instead of Failed.
            if (draft.MarketplaceVrm == null &&
                (string.IsNullOrWhiteSpace(draft.VrmPath) || !System.IO.File.Exists(draft.VrmPath)))
            {
                validationFailure = true;
                throw new InvalidOperationException("VRMファイルが見つかりません。");
            }
            // Runs before the save so that a new character is stored with default motion
            // assignments.
            await EnsureDefaultMotionSetAsync(draft, _shutdownToken).ConfigureAwait(false);
            var snapshot = await _draftSaveService.SaveAsync(draft, _shutdownToken).ConfigureAwait(false);
            var appliedToCurrentDraft = false;
            var savedDraftUsedFallback = false;
            await DispatchAsync(() =>
            {
                // If another save took over the lease, or the session moved to a different draft,
                // nothing is applied. appliedToCurrentDraft stays false and the method ends
                // silently, with no status or Saved state, though the finally still releases the
                // lease.
                if (!Session.IsCurrentSave(saveLease) || !ReferenceEquals(Session.Draft, draft)) return;
                try
                {
                    // Rebuilds a fresh draft view from the profile the server returned and
                    // fingerprints it. That way the session compares later edits against what was
                    // actually stored.
                    var savedDraft = CharacterEditorDraftView.FromProfile(snapshot.SelectedCharacter, ToGlobalLightingSettings());
                    var fingerprint = CharacterEditorDraftFingerprint.Create(savedDraft);
                    appliedToCurrentDraft = Session.TryApplySavedDraft(saveLease, draft, savedDraft, fingerprint);
                }
                catch
                {
                    // The server write is the authority. If the returned profile
                    // cannot refresh the already-open editor, close against the
                    // exact saved-draft instance the user committed.
                    draft.PromoteToEdit(snapshot.SelectedCharacter.Id);
                    // This returns an empty string when fingerprinting fails, so the fallback path
                    // cannot throw a second time inside the catch.
                    var fallbackFingerprint = TryCreateSavedDraftFingerprint(draft);
                    appliedToCurrentDraft = Session.TryMarkDraftSaved(saveLease, draft, fallbackFingerprint);
                    // Set only when the fallback was actually applied, and it turns the success
                    // message into a warning that asks for a reload.
                    savedDraftUsedFallback = appliedToCurrentDraft;
                }
                if (!appliedToCurrentDraft) return;
                CharacterWizardBirthSavedCharacterId = snapshot.SelectedCharacter.Id;
                CharacterWizardBirthSaveErrorMessage = string.Empty;
                CharacterWizardBirthSaveState = CharacterWizardBirthSaveState.Saved;
                TryRaiseCharacterWizardEvent(() => CharacterSaved?.Invoke(snapshot));
            }).ConfigureAwait(false);
            if (!appliedToCurrentDraft) return;
            if (createsCharacter)
                RefreshCharacterWizardPreview(false, RendererModelContextPublishCause.ContinueCurrent);
            RaiseCharacterCreationSaveCompleted(CharacterCreationSaveResult.Success);
            SetStatus(
                savedDraftUsedFallback
                    ? $"{snapshot.SelectedCharacter.DisplayName} をライブラリに保存しました。画面の一部を再読み込みしてから編集してください。"
                    : $"{snapshot.SelectedCharacter.DisplayName} をライブラリに保存しました。",
                savedDraftUsedFallback ? NotificationType.Warning : NotificationType.Success);
            // The greeting runs unawaited; it checks for the Saved state, which has already been
            // set on the UI thread above.
            _ = PlayCharacterWizardBirthGreetingAsync();
        }
        catch (OperationCanceledException) when (_shutdownToken.IsCancellationRequested)
        {
            // A shutdown cancel records only Interrupted. It sets no Failed state and shows no
            // message.
            RaiseCharacterCreationSaveCompleted(CharacterCreationSaveResult.Interrupted);
        }
        catch (Exception ex)
        {
            await DispatchAsync(() =>
            {
                // Any other exception, including a cancel that did not come from shutdown, shows
                // its message and moves to Failed, which allows a retry.
                CharacterWizardBirthSaveErrorMessage = ex.Message;
                CharacterWizardBirthSaveState = CharacterWizardBirthSaveState.Failed;
            }).ConfigureAwait(false);
            RaiseCharacterCreationSaveCompleted(validationFailure
                ? CharacterCreationSaveResult.ValidationFailed
                : CharacterCreationSaveResult.Failed);
            SetStatus($"キャラクター保存に失敗しました: {ex.Message}", NotificationType.Error);
        }
        finally
        {
            // The lease is released on every path once it has been taken, and on the UI thread
            // like its acquisition.
            await DispatchAsync(() => Session.CompleteSave(saveLease)).ConfigureAwait(false);
        }
    }

    private static string TryCreateSavedDraftFingerprint(CharacterEditorDraftView draft)
    {
        try { return CharacterEditorDraftFingerprint.Create(draft); }
        catch { return string.Empty; }
    }

    private async Task EnsureDefaultMotionSetAsync(CharacterEditorDraftView draft, CancellationToken cancellationToken)
    {
        // Defaults apply only to new characters, and only when the draft has no motion assignments
        // yet.
        if (draft.Mode != CharacterEditorMode.Create) return;

        var hasExistingAssignments = false;
        await DispatchAsync(() => hasExistingAssignments = draft.BuildMotionAssignments().Count > 0).ConfigureAwait(false);
        if (hasExistingAssignments) return;

        // A null session passes a null access token to the catalog.
        var session = await _voicepacketAuth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false);
        // Picks the official set with the earliest CreatedAt and breaks ties by Id, so the choice
        // stays stable across calls. An empty list throws, which fails the whole save as a normal
        // failure rather than a validation failure.
        var officialDefault = (await _motionCatalogClient.ListMotionSetsAsync(
                session?.AccessToken,
                "official",
                cancellationToken).ConfigureAwait(false))
            .OrderBy(item => item.CreatedAt)
            .ThenBy(item => item.Id)
            .FirstOrDefault() ?? throw new DesktopMotionCatalogException(
            "利用可能な公式モーションセットがありません。");
        var officialDefaultDetails = await _motionCatalogClient.GetMotionSetAsync(
            session?.AccessToken, officialDefault.Id, cancellationToken).ConfigureAwait(false);
        // Autowire starts from an empty list of current assignments; a result with no assignments
        // also fails the save.
        var autowire = MotionSetApplier.Apply(
            officialDefaultDetails, [], MotionSetApplyMode.Autowire, null, _motionCatalogCache.BuildCachePath);
        if (autowire.Assignments.Count == 0)
        {
            throw new DesktopMotionCatalogException("デフォルトのモーションセットに有効な割り当てがありません。");
        }

        await DispatchAsync(() =>
        {
            // Checks again on the UI thread because assignments may have been added during the
            // network calls, and those are never overwritten.
            if (draft.BuildMotionAssignments().Count == 0)
                draft.ReplaceMotionAssignments(autowire.Assignments, autowire.AppliedSet);
        }).ConfigureAwait(false);
    }

    [RelayCommand]
    private Task ReplayCharacterWizardBirthGreetingAsync() => PlayCharacterWizardBirthGreetingAsync();

    private async Task PlayCharacterWizardBirthGreetingAsync()
    {
        // Plays only on the visible birth screen after a successful save.
        if (!IsCharacterWizardBirthVisible ||
            !IsCharacterWizardBirthSaveSaved)
            return;
        var draft = CharacterEditorDraft;
        var voice = ResolveCharacterWizardBirthGreetingVoice(draft);
        if (draft == null || voice == null) return;
        var greeting = CharacterWizardBirthGreeting;
        if (string.IsNullOrWhiteSpace(greeting)) return;
        // A null request means playback is turned off for this screen.
        if (BeginCharacterWizardBirthGreetingPlayback(draft, voice, greeting) is not { } request) return;
        // Captured before awaiting synthesis, so that a renderer change during the wait can be
        // detected later.
        var rendererOperation = CaptureWizardRendererOperation();
        try
        {
            CharacterWizardBirthGreetingAudio audio;
            try
            {
                // The wait is bound to the playback token only. A newer click or navigation
                // abandons the wait while synthesis keeps running under its own token and can
                // still fill the cache.
                audio = await request.AudioTask.WaitAsync(request.PlaybackCancellation.Token)
                    .ConfigureAwait(false);
                request.PlaybackCancellation.Token.ThrowIfCancellationRequested();
                // Drops the audio when a newer request, a changed draft, voice or greeting, or a
                // screen change has superseded this one.
                if (!IsCurrentCharacterWizardBirthGreetingPlayback(request)) return;
            }
            catch (OperationCanceledException) when (request.PlaybackCancellation.IsCancellationRequested)
            {
                return;
            }
            catch (UserSessionOperationCanceledException)
            {
                // The failed cache entry is removed so that the next replay synthesizes again; no
                // message is shown.
                RemoveFailedCharacterWizardBirthGreetingAudio(request);
                return;
            }
            catch (Exception ex)
            {
                // Read before the removal, because the removal clears the cache entry that the
                // currency check compares and would always turn it false.
                var currentRequest = IsCurrentCharacterWizardBirthGreetingPlayback(request);
                RemoveFailedCharacterWizardBirthGreetingAudio(request);
                if (currentRequest)
                    SetStatus($"挨拶音声の生成に失敗しました: {ex.Message}", NotificationType.Warning);
                return;
            }
            if (!IsCurrentWizardRendererOperation(rendererOperation)) return;
            try
            {
                // Each playback gets a unique id made from a prefix and a dash-free GUID.
                await _wizardSpeechPlaybackCoordinator.PlayAsync(
                    rendererOperation.OwnerLease,
                    $"wizard-birth-{Guid.NewGuid():N}",
                    audio.NormalizedWav,
                    audio.LipSyncTrack,
                    null,
                    SpeechPlaybackCoordinator.DefaultTiming,
                    request.PlaybackCancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
                when (request.PlaybackCancellation.IsCancellationRequested)
            {
                // Navigation, recreation, or a newer replay superseded playback.
            }
            catch (Exception ex)
            {
                if (IsCurrentCharacterWizardBirthGreetingPlayback(request))
                    SetStatus($"挨拶音声の再生に失敗しました: {ex.Message}", NotificationType.Warning);
            }
        }
        finally
        {
            // Clears the current playback source only if it is still this one, and disposes it on
            // every path.
            CompleteCharacterWizardBirthGreetingPlayback(request.PlaybackCancellation);
        }
    }

    private CharacterWizardBirthGreetingPlaybackRequest? BeginCharacterWizardBirthGreetingPlayback(
        CharacterEditorDraftView draft,
        CharacterWizardBirthGreetingVoice voice,
        string greeting)
    {
        CancellationTokenSource? previousPlayback;
        CancellationTokenSource? obsoleteSynthesis = null;
        CharacterWizardBirthGreetingPlaybackRequest request;
        // All reads and writes of the playback source, synthesis source, cache and enabled flag
        // take this lock.
        lock (_characterWizardBirthGreetingCancellationGate)
        {
            // The birth screen can leave before its save handler checks the
            // current screen. This flag turns that late replay request
            // into a no-op after synchronous navigation cancellation.
            if (!_isCharacterWizardBirthGreetingPlaybackEnabled) return null;
            var playbackCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdownToken);
            previousPlayback = _characterWizardBirthGreetingCancellation;
            // New clicks cancel only playback. A running synthesis can still
            // complete its cache unless an explicit save/screen invalidation
            // advances the session generation.
            _characterWizardBirthGreetingCancellation = playbackCancellation;
            // The session version is part of the key, so an invalidation that advances it forces
            // new synthesis even for the same draft, voice and greeting.
            var key = new CharacterWizardBirthGreetingAudioKey(
                _characterWizardBirthGreetingSessionVersion,
                draft,
                voice,
                greeting);
            var cache = _characterWizardBirthGreetingAudioCache;
            // A matching key reuses the cached task. Two clicks with an unchanged draft, voice and
            // greeting share one synthesis, and the second click cancels only the first playback.
            if (cache == null || cache.Key != key)
            {
                obsoleteSynthesis = _characterWizardBirthGreetingSynthesisCancellation;
                var synthesisCancellation = CancellationTokenSource.CreateLinkedTokenSource(_shutdownToken);
                _characterWizardBirthGreetingSynthesisCancellation = synthesisCancellation;
                cache = new CharacterWizardBirthGreetingAudioCache(
                    key,
                    SynthesizeCharacterWizardBirthGreetingAsync(key, synthesisCancellation));
                _characterWizardBirthGreetingAudioCache = cache;
            }
            request = new CharacterWizardBirthGreetingPlaybackRequest(
                key, cache.AudioTask, playbackCancellation);
        }
        // Cancellation happens after the lock is released, because Cancel runs registered
        // callbacks synchronously and those should not run under the gate.
        CancelIgnoringObjectDisposed(previousPlayback);
        CancelIgnoringObjectDisposed(obsoleteSynthesis);
        return request;
    }

    private static CharacterWizardBirthGreetingVoice? ResolveCharacterWizardBirthGreetingVoice(
        CharacterEditorDraftView? draft)
    {
        // A marketplace voice wins only when all three of its ids are non-empty; otherwise a
        // non-empty voicepacket id is used, and if neither applies there is no voice. A
        // marketplace voice with an empty ReleaseId plus a set voicepacket resolves to the
        // voicepacket.
        if (draft?.MarketplaceVoice is { ProductId: var productId, ReleaseId: var releaseId, ItemId: var itemId } marketplaceVoice &&
            productId != Guid.Empty && releaseId != Guid.Empty && itemId != Guid.Empty)
            return new CharacterWizardBirthGreetingVoice(null, marketplaceVoice);
        return draft?.VoicepacketId is { } voicepacketId && voicepacketId != Guid.Empty
            ? new CharacterWizardBirthGreetingVoice(voicepacketId, null)
            : null;
    }

    private async Task<CharacterWizardBirthGreetingAudio> SynthesizeCharacterWizardBirthGreetingAsync(
        CharacterWizardBirthGreetingAudioKey key, CancellationTokenSource synthesisCancellation)
    {
        try
        {
            var marketplaceVoice = key.Voice.MarketplaceVoice;
            // The key's voice selects the endpoint. The voicepacket id is unwrapped only when
            // there is no marketplace voice, which the resolver guarantees by setting one or the
            // other.
            var synthesized = marketplaceVoice is not null
                ? await _agent.SynthesizeMarketplaceVoiceSpeechAsync(
                    key.Greeting, marketplaceVoice!,
                    synthesisCancellation.Token).ConfigureAwait(false)
                : await _agent.SynthesizeVoicepacketSpeechAsync(
                    key.Greeting, key.Voice.VoicepacketId!.Value,
                    synthesisCancellation.Token).ConfigureAwait(false);
            // Stops a result that arrives after cancellation from being normalized and cached as
            // valid audio.
            synthesisCancellation.Token.ThrowIfCancellationRequested();
            // The lip-sync track is built from the normalized WAV, so mouth timing matches the
            // audio that is actually played.
            var normalizedWav = SpeechPlaybackCoordinator.NormalizeWavForPlayback(synthesized, false);
            var lipSyncTrack = CreateCharacterWizardLipSyncTrack(normalizedWav);
            return new CharacterWizardBirthGreetingAudio(normalizedWav, lipSyncTrack);
        }
        finally
        {
            lock (_characterWizardBirthGreetingCancellationGate)
            {
                // Clears the field only while it still refers to this source, so a newer synthesis
                // keeps its own; this source is disposed either way.
                if (ReferenceEquals(
                        _characterWizardBirthGreetingSynthesisCancellation,
                        synthesisCancellation))
                {
                    _characterWizardBirthGreetingSynthesisCancellation = null;
                }
            }
            synthesisCancellation.Dispose();
        }
    }

    /// <summary>
    /// Also turns off playback, so that replay requests arriving after leaving the screen become
    /// no-ops until playback is enabled again.
    /// </summary>
    private void CancelCharacterWizardBirthGreetingPlayback() =>
        InvalidateCharacterWizardBirthGreetingAudio(disablePlayback: true);

    /// <summary>
    /// Detaches both sources and drops the cache under the lock, then cancels outside it. The next
    /// playback therefore always synthesizes again.
    /// </summary>
    private void InvalidateCharacterWizardBirthGreetingAudio(bool disablePlayback = false)
    {
        CancellationTokenSource? playback;
        CancellationTokenSource? synthesis;
        lock (_characterWizardBirthGreetingCancellationGate)
        {
            playback = _characterWizardBirthGreetingCancellation;
            _characterWizardBirthGreetingCancellation = null;
            synthesis = _characterWizardBirthGreetingSynthesisCancellation;
            _characterWizardBirthGreetingSynthesisCancellation = null;
            _characterWizardBirthGreetingAudioCache = null;
            if (disablePlayback)
                _isCharacterWizardBirthGreetingPlaybackEnabled = false;
        }
        CancelIgnoringObjectDisposed(playback);
        CancelIgnoringObjectDisposed(synthesis);
    }

    private bool IsCurrentCharacterWizardBirthGreetingPlayback(
        CharacterWizardBirthGreetingPlaybackRequest request)
    {
        lock (_characterWizardBirthGreetingCancellationGate)
        {
            // The request counts as current only if every one of these holds: playback is enabled;
            // the request still owns the playback source; the cache still holds the same key and
            // task; the draft, resolved voice and greeting text all still match; and the birth
            // screen is visible and saved.
            return _isCharacterWizardBirthGreetingPlaybackEnabled &&
                ReferenceEquals(
                    _characterWizardBirthGreetingCancellation, request.PlaybackCancellation) &&
                _characterWizardBirthGreetingAudioCache is { } cache &&
                cache.Key == request.Key &&
                ReferenceEquals(cache.AudioTask, request.AudioTask) &&
                ReferenceEquals(CharacterEditorDraft, request.Key.Draft) &&
                ResolveCharacterWizardBirthGreetingVoice(CharacterEditorDraft) == request.Key.Voice &&
                string.Equals(
                    CharacterWizardBirthGreeting,
                    request.Key.Greeting,
                    StringComparison.Ordinal) &&
                IsCharacterWizardBirthVisible &&
                IsCharacterWizardBirthSaveSaved;
        }
    }

    private void RemoveFailedCharacterWizardBirthGreetingAudio(
        CharacterWizardBirthGreetingPlaybackRequest request)
    {
        lock (_characterWizardBirthGreetingCancellationGate)
        {
            // Removes the entry only if it is still the one the request used, so a newer
            // synthesis's cache survives.
            if (_characterWizardBirthGreetingAudioCache is { } cache &&
                cache.Key == request.Key &&
                ReferenceEquals(cache.AudioTask, request.AudioTask))
            {
                _characterWizardBirthGreetingAudioCache = null;
            }
        }
    }

    private void CompleteCharacterWizardBirthGreetingPlayback(CancellationTokenSource cancellation)
    {
        lock (_characterWizardBirthGreetingCancellationGate)
        {
            if (ReferenceEquals(_characterWizardBirthGreetingCancellation, cancellation))
                _characterWizardBirthGreetingCancellation = null;
        }
        cancellation.Dispose();
    }

    /// <summary>
    /// A source can be disposed by its owner's finally between being swapped out and being
    /// cancelled, so the disposed exception is ignored.
    /// </summary>
    private static void CancelIgnoringObjectDisposed(CancellationTokenSource? cancellation)
    {
        if (cancellation == null) return;
        try { cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    [RelayCommand]
    private async Task StartCharacterWizardBirthConversationAsync()
    {
        var characterId = CharacterWizardBirthSavedCharacterId;
        // Needs a saved character id as well as an allowed exit.
        if (!CanUseCharacterWizardBirthExit || string.IsNullOrWhiteSpace(characterId)) return;
        RaiseCharacterCreationExitSelected(CharacterCreationExitDestination.Display);
        await StopCharacterWizardPreviewAsync().ConfigureAwait(false);
        // Invalidate only after stopping the current renderer: the reset's synchronous
        // unload call wins the context gate and prevents a late invalidation unload.
        await DispatchAsync(Session.Reset).ConfigureAwait(false);
        // Starts the saved character by id once the wizard session has been reset.
        await _authoringCoordinator.StartCharacterAsync(characterId).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task OpenCharacterWizardBirthEditorAsync()
    {
        var characterId = CharacterWizardBirthSavedCharacterId;
        // Needs a saved character id, like the conversation exit.
        if (!CanUseCharacterWizardBirthExit || string.IsNullOrWhiteSpace(characterId)) return;
        RaiseCharacterCreationExitSelected(CharacterCreationExitDestination.Editor);
        await StopCharacterWizardPreviewAsync().ConfigureAwait(false);
        await DispatchAsync(Session.Reset).ConfigureAwait(false);
        // Opens the saved character in the editor after the session reset.
        await _authoringCoordinator.OpenEditorAsync(characterId).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task OpenCharacterWizardBirthLibraryAsync()
    {
        // Unlike the other exits, this one needs no saved character id.
        if (!CanUseCharacterWizardBirthExit) return;
        RaiseCharacterCreationExitSelected(CharacterCreationExitDestination.Library);
        await StopCharacterWizardPreviewAsync().ConfigureAwait(false);
        // Opening the library must never reset the completed creation draft:
        // the user may still want to return for a naming or preview fix.
        await _authoringCoordinator.OpenLibraryAsync().ConfigureAwait(false);
    }
}
