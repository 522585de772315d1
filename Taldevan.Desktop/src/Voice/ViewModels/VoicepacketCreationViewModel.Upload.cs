/*
 * Runs one voicepacket creation attempt from start to finish. It first gets a valid auth session
 * and checks the source acknowledgement, the draft and, in recording mode, a complete and
 * validated recording set. It then marks the view model busy, builds or takes the ZIP, hashes it,
 * asks for an upload target, uploads, and submits either a Livetoon job or a Mio creation. All UI
 * state changes go through _creationDispatcher. Cancellation ends each stage quietly, while other
 * exceptions become an error status or a failed draft.
 */
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

/// <summary>
/// 作成準備完了待ち、録音見直し、ZIPアップロードとジョブ投入を受け持つ作成サブVM。
/// ファサード <see cref="VoicesViewModel"/> から操作単位を切り出して参照する。
/// </summary>
public sealed partial class VoicepacketCreationViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Every early return before the busy block leaves IsVoicepacketBusy untouched, because it has
    /// not been set yet.
    /// </summary>
    private async Task CreateVoicepacketCoreAsync(CancellationToken operationToken)
    {
        AuthSession? session;
        try
        {
            // A cancelled session lookup ends the attempt with no notification.
            session = await _auth.GetValidSessionAsync(operationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            try
            {
                // Any other lookup failure is shown as an error status. If that dispatch is itself
                // cancelled, the attempt simply ends.
                await _creationDispatcher.DispatchAsync(() =>
                    _notifications.SetStatus(
                        $"ボイス作成の認証確認に失敗しました: {exception.Message}",
                        NotificationType.Error)).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            return;
        }

        // A null session means no user is signed in, so the error goes on the draft instead of a
        // notification.
        if (session is null)
        {
            VoicepacketCreateDraft.SetError(
                "ログインするとボイスを作成できます。",
                VoicepacketCreateDraftErrorTarget.General);
            return;
        }

        // アップロードより前に制約と元音声利用約款の同意を済ませる。
        if (!IsVoiceSourceAcknowledgedForCurrentUser)
        {
            // Requests the acknowledgement with no continuation, and this attempt stops here.
            await _creationDispatcher.DispatchAsync(() =>
                RequestVoiceSourceAcknowledgement(VoiceSourceAcknowledgementContinuation.None))
                .ConfigureAwait(false);
            return;
        }

        if (!VoicepacketCreateDraft.TryValidate(out var validationError))
        {
            // A false result from TryValidate supplies the message, which is why the
            // null-forgiving operator is used.
            VoicepacketCreateDraft.SetError(validationError!, VoicepacketCreateDraftErrorTarget.General);
            return;
        }

        // Every later step reads its settings from this snapshot instead of the live draft.
        var snapshot = VoicepacketCreationSnapshot.From(VoicepacketCreateDraft);
        if (snapshot.IsRecordingMode && !_voiceRecording.HasCompleteRecordingSet)
        {
            // The message names 30 phrases when the sentence list has reached
            // ExtendedSentenceCount, and 10 phrases otherwise.
            VoicepacketCreateDraft.SetError(
                _voiceRecording.Sentences.Count >= VoiceRecordingCorpus.ExtendedSentenceCount
                    ? "30フレーズすべてを収録してから作成してください。"
                    : "10フレーズすべてを収録してから作成してください。",
                VoicepacketCreateDraftErrorTarget.General);
            return;
        }

        // 収録した音声を検査し、確認できないときや問題があるときは見直し画面を開いて作成を止める。
        if (snapshot.IsRecordingMode)
        {
            var isReviewValidationComplete = false;
            try
            {
                // Waits for any review validation already in progress before running the full
                // check over every recording.
                await _recordingReviewValidationTask.ConfigureAwait(false);
                isReviewValidationComplete = await _voiceRecording.ValidateAllRecordingsAsync(operationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception)
            {
                try
                {
                    await _creationDispatcher.DispatchAsync(() =>
                    {
                        // Opens the review screen without starting a new validation and shows why
                        // checking failed.
                        EnterVoicepacketRecordingReview(startValidation: false);
                        _voiceRecording.SetErrorStatus($"録音内容を確認できませんでした: {exception.Message}");
                    }).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                return;
            }

            // A false result means the recordings did not pass, so the user is sent to review and
            // nothing is uploaded.
            if (!isReviewValidationComplete)
            {
                await _creationDispatcher.DispatchAsync(
                        () => EnterVoicepacketRecordingReview(startValidation: false))
                    .ConfigureAwait(false);
                return;
            }
        }

        // Mio 向けの収録では収録セッションのIDが必要になる。
        if (DesktopVoiceTtsKinds.IsMio(snapshot.TtsKind) && snapshot.IsRecordingMode
            && _voiceRecording.CurrentSessionId is null)
        {
            VoicepacketCreateDraft.SetError(
                "収録データを確認できないため、ボイスを作成できませんでした。",
                VoicepacketCreateDraftErrorTarget.General);
            return;
        }

        // Busy is set only after every precondition passes. The finally block below clears it.
        await _creationDispatcher.DispatchAsync(() =>
        {
            IsVoicepacketBusy = true;
            VoicepacketCreateDraft.ClearError();
            ResetVoicepacketCreationFailure();
            VoicepacketCreateProgressText = "アップロード先を準備しています。";
            VoicepacketCreationStage = VoicepacketCreationStage.Creating;
        }).ConfigureAwait(false);

        try
        {
            // Recording mode packs the recordings into a ZIP, and file mode uses the path the user
            // chose.
            var zipPath = snapshot.IsRecordingMode
                ? await BuildRecordingZipAsync(snapshot, operationToken).ConfigureAwait(false)
                : snapshot.ZipPath;

            var file = new FileInfo(zipPath);
            string digest;
            await using (var stream = File.OpenRead(zipPath))
            {
                // The SHA-256 of the ZIP bytes is Base64-encoded and sent with the file name and
                // length when the upload target is requested.
                var bytes = await System.Security.Cryptography.SHA256.HashDataAsync(stream, operationToken)
                    .ConfigureAwait(false);
                digest = Convert.ToBase64String(bytes);
            }

            string? mioContentFingerprint = null;
            if (DesktopVoiceTtsKinds.IsMio(snapshot.TtsKind))
            {
                // The fingerprint is computed from the ZIP together with the name, TTS kind and
                // VAD settings, and it decides whether a Mio request id is reused.
                mioContentFingerprint = await MioVoicepacketCreationFingerprint.ComputeAsync(
                        zipPath,
                        new MioVoicepacketCreationFingerprintOptions(
                            snapshot.Name, snapshot.TtsKind,
                            snapshot.EnableVad, snapshot.MinSec, snapshot.MaxSec,
                            snapshot.MinSilenceDurMs, snapshot.SpeechPadMs),
                        operationToken)
                    .ConfigureAwait(false);
                if (snapshot.IsRecordingMode)
                {
                    // A missing session id throws, and the general catch reports it as a creation
                    // failure.
                    var sessionId = _voiceRecording.CurrentSessionId
                        ?? throw new InvalidOperationException("収録セッションのIDを確認できませんでした。");
                    // In recording mode the session store issues the request id under the fixed
                    // "mio-creation-v1" tag and the fingerprint. The fingerprint is kept for later
                    // comparison.
                    _mioVoicepacketRequestId = await _recordingSessionStore
                        .PrepareMioCreationRequestAsync(
                            sessionId,
                            "mio-creation-v1",
                            mioContentFingerprint,
                            operationToken)
                        .ConfigureAwait(false);
                    _mioVoicepacketContentFingerprint = mioContentFingerprint;
                }
                else if (!string.Equals(
                             _mioVoicepacketContentFingerprint,
                             mioContentFingerprint,
                             StringComparison.Ordinal))
                {
                    // In file mode a fresh id is made only when the fingerprint differs from the
                    // last attempt's. Retrying with the same ZIP and settings keeps the same
                    // request id.
                    _mioVoicepacketRequestId = Guid.NewGuid();
                    _mioVoicepacketContentFingerprint = mioContentFingerprint;
                }
            }

            var fileName = Path.GetFileName(zipPath);
            var target = await _voicepacketClient.CreateUploadTargetAsync(
                session.AccessToken, fileName, file.Length, digest, operationToken).ConfigureAwait(false);

            await _creationDispatcher.DispatchAsync(() =>
                VoicepacketCreateProgressText = "ZIPをアップロードしています。")
                .ConfigureAwait(false);

            // Uploads to the target returned above. Its ObjectKey then identifies the uploaded ZIP
            // for the job call.
            await _voicepacketClient.UploadZipAsync(target, zipPath, operationToken).ConfigureAwait(false);

            var succeeded = true;
            // Only Livetoon kinds go to the job path, and every other kind takes the Mio path.
            if (DesktopVoiceTtsKinds.IsLivetoon(snapshot.TtsKind))
            {
                succeeded = await CreateLivetoonVoicepacketJobAsync(
                    session.AccessToken, target.ObjectKey, snapshot, operationToken).ConfigureAwait(false);
            }
            else
            {
                succeeded = await CreateMioVoicepacketAsync(
                    session.AccessToken, target.ObjectKey, snapshot, operationToken).ConfigureAwait(false);
            }

            // The recording session is deleted only after a successful submission, so a failed
            // attempt keeps the recordings for another try.
            if (succeeded && snapshot.IsRecordingMode)
            {
                await DeleteCompletedRecordingSessionAsync(operationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // キャンセル時は通知を出さない。
        }
        catch (Exception exception)
        {
            try
            {
                await _creationDispatcher.DispatchAsync(() =>
                {
                    // A failure is recorded both on the draft and as an error notification.
                    VoicepacketCreateDraft.MarkCreationFailed(
                        $"ボイス作成に失敗しました: {exception.Message}");
                    _notifications.SetStatus(
                        $"ボイス作成に失敗しました: {exception.Message}",
                        NotificationType.Error);
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            // Runs after success, cancellation and failure alike, so the busy flag never stays set
            // after the attempt ends.
            await _creationDispatcher.DispatchAsync(() => IsVoicepacketBusy = false).ConfigureAwait(false);
        }
    }
}
