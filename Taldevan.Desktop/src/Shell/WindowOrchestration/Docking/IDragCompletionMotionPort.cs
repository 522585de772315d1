using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Motion side of a drag completion: begin yields a key for the drag session, complete and abort
/// report whether the key was still current.
/// </summary>
public interface IDragCompletionMotionPort
{
    event Action<CharacterRendererTarget, DragCompletionKey, DragReleasePlan>? DragCompletionCommitted;

    event Action<CharacterRendererTarget, DragCompletionKey, DragReleasePlan, DragCompletionAbortReason>? DragCompletionAborted;

    BeginDragCompletionResult BeginDragCompletion(CharacterRendererTarget target, long dragSessionId);

    bool CompleteDrag(CharacterRendererTarget target, DragCompletionKey key, DragReleasePlan plan);

    bool AbortDragCompletion(CharacterRendererTarget target, DragCompletionKey key, DragCompletionAbortReason reason);

    void RequestStandingConvergence(CharacterRendererTarget target);
}
