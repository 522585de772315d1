/*
 * Records one user's acknowledgement: the revision they accepted and when.
 */
namespace Taldevan.Desktop.Features.Voice.Models;

public sealed record VoiceSourceAcknowledgementEntry(
    Guid UserId,
    int LastAcknowledgedRevision,
    DateTimeOffset AcknowledgedAt);
