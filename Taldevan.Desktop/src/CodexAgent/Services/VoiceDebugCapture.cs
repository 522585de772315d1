/*
 * Builds a one-line diagnostic summary of a saved voice capture. It joins duration, device, sample
 * rate, channels, level percentages and the WAV path with " / ".
 */
using System.Globalization;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record VoiceDebugCapture(
    DateTimeOffset CreatedAt,
    string? SegmentId,
    string? DeviceId,
    string WavPath,
    string MetadataPath,
    VoiceAudioStats Stats)
{
    public string FormatSummary()
    {
        List<string?> parts =
        [
            $"音声入力 {Stats.DurationMs}ms",
            $"device {FormatDevice(DeviceId)}",
            $"sr {Stats.SampleRate}Hz",
            $"ch {Stats.Channels}",
            $"peak {FormatPercent(Stats.PeakLevel)}",
            $"rms {FormatPercent(Stats.RmsLevel)}",
            $"clip {FormatPercent(Stats.ClippingRatio)}",
            $"wav: {WavPath}"
        ];
        return string.Join(" / ", parts.Where(static item => !string.IsNullOrWhiteSpace(item)));
    }

    /// <summary>
    /// A null or blank device id is shown as "default".
    /// </summary>
    private static string FormatDevice(string? value)
        => string.IsNullOrWhiteSpace(value) ? "default" : value;

    /// <summary>
    /// P0 with the invariant culture multiplies by 100 and rounds to a whole percent, so 0.456
    /// shows as 46 with a percent sign in every locale.
    /// </summary>
    private static string FormatPercent(double value)
        => value.ToString("P0", CultureInfo.InvariantCulture);
}
