namespace SileroVadSharp;

/// <summary>
/// Settings read by the segmenter and the stream detector; durations are in milliseconds unless
/// the name says otherwise.
/// </summary>
public sealed class SileroVadConfig
{
    public int SamplingRate { get; init; } = 16000;

    public float Threshold { get; init; } = 0.5f;

    /// <summary>
    /// The lower threshold that ends speech; null takes 0.15 below <see cref="Threshold"/>.
    /// </summary>
    public float? NegativeThreshold { get; init; }

    public int MinSpeechDurationMs { get; init; } = 250;

    public int MinSilenceDurationMs { get; init; } = 100;

    public int SpeechPadMs { get; init; } = 30;

    public double MaxSpeechDurationSeconds { get; init; } = double.PositiveInfinity;

    public int MinSilenceAtMaxSpeechMs { get; init; } = 98;

    public bool UseMaxPossibleSilenceAtMaxSpeech { get; init; } = true;

    public float ResolveNegativeThreshold()
    {
        return NegativeThreshold ?? MathF.Max(Threshold - 0.15f, 0.01f);
    }
}
