/*
 * Immutable records describe what the character renderer should show: petting hit-area geometry,
 * calibration preview, wizard overlay and preview presentation. DurableRendererDesiredStateSeed
 * gathers them with display settings and an interaction baseline; display settings and baseline
 * always have defaults, while each other part stays null unless an initializer sets it.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public sealed record RendererPettingSettingsDesiredState(
    float CenterOffsetXMeters,
    float CenterOffsetYMeters,
    float WidthMeters,
    float HeightMeters)
{
    /// <summary>
    /// Throws on null, then copies the four geometry values from settings.Normalize() rather than
    /// from the raw input, so the record carries whatever that normalization produces.
    /// </summary>
    public static RendererPettingSettingsDesiredState Capture(
        Taldevan.Desktop.Features.Characters.Models.CharacterPettingSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var normalized = settings.Normalize();
        return new RendererPettingSettingsDesiredState(
            normalized.CenterOffsetXMeters,
            normalized.CenterOffsetYMeters,
            normalized.WidthMeters,
            normalized.HeightMeters);
    }
}

public sealed record RendererPettingCalibrationPreviewDesiredState(
    bool Enabled,
    bool ShowGuide);

public sealed record RendererWizardOverlayDesiredState(
    bool Visible,
    string Mode,
    string Theme,
    string Name,
    bool CanEditName,
    bool CanCreate,
    bool IsCompleting,
    bool IsGenerated,
    bool CanEnterDetails,
    string Greeting,
    bool CanReplayGreeting,
    bool ReduceMotion);

public sealed record RendererPreviewPresentationDesiredState(
    string PresentationId);

public sealed record DurableRendererDesiredStateSeed
{
    /// <summary>
    /// Defaults to an unset window frame (no position or size) at scale 1.0 and zero offsets when
    /// no snapshot is given.
    /// </summary>
    public RendererDisplaySettingsSnapshot DisplaySettings { get; init; }
        = RendererDisplaySettingsSnapshot.Capture(new DisplaySettings { CameraFramingScale = 1.0f });

    /// <summary>
    /// Without an initializer the baseline does not force the window topmost.
    /// </summary>
    public StableRendererInteractionBaseline StableInteractionBaseline { get; init; } =
        new(ForceTopmost: false);

    /// <summary>
    /// A null here, and in the nullable properties below, is the record's default when the seed
    /// omits that part.
    /// </summary>
    public RendererAutoBlinkDesiredState? AutoBlink { get; init; }

    public bool? GazeDebugEnabled { get; init; }

    public RendererPettingSettingsDesiredState? PettingSettings { get; init; }

    public RendererPettingCalibrationPreviewDesiredState? PettingCalibrationPreview { get; init; }

    public RendererWizardOverlayDesiredState? WizardOverlay { get; init; }

    public RendererPreviewPresentationDesiredState? PreviewPresentation { get; init; }
}
