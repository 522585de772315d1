using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>Applies the safe empty stage frame before startup may unlock input.</summary>
public sealed record ApplySafeStageBootstrapStep(
        StageGroundingAnchor Anchor,
        double FloorInsetPx,
        bool ShowGuide) : RendererBootstrapStep(RendererBootstrapPhase.SafeStage);
