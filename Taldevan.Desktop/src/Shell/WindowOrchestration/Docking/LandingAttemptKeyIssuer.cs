/*
 * Issues landing attempt keys. Each renderer target has its own revision counter, and one lock
 * guards all the counters, so two concurrent callers for the same target never receive the same
 * revision.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
internal sealed class LandingAttemptKeyIssuer {
    private readonly object _gate = new();
    private readonly Dictionary<CharacterRendererTarget, long> _revisions = new();
    public LandingAttemptKey Issue(CharacterRendererTarget target, long targetGeneration) {
        if (!Enum.IsDefined(target)) throw new ArgumentOutOfRangeException(nameof(target));
        if (targetGeneration < 0) throw new ArgumentOutOfRangeException(nameof(targetGeneration));
        lock (_gate) {
            // A target not seen before reads as 0, so its first key carries revision 1.
            _revisions.TryGetValue(target, out var current);
            // Fails rather than letting the counter wrap to a negative revision.
            if (current == long.MaxValue) throw new InvalidOperationException("Landing attempt revision overflowed.");
            var next = current + 1;
            _revisions[target] = next;
            return new(targetGeneration, next);
        }
    }
}
