/*
 * Decodes 16-bit PCM WAV bytes into one mono float array, scaled to about -1..1 with channels
 * averaged, and encodes such arrays back into a minimal 44-byte-header mono 16-bit WAV. Each
 * transform (resample, edge fade, gain, trim) returns a new instance, or the same instance when
 * nothing changes. Concatenation decodes every segment, drops empty ones, resamples the rest to
 * the first segment's rate and encodes the joined samples once. The voice-recording variant first
 * fades each segment's edges by 5 ms. ToFloat32PcmBytes gives headerless little-endian floats
 * instead of WAV.
 */
using System.Buffers.Binary;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record Pcm16WavAudio(int SampleRate, int Channels, float[] MonoSamples)
{
    /// <summary>
    /// Rounded milliseconds: 24000 samples at 48000 Hz gives 500. A non-positive rate gives 0
    /// rather than dividing by zero.
    /// </summary>
    public int DurationMs => SampleRate <= 0 ? 0 : (int)Math.Round(MonoSamples.Length * 1000.0 / SampleRate);
    /// <summary>
    /// Largest absolute sample value, or 0 for an empty array.
    /// </summary>
    public double PeakLevel => MonoSamples.Aggregate(0d, (peak, sample) => Math.Max(peak, Math.Abs(sample)));

    /// <summary>
    /// Format fields are read at the fixed offsets of a canonical 44-byte header, not from a parsed
    /// fmt chunk. A channel count below 1 is treated as 1, and only the bit depth is checked, not
    /// the format code.
    /// </summary>
    public static Pcm16WavAudio FromWav(byte[] wavBytes)
    {
        if (wavBytes.Length < 44)
        {
            throw new InvalidDataException("WAV data is too short.");
        }

        var channels = Math.Max(1, (int)BinaryPrimitives.ReadInt16LittleEndian(wavBytes.AsSpan(22, 2)));
        var sampleRate = BinaryPrimitives.ReadInt32LittleEndian(wavBytes.AsSpan(24, 4));
        var bitsPerSample = BinaryPrimitives.ReadInt16LittleEndian(wavBytes.AsSpan(34, 2));
        if (sampleRate <= 0)
        {
            throw new InvalidDataException("Invalid WAV sample rate.");
        }

        if (bitsPerSample != 16)
        {
            throw new InvalidDataException("Only 16-bit PCM WAV is supported.");
        }

        // If no "data" tag is found, PCM is assumed to start at byte 44 and run to the end of the
        // array.
        var dataOffset = FindChunkOffset(wavBytes, "data");
        var pcmOffset = dataOffset.HasValue ? dataOffset.Value + 8 : 44;
        // The declared chunk size is clamped to the array length, so a truncated file or an
        // oversized size field cannot push reads past the end.
        var dataEnd = dataOffset.HasValue
            ? (int)Math.Min(wavBytes.Length, pcmOffset + BinaryPrimitives.ReadUInt32LittleEndian(wavBytes.AsSpan(dataOffset.Value + 4, 4)))
            : wavBytes.Length;
        // Whole frames only: 1001 bytes of stereo data give 1001/2/2 = 250 frames, and the
        // trailing byte is ignored. Max(0) covers a data offset past the end.
        var frame = Math.Max(0, (dataEnd - pcmOffset) / 2 / channels);
        var mono = new float[frame];
        var offset = pcmOffset;
        for (var i = 0; i < frame; i++)
        {
            double sum = 0;
            for (var channel = 0; channel < channels; channel++)
            {
                var sample = BinaryPrimitives.ReadInt16LittleEndian(wavBytes.AsSpan(offset, 2));
                offset += 2;
                // Dividing by 32768 maps -32768 to exactly -1.0 and 32767 to just under 1.0.
                sum += sample / 32768.0;
            }

            mono[i] = (float)(sum / channels);
        }

        return new Pcm16WavAudio(sampleRate, channels, mono);
    }

    /// <summary>
    /// Header fields in order: RIFF size (36 + data bytes), fmt size 16, format 1 (PCM), 1 channel,
    /// rate, byte rate (rate × 2), block align 2, 16 bits, then the data size. For example, 100
    /// samples give 200 data bytes, a RIFF size of 236 and 244 bytes in all.
    /// </summary>
    public static byte[] ToMonoWav(ReadOnlySpan<float> samples, int sampleRate)
    {
        using var output = new MemoryStream();
        using var writer = new BinaryWriter(output);
        var dataBytes = samples.Length * 2;
        writer.Write("RIFF"u8.ToArray());
        writer.Write(36 + dataBytes);
        writer.Write("WAVE"u8.ToArray());
        writer.Write("fmt "u8.ToArray());
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8.ToArray());
        writer.Write(dataBytes);
        foreach (var sample in samples)
        {
            // Asymmetric scaling so that -1 becomes -32768 and +1 becomes 32767 without overflow.
            // The cast truncates toward zero.
            var clamped = Math.Clamp(sample, -1f, 1f);
            writer.Write((short)(clamped < 0 ? clamped * 32768f : clamped * 32767f));
        }

        return output.ToArray();
    }

    /// <summary>
    /// The first non-empty segment fixes the output rate. Throws when every segment is empty or the
    /// input is empty.
    /// </summary>
    public static byte[] ConcatenateMonoWavs(IEnumerable<byte[]> wavSegments)
    {
        var audio = wavSegments
            .Select(FromWav)
            .Where(audio => audio.MonoSamples.Length > 0)
            .ToArray();
        if (audio.Length == 0)
        {
            throw new InvalidDataException("TTS StreamAPI が音声サンプルを返しませんでした。");
        }

        var sampleRate = audio[0].SampleRate;
        var sampleCount = 0;
        // The first pass only sizes the output array. The second pass resamples again, and because
        // ResampleMono is deterministic the lengths match the first pass's count.
        foreach (var item in audio)
        {
            sampleCount += item.SampleRate == sampleRate
                ? item.MonoSamples.Length
                : item.ResampleMono(sampleRate).MonoSamples.Length;
        }

        var mono = new float[sampleCount];
        var destination = 0;
        foreach (var item in audio)
        {
            var resampled = item.SampleRate == sampleRate ? item : item.ResampleMono(sampleRate);
            resampled.MonoSamples.CopyTo(mono, destination);
            destination += resampled.MonoSamples.Length;
        }

        return ToMonoWav(mono, sampleRate);
    }

    /// <summary>
    /// Each segment is faded, re-encoded and then decoded again inside ConcatenateMonoWavs. Because
    /// of that round trip, the 16-bit quantisation is applied twice.
    /// </summary>
    internal static byte[] ConcatenateVoiceRecordingWavs(IEnumerable<byte[]> wavSegments)
    {
        var audio = wavSegments
            .Select(FromWav)
            .Where(audio => audio.MonoSamples.Length > 0)
            .Select(audio => audio.ApplyEdgeFade(TimeSpan.FromMilliseconds(5)).ToMonoWav())
            .ToArray();
        return ConcatenateMonoWavs(audio);
    }

    /// <summary>
    /// Linear interpolation between neighbouring source samples. The output is always mono with at
    /// least one sample.
    /// </summary>
    public Pcm16WavAudio ResampleMono(int targetSampleRate)
    {
        if (targetSampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetSampleRate));
        }

        if (SampleRate == targetSampleRate)
        {
            return this;
        }

        if (MonoSamples.Length == 0)
        {
            return new Pcm16WavAudio(targetSampleRate, 1, Array.Empty<float>());
        }

        // For example, 100 samples from 16000 to 24000 Hz give 150 outputs with a step of 0.667.
        // Output 1 reads position 0.667, blending samples 0 and 1 with fraction 0.667.
        var targetSampleCount = Math.Max(1, (int)Math.Round((double)MonoSamples.Length * targetSampleRate / SampleRate));
        var samples = new float[targetSampleCount];
        var sourceStep = SampleRate / (double)targetSampleRate;
        for (var i = 0; i < targetSampleCount; i++)
        {
            var source = i * sourceStep;
            var index = Math.Clamp((int)Math.Floor(source), 0, MonoSamples.Length - 1);
            // Near the end, nextIndex is clamped to the last sample, so trailing outputs hold the
            // final value instead of reading out of range.
            var nextIndex = Math.Min(index + 1, MonoSamples.Length - 1);
            var fraction = source - index;
            samples[i] = (float)(MonoSamples[index] + ((MonoSamples[nextIndex] - MonoSamples[index]) * fraction));
        }

        return new Pcm16WavAudio(targetSampleRate, 1, samples);
    }

    /// <summary>
    /// Applies a linear fade-in and fade-out over the same number of samples, working on a copy so
    /// the source array is unchanged.
    /// </summary>
    public Pcm16WavAudio ApplyEdgeFade(TimeSpan fadeDuration)
    {
        if (fadeDuration < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(fadeDuration));
        }

        if (fadeDuration == TimeSpan.Zero || MonoSamples.Length < 2)
        {
            return this;
        }

        // The fade is capped at half the length so the two ramps never overlap. For example, 5 ms
        // at 24000 Hz gives 120 samples.
        var fadeSampleCount = Math.Min(MonoSamples.Length / 2, (int)Math.Round(fadeDuration.TotalSeconds * SampleRate));
        if (fadeSampleCount <= 0)
        {
            return this;
        }

        var samples = (float[])MonoSamples.Clone();
        for (var i = 0; i < fadeSampleCount; i++)
        {
            // The factor runs from 0 to 119/120 in that example, so the first and last samples
            // become exactly 0.
            var factor = i / (double)fadeSampleCount;
            samples[i] = (float)(samples[i] * factor);
            var end = samples.Length - 1 - i;
            samples[end] = (float)(samples[end] * factor);
        }

        return new Pcm16WavAudio(SampleRate, 1, samples);
    }

    /// <summary>
    /// Values are not clamped here, so a gain above 1 can exceed ±1 until ToMonoWav or
    /// ToFloat32PcmBytes clamps them. A gain of 0 yields silence.
    /// </summary>
    public Pcm16WavAudio ApplyGain(double gain)
    {
        if (gain < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(gain));
        }

        if (gain == 1 || MonoSamples.Length == 0)
        {
            return this;
        }

        var samples = new float[MonoSamples.Length];
        for (var i = 0; i < MonoSamples.Length; i++)
        {
            samples[i] = (float)(MonoSamples[i] * gain);
        }

        return new Pcm16WavAudio(SampleRate, Channels, samples);
    }

    /// <summary>
    /// Keeps the span from the first to the last sample above the threshold, widened by padding on
    /// each side. It also cuts at the first long silence that follows enough speech. Audio with no
    /// sample above the threshold is returned unchanged.
    /// </summary>
    public Pcm16WavAudio TrimForTtsPlayback(
        double silenceThreshold,
        TimeSpan padding,
        TimeSpan longSilenceCutoff,
        TimeSpan minimumSpeechBeforeCutoff)
    {
        if (silenceThreshold < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(silenceThreshold));
        }

        if (padding < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(padding));
        }

        if (longSilenceCutoff < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(longSilenceCutoff));
        }

        if (minimumSpeechBeforeCutoff < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumSpeechBeforeCutoff));
        }

        if (MonoSamples.Length == 0)
        {
            return this;
        }

        var firstVoiced = FindFirstVoicedSample(silenceThreshold);
        if (firstVoiced is null)
        {
            return this;
        }

        // The fallback only satisfies the nullable type. A forward match guarantees a backward
        // match.
        var lastVoiced = FindLastVoicedSample(silenceThreshold) ?? firstVoiced.Value;
        var paddingSamples = ToSampleCount(padding);
        // For example, padding of 50 ms at 24000 Hz is 1200 samples, so a first voiced sample at
        // 5000 gives a start of 3800.
        var start = Math.Max(0, firstVoiced.Value - paddingSamples);
        // The +1 makes end exclusive, so the last voiced sample is kept.
        var end = Math.Min(MonoSamples.Length, lastVoiced + paddingSamples + 1);
        var longSilenceSamples = ToSampleCount(longSilenceCutoff);
        var minimumSpeechBeforeCutoffSamples = ToSampleCount(minimumSpeechBeforeCutoff);
        if (FindLongSilenceStartAfterSpeech(firstVoiced.Value, silenceThreshold, longSilenceSamples, minimumSpeechBeforeCutoffSamples)
            is { } silenceStart)
        {
            // This only ever shortens the end. The cut keeps padding samples of the silence
            // itself.
            end = Math.Min(end, Math.Min(MonoSamples.Length, silenceStart + paddingSamples));
        }

        // Nothing would be removed, so the existing instance is reused instead of being copied.
        if (start == 0 && end == MonoSamples.Length)
        {
            return this;
        }

        var count = Math.Max(0, end - start);
        var trimmed = new float[count];
        Array.Copy(MonoSamples, start, trimmed, 0, count);
        return new Pcm16WavAudio(SampleRate, Channels, trimmed);
    }

    public byte[] ToMonoWav() => ToMonoWav(MonoSamples, SampleRate);

    /// <summary>
    /// Writes 4 bytes per sample with no header, clamped to -1..1.
    /// </summary>
    public byte[] ToFloat32PcmBytes()
    {
        var bytes = new byte[MonoSamples.Length * sizeof(float)];
        var offset = 0;
        foreach (var sample in MonoSamples)
        {
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(offset, sizeof(float)), Math.Clamp(sample, -1f, 1f));
            offset += sizeof(float);
        }

        return bytes;
    }

    private int? FindFirstVoicedSample(double silenceThreshold)
    {
        for (var i = 0; i < MonoSamples.Length; i++)
        {
            // The comparison is strict, so a sample exactly at the threshold counts as silent.
            // FindLastVoicedSample uses the same rule.
            if (Math.Abs(MonoSamples[i]) > silenceThreshold)
            {
                return i;
            }
        }

        return null;
    }

    private int? FindLastVoicedSample(double silenceThreshold)
    {
        for (var i = MonoSamples.Length - 1; i >= 0; i--)
        {
            if (Math.Abs(MonoSamples[i]) > silenceThreshold)
            {
                return i;
            }
        }

        return null;
    }

    /// <summary>
    /// Tracks the start of the current run of silent samples and returns it once the run is long
    /// enough and began at least the minimum count after first speech. With a minimum of 10 and a
    /// length of 3, a run at 12–14 returns 12 at i = 14. A run that starts too early never
    /// qualifies however long it grows; only a later run can.
    /// </summary>
    private int? FindLongSilenceStartAfterSpeech(
        int firstVoiced,
        double silenceThreshold,
        int longSilenceSamples,
        int minimumSpeechBeforeCutoffSamples)
    {
        if (longSilenceSamples <= 0)
        {
            return null;
        }

        int? silenceStart = null;
        for (var i = firstVoiced; i < MonoSamples.Length; i++)
        {
            if (Math.Abs(MonoSamples[i]) <= silenceThreshold)
            {
                silenceStart ??= i;
                var silenceLength = i - silenceStart.Value + 1;
                if (silenceLength >= longSilenceSamples && silenceStart.Value - firstVoiced >= minimumSpeechBeforeCutoffSamples)
                {
                    return silenceStart.Value;
                }
            }
            else
            {
                silenceStart = null;
            }
        }

        return null;
    }

    /// <summary>
    /// Rounded and never negative, so a zero or tiny duration yields 0 samples.
    /// </summary>
    private int ToSampleCount(TimeSpan duration) =>
        Math.Max(0, (int)Math.Round(duration.TotalSeconds * SampleRate));

    /// <summary>
    /// Scans every byte position from 12, just past the RIFF/WAVE header, and returns the first
    /// place the four name bytes occur, without following chunk sizes. The bound leaves room for
    /// the name and a 4-byte size field.
    /// </summary>
    private static int? FindChunkOffset(byte[] bytes, string chunkName)
    {
        if (bytes.Length < 12)
        {
            return null;
        }

        var name = chunkName.Select(ch => (byte)ch).ToArray();
        for (var index = 12; index <= bytes.Length - 8; index++)
        {
            if (bytes[index] == name[0] && bytes[index + 1] == name[1] && bytes[index + 2] == name[2] && bytes[index + 3] == name[3])
            {
                return index;
            }
        }

        return null;
    }
}
