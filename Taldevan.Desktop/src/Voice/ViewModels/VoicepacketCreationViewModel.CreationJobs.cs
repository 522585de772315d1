/*
 * Drives the recording and creation steps of the voice dialog. It plays and extends recordings,
 * moves between the sequential recording and review stages, and creates a voice in one of two
 * ways: a single Mio create call, or a livetoon job that is polled until it ends. UI-bound
 * properties are changed inside _creationDispatcher.DispatchAsync callbacks, while network calls
 * and delays are awaited with ConfigureAwait(false). A failed step is stored by
 * SetVoicepacketCreationFailure as a pending Mio voice id or job id plus a retry mode.
 * RetryVoicepacketCreationCoreAsync snapshots those fields and resumes from that step instead of
 * starting over.
 */
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls.Notifications;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Net.Http;
using Microsoft.Extensions.Hosting;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoicepacketCreationViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// AllowConcurrentExecutions lets another sentence be played while an earlier playback is still
    /// being awaited. With no recording loaded, the command does nothing.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task PlayVoicepacketRecordingSentenceAsync(VoiceRecordingSentenceView sentence)
    {
        if (VoiceRecording is { } recording)
        {
            await recording.PlaySentenceAsync(sentence).ConfigureAwait(false);
        }
    }

    [RelayCommand]
    private async Task AddTwentyVoicepacketRecordingPhrasesAsync()
    {
        // The guard repeats the availability check because the command itself has no CanExecute.
        if (!CanAddTwentyPhrases || VoiceRecording is null)
        {
            return;
        }

        try
        {
            // A false result means nothing was added, so the stage is left as it is.
            if (!await VoiceRecording.AddExtendedSentencesForCreationAsync().ConfigureAwait(false))
            {
                return;
            }

            await _creationDispatcher.DispatchAsync(() =>
            {
                // The recording messages count 10 phrases before the extension and 30 after it, so
                // number 11 is the first added phrase. If it cannot be selected, the error is
                // shown and the stage does not change.
                if (!VoiceRecording.SelectSentenceByNumber(11))
                {
                    VoiceRecording.SetErrorStatus("追加した収録フレーズを表示できませんでした。もう一度お試しください。");
                    return;
                }

                // requireSuccessfulRecording marks completion as pending, and returnToReview false
                // means this is not a retake.
                EnterSequentialVoicepacketRecording(returnToReview: false, requireSuccessfulRecording: true);
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any other failure is reported on the recording's status line through the dispatcher,
            // so the stage is not changed.
            await _creationDispatcher.DispatchAsync(() => VoiceRecording.SetErrorStatus(
                $"追加20フレーズを準備できませんでした: {exception.Message}")).ConfigureAwait(false);
        }
    }

    [RelayCommand]
    private void DismissReviewAdditionalPrompt()
    {
        IsReviewAdditionalPromptVisible = false;
    }

    [RelayCommand(CanExecute = nameof(CanSaveAndCloseVoicepacketCreation))]
    private async Task SaveAndCloseVoicepacketCreationAsync()
    {
        // The instance is captured before the save so that the reset below acts on the same
        // recording that was checked and saved.
        var recording = VoiceRecording;
        if (!CanSaveAndCloseVoicepacketCreation())
        {
            return;
        }

        // A failed save leaves the dialog open with its session intact.
        var saved = await SaveVoicepacketRecordingAsync().ConfigureAwait(false);
        if (!saved)
        {
            return;
        }

        await _creationDispatcher.DispatchAsync(() =>
        {
            recording.ResetForNewDialog();
            IsVoicepacketCreateOpen = false;
        }).ConfigureAwait(false);
        // Listeners are told only after the dispatched reset and close have finished.
        RecordingSessionsChanged?.Invoke();
    }

    /// <summary>
    /// Saving needs an existing session and must not overlap a busy operation, an active recording
    /// or a running validation.
    /// </summary>
    private bool CanSaveAndCloseVoicepacketCreation() =>
        VoiceRecording.HasSession &&
        !IsVoicepacketBusy &&
        !VoiceRecording.IsRecording &&
        !VoiceRecording.IsValidating;

    private void EnterSequentialVoicepacketRecording(bool returnToReview, bool requireSuccessfulRecording)
    {
        // returnToReview is stored as the retake flag, so a later completion can tell a retake
        // from a first pass.
        IsVoicepacketRecordingRetake = returnToReview;
        IsSequentialRecordingCompletionPending = requireSuccessfulRecording;
        VoicepacketCreationStage = VoicepacketCreationStage.SequentialRecording;
        NotifySequentialRecordingActionPropertiesChanged();
    }

    private void EnterVoicepacketRecordingReview(bool startValidation = true)
    {
        IsVoicepacketRecordingRetake = false;
        IsSequentialRecordingCompletionPending = false;
        VoicepacketCreationStage = VoicepacketCreationStage.RecordingReview;
        IsReviewAdditionalPromptVisible = false;
        // Incrementing the generation invalidates any prompt task still waiting from an earlier
        // entry, because that task compares its own number with this field.
        var generation = ++_reviewPromptGeneration;
        _ = ShowReviewAdditionalPromptAsync(generation);
        // The validation task is reset to a completed task so that awaiting it is harmless when
        // startValidation is false.
        _recordingReviewValidationTask = Task.CompletedTask;
        if (startValidation)
        {
            StartRecordingReviewValidation();
        }
    }

    private void StartRecordingReviewValidation()
    {
        // The task is kept in a field so that other code can await the validation that is running.
        _recordingReviewValidationTask = ValidateRecordingReviewAsync();
    }

    private async Task ValidateRecordingReviewAsync()
    {
        try
        {
            // The shutdown token is used rather than an operation token, so only shutdown cancels
            // this validation.
            await _voiceRecording
                .ValidateRecordedSentencesAsync(_shutdownToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            await _creationDispatcher.DispatchAsync(() =>
                _voiceRecording.SetErrorStatus(
                    $"録音内容を確認できませんでした: {exception.Message}")).ConfigureAwait(false);
        }
    }

    private async Task ShowReviewAdditionalPromptAsync(int generation)
    {
        try
        {
            // The prompt appears 650 ms after the review opens. For example, if the review is
            // entered twice within that time, generations 1 and 2 are issued; the first task sees
            // 1 != 2 and shows nothing.
            await _delayAsync(TimeSpan.FromMilliseconds(650), _shutdownToken).ConfigureAwait(false);
            await _creationDispatcher.DispatchAsync(() =>
            {
                // All three conditions are checked again after the delay, because the stage or the
                // phrase count may have changed while waiting.
                if (generation == _reviewPromptGeneration &&
                    IsVoicepacketRecordingReviewVisible &&
                    CanAddTwentyPhrases)
                {
                    IsReviewAdditionalPromptVisible = true;
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            _notifications.SetStatus(
                $"追加収録の案内を表示できませんでした: {exception.Message}",
                NotificationType.Warning);
        }
    }

    /// <summary>
    /// Opening is allowed while busy only if the dialog is already open, so a running creation does
    /// not block returning to it.
    /// </summary>
    private bool CanOpenVoicepacketCreate() =>
        IsAuthenticated && (!IsVoicepacketBusy || IsVoicepacketCreateOpen);

    [RelayCommand(CanExecute = nameof(CanCreateVoicepacket))]
    private Task CreateVoicepacketAsync()
    {
        return RunTrackedVoicepacketCreationOperationAsync(CreateVoicepacketCoreAsync);
    }

    private async Task<string> BuildRecordingZipAsync(
        VoicepacketCreationSnapshot creation,
        CancellationToken cancellationToken)
    {
        // The name and TTS kind are written before the readiness check, so the zip carries the
        // metadata from this snapshot.
        await _voiceRecording.UpdateMetadataAsync(
            creation.Name,
            creation.TtsKind,
            cancellationToken).ConfigureAwait(false);
        if (!_voiceRecording.CanCreateRecordingVoice)
        {
            // The wording depends on the sentence count. A session that holds at least
            // ExtendedSentenceCount sentences asks for all 30 phrases, and any smaller session
            // asks for 10.
            throw new InvalidOperationException(_voiceRecording.Sentences.Count >= VoiceRecordingCorpus.ExtendedSentenceCount
                ? "30フレーズすべての録音内容を確認してから作成してください。"
                : "10フレーズすべての録音内容を確認してから作成してください。");
        }

        return await _voiceRecording.BuildZipAsync(cancellationToken).ConfigureAwait(false);
    }

    private bool CanCreateVoicepacket()
    {
        // Each blocking condition returns false first, including a TTS kind that is marked
        // unavailable for debugging.
        if (!IsAuthenticated || IsVoicepacketBusy || !IsVoiceSourceAcknowledgedForCurrentUser ||
            !VoicepacketCreateDraft.HasAvailableTtsKinds ||
            DesktopVoiceTtsKinds.IsDebugUnavailable(VoicepacketCreateDraft.TtsKind))
        {
            return false;
        }

        // Finished recordings are required only in recording mode.
        return !VoicepacketCreateDraft.IsRecordingMode || _voiceRecording.CanCreateRecordingVoice;
    }

    private async Task DeleteCompletedRecordingSessionAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The event is raised only after the local session is actually deleted.
            await _voiceRecording.DeleteLocalSessionAsync(cancellationToken).ConfigureAwait(false);
            RecordingSessionsChanged?.Invoke();
        }
        catch (Exception ex)
        {
            // A failed deletion is only a warning, because the voice itself was already created.
            _notifications.SetStatus($"ボイスは作成されましたが、端末内の収録データを削除できませんでした: {ex.Message}", NotificationType.Warning);
        }
    }

    private async Task<bool> CreateMioVoicepacketAsync(
        string accessToken,
        string sourceObjectKey,
        VoicepacketCreationSnapshot creation,
        CancellationToken cancellationToken)
    {
        // A request id must have been prepared earlier. It is sent with the create request, and
        // its absence stops the creation before anything is sent.
        var requestId = _mioVoicepacketRequestId ??
            throw new InvalidOperationException("ボイス作成の要求IDを準備できませんでした。");
        await _creationDispatcher.DispatchAsync(() => VoicepacketCreateProgressText = "ボイスを作成しています。").ConfigureAwait(false);
        var created = await _voicepacketClient.CreateAsync(
            accessToken,
            new VoicepacketCreateRequest(
                creation.Name,
                sourceObjectKey,
                creation.EnableVad,
                creation.MinSec,
                creation.MaxSec,
                creation.MinSilenceDurMs,
                creation.SpeechPadMs,
                creation.TtsKind,
                requestId),
            cancellationToken).ConfigureAwait(false);
        // The created id and name are stored before the list is read. If that read fails, a retry
        // only lists again instead of creating a second voice.
        _pendingMioVoicepacketId = created.Id;
        _pendingMioVoicepacketName = created.Name;
        return await RefreshCompletedMioVoicepacketAsync(accessToken, cancellationToken).ConfigureAwait(false);
    }

    private async Task<bool> CreateLivetoonVoicepacketJobAsync(
        string accessToken,
        string sourceObjectKey,
        VoicepacketCreationSnapshot creation,
        CancellationToken cancellationToken)
    {
        await _creationDispatcher.DispatchAsync(() => VoicepacketCreateProgressText = "🌻 himawari (livetoon)の作成ジョブを投入しています。").ConfigureAwait(false);
        // Unlike the Mio request, this job request carries no SpeechPadMs and no request id.
        var initialJob = await _voicepacketClient.CreateJobAsync(
            accessToken,
            new VoicepacketJobCreateRequest(
                creation.Name,
                sourceObjectKey,
                creation.EnableVad,
                creation.MinSec,
                creation.MaxSec,
                creation.MinSilenceDurMs,
                creation.TtsKind),
            cancellationToken).ConfigureAwait(false);

        return await WaitForLivetoonVoicepacketJobAsync(
            accessToken,
            initialJob,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the voice list after a Mio create and hands it on with the new voice pinned, then
    /// closes the dialog. When the list cannot be read, the voice already exists, so the failure
    /// offers a retry that only reads the list again.
    /// </summary>
    private async Task<bool> RefreshCompletedMioVoicepacketAsync(
        string accessToken,
        CancellationToken cancellationToken)
    {
        // The pending values are copied before any await, because they are cleared below once the
        // list has been read.
        var createdId = _pendingMioVoicepacketId;
        var createdName = _pendingMioVoicepacketName;
        await _creationDispatcher.DispatchAsync(OnRefreshingVoicepackets).ConfigureAwait(false);
        IReadOnlyList<DesktopVoicepacket> voicepackets;
        try
        {
            voicepackets = await _voicepacketClient.ListAsync(accessToken, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The pending Mio id stays set and no job id is recorded, so the next retry takes the
            // list-refresh branch.
            await _creationDispatcher.DispatchAsync(() => SetVoicepacketCreationFailure(
                    $"ボイスは作成されましたが、一覧を更新できませんでした: {exception.Message}",
                    "一覧を再取得",
                    pendingJobId: null,
                    retryCreatesNewJob: false))
                .ConfigureAwait(false);
            return false;
        }

        // All Mio state is cleared only after a successful list read, so the next creation
        // prepares a fresh request id.
        _pendingMioVoicepacketId = null;
        _pendingMioVoicepacketName = null;
        _mioVoicepacketRequestId = null;
        _mioVoicepacketContentFingerprint = null;
        await _creationDispatcher.DispatchAsync(() =>
        {
            ResetVoicepacketCreationFailure();
            VoicepacketCreateProgressText = string.Empty;
            // The created id is passed along with the list so that the new voice can be pinned.
            VoicepacketsCreated?.Invoke(voicepackets, createdId);
            _notifications.SetStatus($"{createdName} を作成しました。", NotificationType.Success);
            OnCloseVoicepacketCreate();
        }).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Hands the submitted job on so its card shows at once, then checks it every polling interval
    /// until it leaves the queued and processing states. A finished job refreshes the list and
    /// closes the dialog; a failed one offers a retry as a new job when the server allows it; a
    /// check that fails offers to check the same job again.
    /// </summary>
    private async Task<bool> WaitForLivetoonVoicepacketJobAsync(
        string accessToken,
        DesktopVoicepacketJob initialJob,
        CancellationToken cancellationToken)
    {
        await _creationDispatcher.DispatchAsync(() =>
        {
            // The submitted job is handed on as a one-element collection before polling starts, so
            // its card appears at once.
            JobsSubmitted?.Invoke([initialJob]);
            OnVoicepacketSubmitted();
        }).ConfigureAwait(false);

        var job = initialJob;
        try
        {
            // A job that is already finished skips the loop. Otherwise each pass waits one
            // interval and then fetches the job again; for example, queued, then processing, then
            // succeeded takes two fetches.
            while (DesktopVoicepacketJobStatuses.IsActive(job.Status))
            {
                await _delayAsync(VoicepacketJobPollingInterval, cancellationToken).ConfigureAwait(false);
                job = await _voicepacketClient.GetJobAsync(accessToken, job.Id, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The id of the last fetched job is recorded without a new-job flag, so a retry checks
            // the same job again instead of resubmitting it.
            var pendingJobId = job.Id;
            await _creationDispatcher.DispatchAsync(() => SetVoicepacketCreationFailure(
                    $"作成状況を確認できませんでした: {exception.Message}",
                    "状況を再確認",
                    pendingJobId,
                    retryCreatesNewJob: false))
                .ConfigureAwait(false);
            return false;
        }

        if (!DesktopVoicepacketJobStatuses.IsSucceeded(job.Status))
        {
            var failedJob = job;
            // The error is taken from ErrorMessage first, then ErrorSummary, and falls back to the
            // generic text when both are blank.
            var message = !string.IsNullOrWhiteSpace(failedJob.ErrorMessage)
                ? failedJob.ErrorMessage
                : !string.IsNullOrWhiteSpace(failedJob.ErrorSummary)
                    ? failedJob.ErrorSummary
                    : "ボイスを作成できませんでした。";
            // A failed job is retried as a new job, and only when the server marked it as
            // retryable.
            await _creationDispatcher.DispatchAsync(() => SetVoicepacketCreationFailure(
                    message,
                    "再試行",
                    failedJob.Id,
                    retryCreatesNewJob: true,
                    canRetry: failedJob.Retryable))
                .ConfigureAwait(false);
            return false;
        }

        // A failure to read the list here is not caught in this method and propagates to the
        // caller.
        var voicepackets = await _voicepacketClient.ListAsync(accessToken, cancellationToken).ConfigureAwait(false);
        var completedJob = job;
        await _creationDispatcher.DispatchAsync(() =>
        {
            ResetVoicepacketCreationFailure();
            VoicepacketCreateProgressText = string.Empty;
            // The pinned voice id comes from the completed job, not from the job id.
            VoicepacketsCreated?.Invoke(voicepackets, completedJob.VoicepacketId);
            _notifications.SetStatus($"{completedJob.Name} を作成しました。", NotificationType.Success);
            OnCloseVoicepacketCreate();
        }).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Picks up where the failed attempt stopped: a Mio voice that was created but not listed is
    /// only listed again; a job is checked again or, when it failed, retried as a new job; with
    /// neither pending, the whole creation runs again.
    /// </summary>
    private async Task RetryVoicepacketCreationCoreAsync(CancellationToken operationToken)
    {
        // The fields are snapshotted because SetVoicepacketCreationFailure and
        // ResetVoicepacketCreationFailure rewrite them while this run is in progress.
        var pendingMioVoicepacketId = _pendingMioVoicepacketId;
        var pendingJobId = _pendingVoicepacketJobId;
        var retryCreatesNewJob = _retryCreatesNewVoicepacketJob;
        // With nothing pending, the retry runs the full creation again.
        if (pendingMioVoicepacketId is null && pendingJobId is null)
        {
            await CreateVoicepacketCoreAsync(operationToken).ConfigureAwait(false);
            return;
        }

        // A pending Mio voice takes precedence over a pending job id.
        var isListRefresh = pendingMioVoicepacketId is not null;
        // The preset failure text stays when the login check below does not get a session.
        await _creationDispatcher.DispatchAsync(isListRefresh
                ? OnPrepareVoicepacketListRefresh
                : OnPrepareVoicepacketJobCheck)
            .ConfigureAwait(false);
        string accessToken;
        try
        {
            // A missing session or a login failure returns quietly before the starting step, so
            // the finishing handlers below do not run.
            var session = await _auth.GetValidSessionAsync(operationToken).ConfigureAwait(false);
            if (session is null)
                return;
            accessToken = session.AccessToken;
        }
        catch (Exception)
        {
            return;
        }

        await _creationDispatcher.DispatchAsync(isListRefresh
                ? OnStartingVoicepacketListRefresh
                : OnStartingVoicepacketJobCheck)
            .ConfigureAwait(false);
        try
        {
            if (isListRefresh)
            {
                await RefreshCompletedMioVoicepacketAsync(accessToken, operationToken).ConfigureAwait(false);
                return;
            }

            // pendingJobId is non-null here because the Mio id is null and the two are not both
            // null.
            var job = retryCreatesNewJob
                ? await _voicepacketClient.RetryJobAsync(accessToken, pendingJobId!.Value, operationToken).ConfigureAwait(false)
                : await _voicepacketClient.GetJobAsync(accessToken, pendingJobId!.Value, operationToken).ConfigureAwait(false);
            await WaitForLivetoonVoicepacketJobAsync(accessToken, job, operationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // The same pending id and retry mode are stored again, so the next attempt repeats the
            // same step. The current retry label is read inside the dispatched callback.
            await _creationDispatcher.DispatchAsync(() => SetVoicepacketCreationFailure(
                    $"ボイス作成を再試行できませんでした: {exception.Message}",
                    VoicepacketCreationRetryLabel,
                    pendingJobId,
                    retryCreatesNewJob))
                .ConfigureAwait(false);
        }
        finally
        {
            // After the starting step, the matching finishing handler runs on success, on failure
            // and on cancellation.
            await _creationDispatcher.DispatchAsync(isListRefresh
                    ? OnFinishingVoicepacketListRefresh
                    : OnFinishingVoicepacketJobCheck)
                .ConfigureAwait(false);
        }
    }

    [RelayCommand(CanExecute = nameof(CanRetryVoicepacketCreation))]
    private Task RetryVoicepacketCreationAsync()
    {
        return RunTrackedVoicepacketCreationOperationAsync(RetryVoicepacketCreationCoreAsync);
    }

    private bool CanRetryVoicepacketCreation()
    {
        // A retry needs a recorded failure, permission to retry and no busy operation.
        return HasVoicepacketCreationFailure &&
               _canRetryVoicepacketCreation &&
               !IsVoicepacketBusy;
    }

    private void SetVoicepacketCreationFailure(
        string message,
        string retryLabel,
        Guid? pendingJobId,
        bool retryCreatesNewJob,
        bool canRetry = true)
    {
        VoicepacketCreationFailureMessage = message;
        VoicepacketCreationRetryLabel = retryLabel;
        VoicepacketCreateProgressText = "作成に失敗しました。";
        // The stage returns to Creating so that the failure message and retry button are shown
        // there.
        VoicepacketCreationStage = VoicepacketCreationStage.Creating;
        _pendingVoicepacketJobId = pendingJobId;
        _retryCreatesNewVoicepacketJob = retryCreatesNewJob;
        _canRetryVoicepacketCreation = canRetry;
        // Both the retry visibility and the command state are refreshed, because they read the
        // fields set above.
        OnPropertyChanged(nameof(ShouldShowVoicepacketCreationRetry));
        RetryVoicepacketCreationCommand.NotifyCanExecuteChanged();
    }

    private void ResetVoicepacketCreationFailure()
    {
        VoicepacketCreationFailureMessage = string.Empty;
        // The label is restored to its default, and retrying is disabled until the next failure.
        VoicepacketCreationRetryLabel = "再試行";
        _pendingVoicepacketJobId = null;
        _retryCreatesNewVoicepacketJob = false;
        _canRetryVoicepacketCreation = false;
        OnPropertyChanged(nameof(ShouldShowVoicepacketCreationRetry));
        RetryVoicepacketCreationCommand.NotifyCanExecuteChanged();
    }

    internal void ApplyAvailableTtsKinds(IReadOnlyList<DesktopVoiceTtsKind> ttsKinds)
    {
        // The debug-unavailable choice is added according to whether debug tools are enabled.
        _availableTtsKinds = DesktopVoiceTtsKinds.WithDebugUnavailableChoice(
            ttsKinds,
            DaldalixDesktopProduct.AreDebugToolsEnabled());
        // An open dialog's draft gets the new kinds right away. The command state is refreshed
        // either way, since CanCreateVoicepacket reads the draft.
        if (IsVoicepacketCreateOpen)
        {
            VoicepacketCreateDraft.SetAvailableTtsKinds(_availableTtsKinds);
        }
        CreateVoicepacketCommand.NotifyCanExecuteChanged();
    }
}
