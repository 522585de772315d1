namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Desktop 内の音声入力機能を区別する。呼び出し側が必ず明示し、
/// Conversation の既存録音と後から追加する Voice Recording のフローを混ぜない。
/// </summary>
public enum VoiceCapturePurpose
{
    /// <summary>
    /// Purpose must be set explicitly by callers so the two capture flows stay separate.
    /// </summary>
    ConversationMessage,
    VoiceRecording,
    VadTest,
}

/// <summary>現在の認証済み Session と Capture を結ぶ ID。</summary>
public readonly record struct VoiceCaptureSessionId(Guid Value)
{
    public static VoiceCaptureSessionId New() => new(Guid.NewGuid());

    /// <summary>
    /// "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    public override string ToString() => Value.ToString("N");
}

/// <summary>Capture 開始時に固定する VAD Profile。録音中の UI 値変更で混ぜない。</summary>
public sealed record VadProfile(
    double Sensitivity,
    int MinimumSpeechStartMs,
    int EndSilenceMs,
    int PreRollMs,
    int MaxSegmentMs)
{
    /// <summary>
    /// 早めに終話しながら、短い息継ぎで文が分断されないよう Voice Box の Conversation 既定値を使う。
    /// </summary>
    public static VadProfile ConversationDefault { get; } = new(
        Sensitivity: 0.5,
        MinimumSpeechStartMs: 250,
        EndSilenceMs: 250,
        PreRollMs: 180,
        MaxSegmentMs: 60000);

    /// <summary>Voice Recording 用の profile。</summary>
    public static VadProfile VoiceRecording { get; } = new(
        Sensitivity: 0.5,
        MinimumSpeechStartMs: 250,
        EndSilenceMs: 250,
        PreRollMs: 180,
        MaxSegmentMs: 60000);
}

/// <summary>明示された入力デバイスと VAD Profile で Capture を開始する。</summary>
public sealed record VoiceCaptureStartRequest(
    string DeviceId,
    VoiceCapturePurpose Purpose,
    VadProfile VadProfile);

/// <summary>テキスト x 声割込み時に観測した結果。NoneActive は送信境界で1回吸収する。</summary>
internal sealed record VoiceCaptureInterruptionResult(
    VoiceCaptureInterruptionOutcome Outcome,
    string? WarningMessage = null)
{
    /// <summary>
    /// A warning is reported only for the cleanup-warning outcome; WarningMessage can be set with
    /// other outcomes but is then ignored by this flag.
    /// </summary>
    public bool HasWarning => Outcome == VoiceCaptureInterruptionOutcome.CleanupWarning;
}

/// <summary>認証済み Session の境界を越えた API 待機を表す。warn-silent 用の境界型。</summary>
internal sealed class UserSessionOperationCanceledException : OperationCanceledException
{
    /// <summary>
    /// Deriving from OperationCanceledException keeps existing cancellation handling working, while
    /// the distinct type lets callers handle a session end separately. The original cause is kept
    /// as the inner exception.
    /// </summary>
    public UserSessionOperationCanceledException(Exception innerException)
        : base("The authenticated user session ended while the operation was running.", innerException)
    {
    }
}
