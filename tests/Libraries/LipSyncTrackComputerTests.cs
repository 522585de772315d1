using LipSyncSharp;

namespace Taldevan.Tests.Libraries;

public sealed class LipSyncTrackComputerTests
{
    [Fact]
    public void ComputesOneFramePerStepWithVolumeOnlyWhereThereIsSound()
    {
        var wav = File.ReadAllBytes(SileroVadTests.DataPath("speech16k.wav"));

        var track = LipSyncTrackComputer.ComputeFromWavBase64(
            "data:audio/wav;base64," + Convert.ToBase64String(wav),
            new LipSyncComputeOptions { Fps = 30 });

        Assert.Equal(30, track.Fps);
        // 3280 ms at 30 fps is 98.4 frames; 99 means a partial last frame still gets its own
        // frame.
        Assert.Equal(3280, track.DurationMs);
        Assert.Equal(99, track.FrameCount);
        var phonemes = Convert.FromBase64String(track.PhonemeIndexBase64);
        var volumeBytes = Convert.FromBase64String(track.RawVolumeBase64);
        Assert.Equal(track.FrameCount, phonemes.Length);
        // Each volume is a 4-byte float, so 99 frames take 396 bytes.
        Assert.Equal(track.FrameCount * 4, volumeBytes.Length);
        var volumes = Enumerable.Range(0, track.FrameCount).Select(i => BitConverter.ToSingle(volumeBytes, i * 4)).ToArray();
        // The recording opens with half a second of silence, then speech.
        Assert.True(volumes[5] < 0.001f);
        // Frame 5 is about 0.17 s in, inside the silence. Frames 20 to 79 span about 0.67 s to
        // 2.67 s, inside the speech.
        Assert.True(volumes.Skip(20).Take(60).Max() > 0.01f);
        Assert.All(phonemes, p => Assert.InRange(p, (byte)0, (byte)4));
    }

    [Fact]
    public void RejectsInputThatIsNotWav()
    {
        Assert.Throws<LipSyncException>(() => LipSyncTrackComputer.ComputeFromWavBase64(" "));
        Assert.Throws<LipSyncException>(() => LipSyncTrackComputer.ComputeFromWavBase64("not base64!"));
        // These bytes begin with RIFF but carry no usable WAV header, so they fail at parsing
        // rather than at base64.
        Assert.Throws<LipSyncException>(() => LipSyncTrackComputer.ComputeFromWavBytes("RIFF0000JUNKxxxx"u8));
    }
}
