/*
 * Holds the editable state of a voice-packet draft for a desktop form and turns it into create
 * requests. The TTS choice flows one way: picking from the available kinds, or switching on either
 * boolean toggle, writes TtsKind. TtsKind normalizes the value, raises change notifications for
 * the dependent display properties and clears any shown error. TryValidate checks the fields in a
 * fixed order and returns only the first failure message; callers run it before ToCreateRequest or
 * ToJobCreateRequest. SetError, ClearError, SetZipPath, OnNameChanged and the TtsKind setter all
 * share one message and target pair, and the HasError flags are derived from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using System.Linq;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoicepacketCreateDraftView : ObservableObject
{
    private const string MioTtsDisplayName = "Mio TTS";
    /// <summary>
    /// Only the two option validators read these bounds. Mio has no lower bound for seconds because
    /// its check rejects zero and below instead.
    /// </summary>
    private const float LivetoonMinSecLowerBound = 0.5f;
    private const float LivetoonMinSecUpperBound = 10.0f;
    private const float LivetoonMaxSecLowerBound = 5.0f;
    private const float LivetoonMaxSecUpperBound = 30.0f;
    private const int LivetoonMinSilenceLowerBoundMs = 100;
    private const int LivetoonMinSilenceUpperBoundMs = 2000;
    private const float MioMinSecUpperBound = 30.0f;
    private const float MioMaxSecUpperBound = 60.0f;
    private const int MioMinSilenceLowerBoundMs = 100;
    private const int MioMinSilenceUpperBoundMs = 5000;
    private const int MioSpeechPadUpperBoundMs = 2000;
    /// <summary>
    /// The defaults fit both engines: 2 lies in 0.5–10 and in (0, 30], 12 in 5–30 and in (0, 60],
    /// 700 ms in 100–2000 and 100–5000, and 200 ms in 0–2000.
    /// </summary>
    internal const float DefaultMinSec = 2.0f;
    internal const float DefaultMaxSec = 12.0f;
    internal const int DefaultMinSilenceDurMs = 700;
    internal const int DefaultSpeechPadMs = 200;
    /// <summary>
    /// Backing value for TtsKind. It is always stored normalized, and it is empty when no kind is
    /// selected.
    /// </summary>
    private string _ttsKind = string.Empty;

    [ObservableProperty]
    private DesktopVoiceTtsKind? _selectedTtsKind;

    public ObservableCollection<DesktopVoiceTtsKind> AvailableTtsKinds { get; } = [];

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasZipFile))]
    private string? _zipPath;

    [ObservableProperty]
    private string _zipFileLabel = "ZIPファイルを選択";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsZipMode))]
    private bool _isRecordingMode;

    [ObservableProperty]
    private bool _enableVad = true;

    [ObservableProperty]
    private bool _isAdvancedOpen;

    [ObservableProperty]
    private float _minSec = DefaultMinSec;

    [ObservableProperty]
    private float _maxSec = DefaultMaxSec;

    [ObservableProperty]
    private int _minSilenceDurMs = DefaultMinSilenceDurMs;

    [ObservableProperty]
    private int _speechPadMs = DefaultSpeechPadMs;

    /// <summary>
    /// Both ErrorMessage and ErrorTarget feed the derived flags, so each one raises notifications
    /// for them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    [NotifyPropertyChangedFor(nameof(HasNameError))]
    [NotifyPropertyChangedFor(nameof(HasGeneralError))]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNameError))]
    [NotifyPropertyChangedFor(nameof(HasGeneralError))]
    private VoicepacketCreateDraftErrorTarget _errorTarget = VoicepacketCreateDraftErrorTarget.None;
    public bool IsZipMode => !IsRecordingMode;
    public bool HasZipFile => !string.IsNullOrWhiteSpace(ZipPath);
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    /// <summary>
    /// These two flags split on ErrorTarget, so at most one of them is true at a time. A blank
    /// message makes both false.
    /// </summary>
    public bool HasNameError => HasError && ErrorTarget == VoicepacketCreateDraftErrorTarget.Name;
    public bool HasGeneralError => HasError && ErrorTarget != VoicepacketCreateDraftErrorTarget.Name;
    public bool HasAvailableTtsKinds => AvailableTtsKinds.Count > 0;

    public string TtsKind
    {
        get => _ttsKind;
        set
        {
            var normalized = NormalizeTtsKind(value);
            // SetProperty returns false when the normalized value equals the current one. Picking
            // the same kind again therefore raises no notifications and keeps an existing error.
            if (!SetProperty(ref _ttsKind, normalized))
            {
                return;
            }
            OnPropertyChanged(nameof(IsMioTtsSelected));
            OnPropertyChanged(nameof(IsLivetoonTtsSelected));
            OnPropertyChanged(nameof(IsSpeechPadVisible));
            OnPropertyChanged(nameof(AnalysisToggleLabel));
            OnPropertyChanged(nameof(TtsKindDisplayName));
            // Collection changes alone raise no notification for this computed property, so it is
            // raised here.
            OnPropertyChanged(nameof(HasAvailableTtsKinds));
            ClearError();
        }
    }

    public bool IsMioTtsSelected
    {
        get => DesktopVoiceTtsKinds.IsMio(TtsKind);
        set
        {
            // Setting false does nothing. One kind is turned off only by turning the other one on.
            if (value)
            {
                TtsKind = "mio";
            }
        }
    }

    public bool IsLivetoonTtsSelected
    {
        get => DesktopVoiceTtsKinds.IsLivetoon(TtsKind);
        set
        {
            if (value)
            {
                TtsKind = "livetoon";
            }
        }
    }

    public bool IsSpeechPadVisible => IsMioTtsSelected;

    public string AnalysisToggleLabel => IsLivetoonTtsSelected ? "音声分割を有効にする" : "詳細解析を有効にする";
    /// <summary>
    /// The label comes from the matching available entry, compared case-insensitively. If no entry
    /// matches, it falls back to fixed labels for the two known kinds, then to the raw kind string.
    /// </summary>
    public string TtsKindDisplayName =>
        AvailableTtsKinds.FirstOrDefault(item => string.Equals(item.Kind, TtsKind, StringComparison.OrdinalIgnoreCase)) is { } selected
            ? selected.DisplayLabel
            : IsLivetoonTtsSelected
                ? "🌻 himawari (livetoon)"
                : IsMioTtsSelected ? MioTtsDisplayName : TtsKind;

    /// <summary>
    /// A null list is treated as empty. The draft then has no selected kind and TtsKind is empty.
    /// </summary>
    public static VoicepacketCreateDraftView CreateDefault(IReadOnlyList<DesktopVoiceTtsKind>? availableTtsKinds = null)
    {
        var draft = new VoicepacketCreateDraftView();
        draft.SetAvailableTtsKinds(availableTtsKinds ?? []);
        return draft;
    }

    public void SetAvailableTtsKinds(IReadOnlyList<DesktopVoiceTtsKind> ttsKinds)
    {
        // The current kind is read before the list is cleared so that it can be matched against
        // the new entries.
        var selectedKind = TtsKind;
        AvailableTtsKinds.Clear();
        foreach (var kind in ttsKinds)
        {
            AvailableTtsKinds.Add(kind);
        }

        // Example: if the current kind is "mio" and the new list holds livetoon and mio, mio stays
        // selected. If mio is missing, the first entry is chosen; if the list is empty, the
        // selection is null.
        SelectedTtsKind = AvailableTtsKinds.FirstOrDefault(item => string.Equals(item.Kind, selectedKind, StringComparison.OrdinalIgnoreCase))
            ?? AvailableTtsKinds.FirstOrDefault();
        // This is set directly as well as through OnSelectedTtsKindChanged. That callback does not
        // run when the chosen entry equals the previous SelectedTtsKind.
        TtsKind = SelectedTtsKind?.Kind ?? string.Empty;
        OnPropertyChanged(nameof(HasAvailableTtsKinds));
        OnPropertyChanged(nameof(TtsKindDisplayName));
    }

    partial void OnSelectedTtsKindChanged(DesktopVoiceTtsKind? value)
    {
        // A cleared selection leaves TtsKind empty, which TryValidate rejects.
        TtsKind = value?.Kind ?? string.Empty;
    }

    public void SetZipPath(string? path)
    {
        ZipPath = path;
        // The label shows the file name and its size on disk, for example "voices.zip (3MB)".
        ZipFileLabel = string.IsNullOrWhiteSpace(path)
            ? "ZIPファイルを選択"
            : Path.GetFileName(path) + " (" + FormatBytes(new FileInfo(path).Length) + ")";
        ClearError();
    }

    /// <summary>
    /// Checks run in order: name present, kinds available, kind in the list, kind usable, trimmed
    /// name length, ZIP file, engine options. Only the first failure is reported.
    /// </summary>
    public bool TryValidate(out string error)
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            error = "名前を入力してください。";
            return false;
        }

        if (!HasAvailableTtsKinds || string.IsNullOrWhiteSpace(TtsKind))
        {
            error = "利用可能なTTS種別がありません。";
            return false;
        }

        if (!AvailableTtsKinds.Any(item => string.Equals(item.Kind, TtsKind, StringComparison.OrdinalIgnoreCase)))
        {
            error = "選択したTTS種別は現在利用できません。別のTTSを選択してください。";
            return false;
        }

        if (DesktopVoiceTtsKinds.IsDebugUnavailable(TtsKind))
        {
            error = "消失確認用TTSではボイスを作成できません。収録を保存して再開確認に使用してください。";
            return false;
        }

        // The length is counted after trimming, matching the trimmed name sent in the requests.
        if (Name.Trim().Length > 120)
        {
            error = "名前は120文字以内にしてください。";
            return false;
        }

        if (!IsRecordingMode)
        {
            if (string.IsNullOrWhiteSpace(ZipPath) || !File.Exists(ZipPath))
            {
                error = "ZIPファイルを選択してください。";
                return false;
            }

            if (!string.Equals(Path.GetExtension(ZipPath), ".zip", StringComparison.OrdinalIgnoreCase))
            {
                error = "ZIPファイルのみ対応しています。";
                return false;
            }

            var length = new FileInfo(ZipPath).Length;
            // 268435456 bytes is 256 × 1024 × 1024.
            if (length > 268435456L)
            {
                error = "ZIPファイルは256MB以下にしてください。";
                return false;
            }

            // The content validator sets the error message itself when it fails.
            if (!VoicepacketZipContentValidator.TryValidate(ZipPath, out error))
            {
                return false;
            }
        }

        // Engine options are checked only in ZIP mode. In recording mode these values are not
        // validated.
        if (!IsRecordingMode)
        {
            if (IsLivetoonTtsSelected && !ValidateLivetoonOptions(out error))
            {
                return false;
            }

            if (IsMioTtsSelected && !ValidateMioOptions(out error))
            {
                return false;
            }
        }

        error = string.Empty;
        return true;
    }

    private bool ValidateMioOptions(out string error)
    {
        // IsFinite rejects NaN and infinities before the range checks. Example: MinSec 2 and
        // MaxSec 12 pass, while MinSec 20 with MaxSec 15 fails the second check.
        if (!float.IsFinite(MinSec) || MinSec <= 0 || MinSec > MioMinSecUpperBound)
        {
            error = "Mio TTSの最小秒数は0より大きく30秒以下で入力してください。";
            return false;
        }

        if (!float.IsFinite(MaxSec) || MaxSec <= 0 || MaxSec > MioMaxSecUpperBound || MinSec >= MaxSec)
        {
            error = "Mio TTSの最大秒数は60秒以下で、最小秒数より大きくしてください。";
            return false;
        }

        if (MinSilenceDurMs < MioMinSilenceLowerBoundMs || MinSilenceDurMs > MioMinSilenceUpperBoundMs)
        {
            error = "Mio TTSの無音判定は100-5000msで入力してください。";
            return false;
        }

        if (SpeechPadMs < 0 || SpeechPadMs > MioSpeechPadUpperBoundMs)
        {
            error = "Mio TTSの余白は0-2000msで入力してください。";
            return false;
        }

        error = string.Empty;
        return true;
    }

    private bool ValidateLivetoonOptions(out string error)
    {
        // Livetoon uses closed ranges: MinSec in 0.5–10, MaxSec in 5–30, and MinSec must be
        // strictly below MaxSec. For example, MinSec 8 with MaxSec 6 fails.
        if (MinSec < LivetoonMinSecLowerBound || MinSec > LivetoonMinSecUpperBound)
        {
            error = "🌻 himawari (livetoon)の最小秒数は0.5-10秒で入力してください。";
            return false;
        }

        if (MaxSec < LivetoonMaxSecLowerBound || MaxSec > LivetoonMaxSecUpperBound || MinSec >= MaxSec)
        {
            error = "🌻 himawari (livetoon)の最大秒数は5-30秒で、最小秒数より大きくしてください。";
            return false;
        }

        if (MinSilenceDurMs < LivetoonMinSilenceLowerBoundMs || MinSilenceDurMs > LivetoonMinSilenceUpperBoundMs)
        {
            error = "🌻 himawari (livetoon)の無音判定は100-2000msで入力してください。";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// The source object key is passed through unchanged. Only the name is trimmed.
    /// </summary>
    public VoicepacketCreateRequest ToCreateRequest(string sourceObjectKey)
    {
        return new VoicepacketCreateRequest(
            Name.Trim(),
            sourceObjectKey,
            EnableVad,
            MinSec,
            MaxSec,
            MinSilenceDurMs,
            SpeechPadMs,
            TtsKind);
    }

    /// <summary>
    /// Takes the same fields as ToCreateRequest except SpeechPadMs, which this request does not
    /// take.
    /// </summary>
    public VoicepacketJobCreateRequest ToJobCreateRequest(string sourceObjectKey)
    {
        return new VoicepacketJobCreateRequest(
            Name.Trim(),
            sourceObjectKey,
            EnableVad,
            MinSec,
            MaxSec,
            MinSilenceDurMs,
            TtsKind);
    }

    public void SetError(string? message, VoicepacketCreateDraftErrorTarget target = VoicepacketCreateDraftErrorTarget.General)
    {
        // A blank message sets the target to None, so neither the name flag nor the general flag
        // shows.
        ErrorTarget = string.IsNullOrWhiteSpace(message)
            ? VoicepacketCreateDraftErrorTarget.None
            : target;
        ErrorMessage = message!;
    }

    /// <summary>
    /// Shows why the last creation failed as a general error of the draft.
    /// </summary>
    public void MarkCreationFailed(string message) =>
        SetError(message, VoicepacketCreateDraftErrorTarget.General);

    public void ClearError()
    {
        ErrorMessage = string.Empty;
        ErrorTarget = VoicepacketCreateDraftErrorTarget.None;
    }

    private static string FormatBytes(long bytes)
    {
        // Examples: 3145728 bytes gives "3MB", 1536 gives "1.5KB", and 500 gives "1KB" because
        // anything under 1 KB is raised to 1.
        if (bytes >= 1024L * 1024L)
        {
            return $"{bytes / 1024.0 / 1024.0:0.#}MB";
        }

        return $"{Math.Max(1, bytes / 1024.0):0.#}KB";
    }

    private static string NormalizeTtsKind(string? ttsKind)
    {
        // Values recognized as Livetoon or Mio map to fixed lowercase keys. Any other value is
        // trimmed and lowercased, so " Foo " becomes "foo".
        if (DesktopVoiceTtsKinds.IsLivetoon(ttsKind))
        {
            return "livetoon";
        }

        if (DesktopVoiceTtsKinds.IsMio(ttsKind))
        {
            return "mio";
        }

        return string.IsNullOrWhiteSpace(ttsKind) ? string.Empty : ttsKind.Trim().ToLowerInvariant();
    }

    partial void OnNameChanged(string value)
    {
        // Editing the name clears only name-targeted errors, so general errors stay visible while
        // the user types.
        if (ErrorTarget == VoicepacketCreateDraftErrorTarget.Name)
        {
            ClearError();
        }
    }
}
