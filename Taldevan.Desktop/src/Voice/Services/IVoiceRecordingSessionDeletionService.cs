/*
 * Deletes a voice recording session by id, asynchronously and with cancellation.
 */
namespace Taldevan.Desktop.Features.Voice.Services;

internal interface IVoiceRecordingSessionDeletionService
{
    Task DeleteAsync(Guid sessionId, CancellationToken cancellationToken);
}
