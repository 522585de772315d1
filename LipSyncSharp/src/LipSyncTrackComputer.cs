/*
 * Converts a WAV file, given as bytes or as base64 text, into a per-frame lip-sync track holding
 * one phoneme index and one volume value per video frame. ParseWav checks the RIFF chunks and
 * decodes the first channel to floats. ResampleTo16k brings that to 16 kHz. The main loop then
 * cuts a 1024-sample window ending at each frame's hop position, takes its RMS and 12 MFCCs, and
 * picks the closest row of the Phonemes table by sharpened cosine similarity. Both per-frame
 * arrays are returned as base64 in a LipSyncTrack.
 */
using System.Buffers.Binary;
using System.Text.Json.Serialization;

namespace LipSyncSharp;

/// <summary>
/// Caller settings; Fps is clamped to 1..120 by ClampFps before use, so out-of-range values are not
/// rejected.
/// </summary>
public sealed class LipSyncComputeOptions
{
    public const int DefaultFps = 60;

    public int Fps { get; init; } = DefaultFps;
}

/// <summary>
/// Every input and parse failure in this file is reported with this type; base64 errors keep the
/// original FormatException as the inner exception.
/// </summary>
public sealed class LipSyncException : Exception
{
    public LipSyncException(string message) : base(message)
    {
    }

    public LipSyncException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// Result record with fixed JSON names. PhonemeIndexBase64 holds FrameCount bytes, each a row index
/// into Phonemes. RawVolumeBase64 holds FrameCount little-endian 32-bit floats, 4 bytes per frame.
/// </summary>
public sealed record LipSyncTrack(
    [property: JsonPropertyName("fps")] int Fps,
    [property: JsonPropertyName("frameCount")] int FrameCount,
    [property: JsonPropertyName("durationMs")] int DurationMs,
    [property: JsonPropertyName("phonemeIndexBase64")] string PhonemeIndexBase64,
    [property: JsonPropertyName("rawVolumeBase64")] string RawVolumeBase64
);

public static class LipSyncTrackComputer
{
    /// <summary>
    /// The analysis rate, the window length (1024, a power of two as FftForward requires) and the
    /// number of mel bands are fixed.
    /// </summary>
    private const int TargetSampleRate = 16000;
    private const int SampleCount = 1024;
    private const int MelFilterBankChannels = 30;

    /// <summary>
    /// Five reference vectors of 12 coefficients each; row order defines the byte values written to
    /// PhonemeIndexBase64, and CosineSimilarityScore reads exactly 12 columns.
    /// </summary>
    private static readonly float[,] Phonemes =
    {
        { 1.049726f, -72.64412f, -21.406408f, -38.913864f, 43.978756f, -15.453428f, -42.135838f, 25.127981f, -16.858767f, -15.378271f, -3.977149f, -3.196901f },
        { -34.316948f, 13.704392f, 46.031998f, -80.11538f, -2.998459f, -19.909248f, -19.256851f, -1.972022f, -4.047667f, -7.308336f, -23.577932f, 18.058027f },
        { 54.251236f, -12.896933f, 30.864408f, -11.68951f, -23.36748f, -33.996426f, -17.389162f, -9.97027f, -12.007672f, -9.794422f, -23.17512f, -9.238426f },
        { 8.41603f, -36.99244f, 45.65062f, -46.278442f, -12.302262f, -1.260108f, 3.795125f, 1.104198f, -25.607063f, -21.920555f, -15.808195f, -16.644407f },
        { 55.11946f, -17.64827f, -26.392399f, -72.75181f, -1.160727f, 1.822841f, -34.575703f, 20.586882f, -12.744785f, -9.738746f, 11.251427f, -4.480415f }
    };

    /// <summary>
    /// Accepts plain base64 or a data URI. Null, empty and whitespace input, as well as bad base64,
    /// throw LipSyncException rather than a framework exception.
    /// </summary>
    public static LipSyncTrack ComputeFromWavBase64(string wavBase64, LipSyncComputeOptions? options = null)
    {
        if (string.IsNullOrWhiteSpace(wavBase64))
        {
            throw new LipSyncException("Input WAV base64 is required.");
        }

        // Null options or the default both give 60 fps.
        var fps = ClampFps(options?.Fps ?? LipSyncComputeOptions.DefaultFps);
        // Everything up to and including the first comma is dropped, so a "data:...;base64,"
        // header is removed and text without a comma passes through.
        var normalized = StripDataUriPrefix(wavBase64).Trim();

        byte[] wavBytes;
        try
        {
            wavBytes = Convert.FromBase64String(normalized);
        }
        catch (FormatException ex)
        {
            throw new LipSyncException("WAV base64 decode failed.", ex);
        }

        return ComputeFromWavBytes(wavBytes, fps);
    }

    /// <summary>
    /// Public entry for raw bytes; it shares the same clamping and analysis path as the base64
    /// entry.
    /// </summary>
    public static LipSyncTrack ComputeFromWavBytes(ReadOnlySpan<byte> wavBytes, LipSyncComputeOptions? options = null)
    {
        var fps = ClampFps(options?.Fps ?? LipSyncComputeOptions.DefaultFps);
        return ComputeFromWavBytes(wavBytes, fps);
    }

    /// <summary>
    /// Core pipeline. It needs an already-clamped fps, which both public overloads supply.
    /// </summary>
    private static LipSyncTrack ComputeFromWavBytes(ReadOnlySpan<byte> wavBytes, int fps)
    {
        if (wavBytes.IsEmpty)
        {
            throw new LipSyncException("Input WAV bytes are empty.");
        }

        var (format, originalFloats) = ParseWav(wavBytes);
        // Duration is truncated to whole milliseconds from the source sample count, e.g. 48000
        // samples at 48000 Hz gives 1000 ms.
        var durationMs = format.SampleRate > 0
            ? (int)((ulong)originalFloats.Length * 1000UL / format.SampleRate)
            : 0;

        var resampled = ResampleTo16k(originalFloats, format.SampleRate);
        // Rounds up so a partial frame still gets an entry: 1000 ms at 60 fps gives 60 frames, and
        // 1001 ms gives 61.
        var totalFrames = (int)(((long)durationMs * fps + 999L) / 1000L);
        // Samples per video frame at 16 kHz, e.g. 16000/60 = 266.67 rounds to 267; Max keeps it at
        // least 1.
        var hop = Math.Max(1, (int)MathF.Round((float)TargetSampleRate / fps));

        var phonemes = new byte[totalFrames];
        var volumes = new float[totalFrames];

        // One buffer is reused for every frame and cleared each time, so the zero padding is
        // always fresh.
        var frame = new float[SampleCount];
        for (var i = 0; i < totalFrames; i++)
        {
            // The window ends at frame i's hop position, clamped to the data end. With hop 267,
            // frame 2 ends at sample 534, so only samples 0..533 exist for it.
            var centerIndex = (int)Math.Min((long)i * hop, resampled.Length);
            var start = Math.Max(0, centerIndex - SampleCount);
            var clipCount = centerIndex - start;

            Array.Clear(frame);
            if (clipCount > 0)
            {
                // Short windows are right-aligned with leading zeros; in the example, 534 samples
                // land in frame[490..1024). Frame 0 is therefore all zeros.
                Array.Copy(resampled, start, frame, SampleCount - clipCount, clipCount);
            }

            // Volume is taken from the unprocessed window, because ComputeMfcc12 works on its own
            // copy.
            var rms = RmsVolume(frame);
            var mfcc = ComputeMfcc12(frame);

            var scores = new float[Phonemes.GetLength(0)];
            var sum = 0f;
            for (var p = 0; p < scores.Length; p++)
            {
                var score = CosineSimilarityScore(mfcc, p);
                scores[p] = score;
                sum += score;
            }

            // Dividing by the sum turns the scores into shares that add up to 1. When every score
            // is 0, the division is skipped and the scores stay 0.
            if (sum > 0f)
            {
                for (var p = 0; p < scores.Length; p++)
                {
                    scores[p] /= sum;
                }
            }

            // Starting below any possible score means an all-zero frame selects index 0, and a tie
            // keeps the lowest index.
            var argMaxIndex = 0;
            var argMaxValue = -1f;
            for (var p = 0; p < scores.Length; p++)
            {
                if (scores[p] > argMaxValue)
                {
                    argMaxValue = scores[p];
                    argMaxIndex = p;
                }
            }

            phonemes[i] = (byte)argMaxIndex;
            volumes[i] = rms;
        }

        // Phonemes become one byte per frame, and volumes become 4 little-endian bytes per frame,
        // before base64 encoding.
        return new LipSyncTrack(
            Fps: fps,
            FrameCount: totalFrames,
            DurationMs: durationMs,
            PhonemeIndexBase64: Convert.ToBase64String(phonemes),
            RawVolumeBase64: Convert.ToBase64String(FloatArrayToLittleEndianBytes(volumes))
        );
    }

    private static string StripDataUriPrefix(string wavBase64)
    {
        var commaIndex = wavBase64.IndexOf(',');
        return commaIndex < 0 ? wavBase64 : wavBase64[(commaIndex + 1)..];
    }

    /// <summary>
    /// Limits fps to 1..120; the lower bound keeps the hop division and the frame count valid.
    /// </summary>
    private static int ClampFps(int fps) => Math.Clamp(fps, 1, 120);

    /// <summary>
    /// Only the fmt fields the decoder needs; the byte-rate and block-align fields are not read.
    /// </summary>
    private readonly record struct WavFormat(
        ushort AudioFormat,
        ushort Channels,
        uint SampleRate,
        ushort BitsPerSample);

    /// <summary>
    /// Walks the RIFF chunks after the 12-byte header. A later fmt or data chunk replaces an
    /// earlier one, and a chunk whose stated size runs past the buffer ends the scan instead of
    /// throwing.
    /// </summary>
    private static (WavFormat Format, float[] Samples) ParseWav(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 12)
        {
            throw new LipSyncException("WAV parse failed: too_short");
        }

        // Bytes 4..7, the RIFF size field, are not checked; only the two tags are.
        if (!bytes.Slice(0, 4).SequenceEqual("RIFF"u8) || !bytes.Slice(8, 4).SequenceEqual("WAVE"u8))
        {
            throw new LipSyncException("WAV parse failed: not_riff_wave");
        }

        var offset = 12;
        WavFormat? fmt = null;
        ReadOnlySpan<byte> data = default;
        var hasData = false;

        while (offset + 8 <= bytes.Length)
        {
            var chunkId = bytes.Slice(offset, 4);
            if (!TryReadUInt32LittleEndian(bytes, offset + 4, out var chunkSize))
            {
                throw new LipSyncException("WAV parse failed: bad_chunk_size");
            }

            offset += 8;
            // offset is an int and chunkSize a uint, so the sum is a long and a huge size cannot
            // wrap before the bounds check.
            var next = offset + chunkSize;
            if (next > bytes.Length)
            {
                break;
            }

            var nextOffset = (int)next;

            if (chunkId.SequenceEqual("fmt "u8))
            {
                if (chunkSize < 16)
                {
                    throw new LipSyncException("WAV parse failed: fmt_too_short");
                }

                // Reads the standard WAVE fmt layout: format tag at +0, channels at +2, sample
                // rate at +4 and bits per sample at +14.
                if (!TryReadUInt16LittleEndian(bytes, offset, out var audioFormat) ||
                    !TryReadUInt16LittleEndian(bytes, offset + 2, out var channels) ||
                    !TryReadUInt32LittleEndian(bytes, offset + 4, out var sampleRate) ||
                    !TryReadUInt16LittleEndian(bytes, offset + 14, out var bitsPerSample))
                {
                    throw new LipSyncException("WAV parse failed: bad_fmt");
                }

                fmt = new WavFormat(audioFormat, channels, sampleRate, bitsPerSample);
            }
            else if (chunkId.SequenceEqual("data"u8))
            {
                // The data chunk stays a slice of the input; decoding happens only once the fmt
                // chunk is known.
                data = bytes.Slice(offset, nextOffset - offset);
                hasData = true;
            }

            // RIFF pads odd-sized chunks to an even length, so one extra byte is skipped after
            // them.
            offset = nextOffset + (nextOffset % 2);
        }

        if (fmt is null)
        {
            throw new LipSyncException("WAV parse failed: missing_fmt");
        }

        if (!hasData)
        {
            throw new LipSyncException("WAV parse failed: missing_data");
        }

        // These checks run before decoding; zero channels or zero rate would otherwise divide by
        // zero or make an empty resample.
        if (fmt.Value.Channels == 0 || fmt.Value.SampleRate == 0)
        {
            throw new LipSyncException("WAV parse failed: invalid_header");
        }

        var pcm = DecodePcmToFloat(fmt.Value, data);
        return (fmt.Value, pcm);
    }

    private static float[] DecodePcmToFloat(WavFormat format, ReadOnlySpan<byte> data)
    {
        // Only 16-bit integer PCM (tag 1) and 32-bit float (tag 3) are accepted; any other pair
        // throws with both values in the message.
        return (format.AudioFormat, format.BitsPerSample) switch
        {
            (1, 16) => DecodePcm16(format, data),
            (3, 32) => DecodePcmFloat32(format, data),
            _ => throw new LipSyncException($"WAV parse failed: unsupported_format:{format.AudioFormat}_{format.BitsPerSample}")
        };
    }

    /// <summary>
    /// Decodes the first channel of each interleaved frame and skips the rest. Trailing bytes that
    /// do not fill a whole frame are ignored by the integer division.
    /// </summary>
    private static float[] DecodePcm16(WavFormat format, ReadOnlySpan<byte> data)
    {
        var bytesPerFrame = 2 * format.Channels;
        if (bytesPerFrame <= 0)
        {
            throw new LipSyncException("WAV parse failed: bad_frame_bytes");
        }

        var frames = data.Length / bytesPerFrame;
        var result = new float[frames];
        for (var f = 0; f < frames; f++)
        {
            var sampleOffset = f * bytesPerFrame;
            if (!TryReadInt16LittleEndian(data, sampleOffset, out var sample))
            {
                throw new LipSyncException("WAV parse failed: bad_pcm16");
            }

            // Scaling by 32768 maps -32768..32767 into [-1, 1).
            result[f] = sample / 32768f;
        }

        return result;
    }

    /// <summary>
    /// Same first-channel rule as DecodePcm16, but with 4-byte samples taken as they are, without
    /// scaling or clamping.
    /// </summary>
    private static float[] DecodePcmFloat32(WavFormat format, ReadOnlySpan<byte> data)
    {
        var bytesPerFrame = 4 * format.Channels;
        if (bytesPerFrame <= 0)
        {
            throw new LipSyncException("WAV parse failed: bad_frame_bytes");
        }

        var frames = data.Length / bytesPerFrame;
        var result = new float[frames];
        for (var f = 0; f < frames; f++)
        {
            var sampleOffset = f * bytesPerFrame;
            if ((uint)(sampleOffset + 4) > (uint)data.Length)
            {
                throw new LipSyncException("WAV parse failed: bad_pcmf32");
            }

            result[f] = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(sampleOffset, 4));
        }

        return result;
    }

    /// <summary>
    /// The unsigned compare also rejects negative offsets; a failed read sets the value to 0 and
    /// returns false instead of throwing.
    /// </summary>
    private static bool TryReadUInt16LittleEndian(ReadOnlySpan<byte> bytes, int offset, out ushort value)
    {
        if ((uint)(offset + 2) > (uint)bytes.Length)
        {
            value = 0;
            return false;
        }
        value = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset, 2));
        return true;
    }

    private static bool TryReadInt16LittleEndian(ReadOnlySpan<byte> bytes, int offset, out short value)
    {
        if ((uint)(offset + 2) > (uint)bytes.Length)
        {
            value = 0;
            return false;
        }
        value = BinaryPrimitives.ReadInt16LittleEndian(bytes.Slice(offset, 2));
        return true;
    }

    private static bool TryReadUInt32LittleEndian(ReadOnlySpan<byte> bytes, int offset, out uint value)
    {
        if ((uint)(offset + 4) > (uint)bytes.Length)
        {
            value = 0;
            return false;
        }
        value = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset, 4));
        return true;
    }

    /// <summary>
    /// Linear-interpolation resampler to 16 kHz with no low-pass filtering; a rate of 0 gives an
    /// empty array.
    /// </summary>
    private static float[] ResampleTo16k(float[] input, uint inputRate)
    {
        if (inputRate == 0)
        {
            return Array.Empty<float>();
        }

        if (inputRate == TargetSampleRate)
        {
            // At 16 kHz the input is copied, so the result is always a separate array.
            return input.ToArray();
        }

        var ratio = (double)TargetSampleRate / inputRate;
        // Output length scales with the rate ratio, e.g. 44100 samples at 44.1 kHz give
        // round(44100 × 0.3628) = 16000.
        var outCount = (int)Math.Max(0, Math.Round(input.Length * ratio));
        if (outCount == 0)
        {
            return Array.Empty<float>();
        }

        var output = new float[outCount];
        for (var i = 0; i < outCount; i++)
        {
            // Maps output sample i back to a fractional source position; t is the blend weight
            // between the two neighbouring input samples.
            var src = i / ratio;
            var index = (int)Math.Floor(src);
            var t = (float)(src - index);

            var a = (uint)index < (uint)input.Length ? input[index] : 0f;
            var nextIndex = index + 1;
            // At the last input sample there is no right neighbour, so the value is held instead
            // of fading to zero.
            var b = (uint)nextIndex < (uint)input.Length ? input[nextIndex] : a;
            output[i] = a + (b - a) * t;
        }

        return output;
    }

    /// <summary>
    /// Applies y[n] = x[n] − p·x[n−1] in place; sample 0 is kept unchanged.
    /// </summary>
    private static void PreEmphasis(float[] data, float p)
    {
        if (data.Length < 2)
        {
            return;
        }

        // A copy is needed because an in-place forward pass would read x[n−1] after it had already
        // been overwritten.
        var original = data.ToArray();
        for (var n = 1; n < data.Length; n++)
        {
            data[n] = original[n] - (p * original[n - 1]);
        }
    }

    /// <summary>
    /// Multiplies by a symmetric Hamming window: weight 0.08 at both ends and 1.0 in the middle.
    /// </summary>
    private static void HammingWindow(float[] data)
    {
        if (data.Length < 2)
        {
            return;
        }

        for (var n = 0; n < data.Length; n++)
        {
            var w = n / (data.Length - 1f);
            data[n] *= 0.54f - (0.46f * MathF.Cos(2f * MathF.PI * w));
        }
    }

    /// <summary>
    /// Scales so the largest absolute sample equals value. Peaks below 1e-7 are left alone, so
    /// silence is not blown up into noise.
    /// </summary>
    private static void Normalize(float[] data, float value)
    {
        var maxVal = 0f;
        for (var i = 0; i < data.Length; i++)
        {
            maxVal = Math.Max(maxVal, Math.Abs(data[i]));
        }

        if (maxVal < 1e-7f)
        {
            return;
        }

        var scale = value / maxVal;
        for (var i = 0; i < data.Length; i++)
        {
            data[i] *= scale;
        }
    }

    /// <summary>
    /// Root mean square over the whole span, including any zero padding; an empty span gives 0.
    /// </summary>
    private static float RmsVolume(ReadOnlySpan<float> data)
    {
        if (data.IsEmpty)
        {
            return 0f;
        }

        var sq = 0f;
        for (var i = 0; i < data.Length; i++)
        {
            sq += data[i] * data[i];
        }

        return MathF.Sqrt(sq / data.Length);
    }

    /// <summary>
    /// Order matters: pre-emphasis, then windowing, then peak normalization, then FFT magnitude,
    /// then mel bands, then dB, then DCT.
    /// </summary>
    private static float[] ComputeMfcc12(ReadOnlySpan<float> samples16k1024)
    {
        var working = samples16k1024.ToArray();
        PreEmphasis(working, 0.97f);
        HammingWindow(working);
        Normalize(working, 1.0f);

        // The FFT runs on a further copy, so working keeps the time-domain samples.
        var real = working.ToArray();
        var imaginary = new float[real.Length];
        FftForward(real, imaginary);

        var spectrum = new float[real.Length];
        for (var i = 0; i < real.Length; i++)
        {
            spectrum[i] = MathF.Sqrt((real[i] * real[i]) + (imaginary[i] * imaginary[i]));
        }

        // All 1024 magnitude bins are passed in, but the mel bands only reach the Nyquist bin 512,
        // so the mirrored half is not read.
        var melSpectrum = MelFilterBank(spectrum, TargetSampleRate, MelFilterBankChannels);
        PowerToDb(melSpectrum);

        var mfcc = Dct(melSpectrum);
        var coefficients = new float[12];
        for (var i = 0; i < coefficients.Length; i++)
        {
            // Coefficient 0, the overall level term, is dropped and coefficients 1..12 are kept;
            // with 30 bands the zero fallback is never reached.
            coefficients[i] = i + 1 < mfcc.Length ? mfcc[i + 1] : 0f;
        }

        return coefficients;
    }

    /// <summary>
    /// In-place iterative radix-2 FFT. The length must be a power of two for the bit-reversal and
    /// the butterfly stages to line up, and 1024 is.
    /// </summary>
    private static void FftForward(float[] real, float[] imaginary)
    {
        var n = real.Length;
        if (n <= 1)
        {
            return;
        }

        // Bit-reversal permutation.
        var j = 0;
        // j follows the bit-reversed value of i by carrying an increment from the top bit
        // downward; swapping only when i < j exchanges each pair once.
        for (var i = 1; i < n; i++)
        {
            var bit = n >> 1;
            while ((j & bit) != 0)
            {
                j ^= bit;
                bit >>= 1;
            }

            j ^= bit;
            if (i < j)
            {
                (real[i], real[j]) = (real[j], real[i]);
                (imaginary[i], imaginary[j]) = (imaginary[j], imaginary[i]);
            }
        }

        // Butterfly stages of size 2, 4, … n, each combining the two halves of every block with
        // twiddle factors e^(−2πik/len).
        for (var len = 2; len <= n; len <<= 1)
        {
            var ang = -2f * MathF.PI / len;
            var wlen = MathF.Cos(ang);
            var wim = MathF.Sin(ang);

            for (var start = 0; start < n; start += len)
            {
                float wr = 1f;
                float wi = 0f;
                var half = len >> 1;

                for (var k = 0; k < half; k++)
                {
                    var u = start + k;
                    var v = u + half;

                    var tr = real[v] * wr - imaginary[v] * wi;
                    var ti = real[v] * wi + imaginary[v] * wr;

                    real[v] = real[u] - tr;
                    imaginary[v] = imaginary[u] - ti;
                    real[u] += tr;
                    imaginary[u] += ti;

                    // The twiddle advances by complex multiplication with (wlen, wim), so only one
                    // cos/sin pair is computed per stage.
                    var nextWr = (wr * wlen) - (wi * wim);
                    wi = (wr * wim) + (wi * wlen);
                    wr = nextWr;
                }
            }
        }
    }

    /// <summary>
    /// Mel scale in natural-log form: 1127·ln(1 + hz/700). ToHz is its exact inverse.
    /// </summary>
    private static float ToMel(float hz) => 1127f * MathF.Log(hz / 700f + 1f);

    private static float ToHz(float mel) => 700f * (MathF.Exp(mel / 1127f) - 1f);

    /// <summary>
    /// Builds melDiv triangular filters spaced evenly on the mel scale from 0 Hz to Nyquist, and
    /// sums the weighted spectrum under each one.
    /// </summary>
    private static float[] MelFilterBank(float[] spectrum, int sampleRate, int melDiv)
    {
        var fftBins = spectrum.Length;
        var output = new float[melDiv];
        if (fftBins < 2)
        {
            return output;
        }

        var nyquist = sampleRate / 2f;
        var maxMel = ToMel(nyquist);

        var denominatorBins = fftBins / 2;
        // Bin spacing: 8000 Hz / 512 = 15.625 Hz per bin for a 1024-point spectrum at 16 kHz.
        var freqStep = nyquist / denominatorBins;
        // melDiv + 1 steps place band i's lower, center and upper edges at steps i, i+1 and i+2,
        // so neighbouring triangles overlap by half.
        var melStep = maxMel / (melDiv + 1f);

        var lowerHzs = new float[melDiv];
        var centerHzs = new float[melDiv];
        var upperHzs = new float[melDiv];

        for (var i = 0; i < melDiv; i++)
        {
            var lowerMel = melStep * i;
            var centerMel = melStep * (i + 1);
            var upperMel = melStep * (i + 2);

            lowerHzs[i] = ToHz(lowerMel);
            centerHzs[i] = ToHz(centerMel);
            upperHzs[i] = ToHz(upperMel);
        }

        for (var m = 0; m < melDiv; m++)
        {
            var lower = lowerHzs[m];
            var center = centerHzs[m];
            var upper = upperHzs[m];

            // Edge frequencies are turned into bin indexes. The rising slope is used below mid and
            // the falling slope from mid upward.
            var start = (int)MathF.Ceiling(lower / freqStep);
            var mid = (int)MathF.Round(center / freqStep);
            var end = (int)MathF.Floor(upper / freqStep);

            var sum = 0f;
            for (var k = start + 1; k <= end; k++)
            {
                if (k < 0)
                {
                    continue;
                }

                if (k >= fftBins)
                {
                    break;
                }

                var hz = freqStep * k;
                var preNormalized = k < mid
                    ? (hz - lower) / (center - lower)
                    : (upper - hz) / (upper - center);

                // Dividing by half the band width gives wider high-frequency bands smaller
                // weights, so bands of different widths contribute comparably.
                var normalized = preNormalized / ((upper - lower) * 0.5f);
                sum += normalized * spectrum[k];
            }

            output[m] = sum;
        }

        return output;
    }

    /// <summary>
    /// Converts band values to decibels in place; the 1e-12 floor makes empty bands −120 dB instead
    /// of −infinity.
    /// </summary>
    private static void PowerToDb(float[] melSpectrum)
    {
        for (var i = 0; i < melSpectrum.Length; i++)
        {
            var power = Math.Max(melSpectrum[i], 1e-12f);
            melSpectrum[i] = 10f * MathF.Log10(power);
        }
    }

    /// <summary>
    /// Unscaled DCT-II: output[k] is the sum over i of x[i]·cos(π(i + 0.5)k/n).
    /// </summary>
    private static float[] Dct(float[] spectrum)
    {
        var n = spectrum.Length;
        var output = new float[n];
        if (n == 0)
        {
            return output;
        }

        var factor = MathF.PI / n;
        for (var k = 0; k < n; k++)
        {
            var sum = 0f;
            for (var i = 0; i < n; i++)
            {
                var radians = (i + 0.5f) * k * factor;
                sum += spectrum[i] * MathF.Cos(radians);
            }

            output[k] = sum;
        }

        return output;
    }

    /// <summary>
    /// Compares the 12 MFCCs with one row of Phonemes. A zero-length vector or a NaN/infinite
    /// result scores 0.
    /// </summary>
    private static float CosineSimilarityScore(float[] mfcc, int phonemeIndex)
    {
        var dot = 0f;
        var mfccNorm = 0f;
        var phonemeNorm = 0f;

        for (var i = 0; i < 12; i++)
        {
            var m = mfcc[i];
            var p = Phonemes[phonemeIndex, i];
            dot += m * p;
            mfccNorm += m * m;
            phonemeNorm += p * p;
        }

        mfccNorm = MathF.Sqrt(mfccNorm);
        phonemeNorm = MathF.Sqrt(phonemeNorm);

        if (mfccNorm <= 1e-12f || phonemeNorm <= 1e-12f)
        {
            return 0f;
        }

        var similarity = dot / (mfccNorm * phonemeNorm);
        if (float.IsNaN(similarity) || float.IsInfinity(similarity))
        {
            similarity = 0f;
        }

        // Anti-correlated matches are treated the same as no match.
        similarity = Math.Max(0f, similarity);
        // The power of 100 sharpens the contrast strongly: a similarity of 0.99 becomes about
        // 0.37, while 0.9 becomes about 2.7e-5.
        return MathF.Pow(similarity, 100f);
    }

    /// <summary>
    /// Writes each float as 4 little-endian bytes regardless of the host's byte order.
    /// </summary>
    private static byte[] FloatArrayToLittleEndianBytes(float[] values)
    {
        var bytes = new byte[values.Length * 4];
        for (var i = 0; i < values.Length; i++)
        {
            BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 4, 4), values[i]);
        }

        return bytes;
    }
}
