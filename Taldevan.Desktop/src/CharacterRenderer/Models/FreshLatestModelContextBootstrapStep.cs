using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>Marks the beginning of the post-load fresh model context stage.</summary>
public sealed record FreshLatestModelContextBootstrapStep
    : RendererBootstrapStep
{
    /// <summary>
    /// Takes no payload; the step only marks the FreshModelLoad phase, so every instance compares
    /// equal.
    /// </summary>
    public FreshLatestModelContextBootstrapStep()
        : base(RendererBootstrapPhase.FreshModelLoad) { }
}
