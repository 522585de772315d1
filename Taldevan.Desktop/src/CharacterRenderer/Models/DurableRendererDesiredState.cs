/*
 * Holds an immutable snapshot of the renderer's desired state, bound to one owner lease. The
 * internal constructor builds it from a seed and rejects a null seed or a null stable interaction
 * baseline. Every later change goes through a With method, which calls Copy and returns a new
 * instance while leaving the original untouched. The owner lease is fixed at construction and is
 * carried into every copy unchanged.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public sealed class DurableRendererDesiredState
{
    internal DurableRendererDesiredState(
        RendererOwnerLease ownerLease,
        DurableRendererDesiredStateSeed seed)
    {
        // Only the seed and its stable interaction baseline are checked for null here; the other
        // seed members are copied as they are.
        System.ArgumentNullException.ThrowIfNull(seed);
        System.ArgumentNullException.ThrowIfNull(seed.StableInteractionBaseline);

        OwnerLease = ownerLease;
        DisplaySettings = seed.DisplaySettings;
        StableInteractionBaseline = seed.StableInteractionBaseline;
        AutoBlink = seed.AutoBlink;
        GazeDebugEnabled = seed.GazeDebugEnabled;
        PettingSettings = seed.PettingSettings;
        PettingCalibrationPreview = seed.PettingCalibrationPreview;
        WizardOverlay = seed.WizardOverlay;
        PreviewPresentation = seed.PreviewPresentation;
    }

    /// <summary>
    /// Used only by Copy and performs no null checks, so it relies on Copy filling every argument
    /// from the current instance when no replacement is given.
    /// </summary>
    private DurableRendererDesiredState(
        RendererOwnerLease ownerLease,
        RendererDisplaySettingsSnapshot displaySettings,
        StableRendererInteractionBaseline stableInteractionBaseline,
        RendererAutoBlinkDesiredState autoBlink,
        bool? gazeDebugEnabled,
        RendererPettingSettingsDesiredState pettingSettings,
        RendererPettingCalibrationPreviewDesiredState pettingCalibrationPreview,
        RendererWizardOverlayDesiredState wizardOverlay,
        RendererPreviewPresentationDesiredState previewPresentation)
    {
        OwnerLease = ownerLease;
        DisplaySettings = displaySettings;
        StableInteractionBaseline = stableInteractionBaseline;
        AutoBlink = autoBlink;
        GazeDebugEnabled = gazeDebugEnabled;
        PettingSettings = pettingSettings;
        PettingCalibrationPreview = pettingCalibrationPreview;
        WizardOverlay = wizardOverlay;
        PreviewPresentation = previewPresentation;
    }

    public RendererOwnerLease OwnerLease { get; }

    public RendererDisplaySettingsSnapshot DisplaySettings { get; }

    public StableRendererInteractionBaseline StableInteractionBaseline { get; }

    public RendererAutoBlinkDesiredState AutoBlink { get; }

    /// <summary>
    /// Null means this state holds no gaze-debug value; see WithGazeDebug for how it gets one.
    /// </summary>
    public bool? GazeDebugEnabled { get; }

    public RendererPettingSettingsDesiredState PettingSettings { get; }

    public RendererPettingCalibrationPreviewDesiredState PettingCalibrationPreview { get; }

    public RendererWizardOverlayDesiredState WizardOverlay { get; }

    public RendererPreviewPresentationDesiredState PreviewPresentation { get; }

    internal DurableRendererDesiredState WithDisplaySettings(
        RendererDisplaySettingsSnapshot value)
    {
        return Copy(displaySettings: value);
    }

    internal DurableRendererDesiredState WithStableInteraction(
        StableRendererInteractionBaseline value)
    {
        return Copy(stableInteractionBaseline: value);
    }

    internal DurableRendererDesiredState WithAutoBlink(
        RendererAutoBlinkDesiredState value)
    {
        return Copy(autoBlink: value);
    }

    /// <summary>
    /// Takes a non-null bool, so a null GazeDebugEnabled can be set to true or false here but can
    /// never be returned to null through these methods.
    /// </summary>
    internal DurableRendererDesiredState WithGazeDebug(bool value)
    {
        return Copy(gazeDebugEnabled: value);
    }

    internal DurableRendererDesiredState WithPettingSettings(
        RendererPettingSettingsDesiredState value)
    {
        return Copy(pettingSettings: value);
    }

    internal DurableRendererDesiredState WithPettingCalibrationPreview(
        RendererPettingCalibrationPreviewDesiredState value)
    {
        return Copy(pettingCalibrationPreview: value);
    }

    internal DurableRendererDesiredState WithWizardOverlay(
        RendererWizardOverlayDesiredState value)
    {
        return Copy(wizardOverlay: value);
    }

    internal DurableRendererDesiredState WithPreviewPresentation(
        RendererPreviewPresentationDesiredState value)
    {
        return Copy(previewPresentation: value);
    }

    /// <summary>
    /// Each argument left at null keeps the current value through the null-coalescing fallback, so
    /// each With call replaces exactly one member. For example, WithAutoBlink(x) yields a copy
    /// whose AutoBlink is x and whose other members, OwnerLease included, equal this instance's. As
    /// a result, Copy can never set a member to null.
    /// </summary>
    private DurableRendererDesiredState Copy(
        RendererDisplaySettingsSnapshot? displaySettings = null,
        StableRendererInteractionBaseline? stableInteractionBaseline = null,
        RendererAutoBlinkDesiredState? autoBlink = null,
        bool? gazeDebugEnabled = null,
        RendererPettingSettingsDesiredState? pettingSettings = null,
        RendererPettingCalibrationPreviewDesiredState?
            pettingCalibrationPreview = null,
        RendererWizardOverlayDesiredState? wizardOverlay = null,
        RendererPreviewPresentationDesiredState?
            previewPresentation = null)
    {
        return new DurableRendererDesiredState(
            OwnerLease,
            displaySettings ?? DisplaySettings,
            stableInteractionBaseline
                ?? StableInteractionBaseline,
            autoBlink ?? AutoBlink,
            gazeDebugEnabled ?? GazeDebugEnabled,
            pettingSettings ?? PettingSettings,
            pettingCalibrationPreview
                ?? PettingCalibrationPreview,
            wizardOverlay ?? WizardOverlay,
            previewPresentation
                ?? PreviewPresentation);
    }
}
