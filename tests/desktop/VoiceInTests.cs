/*
 * Sends recorded speech through a whole voice turn. Voice capture is switched on with a fake
 * microphone, and the real streaming segmenter cuts a segment from a speech file. The segment is
 * raised on the fake capture service, and the daemon must transcribe it and send the transcript to
 * the chat stream. The loopback backend answers only the transcription and chat endpoints.
 */
using System.Text;
using System.Text.RegularExpressions;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Tests.Clients;
using Taldevan.Tests.Foundation;
using Taldevan.Tests.Libraries;
using Taldevan.Tests.Voice;

namespace Taldevan.Tests.Desktop;

[Collection(DaemonTurnCollection.Name)]
public sealed class VoiceInTests
{
    [Fact]
    public async Task RecordedSpeech_IsSegmentedTranscribedAndAnsweredAsATurn()
    {
        var reply = Encoding.UTF8.GetBytes(
            "data: {\"type\":\"delta\",\"delta\":\"{\\\"spokenText\\\":\\\"水曜日です。\\\"}\"}\n\ndata: [DONE]\n\n");
        using var backend = new LocalBackend(path => path switch
        {
            "/api/voice/stt/transcribe" => (200, Encoding.UTF8.GetBytes("{\"text\":\"今日は何曜日\"}"), "application/json"),
            "/api/llm/chat/completions/stream" => (200, reply, "text/event-stream"),
            _ => (404, Encoding.UTF8.GetBytes("{}"), "application/json")
        });
        using var directory = new TemporaryDirectory();
        var capture = new VadTestTests.FakeCaptureService();
        // One device is listed, so capture has a microphone to start on.
        var microphones = new VadTestTests.FakeAudioDevices(() => [new("mic", "マイク", true)]);
        await using var daemon = CharacterChatTurnTests.CreateDaemon(
            backend, directory, new CharacterChatHistoryStore(Path.Combine(directory.Path, "history.db")),
            audioDevices: microphones, capture: capture);
        await daemon.StartUserSessionAsync(CancellationToken.None);

        // The timeout keeps a stuck toggle from hanging the test.
        await daemon.ToggleVoiceCaptureAsync().WaitAsync(TimeSpan.FromSeconds(15));
        var start = Assert.Single(capture.Starts);
        // The segmenter uses the session id, purpose and VAD profile that the daemon passed when
        // it started capture. The segment therefore matches what capture would deliver.
        using var segmenter = new StreamingVadSegmenter(capture.LastSessionId, start.Purpose, start.VadProfile);
        // After the speech, one second of silence (`SampleRate` zero samples) lets the segmenter
        // close the utterance. Exactly one segment must come out.
        var segment = Assert.Single(segmenter.ProcessSamples(SileroVadTests.ReadWav16("speech16k.wav"), start.DeviceId)
            .Concat(segmenter.ProcessSamples(new float[StreamingVadSegmenter.SampleRate], start.DeviceId)));
        capture.Raise(segment);

        // Waits up to 20 seconds for a chat stream request, because transcription and the turn run
        // after `Raise` returns. Each pass searches a copy of the request list taken with
        // `ToArray`.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline && !backend.Requests.ToArray().Any(request => request.Path.EndsWith("/stream", StringComparison.Ordinal)))
        {
            await Task.Delay(100);
        }

        var stt = backend.Requests.ToArray().Single(request => request.Path == "/api/voice/stt/transcribe");
        // "RIFF" in the body shows that the segment was uploaded as WAV audio.
        Assert.Contains("RIFF", stt.Body);
        var chat = backend.Requests.ToArray().Single(request => request.Path == "/api/llm/chat/completions/stream");
        Assert.Contains("今日は何曜日", Regex.Unescape(chat.Body));
    }
}
