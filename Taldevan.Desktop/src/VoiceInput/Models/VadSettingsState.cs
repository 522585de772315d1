using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Desktop.Features.VoiceInput.Models;

/// <summary>保存される VAD 設定。</summary>
public sealed record VadSettingsState(
    double Sensitivity,
    int MinimumSpeechStartMs,
    int EndSilenceMs,
    int PreRollMs)
{
    public const double MinSensitivity = 0.05;
    public const double MaxSensitivity = 0.95;
    public const int MinDurationMs = 50;
    public const int MaxDurationMs = 2000;
    public const int MinPreRollMs = 0;
    public const int MaxPreRollMs = 1000;

    public static VadSettingsState Default { get; } = new(
        VadProfile.ConversationDefault.Sensitivity,
        VadProfile.ConversationDefault.MinimumSpeechStartMs,
        VadProfile.ConversationDefault.EndSilenceMs,
        VadProfile.ConversationDefault.PreRollMs);

    /// <summary>
    /// Clamps every value into its range; sensitivity is rounded to two decimals so repeated
    /// 0.05 steps compare equal. A non-finite sensitivity falls back to the default.
    /// </summary>
    public VadSettingsState Normalize() =>
        new(
            double.IsFinite(Sensitivity)
                ? Math.Round(Math.Clamp(Sensitivity, MinSensitivity, MaxSensitivity), 2)
                : Default.Sensitivity,
            Math.Clamp(MinimumSpeechStartMs, MinDurationMs, MaxDurationMs),
            Math.Clamp(EndSilenceMs, MinDurationMs, MaxDurationMs),
            Math.Clamp(PreRollMs, MinPreRollMs, MaxPreRollMs));

    public VadProfile ToProfile() =>
        new(
            Sensitivity,
            MinimumSpeechStartMs,
            EndSilenceMs,
            PreRollMs,
            VadProfile.ConversationDefault.MaxSegmentMs);
}
