/*
 * Checks how the recording validation service judges a WAV take against a sentence's text and its
 * katakana reading. Local audio checks run first and can reject a take without calling speech
 * recognition. After that, the fake client's transcript and confidence decide between a pass and a
 * specific rejection reason. Inputs are synthesized 16 kHz mono tones or square waves, so duration
 * and amplitude are exact. A missing or throwing client gives an Unavailable result carrying the
 * audio hash instead of a rejection.
 */
using System.Security.Cryptography;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Voice.Services;

namespace Taldevan.Tests.Voice;

public sealed class VoiceRecordingValidationTests
{
    /// <summary>
    /// Text is the target sentence and Reading is its katakana form. A transcript may match either
    /// one.
    /// </summary>
    private const string Text = "猫はにゃーにゃーと鳴く。";
    private const string Reading = "ネコワニャーニャートナク。";
    private const int SampleRate = 16000;

    /// <summary>
    /// Row 1 matches the text without its final full stop. Row 2 is the reading in hiragana at 0.9
    /// confidence. Row 3 is only spaces and punctuation. Row 4 is the right text at 0.2 confidence.
    /// Row 5 is a single character. Row 6 is an unrelated sentence. Rows 1, 3, 5 and 6 have null
    /// confidence, so only row 4 can fail on confidence.
    /// </summary>
    [Theory]
    [InlineData("猫はにゃーにゃーと鳴く", null, "Passed", "")]
    [InlineData("ねこわにゃーにゃーとなく", 0.9, "Passed", "")]
    [InlineData("  。 ", null, "Rejected", "empty_transcript")]
    [InlineData("猫はにゃーにゃーと鳴く", 0.2, "Rejected", "low_confidence")]
    [InlineData("猫", null, "Rejected", "length_mismatch")]
    [InlineData("今日はいい天気ですね", null, "Rejected", "text_mismatch")]
    public async Task Transcript_IsJudgedAgainstTextOrReading(string transcript, double? confidence, string outcome, string reason)
    {
        var service = new VoiceRecordingValidationService(new FakeSpeechClient(new TranscriptionResult(transcript, confidence, null)));

        // One second at amplitude 0.3 clears every local check, so only the transcript decides
        // these rows.
        var result = await service.ValidateAsync(Tone(1.0, 0.3), Text, Reading, CancellationToken.None);

        Assert.Equal((outcome, reason), (result.Outcome.ToString(), result.ReasonCode));
    }

    [Fact]
    public async Task LocalChecks_RejectBeforeTheSpeechClientIsAsked()
    {
        var client = new FakeSpeechClient(new TranscriptionResult(Text, 1, null));
        var service = new VoiceRecordingValidationService(client);

        // Three bytes are not a WAV, 0.2 s is too short, an amplitude of 0.005 is too quiet, and a
        // square wave at 0.999 sits at full scale for almost every sample.
        Assert.Equal("invalid_wav", (await service.ValidateAsync([1, 2, 3], Text, Reading, CancellationToken.None)).ReasonCode);
        Assert.Equal("too_short", (await service.ValidateAsync(Tone(0.2, 0.3), Text, Reading, CancellationToken.None)).ReasonCode);
        Assert.Equal("too_quiet", (await service.ValidateAsync(Tone(1.0, 0.005), Text, Reading, CancellationToken.None)).ReasonCode);
        Assert.Equal("clipped", (await service.ValidateAsync(Square(1.0, 0.999), Text, Reading, CancellationToken.None)).ReasonCode);
        // Zero calls shows that each of the four takes was rejected before the client was reached.
        Assert.Equal(0, client.Calls);
    }

    [Fact]
    public async Task MissingOrFailingSpeechClient_LeavesTheTakeUnjudged()
    {
        var wav = Tone(1.0, 0.3);
        // AudioHash is expected to be the lowercase hex SHA-256 of the exact WAV bytes, even when
        // no transcript was obtained.
        var hash = Convert.ToHexString(SHA256.HashData(wav)).ToLowerInvariant();

        var withoutClient = await new VoiceRecordingValidationService(null).ValidateAsync(wav, Text, Reading, CancellationToken.None);
        // A null result makes TranscribeAsync fail with HttpRequestException, which the service
        // has to absorb rather than throw.
        var failing = await new VoiceRecordingValidationService(new FakeSpeechClient(null))
            .ValidateAsync(wav, Text, Reading, CancellationToken.None);

        Assert.Equal(("Unavailable", "stt_unavailable", hash), (withoutClient.Outcome.ToString(), withoutClient.ReasonCode, withoutClient.AudioHash));
        // A take with no judgement is persisted as Pending.
        Assert.Equal("Pending", withoutClient.PersistentState.ToString());
        Assert.Equal("Unavailable", failing.Outcome.ToString());
        Assert.Equal("voice-recording-v3", failing.ValidationVersion);
    }

    private static byte[] Tone(double seconds, double amplitude)
    {
        // The sample count is seconds × 16000, for example 1.0 → 16000 and 0.2 → 3200. The tone is
        // a 220 Hz sine whose peak equals the amplitude.
        var samples = new float[(int)(seconds * SampleRate)];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (float)(amplitude * Math.Sin(2 * Math.PI * 220 * i / SampleRate));
        return Pcm16WavAudio.ToMonoWav(samples, SampleRate);
    }

    private static byte[] Square(double seconds, double amplitude)
    {
        var samples = new float[(int)(seconds * SampleRate)];
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (float)((i / 40 % 2 == 0 ? 1 : -1) * amplitude);
        return Pcm16WavAudio.ToMonoWav(samples, SampleRate);
    }

    /// <summary>
    /// A null result makes every transcription fail. Calls counts attempts, so tests can prove the
    /// client was never asked.
    /// </summary>
    private sealed class FakeSpeechClient(TranscriptionResult? result) : ISpeechClient
    {
        public int Calls { get; private set; }

        public void SetAccessToken(string accessToken)
        {
        }

        public void SetSelectedVoicepacketId(Guid? voicepacketId)
        {
        }

        public Task<TranscriptionResult> TranscribeAsync(byte[] wavBytes, CancellationToken cancellationToken)
        {
            Calls++;
            return result is null
                ? Task.FromException<TranscriptionResult>(new HttpRequestException("offline"))
                : Task.FromResult(result);
        }

        public Task<byte[]> SynthesizeAsync(string text, CancellationToken cancellationToken) =>
            throw new NotSupportedException();

        public Task<byte[]> SynthesizeSegmentAsync(string text, CancellationToken cancellationToken) =>
            throw new NotSupportedException();
    }
}
