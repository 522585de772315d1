/*
 * Progress-state handlers for the voicepacket creation dialog, each setting some mix of the busy
 * flag, the progress text, the failure message and the creation stage. Job checks and list
 * refreshes follow one pattern: a prepare handler presets a login-state failure message, a
 * starting handler clears it and marks busy, and a finishing handler only clears busy. A snapshot
 * record captures the draft's inputs for submission.
 */
using System;
using Avalonia.Threading;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;
namespace Taldevan.Desktop.Features.Voice.ViewModels;
public sealed partial class VoicepacketCreationViewModel : ObservableObject,
    IDisposable,
    IAsyncDisposable
{
    /// <summary>
    /// Fixed five-second interval between checks of the creation job's status.
    /// </summary>
    private static readonly TimeSpan VoicepacketJobPollingInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Positional record, so its values stay as read even if the draft is edited afterwards.
    /// </summary>
    private sealed record VoicepacketCreationSnapshot(
        bool IsRecordingMode,
        string Name,
        string TtsKind,
        string ZipPath,
        bool EnableVad,
        float MinSec,
        float MaxSec,
        int MinSilenceDurMs,
        int SpeechPadMs)
    {
        public static VoicepacketCreationSnapshot From(VoicepacketCreateDraftView draft)
        {
            // Recording mode ignores the user's ZIP and segmentation inputs: ZipPath is null, VAD
            // is off and the four timing values use the draft class defaults. Both branches trim
            // the name, so "  voice1 " becomes "voice1".
            return draft.IsRecordingMode
                ? new VoicepacketCreationSnapshot(
                    true,
                    draft.Name.Trim(),
                    draft.TtsKind,
                    null,
                    false,
                    VoicepacketCreateDraftView.DefaultMinSec,
                    VoicepacketCreateDraftView.DefaultMaxSec,
                    VoicepacketCreateDraftView.DefaultMinSilenceDurMs,
                    VoicepacketCreateDraftView.DefaultSpeechPadMs)
                : new VoicepacketCreationSnapshot(
                    false,
                    draft.Name.Trim(),
                    draft.TtsKind,
                    draft.ZipPath,
                    draft.EnableVad,
                    draft.MinSec,
                    draft.MaxSec,
                    draft.MinSilenceDurMs,
                    draft.SpeechPadMs);
        }
    }

    private void OnCloseVoicepacketCreate()
    {
        // Recording state is reset before the dialog hides, so the next opening starts empty.
        _voiceRecording.ResetForNewDialog();
        IsVoicepacketCreateOpen = false;
    }

    private void OnChooseVoicepacketZip()
    {
        // Picking a ZIP first requests the voice source acknowledgement, with no follow-up action
        // attached.
        RequestVoiceSourceAcknowledgement(VoiceSourceAcknowledgementContinuation.None);
    }

    private void OnChooseVoicepacketVoiceSample()
    {
        EnterVoicepacketRecordingReview(true);
    }

    private void OnEnterVoicepacketSubmitting()
    {
        // Draft error and previous failure are cleared before the stage moves to Creating, so
        // stale messages don't show during the new attempt.
        IsVoicepacketBusy = true;
        VoicepacketCreateDraft.ClearError();
        ResetVoicepacketCreationFailure();
        VoicepacketCreateProgressText = "アップロード先を準備しています。";
        VoicepacketCreationStage = VoicepacketCreationStage.Creating;
    }

    private void OnConfirmedVoicepacketUploadUrl()
    {
        VoicepacketCreateProgressText = "ZIPをアップロードしています。";
    }

    private void OnFinishedVoicepacketUpload()
    {
        // Only the busy flag is released; the last progress text stays visible.
        IsVoicepacketBusy = false;
    }

    private void OnVoicepacketSaved()
    {
        VoicepacketCreateProgressText = "一覧を更新しています。";
    }

    private void OnVoicepacketSubmitted()
    {
        VoicepacketCreateProgressText = "ボイスを作成しています。完了すると一覧へ反映されます。";
    }

    private void OnRefreshingVoicepackets()
    {
        VoicepacketCreateProgressText = "一覧へ反映しています。";
    }

    private void OnPrepareVoicepacketJobCheck()
    {
        // If the matching starting handler never runs, this message stays set as the visible
        // failure.
        VoicepacketCreationFailureMessage = "ログイン状態を確認できませんでした。";
    }

    private void OnStartingVoicepacketJobCheck()
    {
        // Clearing the preset failure message here means it survives only when checking could not
        // start.
        IsVoicepacketBusy = true;
        VoicepacketCreationFailureMessage = string.Empty;
        VoicepacketCreateProgressText = "作成状況を確認しています。";
    }

    private void OnFinishingVoicepacketJobCheck()
    {
        // Progress text is left as the last step set it.
        IsVoicepacketBusy = false;
    }

    private void OnPrepareVoicepacketListRefresh()
    {
        VoicepacketCreationFailureMessage = "ログイン状態を確認できませんでした。";
    }

    private void OnStartingVoicepacketListRefresh()
    {
        IsVoicepacketBusy = true;
        VoicepacketCreationFailureMessage = string.Empty;
        VoicepacketCreateProgressText = "一覧を更新しています。";
    }

    private void OnFinishingVoicepacketListRefresh()
    {
        IsVoicepacketBusy = false;
    }
}
