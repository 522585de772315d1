/*
 * Finds speech ranges in one complete buffer of mono float audio and returns them as sample
 * indices at the caller's sample rate. The input is first normalized: rates that are integer
 * multiples of 16000 are reduced to 16000 by keeping every step-th sample, and the model's state
 * is reset. The model then scores fixed-size windows in order from the start of the buffer, one
 * probability per window. A state machine over those probabilities opens and closes raw ranges,
 * and it splits any range that grows past the maximum length. Finally the ranges are padded,
 * scaled back by the downsampling step and clamped to the source length.
 */
namespace SileroVadSharp;

/// <summary>
/// Holds one model, and every segmentation call reuses it, resetting its state before scoring.
/// </summary>
public sealed class SileroVadSegmenter
{
    private readonly SileroVadOnnxModel _model;

    public SileroVadSegmenter(SileroVadOnnxModel model)
    {
        _model = model;
    }

    /// <summary>
    /// Returns an empty list for empty input, and a null config is replaced by default settings;
    /// the returned indices refer to the original, non-downsampled audio.
    /// </summary>
    public IReadOnlyList<SpeechSegment> GetSpeechSegments(
        ReadOnlySpan<float> audio,
        SileroVadConfig? config = null)
    {
        config ??= new SileroVadConfig();
        // The copy is kept as the source length for the final clamping, and downsampling works on
        // an array.
        var sourceAudio = audio.ToArray();
        if (sourceAudio.Length == 0)
        {
            return Array.Empty<SpeechSegment>();
        }

        // Throws ArgumentException unless the rate is 8000, 16000 or a multiple of 16000 above it.
        var normalized = NormalizeAudio(sourceAudio, config.SamplingRate);
        var samplingRate = normalized.SamplingRate;
        var step = normalized.Step;
        var windowSizeSamples = samplingRate == 16000 ? 512 : 256;
        // The reset runs before the first window so that state left by an earlier call does not
        // affect the probabilities.
        _model.ResetStates(batchSize: 1);

        // Durations become sample counts at the normalized rate; for example, 250 ms at 16000 Hz
        // gives 4000 samples.
        var minSpeechSamples = samplingRate * config.MinSpeechDurationMs / 1000d;
        var speechPadSamples = samplingRate * config.SpeechPadMs / 1000d;
        var minSilenceSamples = samplingRate * config.MinSilenceDurationMs / 1000d;
        var minSilenceAtMaxSpeechSamples = samplingRate * config.MinSilenceAtMaxSpeechMs / 1000d;
        // One window and both pads are subtracted from the limit; for example, 10 s at 16000 Hz
        // with a 480-sample pad gives 160000 - 512 - 960 = 158528.
        var maxSpeechSamples = double.IsPositiveInfinity(config.MaxSpeechDurationSeconds)
            ? double.PositiveInfinity
            : samplingRate * config.MaxSpeechDurationSeconds - windowSizeSamples - 2 * speechPadSamples;
        var threshold = config.Threshold;
        var negativeThreshold = config.ResolveNegativeThreshold();

        var audioLength = normalized.Audio.Length;
        // Capacity is the window count rounded up, so 1000 samples with 512-sample windows gives
        // 2.
        var probabilities = new List<float>((audioLength + windowSizeSamples - 1) / windowSizeSamples);
        for (var offset = 0; offset < audioLength; offset += windowSizeSamples)
        {
            // A fresh zeroed array zero-pads the last partial window; with 1000 samples, the
            // second window copies 488 samples and leaves 24 zeros.
            var chunk = new float[windowSizeSamples];
            var copied = Math.Min(windowSizeSamples, audioLength - offset);
            Array.Copy(normalized.Audio, offset, chunk, 0, copied);
            var speechProbability = _model.PredictSingle(chunk, samplingRate);
            probabilities.Add(speechProbability);
        }

        // triggered means a range is open and tempStart is its start; tempEnd is where the current
        // pause began, with 0 meaning no pause; previousEnd and nextStart hold a split point and a
        // resume point for the max-length cut; possibleEnds collects the pauses inside the open
        // range.
        var rawSegments = new List<(int Start, int End)>();
        var possibleEnds = new List<(int End, int SilenceSamples)>();
        var triggered = false;
        int? tempStart = null;
        int tempEnd = 0;
        int previousEnd = 0;
        int nextStart = 0;
        for (var i = 0; i < probabilities.Count; i++)
        {
            var probability = probabilities[i];
            // Position at the normalized rate; window 3 at 16000 Hz starts at sample 1536.
            var currentSample = windowSizeSamples * i;

            // When speech returns after a pause, the pause is kept as a candidate cut if it is
            // longer than minSilenceAtMaxSpeechSamples, and then it is cleared.
            if (probability >= threshold && tempEnd > 0)
            {
                var silenceSamples = currentSample - tempEnd;
                if (silenceSamples > minSilenceAtMaxSpeechSamples)
                {
                    possibleEnds.Add((tempEnd, silenceSamples));
                }
                tempEnd = 0;
                // If a split point is recorded but no resume point lies after it, this window
                // becomes the point where speech resumes.
                if (nextStart < previousEnd)
                {
                    nextStart = currentSample;
                }
            }

            // The first loud window opens a range, and continue keeps that window out of the
            // silence checks.
            if (probability >= threshold && !triggered)
            {
                triggered = true;
                tempStart = currentSample;
                continue;
            }

            if (triggered && tempStart is { } enteredSpeechStart)
            {
                // The open range is longer than the limit, so it is cut in one of three ways.
                if (currentSample - enteredSpeechStart > maxSpeechSamples)
                {
                    // The cut falls at the longest recorded pause; because the comparison is
                    // strict, equal pauses keep the earliest one.
                    if (config.UseMaxPossibleSilenceAtMaxSpeech && possibleEnds.Count > 0)
                    {
                        var bestEnd = possibleEnds[0];
                        for (var endIndex = 1; endIndex < possibleEnds.Count; endIndex++)
                        {
                            if (possibleEnds[endIndex].SilenceSamples > bestEnd.SilenceSamples)
                            {
                                bestEnd = possibleEnds[endIndex];
                            }
                        }

                        previousEnd = bestEnd.End;
                        rawSegments.Add((enteredSpeechStart, previousEnd));
                        nextStart = previousEnd + bestEnd.SilenceSamples;

                        if (nextStart < previousEnd + currentSample)
                        {
                            tempStart = nextStart;
                        }
                        else
                        {
                            tempStart = null;
                            triggered = false;
                        }

                        // Split bookkeeping is cleared so that the next range starts with no
                        // pauses recorded.
                        previousEnd = 0;
                        nextStart = 0;
                        tempEnd = 0;
                        possibleEnds.Clear();
                    }
                    else if (previousEnd > 0)
                    {
                        // The cut falls at previousEnd, the latest pause set below; if speech
                        // resumed after it, a new range continues from nextStart, otherwise the
                        // range closes.
                        rawSegments.Add((enteredSpeechStart, previousEnd));
                        if (nextStart < previousEnd)
                        {
                            tempStart = null;
                            triggered = false;
                        }
                        else
                        {
                            tempStart = nextStart;
                        }

                        previousEnd = 0;
                        nextStart = 0;
                        tempEnd = 0;
                        possibleEnds.Clear();
                    }
                    else
                    {
                        // With no pause to cut at, the range ends hard at the current window and
                        // closes, and continue skips the silence check.
                        rawSegments.Add((enteredSpeechStart, currentSample));
                        tempStart = null;
                        previousEnd = 0;
                        nextStart = 0;
                        tempEnd = 0;
                        triggered = false;
                        possibleEnds.Clear();
                        continue;
                    }
                }

                // Only windows below the negative threshold extend a pause; windows between the
                // two thresholds neither extend nor cancel it, so the pause keeps its original
                // start.
                if (probability < negativeThreshold && triggered && tempStart is { } currentSpeechStart)
                {
                    if (tempEnd == 0)
                    {
                        tempEnd = currentSample;
                    }

                    var silenceSamples = currentSample - tempEnd;
                    // With UseMaxPossibleSilenceAtMaxSpeech off, any pause longer than
                    // minSilenceAtMaxSpeechSamples becomes the split point for a later max-length
                    // cut.
                    if (!config.UseMaxPossibleSilenceAtMaxSpeech && silenceSamples > minSilenceAtMaxSpeechSamples)
                    {
                        previousEnd = tempEnd;
                    }

                    // The range closes only once the pause reaches minSilenceSamples; with 1600
                    // samples and 512-sample windows, it closes on the fifth quiet window, when
                    // the pause is 2048 samples.
                    if (silenceSamples < minSilenceSamples)
                    {
                        continue;
                    }

                    var segmentEnd = tempEnd;
                    // A range not longer than minSpeechSamples is dropped, but the state is still
                    // reset.
                    if (segmentEnd - currentSpeechStart > minSpeechSamples)
                    {
                        rawSegments.Add((currentSpeechStart, segmentEnd));
                    }

                    tempStart = null;
                    previousEnd = 0;
                    nextStart = 0;
                    tempEnd = 0;
                    triggered = false;
                    possibleEnds.Clear();
                }
            }
        }

        // A range still open at the end of the audio closes at the normalized length if it is long
        // enough.
        if (tempStart is { } lastSpeechStart && audioLength - lastSpeechStart > minSpeechSamples)
        {
            rawSegments.Add((lastSpeechStart, audioLength));
        }

        if (rawSegments.Count == 0)
        {
            return Array.Empty<SpeechSegment>();
        }

        // The pad is truncated to whole samples; 30 ms at 16000 Hz gives 480.
        var speechPadSamplesInt = (int)speechPadSamples;
        var segments = new List<(int Start, int End)>(rawSegments.Count);
        segments.AddRange(rawSegments);
        for (var i = 0; i < segments.Count; i++)
        {
            var (start, end) = segments[i];

            // Only the first start is padded here; each later start is padded while the range
            // before it is processed.
            if (i == 0)
            {
                start = Math.Max(0, start - speechPadSamplesInt);
            }

            if (i != segments.Count - 1)
            {
                var nextSegment = segments[i + 1];
                var silence = nextSegment.Start - end;
                // A gap shorter than two pads is split evenly with integer halves; a gap of 601
                // moves each side by 300 and leaves one sample uncovered.
                if (silence < 2 * speechPadSamplesInt)
                {
                    end += silence / 2;
                    nextSegment.Start = Math.Max(0, nextSegment.Start - silence / 2);
                    segments[i + 1] = nextSegment;
                }
                else
                {
                    // Otherwise both sides get the full pad, clamped to the audio bounds.
                    end = Math.Min(audioLength, end + speechPadSamplesInt);
                    nextSegment.Start = Math.Max(0, nextSegment.Start - speechPadSamplesInt);
                    segments[i + 1] = nextSegment;
                }
            }
            else
            {
                end = Math.Min(audioLength, end + speechPadSamplesInt);
            }

            // The next range's start was already written back above, so it is read in its adjusted
            // form on the following pass.
            segments[i] = (start, end);
        }

        var result = new List<SpeechSegment>(segments.Count);
        foreach (var (rawStart, rawEnd) in segments)
        {
            var start = rawStart;
            var end = rawEnd;

            // Input at multiples of 16kHz is downsampled to 16kHz; translate back to the caller's sample rate.
            if (step > 1)
            {
                // For 48000 Hz input, the step is 3, so index 512 maps back to 1536.
                start *= step;
                end *= step;
            }

            // Scaling can overshoot the source: 1000 samples at 48000 Hz downsample to 334, and
            // 334 × 3 = 1002 is clamped to 1000.
            start = Math.Max(0, Math.Min(start, sourceAudio.Length));
            end = Math.Max(start, Math.Min(end, sourceAudio.Length));
            // Ranges left empty after clamping are dropped.
            if (end > start)
            {
                result.Add(new SpeechSegment(start, end));
            }
        }

        return result;
    }

    /// <summary>
    /// The step is 1 at 8000 or 16000 Hz; 32000 gives step 2, while a rate such as 24000, which is
    /// not a multiple of 16000, throws.
    /// </summary>
    private static NormalizedAudio NormalizeAudio(float[] audio, int samplingRate)
    {
        var step = 1;
        if (samplingRate > 16000 && samplingRate % 16000 == 0)
        {
            step = samplingRate / 16000;
            samplingRate = 16000;
            audio = Downsample(audio, step);
        }

        if (samplingRate is not (8000 or 16000))
        {
            throw new ArgumentException("Only 8000Hz and 16000Hz sample rates are supported.", nameof(samplingRate));
        }

        return new NormalizedAudio(audio, samplingRate, step);
    }

    /// <summary>
    /// Keeps every step-th sample from index 0 with no filtering; the length is rounded up, so 7
    /// samples with step 3 keep indices 0, 3 and 6.
    /// </summary>
    private static float[] Downsample(float[] source, int step)
    {
        var result = new float[(source.Length + step - 1) / step];
        var writeIndex = 0;
        for (var readIndex = 0; readIndex < source.Length; readIndex += step)
        {
            result[writeIndex++] = source[readIndex];
        }

        return result;
    }

    /// <summary>
    /// The audio is at the model's rate, and Step is the factor that maps indices back to the
    /// caller's rate.
    /// </summary>
    private sealed record NormalizedAudio(float[] Audio, int SamplingRate, int Step);
}
