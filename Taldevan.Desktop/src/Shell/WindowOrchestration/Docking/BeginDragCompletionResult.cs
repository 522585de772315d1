namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>
/// Represents the result of starting a drag completion attempt.
/// </summary>
public sealed record BeginDragCompletionResult
{
    /// <summary>
    /// The private constructor means every instance comes from Accepted or Rejected, so a key is
    /// present exactly when the outcome is Accepted.
    /// </summary>
    private BeginDragCompletionResult(BeginDragCompletionOutcome outcome, DragCompletionKey? key)
    {
        Outcome = outcome;
        Key = key;
    }

    /// <summary>
    /// Gets the outcome of the attempt.
    /// </summary>
    public BeginDragCompletionOutcome Outcome { get; }

    /// <summary>
    /// Gets the key of the accepted completion, when present.
    /// </summary>
    public DragCompletionKey? Key { get; }

    /// <summary>
    /// Creates an accepted start result.
    /// </summary>
    public static BeginDragCompletionResult Accepted(DragCompletionKey key)
    {
        return new BeginDragCompletionResult(BeginDragCompletionOutcome.Accepted, key);
    }

    /// <summary>
    /// Creates a rejected start result.
    /// </summary>
    public static BeginDragCompletionResult Rejected(BeginDragCompletionOutcome outcome)
    {
        // Accepted is refused here because an accepted result must carry a key, and this path
        // never has one.
        if (outcome is BeginDragCompletionOutcome.Accepted)
        {
            throw new ArgumentOutOfRangeException(nameof(outcome));
        }

        return new BeginDragCompletionResult(outcome, key: null);
    }
}
