/*
 * Defines the renderer bootstrap steps as records, each pairing one payload with a
 * RendererBootstrapPhase fixed by its constructor, so callers can read a step's phase without
 * knowing its concrete type.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// Derived records supply Phase through the base constructor, and record value equality compares
/// Phase together with each derived payload.
/// </summary>
public abstract record RendererBootstrapStep(
    RendererBootstrapPhase Phase);

public sealed record InitializeRendererBootstrapStep(
    CharacterRendererTarget Target)
    : RendererBootstrapStep(
        RendererBootstrapPhase.Initialize);

public sealed record ApplyPreviewPresentationBootstrapStep(
    RendererPreviewPresentationDesiredState Presentation)
    : RendererBootstrapStep(
        RendererBootstrapPhase.PreviewPresentation);

public sealed record ApplyDisplaySettingsBootstrapStep(
    RendererDisplaySettingsSnapshot Settings)
    : RendererBootstrapStep(
        RendererBootstrapPhase.DisplaySettings);

/// <summary>
/// Stable interaction, auto-blink and gaze debug all report the StableDesiredState phase, so Phase
/// alone does not tell these three steps apart.
/// </summary>
public sealed record ApplyStableInteractionBootstrapStep(
    StableRendererInteractionBaseline Interaction)
    : RendererBootstrapStep(
        RendererBootstrapPhase.StableDesiredState);

public sealed record ApplyAutoBlinkBootstrapStep(
    RendererAutoBlinkDesiredState AutoBlink)
    : RendererBootstrapStep(
        RendererBootstrapPhase.StableDesiredState);

public sealed record ApplyGazeDebugBootstrapStep(
    bool Enabled)
    : RendererBootstrapStep(
        RendererBootstrapPhase.StableDesiredState);
