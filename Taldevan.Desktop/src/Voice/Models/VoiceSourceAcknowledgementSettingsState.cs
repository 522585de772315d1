/*
 * Keeps one acknowledgement entry per user and answers whether a given user has accepted the
 * current revision. Acknowledge drops any existing entries for that user, appends a fresh one at
 * CurrentRevision, then runs Normalize, so every result it returns is deduplicated and sorted. A
 * null list is read as empty throughout.
 */
namespace Taldevan.Desktop.Features.Voice.Models;

public sealed record VoiceSourceAcknowledgementSettingsState(
    IReadOnlyList<VoiceSourceAcknowledgementEntry> Acknowledgements)
{
    /// <summary>
    /// Raising this makes stored entries below it stop counting as acknowledged, while Normalize
    /// still keeps them.
    /// </summary>
    public const int CurrentRevision = 1;

    public static VoiceSourceAcknowledgementSettingsState Default { get; } =
        new(Array.Empty<VoiceSourceAcknowledgementEntry>());

    public bool IsAcknowledgedFor(Guid? userId) =>
        userId.HasValue &&
        userId.Value != Guid.Empty &&
        (Acknowledgements ?? Array.Empty<VoiceSourceAcknowledgementEntry>())
            .Any(entry =>
                entry.UserId == userId.Value &&
                entry.LastAcknowledgedRevision >= CurrentRevision);

    public VoiceSourceAcknowledgementSettingsState Acknowledge(
        Guid userId,
        DateTimeOffset acknowledgedAt) =>
        userId == Guid.Empty
            ? Normalize()
            : new VoiceSourceAcknowledgementSettingsState(
                    (Acknowledgements ?? Array.Empty<VoiceSourceAcknowledgementEntry>())
                    .Where(entry => entry.UserId != userId)
                    .Append(new VoiceSourceAcknowledgementEntry(
                        userId,
                        CurrentRevision,
                        acknowledgedAt))
                    .ToArray())
                .Normalize();

    public VoiceSourceAcknowledgementSettingsState Normalize()
    {
        // Drops empty ids and non-positive revisions, then keeps per user the highest revision,
        // with the latest time breaking ties; for example, revisions 1 and 2 keep 2.
        var normalized = (Acknowledgements ?? Array.Empty<VoiceSourceAcknowledgementEntry>())
            .Where(entry =>
                entry.UserId != Guid.Empty &&
                entry.LastAcknowledgedRevision > 0)
            .GroupBy(entry => entry.UserId)
            .Select(group => group
                .OrderByDescending(entry => entry.LastAcknowledgedRevision)
                .ThenByDescending(entry => entry.AcknowledgedAt)
                .First())
            .OrderBy(entry => entry.UserId)
            .ToArray();

        // An empty result returns the shared Default instance.
        return normalized.Length == 0 ? Default : new VoiceSourceAcknowledgementSettingsState(normalized);
    }
}
