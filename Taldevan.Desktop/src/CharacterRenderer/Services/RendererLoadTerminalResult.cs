namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

using Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// Carriage-specific completion for the load terminal boundary.
/// Rejected carries no terminal correlation.
/// </summary>
internal readonly record struct RendererLoadTerminalResult(
    RendererLoadTerminalOutcome Outcome,
    RendererModelContextTerminalCorrelation? Correlation)
{
    /// <summary>
    /// Shared instance for the rejected case, so callers can compare against it instead of building
    /// a new result.
    /// </summary>
    public static RendererLoadTerminalResult Rejected { get; } = new(RendererLoadTerminalOutcome.RejectedStale, null);
}
