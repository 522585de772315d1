/*
 * A speech start or end event from the stream detector, giving its sample index and converting it
 * to seconds.
 */
namespace SileroVadSharp;

public enum SpeechBoundaryType
{
    Start,
    End
}

public readonly record struct SpeechBoundary(SpeechBoundaryType Type, int SampleIndex)
{
    public double Seconds(int samplingRate)
    {
        if (samplingRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(samplingRate));
        }

        return SampleIndex / (double)samplingRate;
    }
}
