/*
 * Immutable records describe a voice-recording session for saving and display: a per-sentence
 * state, a session holding those sentences, and a summary row for listing sessions. Recorded
 * status comes only from whether a sentence has a non-blank WAV path, and the session-level check
 * builds on that.
 */
using System;
using System.Collections.Generic;

namespace Taldevan.Desktop.Features.Voice.Models;

public sealed record VoiceRecordingSentenceState(
    int Number,
    string Text,
    string Reading,
    bool IsExtended,
    string WavPath,
    int DurationMs,
    bool IsReviewed,
    string? SourceId = null,
    VoiceRecordingValidationState? ValidationState = null,
    string? ValidationReasonCode = null,
    string? ValidationAudioHash = null,
    string? ValidationVersion = null,
    string? RecordingCorpusKey = null)
{
    /// <summary>
    /// A null, empty or whitespace-only path counts as not recorded.
    /// </summary>
    public bool IsRecorded => !string.IsNullOrWhiteSpace(WavPath);
}

public sealed record VoiceRecordingSessionState(
    Guid SessionId,
    Guid OwnerUserId,
    string Name,
    string TtsKind,
    int TargetSentenceCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<VoiceRecordingSentenceState> Sentences,
    string? CorpusVersion = null)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so callers must set it with an initializer
    /// or `with`; nothing here derives it from Sentences.
    /// </summary>
    public bool BasicAndSupplementCompleted { get; init; }

    public bool ExtendedAllRecorded { get; init; }

    /// <summary>
    /// False when Sentences is empty.
    /// </summary>
    public bool HasRecordedSentences => Sentences.Any(sentence => sentence.IsRecorded);
}

public sealed record VoiceRecordingSessionSummary(
    Guid SessionId,
    string Name,
    string TtsKind,
    string CorpusVersion,
    int TargetSentenceCount,
    int RecordedSentenceCount,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// A blank or whitespace-only name falls back to a fixed placeholder label.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "名前未設定" : Name;

    /// <summary>
    /// Both counts come straight from the summary's fields, e.g. 12 and 50 render as "12 / 50".
    /// </summary>
    public string ProgressLabel => $"収録済み {RecordedSentenceCount} / {TargetSentenceCount} フレーズ";

    /// <summary>
    /// Converts to the machine's local time zone before formatting, to minute precision.
    /// </summary>
    public string UpdatedAtLabel => UpdatedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm");
}
