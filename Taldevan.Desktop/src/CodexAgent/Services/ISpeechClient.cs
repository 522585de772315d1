/*
 * Defines the agent's speech services: turning WAV bytes into text and text into audio bytes. The
 * access token and voice selection are set through setter methods rather than passed with each
 * call. Members that have bodies are optional defaults.
 */
using Taldevan.Shared.BackendDesktop.Characters;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public interface ISpeechClient
{
    void SetAccessToken(string accessToken);

    void SetSelectedVoicepacketId(Guid? voicepacketId);

    void SetSelectedMarketplaceVoice(MarketplaceCharacterVoiceReferenceDto? reference)
    {
    }

    Task<TranscriptionResult> TranscribeAsync(byte[] wavBytes, CancellationToken cancellationToken);

    /// <summary>
    /// By default the purpose is ignored and the call forwards to the two-argument overload.
    /// </summary>
    Task<TranscriptionResult> TranscribeAsync(
        byte[] wavBytes,
        SpeechTranscriptionPurpose purpose,
        CancellationToken cancellationToken) => TranscribeAsync(wavBytes, cancellationToken);

    Task<byte[]> SynthesizeAsync(string text, CancellationToken cancellationToken);

    /// <summary>
    /// By default this throws NotSupportedException, so callers choosing an explicit voice must
    /// handle clients that lack this support.
    /// </summary>
    Task<byte[]> SynthesizeAsync(string text, Guid voicepacketId, CancellationToken cancellationToken)
        => throw new NotSupportedException("Explicit voicepacket synthesis is not supported by this speech client.");

    Task<byte[]> SynthesizeAsync(
        string text,
        MarketplaceCharacterVoiceReferenceDto marketplaceVoice,
        CancellationToken cancellationToken)
        => throw new NotSupportedException("Explicit Marketplace voice synthesis is not supported by this speech client.");

    Task<byte[]> SynthesizeSegmentAsync(string text, CancellationToken cancellationToken);
}
