/*
 * Tests three voice pieces. A voice-activity segmenter cuts recorded speech into segments. A
 * splitter cuts streamed reply text at sentence ends. A coordinator lends the microphone to one
 * owner at a time and reports each change through StateChanged.
 */
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Tests.Libraries;

namespace Taldevan.Tests.CodexAgent;

public sealed class VoiceCaptureTests
{
    [Fact]
    public void VadSegmenter_OnTheEmbeddedModelCutsSpeechButNotSilence()
    {
        var audio = SileroVadTests.ReadWav16("speech16k.wav");
        // SampleRate zeros make one second of silence that follows the speech.
        var trailingSilence = new float[StreamingVadSegmenter.SampleRate];
        using var segmenter = new StreamingVadSegmenter(
            VoiceCaptureSessionId.New(),
            VoiceCapturePurpose.ConversationMessage,
            VadProfile.ConversationDefault);

        var segments = segmenter.ProcessSamples(audio, "mic").Concat(segmenter.ProcessSamples(trailingSilence, "mic")).ToList();
        // Flush returns a segment still open at the end of input, if any; adding it makes the
        // single-segment check hold whether the cut happens while streaming or only at flush.
        if (segmenter.Flush("mic") is { } tail)
        {
            segments.Add(tail);
        }

        var segment = Assert.Single(segments);
        Assert.Equal("mic", segment.DeviceId);
        Assert.Equal(StreamingVadSegmenter.SampleRate, segment.SampleRate);
        Assert.True(segment.DurationMs > 300);

        using var silent = new StreamingVadSegmenter(
            VoiceCaptureSessionId.New(),
            VoiceCapturePurpose.ConversationMessage,
            VadProfile.ConversationDefault);
        // Two seconds of zeros yield no segment while streaming and nothing on flush.
        Assert.Empty(silent.ProcessSamples(new float[StreamingVadSegmenter.SampleRate * 2], "mic"));
        Assert.Null(silent.Flush("mic"));
    }

    [Fact]
    public void SpeechSegmenter_SplitsStreamedTextAtSentenceEndsAndFlushesTheRest()
    {
        var segmenter = new StreamingSpeechSegmenter();

        var ready = segmenter.Feed("こんにちは。今日は");
        var rest = segmenter.Flush();

        // Text up to and including the full stop is returned at once; the unterminated rest is
        // held until Flush.
        Assert.Equal(["こんにちは。"], ready);
        Assert.Single(rest);
        Assert.StartsWith("今日は", rest[0]);
    }

    [Fact]
    public void MicrophoneCoordinator_LendsOneLeaseAtATimeAndIgnoresStaleReleases()
    {
        var coordinator = new MicrophoneCaptureCoordinator();
        var states = new List<bool>();
        coordinator.StateChanged += state => states.Add(state.IsAcquired);

        var lease = coordinator.TryAcquire(MicrophoneCaptureOwnerKind.Conversation, "会話");
        Assert.NotNull(lease);
        Assert.Null(coordinator.TryAcquire("録音"));
        Assert.Equal("会話", coordinator.CurrentOwner);

        lease!.Dispose();
        var next = coordinator.TryAcquire(MicrophoneCaptureOwnerKind.VoiceRecording, "録音");
        // This second Dispose comes after the microphone was lent again, so it must not release
        // the new lease: the state log shows no second false.
        lease.Dispose();

        Assert.NotNull(next);
        Assert.Equal("録音", coordinator.CurrentOwner);
        Assert.Equal([true, false, true], states);
    }
}
