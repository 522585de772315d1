/*
 * Holds one speech range as start and end sample indices, rejecting a negative start or an end
 * before the start, and converts either bound to seconds at a positive sample rate.
 */
namespace SileroVadSharp;

public readonly record struct SpeechSegment
{
    /// <summary>
    /// An equal start and end is accepted here, which gives an empty range.
    /// </summary>
    public SpeechSegment(int startSample, int endSample)
    {
        if (startSample < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(startSample));
        }

        if (endSample < startSample)
        {
            throw new ArgumentOutOfRangeException(nameof(endSample));
        }

        StartSample = startSample;
        EndSample = endSample;
    }

    public int StartSample { get; }
    public int EndSample { get; }

    public double StartSeconds(int samplingRate)
    {
        if (samplingRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(samplingRate));
        }

        // For example, sample 8000 at 16000 Hz is 0.5 seconds.
        return StartSample / (double)samplingRate;
    }

    public double EndSeconds(int samplingRate)
    {
        if (samplingRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(samplingRate));
        }

        return EndSample / (double)samplingRate;
    }
}
