using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>Petting settings must be synchronized before startup unlocks input.</summary>
public sealed record ApplyPettingSettingsBootstrapStep(RendererPettingSettingsDesiredState Settings)
    : RendererBootstrapStep(RendererBootstrapPhase.StableDesiredState);

/// <summary>Petting preview/display must be applied before startup unlocks input.</summary>
public sealed record ApplyPettingCalibrationPreviewBootstrapStep(
        RendererPettingCalibrationPreviewDesiredState Calibration)
    : RendererBootstrapStep(RendererBootstrapPhase.StableDesiredState);

/// <summary>Wizard overlay state must be applied before startup unlocks input.</summary>
public sealed record ApplyWizardOverlayBootstrapStep(RendererWizardOverlayDesiredState Overlay)
    : RendererBootstrapStep(RendererBootstrapPhase.StableDesiredState);
