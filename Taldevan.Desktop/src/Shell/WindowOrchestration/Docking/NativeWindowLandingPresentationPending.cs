/*
 * Records one pending landing presentation for a renderer target at a given generation. It carries
 * a playback id, a non-negative presentation revision high-water mark, and either a drag
 * completion key or a stable convergence key, never both and never neither. The constructor checks
 * every rule. Validate rebuilds an instance from the stored values, so a broken rule throws there
 * just as it would at construction.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Durable pending work that owns one character-renderer target until the App layer
/// returns exactly one stable terminal completion for that pending operation.
/// </summary>
internal sealed record NativeWindowLandingPresentationPending
{
    public NativeWindowLandingPresentationPending(
        CharacterRendererTarget target,
        long targetGeneration,
        DragCompletionKey? dragCompletionKey,
        StableConvergenceKey? stableConvergenceKey,
        string playbackId,
        long presentationRevisionHighWater)
    {
        // Enum.IsDefined rejects integers cast to the enum type that match no named member.
        if (!Enum.IsDefined(target))
        {
            throw new ArgumentOutOfRangeException(nameof(target));
        }

        if (targetGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetGeneration));
        }

        // Throws when both keys are null and also when both are set.
        if (dragCompletionKey.HasValue == stableConvergenceKey.HasValue)
        {
            throw new ArgumentException(
                "A presentation pending operation must retain exactly one terminal key.");
        }

        // Whichever key is set must match the pending generation. For example, generation 5 paired
        // with a drag key at generation 4 throws.
        if (dragCompletionKey is { } dragKey && dragKey.TargetGeneration != targetGeneration)
        {
            throw new ArgumentException(
                "The drag completion key must use the pending target generation.",
                nameof(dragCompletionKey));
        }

        if (stableConvergenceKey is { } stableKey && stableKey.TargetGeneration != targetGeneration)
        {
            throw new ArgumentException(
                "The stable convergence key must use the pending target generation.",
                nameof(stableConvergenceKey));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(playbackId);

        // A high-water mark of 0 is allowed; only negative values throw.
        if (presentationRevisionHighWater < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(presentationRevisionHighWater));
        }

        Target = target;
        TargetGeneration = targetGeneration;
        DragCompletionKey = dragCompletionKey;
        StableConvergenceKey = stableConvergenceKey;
        PlaybackId = playbackId;
        PresentationRevisionHighWater = presentationRevisionHighWater;
    }

    public CharacterRendererTarget Target { get; }

    public long TargetGeneration { get; }

    public DragCompletionKey? DragCompletionKey { get; }

    public StableConvergenceKey? StableConvergenceKey { get; }

    public string PlaybackId { get; }

    public long PresentationRevisionHighWater { get; }

    public void Validate()
    {
        // The new instance is discarded; only the exceptions thrown by the constructor matter
        // here.
        _ = new NativeWindowLandingPresentationPending(
            Target,
            TargetGeneration,
            DragCompletionKey,
            StableConvergenceKey,
            PlaybackId,
            PresentationRevisionHighWater);
    }
}
