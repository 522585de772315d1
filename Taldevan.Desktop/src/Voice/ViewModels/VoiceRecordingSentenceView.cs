/*
 * Wraps one saved sentence-recording state as a bindable item that tracks its audio file,
 * validation outcome, review flag and a 96-bar peak waveform. The constructor and ApplyRecording
 * both end by calling RebuildWaveform, which rereads the WAV file and also sets the trailing-sound
 * flag that feeds the review properties. Because recorded-ness comes from WavPath plus a file
 * check, several derived labels are raised by hand after a new recording or validation is applied.
 * ToState returns the fields the constructor read, so items round-trip through
 * VoiceRecordingSentenceState.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoiceRecordingSentenceView : ObservableObject
{
    [ObservableProperty]
    private string? _wavPath;

    [ObservableProperty]
    private int _durationMs;

    /// <summary>
    /// Only matters for tail review: a passed recording with a suspicious trailing sound stays
    /// flagged until this is true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    [NotifyPropertyChangedFor(nameof(IsTailReviewPending))]
    [NotifyPropertyChangedFor(nameof(NeedsReviewAttention))]
    private bool _isReviewed;

    [ObservableProperty]
    private bool _isCurrent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlaybackActionLabel))]
    private bool _isPlaybackActive;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    [NotifyPropertyChangedFor(nameof(IsValidationPending))]
    [NotifyPropertyChangedFor(nameof(IsValidationRejected))]
    [NotifyPropertyChangedFor(nameof(IsValidationPassed))]
    [NotifyPropertyChangedFor(nameof(IsTailReviewPending))]
    [NotifyPropertyChangedFor(nameof(NeedsReviewAttention))]
    [NotifyPropertyChangedFor(nameof(ValidationErrorMessage))]
    [NotifyPropertyChangedFor(nameof(HasValidationErrorMessage))]
    private VoiceRecordingValidationState? _validationState;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel))]
    [NotifyPropertyChangedFor(nameof(IsTailReviewPending))]
    [NotifyPropertyChangedFor(nameof(NeedsReviewAttention))]
    private bool _hasSuspiciousTrailingSound;

    public ObservableCollection<VoiceWaveformBarView> Waveform { get; } = [];

    /// <summary>
    /// RebuildWaveform must run last because it reads WavPath.
    /// </summary>
    public VoiceRecordingSentenceView(VoiceRecordingSentenceState state)
    {
        Number = state.Number;
        Text = state.Text;
        Reading = state.Reading;
        IsExtended = state.IsExtended;
        SourceId = state.SourceId;
        WavPath = state.WavPath;
        DurationMs = state.DurationMs;
        IsReviewed = state.IsReviewed;
        ValidationState = state.ValidationState;
        ValidationReasonCode = state.ValidationReasonCode;
        ValidationAudioHash = state.ValidationAudioHash;
        ValidationVersion = state.ValidationVersion;
        RecordingCorpusKey = state.RecordingCorpusKey;
        RebuildWaveform();
    }

    public int Number { get; }
    public string Text { get; }
    public string Reading { get; }
    public bool IsExtended { get; }
    public string SourceId { get; }
    public string? ValidationReasonCode { get; private set; }
    public string? ValidationAudioHash { get; private set; }
    public string? ValidationVersion { get; private set; }
    public string? RecordingCorpusKey { get; private set; }
    /// <summary>
    /// Checks the disk on every read, so a file deleted after loading makes the sentence read as
    /// unrecorded and all validation flags false.
    /// </summary>
    public bool IsRecorded => !string.IsNullOrWhiteSpace(WavPath) && File.Exists(WavPath);
    public string DurationLabel =>
        DurationMs > 0 ? $"{DurationMs / 1000d:0.0}秒" : "未収録";

    /// <summary>
    /// A null state counts as pending, so recordings with no stored validation still ask for
    /// attention.
    /// </summary>
    public bool IsValidationPending => IsRecorded && ValidationState is null or VoiceRecordingValidationState.Pending;
    public bool IsValidationRejected => IsRecorded && ValidationState == VoiceRecordingValidationState.Rejected;
    public bool IsValidationPassed => IsRecorded && ValidationState == VoiceRecordingValidationState.Passed;
    public bool IsTailReviewPending => IsValidationPassed && HasSuspiciousTrailingSound && !IsReviewed;
    public bool NeedsReviewAttention => IsValidationPending || IsTailReviewPending;

    /// <summary>
    /// Tail review outranks the validation state, so a passed recording with an unreviewed trailing
    /// sound shows the tail prompt instead of the passed label.
    /// </summary>
    public string StatusLabel => !IsRecorded
        ? "未収録"
        : IsTailReviewPending
            ? "末尾の音を確認"
            : ValidationState switch
            {
                VoiceRecordingValidationState.Passed => "音声確認済み",
                VoiceRecordingValidationState.Rejected => "要録り直し",
                _ => "確認待ち"
            };

    /// <summary>
    /// A missing reason code is passed on as an empty string.
    /// </summary>
    public string ValidationErrorMessage =>
        IsValidationRejected
            ? VoiceRecordingViewModel.GetValidationFailureMessage(ValidationReasonCode ?? string.Empty)
            : string.Empty;
    public bool HasValidationErrorMessage => !string.IsNullOrWhiteSpace(ValidationErrorMessage);
    public string RecordingActionLabel => IsRecorded ? "再収録" : "録音";
    public string PlaybackActionLabel => IsPlaybackActive ? "停止" : "再生";
    public string NumberLabel => $"{Number:00}";

    /// <summary>
    /// Throws when the path is blank or the file is gone.
    /// </summary>
    public byte[] ReadWav()
    {
        if (!IsRecorded || string.IsNullOrWhiteSpace(WavPath))
        {
            throw new InvalidOperationException(NumberLabel + "番の録音ファイルが見つかりません。");
        }

        return File.ReadAllBytes(WavPath);
    }

    /// <summary>
    /// Hashes the file bytes with SHA-256 as lowercase hex, or uses an empty string when the file
    /// does not exist. It then records the result as unavailable with a fixed reason code and
    /// version.
    /// </summary>
    public void ApplyRecording(string path, int durationMs, bool reviewed)
    {
        var audioHash = File.Exists(path)
            ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant()
            : string.Empty;
        ApplyRecording(path, durationMs, reviewed, new(
            VoiceRecordingValidationOutcome.Unavailable,
            "stt_unavailable",
            audioHash,
            "voice-recording-v3"));
    }

    internal void ApplyRecording(
        string path,
        int durationMs,
        bool reviewed,
        VoiceRecordingValidationResult validation)
    {
        // WavPath has no dependent notifications, so IsRecorded and the labels are raised by hand
        // at the end.
        WavPath = path;
        DurationMs = durationMs;
        IsReviewed = reviewed;
        RecordingCorpusKey = VoiceRecordingCorpus.GetSentenceKey(Number, Text, Reading, IsExtended, SourceId);
        ApplyValidation(validation);
        // Runs after WavPath is set so the bars and trailing-sound flag come from the new file.
        RebuildWaveform();
        OnPropertyChanged(nameof(IsRecorded));
        OnPropertyChanged(nameof(DurationLabel));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(RecordingActionLabel));
    }

    /// <summary>
    /// ValidationState's setter only notifies when the state changes, but the reason code can
    /// change on its own. Raising the message properties here keeps ValidationErrorMessage current
    /// either way.
    /// </summary>
    internal void ApplyValidation(VoiceRecordingValidationResult validation)
    {
        ValidationReasonCode = validation.ReasonCode;
        ValidationAudioHash = validation.AudioHash;
        ValidationVersion = validation.ValidationVersion;
        ValidationState = validation.PersistentState;
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(ValidationErrorMessage));
        OnPropertyChanged(nameof(HasValidationErrorMessage));
    }

    public VoiceRecordingSentenceState ToState() =>
        new(
            Number,
            Text,
            Reading,
            IsExtended,
            WavPath,
            DurationMs,
            IsReviewed,
            SourceId,
            ValidationState,
            ValidationReasonCode,
            ValidationAudioHash,
            ValidationVersion,
            RecordingCorpusKey);

    /// <summary>
    /// Any earlier bars and the trailing-sound flag are dropped first. An unrecorded sentence ends
    /// with an empty waveform and the flag set to false.
    /// </summary>
    private void RebuildWaveform()
    {
        Waveform.Clear();
        HasSuspiciousTrailingSound = false;
        if (!IsRecorded)
        {
            return;
        }

        try
        {
            var wav = Pcm16WavAudio.FromWav(ReadWav());
            HasSuspiciousTrailingSound = VoiceRecordingAudioAnalysis.HasSuspiciousTrailingShortSound(
                wav.MonoSamples,
                wav.SampleRate);
            // Splits the mono samples into 96 even slices and keeps each slice's peak magnitude.
            const int barCount = 96;
            var values = new double[barCount];
            for (var index = 0; index < barCount; index += 1)
            {
                // End is at least start + 1, so short clips still sample something. For 48
                // samples, slices 0 and 1 both read sample 0. An empty clip gets 0 for every bar.
                var start = index * wav.MonoSamples.Length / barCount;
                var end = Math.Max(start + 1, (index + 1) * wav.MonoSamples.Length / barCount);
                end = Math.Min(wav.MonoSamples.Length, end);
                var peak = 0d;
                for (var sampleIndex = start; sampleIndex < end; sampleIndex += 1)
                {
                    peak = Math.Max(peak, Math.Abs(wav.MonoSamples[sampleIndex]));
                }

                values[index] = peak;
            }

            var max = values.Max();
            foreach (var value in values)
            {
                // Peaks are scaled against the loudest slice, giving bars from 7.2 to 36 high: a
                // peak at half the max gives 6 + 0.5 × 30 = 21. Near-silent slices clamp to 0.04,
                // and fully silent audio draws every bar at 7.2.
                var normalized = max <= double.Epsilon ? 0 : value / max;
                var height = 6 + Math.Clamp(normalized, 0.04, 1.0) * 30;
                Waveform.Add(new VoiceWaveformBarView(height));
            }
        }
        catch (InvalidDataException)
        {
            // Only InvalidDataException is caught. Clearing drops any bars added before the
            // failure, and other exceptions propagate to the caller.
            Waveform.Clear();
        }
    }
}

public sealed partial class VoiceWaveformBarView : ObservableObject
{
    [ObservableProperty]
    private double _height;

    /// <summary>
    /// Sets the backing field directly, so construction raises no change notification.
    /// </summary>
    public VoiceWaveformBarView(double height)
    {
        _height = height;
    }
}
