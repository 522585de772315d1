/*
 * Partial part of the voice recording view model: small helpers that flip the recording, paused
 * and resumed-session flags, set error or info status text, and raise change notifications for
 * derived properties. It also holds fixed trim, length and retention durations, and two
 * placeholder services that accept every call but never capture audio or list devices. The
 * placeholders let the view model run with no working audio backend.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Voice.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoiceRecordingViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Fixed durations for edge trimming and recording length; the internal ones can also be read
    /// by other types in the assembly.
    /// </summary>
    internal static readonly TimeSpan EdgeTrimLeadingPadding = TimeSpan.FromMilliseconds(150);
    internal static readonly TimeSpan EdgeTrimTrailingPadding = TimeSpan.FromMilliseconds(500);
    internal static readonly TimeSpan MaximumRecordingDuration = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan EdgeTrimDetectionWindow = TimeSpan.FromMilliseconds(10);
    private static readonly TimeSpan EdgeTrimWeakTailMaximumGap = TimeSpan.FromMilliseconds(120);

    /// <summary>
    /// CommunityToolkit runs this hook after CurrentSentence changes. Reference equality marks only
    /// that exact instance as current, and a null value clears every flag. The computed label, text
    /// and audio availability are raised by hand because they do not update on their own.
    /// </summary>
    partial void OnCurrentSentenceChanged(VoiceRecordingSentenceView? value)
    {
        foreach (var sentence in _sentences)
            sentence.IsCurrent = ReferenceEquals(sentence, value);

        OnPropertyChanged(nameof(CurrentSentenceLabel));
        OnPropertyChanged(nameof(CurrentSentenceText));
        OnPropertyChanged(nameof(CanUseCurrentSentenceAudio));
    }

    private void ReportSavedSessionMissing()
    {
        SetStatus(
            "選択した保存セッションが見つかりません。",
            StatusKind.Error);
    }

    private void MarkSessionResumed()
    {
        IsResumedSession = true;
        IsPaused = false;
    }

    private void ClearCurrentSentence()
    {
        CurrentSentence = null;
    }

    private void ResetResumeState()
    {
        IsResumedSession = false;
        IsPaused = false;
    }

    /// <summary>
    /// After emptying the collection and the current sentence, session and progress properties are
    /// raised, since they derive from the sentence list.
    /// </summary>
    private void ClearSentences()
    {
        ReplaceSentenceCollection([]);
        CurrentSentence = null;
        OnPropertyChanged(nameof(HasSession));
        OnPropertyChanged(nameof(HasRecordedSentences));
        OnPropertyChanged(nameof(CanSelectSavedSession));
        NotifyRecordingProgressChanged();
    }

    private void ReportResumeSessionMissing()
    {
        SetStatus("選択した保存セッションが見つかりません。", StatusKind.Error);
    }

    /// <summary>
    /// A message from ResolveRecordingUnavailableMessage takes priority; the fixed text is used
    /// only when it returns null.
    /// </summary>
    private void ReportMicrophoneBusy()
    {
        SetStatus(
            ResolveRecordingUnavailableMessage()
                ?? "別の音声入力がマイクを使用中です。終了してからお試しください。",
            StatusKind.Error);
    }

    /// <summary>
    /// Sets the same flags as EnterPausedState but also shows a status message.
    /// </summary>
    private void PauseWithStatus()
    {
        IsRecording = false;
        IsPaused = true;
        SetStatus("一時停止しました。再開すると現在の文章をもう一度録音できます。");
    }

    private void EnterPausedState()
    {
        IsRecording = false;
        IsPaused = true;
    }

    private void ReportRecordingTargetMissing()
    {
        SetStatus("録音対象を確認できないため、保存を完了できませんでした。", StatusKind.Error);
    }

    private void ReportRecordingSessionMissing()
    {
        SetStatus("収録セッションが見つからないため、保存を完了できませんでした。", StatusKind.Error);
    }

    private void ClearPaused()
    {
        IsPaused = false;
    }

    private void ClearResumedSession()
    {
        IsResumedSession = false;
    }

    private void PauseForConfirmation()
    {
        IsRecording = false;
        IsPaused = true;
        SetStatus("確認中です。戻ると録音途中から再開できます。");
    }
    /// <summary>
    /// Empty sessions are kept for 30 days.
    /// </summary>
    internal static readonly TimeSpan EmptySessionRetention = TimeSpan.FromDays(30);

    /// <summary>
    /// Pairs a set of bar heights with the capture session that produced them.
    /// </summary>
    private sealed record LiveWaveformUpdate(
        VoiceCaptureSessionId SessionId,
        double[] Heights);

    /// <summary>
    /// Null-object capture service: start calls fail, completion yields null, and stop and pause
    /// report false.
    /// </summary>
    private sealed class UnavailableVoiceCaptureService : IDesktopVoiceCaptureService
    {
        /// <summary>
        /// Handlers are discarded, not stored, so these events never fire and unsubscribing is
        /// harmless.
        /// </summary>
        public event Action<DesktopVoiceCaptureState>? StateChanged
        {
            add { }
            remove { }
        }

        public event Action<DesktopVoiceSegment>? SegmentCaptured
        {
            add { }
            remove { }
        }

        public Task<VoiceCaptureSessionId> StartAsync(
            VoiceCaptureStartRequest request, CancellationToken cancellationToken)
        {
            // Returns a faulted task instead of throwing, so the error surfaces where the caller
            // awaits.
            return Task.FromException<VoiceCaptureSessionId>(
                new InvalidOperationException("音声入力を利用できません。"));
        }

        public Task<VoiceCaptureSessionId> StartPushToTalkAsync(
            VoiceCaptureStartRequest request,
            CancellationToken cancellationToken)
        {
            return Task.FromException<VoiceCaptureSessionId>(
                new InvalidOperationException("音声入力を利用できません。"));
        }

        public Task<DesktopVoiceSegment?> CompletePushToTalkAsync(
            VoiceCaptureSessionId sessionId,
            CancellationToken cancellationToken)
        {
            return Task.FromResult<DesktopVoiceSegment?>(null);
        }

        public Task<bool> StopAsync(
            VoiceCaptureSessionId sessionId,
            VoiceCaptureStopMode mode,
            CancellationToken cancellationToken)
        {
            return Task.FromResult(false);
        }

        public bool SetPaused(VoiceCaptureSessionId sessionId, bool paused) => false;

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Null-object device service: the backend reports unavailable, both device lists are empty,
    /// and no preferred playback device is set.
    /// </summary>
    private sealed class UnavailableAudioDeviceService : IDesktopAudioDeviceService
    {
        public bool IsAudioBackendAvailable => false;
        public string? PreferredPlaybackDeviceName => null;
        public int? PreferredPlaybackDeviceNameOrdinal => null;

        public IReadOnlyList<MicrophoneDeviceView> GetCaptureDevices() => [];

        public IReadOnlyList<SpeakerDeviceView> GetPlaybackDevices() => [];

        /// <summary>
        /// Selecting a playback device is silently ignored.
        /// </summary>
        public void SetPlaybackDevice(string? deviceName, int? deviceNameOrdinal = null)
        {
        }

        public void Dispose()
        {
        }
    }
}
