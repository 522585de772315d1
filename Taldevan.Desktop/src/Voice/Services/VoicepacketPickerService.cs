/*
 * Lists voicepackets and fetches sample audio through the voicepacket client. On every call it
 * first asks the auth service for a valid session and passes that session's access token along.
 */
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

public sealed class VoicepacketPickerService
{
    private readonly DesktopVoicepacketClient _voicepacketClient;
    private readonly IVoicepacketAuthService _auth;

    public VoicepacketPickerService(DesktopVoicepacketClient voicepacketClient, IVoicepacketAuthService auth)
    {
        _voicepacketClient = voicepacketClient;
        _auth = auth;
    }

    /// <summary>
    /// Read straight from the auth service, without requesting a session.
    /// </summary>
    public Guid? CurrentUserId => _auth.CurrentUserId;

    public async Task<IReadOnlyList<DesktopVoicepacket>> ListAsync(CancellationToken cancellationToken)
    {
        var session = await _auth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false);
        // When no session is available, a null token is sent instead of stopping the call.
        return await _voicepacketClient.ListAsync(session?.AccessToken, cancellationToken).ConfigureAwait(false);
    }

    public async Task<byte[]> GetSampleAudioAsync(Guid voicepacketId, CancellationToken cancellationToken)
    {
        var session = await _auth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false);
        return await _voicepacketClient.GetSampleAudioAsync(session?.AccessToken, voicepacketId, cancellationToken).ConfigureAwait(false);
    }
}
