/*
 * Computes level statistics for a 16-bit PCM WAV buffer. FromWav reads the format fields at fixed
 * header offsets and finds the data chunk with FindChunkOffset. It then scans every sample once to
 * collect the peak, RMS, clipping ratio and mean. If the buffer ends at or before the data offset,
 * or the format is not 16-bit, the caller's fallback duration and peak are used and the
 * sample-based figures are zero.
 */
using System.Buffers.Binary;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record VoiceAudioStats(
    int SampleRate,
    int Channels,
    int BitsPerSample,
    int DurationMs,
    int SampleCount,
    double PeakLevel,
    double RmsLevel,
    double ClippingRatio,
    double DcOffset)
{
    public static VoiceAudioStats FromWav(
        byte[] wavBytes,
        int fallbackSampleRate,
        int fallbackDurationMs,
        float fallbackPeakLevel)
    {
        // Offsets 22, 24 and 34 hold the channel count, sample rate and bit depth in a canonical
        // fmt chunk. Each read falls back when the buffer is too short to hold that field.
        int sampleRate = ReadInt32(wavBytes, 24, fallbackSampleRate > 0 ? fallbackSampleRate : 16000);
        int channels = Math.Max(1, (int)ReadInt16(wavBytes, 22, 1));
        short bitsPerSample = ReadInt16(wavBytes, 34, 16);
        // Adding 8 skips the chunk tag and its 4-byte size field. If no data chunk is found, the
        // canonical 44-byte header is assumed.
        int dataOffset = FindChunkOffset(wavBytes, "data") is int dataChunkOffset ? dataChunkOffset + 8 : 44;

        if (wavBytes.Length <= dataOffset || bitsPerSample != 16)
        {
            return new VoiceAudioStats(
                sampleRate,
                channels,
                bitsPerSample,
                fallbackDurationMs,
                0,
                Math.Clamp(fallbackPeakLevel, 0f, 1f),
                0,
                0,
                0);
        }

        // The count comes from the bytes after the data offset, not from the chunk's size field,
        // so an odd trailing byte is dropped.
        int sampleCount = (wavBytes.Length - dataOffset) / sizeof(short);
        double peak = 0;
        double sumSquares = 0;
        double sum = 0;
        int clippingCount = 0;

        for (int offset = 0; offset < sampleCount; offset++)
        {
            // Dividing by 32768 maps the signed 16-bit range onto [-1, 1).
            double sample = BinaryPrimitives.ReadInt16LittleEndian(wavBytes.AsSpan(dataOffset + offset * sizeof(short), sizeof(short))) / 32768.0;
            double absolute = Math.Abs(sample);
            peak = Math.Max(peak, absolute);
            sumSquares += sample * sample;
            sum += sample;
            if (absolute >= 0.98)
            {
                clippingCount += 1;
            }
        }

        // The floor of 1 on channels prevents a division by zero here. For example, 32000 samples
        // on 2 channels at 16000 Hz give 16000 frames and 1000 ms.
        int frameCount = sampleCount / channels;
        int durationMs = sampleRate > 0 ? (int)Math.Round(frameCount * 1000d / sampleRate) : fallbackDurationMs;
        // The zero guards matter when the buffer is exactly one byte past the data offset, which
        // leaves sampleCount at 0.
        return new VoiceAudioStats(
            sampleRate,
            channels,
            bitsPerSample,
            durationMs,
            sampleCount,
            peak,
            sampleCount == 0 ? 0 : Math.Sqrt(sumSquares / sampleCount),
            sampleCount == 0 ? 0 : clippingCount / (double)sampleCount,
            sampleCount == 0 ? 0 : sum / sampleCount);
    }

    private static int? FindChunkOffset(byte[] bytes, string chunkName)
    {
        if (bytes.Length < 12)
        {
            return null;
        }

        byte[] tag = chunkName.Select(static ch => (byte)ch).ToArray();
        // Scanning starts after the 12-byte RIFF/WAVE header. The upper bound leaves room for the
        // 4-byte tag plus its 4-byte size, and only the first four characters of chunkName are
        // compared.
        for (int offset = 12; offset <= bytes.Length - 8; offset++)
        {
            if (bytes[offset] == tag[0] &&
                bytes[offset + 1] == tag[1] &&
                bytes[offset + 2] == tag[2] &&
                bytes[offset + 3] == tag[3])
            {
                return offset;
            }
        }

        return null;
    }

    private static int ReadInt32(byte[] bytes, int offset, int fallback)
        => bytes.Length < offset + 4 ? fallback : BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset, 4));

    private static short ReadInt16(byte[] bytes, int offset, short fallback)
        => bytes.Length < offset + 2 ? fallback : BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(offset, 2));
}
