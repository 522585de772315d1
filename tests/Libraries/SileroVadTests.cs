using SileroVadSharp;

namespace Taldevan.Tests.Libraries;

public sealed class SileroVadTests
{
    private const int SampleRate = 16000;

    internal static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>
    /// Reads the samples as 16-bit PCM, scaled by 1/32768 into [-1, 1). No format field is checked,
    /// so the file must already be 16 kHz mono.
    /// </summary>
    internal static float[] ReadWav16(string name)
    {
        var bytes = File.ReadAllBytes(DataPath(name));
        // Skips the 12-byte RIFF header. Each chunk after it is a 4-byte id, a 4-byte length, then
        // its body.
        var dataOffset = 12;
        while (dataOffset + 8 <= bytes.Length)
        {
            var id = System.Text.Encoding.ASCII.GetString(bytes, dataOffset, 4);
            var size = BitConverter.ToInt32(bytes, dataOffset + 4);
            if (id == "data")
            {
                var samples = new float[size / 2];
                for (var i = 0; i < samples.Length; i++)
                {
                    samples[i] = BitConverter.ToInt16(bytes, dataOffset + 8 + i * 2) / 32768f;
                }

                return samples;
            }

            // Steps over any chunk that is not the sample data.
            dataOffset += 8 + size;
        }

        throw new InvalidDataException("no data chunk");
    }

    [Fact]
    public void Segmenter_FindsSpeechInRecordingAndNoneInSilence()
    {
        using var model = new SileroVadOnnxModel(DataPath("silero_vad.onnx"));
        var segmenter = new SileroVadSegmenter(model);
        var audio = ReadWav16("speech16k.wav");

        var segments = segmenter.GetSpeechSegments(audio);

        Assert.NotEmpty(segments);
        // The recording has half a second of silence on each side of the speech.
        Assert.True(segments[0].StartSeconds(SampleRate) > 0.3);
        Assert.True(segments[^1].EndSeconds(SampleRate) < audio.Length / (double)SampleRate - 0.2);
        Assert.Empty(segmenter.GetSpeechSegments(new float[SampleRate * 2]));
    }

    [Fact]
    public void Segmenter_ReportsPositionsAtCallersRateWhenDownsampling()
    {
        using var model = new SileroVadOnnxModel(DataPath("silero_vad.onnx"));
        var segmenter = new SileroVadSegmenter(model);
        var audio = ReadWav16("speech16k.wav");
        // Repeating every sample gives the same sound at 32 kHz, so the segments must match and
        // their sample positions must double.
        var doubled = new float[audio.Length * 2];
        for (var i = 0; i < audio.Length; i++)
        {
            doubled[2 * i] = audio[i];
            doubled[2 * i + 1] = audio[i];
        }

        var at16k = segmenter.GetSpeechSegments(audio);
        var at32k = segmenter.GetSpeechSegments(doubled, new SileroVadConfig { SamplingRate = 32000 });

        Assert.Equal(at16k.Count, at32k.Count);
        Assert.Equal(at16k[0].StartSample * 2, at32k[0].StartSample);
        Assert.Throws<ArgumentException>(() => segmenter.GetSpeechSegments(audio, new SileroVadConfig { SamplingRate = 44100 }));
    }

    [Fact]
    public void StreamDetector_ReportsStartThenEndInRecordingAndNothingInSilence()
    {
        using var model = new SileroVadOnnxModel(DataPath("silero_vad.onnx"));
        var detector = new SileroVadStreamDetector(model);
        var audio = ReadWav16("speech16k.wav");
        var boundaries = new List<SpeechBoundary>();
        // 512 samples is 32 ms at 16 kHz. A partial chunk at the end is dropped, because the
        // detector refuses other lengths.
        for (var offset = 0; offset + 512 <= audio.Length; offset += 512)
        {
            if (detector.ProcessChunk(audio.AsSpan(offset, 512)) is { } boundary)
            {
                boundaries.Add(boundary);
            }
        }

        Assert.True(boundaries.Count >= 2);
        Assert.Equal(SpeechBoundaryType.Start, boundaries[0].Type);
        Assert.Equal(SpeechBoundaryType.End, boundaries[^1].Type);

        detector.Reset();
        // After Reset, 40 chunks of zeros (about 1.28 s) must report nothing, so no state carries
        // over from the recording.
        for (var i = 0; i < 40; i++)
        {
            Assert.Null(detector.ProcessChunk(new float[512]));
        }

        Assert.Throws<ArgumentException>(() => detector.ProcessChunk(new float[100]));
    }

    [Fact]
    public void StreamDetector_NeedsMinimumSpeechBeforeStartAndHysteresisBeforeEnd()
    {
        var probabilities = new Queue<float>();
        var detector = new SileroVadStreamDetector(
            new SileroVadConfig { Threshold = 0.5f, MinSpeechDurationMs = 64, MinSilenceDurationMs = 64, SpeechPadMs = 0 },
            (_, _) => probabilities.Dequeue());
        // At 16 kHz, 64 ms is two 512-sample chunks, and chunk n starts at sample 512·n.
        var frame = new float[512];
        SpeechBoundary? Feed(float p)
        {
            probabilities.Enqueue(p);
            return detector.ProcessChunk(frame);
        }

        // A single speech frame followed by silence never starts a segment.
        Assert.Null(Feed(0.9f));
        Assert.Null(Feed(0.1f));
        Assert.Null(Feed(0.9f));
        // Start is reported after the second speech chunk in a row and dated to the first of them:
        // chunk 2, sample 1024.
        Assert.Equal(new SpeechBoundary(SpeechBoundaryType.Start, 1024), Feed(0.9f));
        // Between the negative threshold (0.35) and the threshold, speech stays open.
        Assert.Null(Feed(0.4f));
        Assert.Null(Feed(0.4f));
        Assert.Null(Feed(0.1f));
        // End is reported after two silent chunks and dated to where the silence began: chunk 6,
        // sample 3072.
        Assert.Equal(new SpeechBoundary(SpeechBoundaryType.End, 3072), Feed(0.1f));
    }
}
