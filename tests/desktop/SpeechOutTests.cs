/*
 * Covers the spoken side of a reply. In a full daemon turn, the streamed reply is sent for speech
 * synthesis, the returned audio is played, and the lip-sync commands are queued for the desktop
 * renderer. Two smaller tests check how text is prepared for speech and how a WAV file is read
 * when extra chunks follow its audio data.
 */
using System.Text;
using System.Text.Json;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Tests.Clients;
using Taldevan.Tests.Foundation;
using Taldevan.Tests.Libraries;

namespace Taldevan.Tests.Desktop;

[Collection(DaemonTurnCollection.Name)]
public sealed class SpeechOutTests
{
    [Fact]
    public async Task Reply_IsSynthesizedPlayedAndItsLipSyncTrackQueuedForTheDesktopPage()
    {
        // A real 16 kHz speech file is served as the synthesized audio, so lip sync has real
        // samples to analyse.
        var wav = File.ReadAllBytes(SileroVadTests.DataPath("speech16k.wav"));
        var reply = Encoding.UTF8.GetBytes(
            "data: {\"type\":\"delta\",\"delta\":\"{\\\"spokenText\\\":\\\"今日は晴れです。\\\"}\"}\n\ndata: [DONE]\n\n");
        // Only the chat stream and the speech endpoint answer. Any other path gets a 404 with
        // empty JSON.
        using var backend = new LocalBackend(path => path switch
        {
            "/api/llm/chat/completions/stream" => (200, reply, "text/event-stream"),
            "/api/voice/tts/speak" => (200, wav, "audio/wav"),
            _ => (404, Encoding.UTF8.GetBytes("{}"), "application/json")
        });
        using var directory = new TemporaryDirectory();
        var renderer = new CharacterRendererSession();
        var playback = new RecordingPlayback();
        await using var daemon = CharacterChatTurnTests.CreateDaemon(
            backend, directory, new CharacterChatHistoryStore(Path.Combine(directory.Path, "history.db")), renderer, playback);
        await daemon.StartUserSessionAsync(CancellationToken.None);

        await daemon.SendTextInstructionAsync("天気は？", CancellationToken.None);

        var tts = backend.Requests.Single(request => request.Path == "/api/voice/tts/speak");
        Assert.Contains("今日は晴れです。", System.Text.RegularExpressions.Regex.Unescape(tts.Body));
        // Exactly one clip is played, and it is not empty.
        Assert.NotEmpty(Assert.Single(playback.Played));
        // The renderer's pending desktop commands are read back as JSON and searched by their
        // "type" field.
        var commands = renderer.GetPendingCommandsForTesting(CharacterRendererTarget.Desktop)
            .Select(json => JsonDocument.Parse(json).RootElement)
            .ToArray();
        var track = commands.Single(command => command.GetProperty("type").GetString() == "setLipSyncTrack");
        // The set-lip-sync-track command has to be longer than 200 characters.
        Assert.True(track.GetRawText().Length > 200);
        Assert.Contains(commands, command => command.GetProperty("type").GetString() == "startLipSync");
    }

    [Fact]
    public void SpeechText_ReadsTermsOutButLeavesWordsThatHoldThem()
    {
        // Standalone terms such as "API", "ui" and "JSON" are read out in kana. "guide" and
        // "detail", which contain such letters inside longer words, are left as written.
        Assert.Equal(
            "エーピーアイの使い方はguideとdetailを見て、ユーアイはジェイソン形式で。",
            TtsStreamAudioAssembler.NormalizeTextForSpeech("APIの使い方はguideとdetailを見て、uiはJSON形式で。"));
    }

    [Fact]
    public void SpeechWav_EndsAtItsDataChunk_WhenAnotherChunkFollows()
    {
        // Two samples are written as a mono WAV, and a LIST chunk is appended after the data
        // chunk. Reading must stop at the end of the data chunk. The values are rounded to three
        // places because writing 16-bit PCM shifts them slightly.
        var wav = Pcm16WavAudio.ToMonoWav([0.25f, -0.25f], 16000).Concat("LIST\u0004\0\0\0INFO"u8.ToArray()).ToArray();

        Assert.Equal([0.25f, -0.25f], Pcm16WavAudio.FromWav(wav).MonoSamples.Select(sample => MathF.Round(sample, 3)));
    }

    /// <summary>
    /// Keeps every WAV it is given instead of playing it. `Dispose` has nothing to release.
    /// </summary>
    private sealed class RecordingPlayback : IDesktopSpeechPlaybackService
    {
        public List<byte[]> Played { get; } = [];

        public Task PlayAsync(byte[] wavBytes, SpeechPlaybackTiming timing, CancellationToken cancellationToken)
        {
            Played.Add(wavBytes);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}
