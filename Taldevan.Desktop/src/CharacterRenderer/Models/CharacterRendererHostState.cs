/*
 * Immutable snapshots of renderer host state: display settings copied out of DisplaySettings, a
 * fixed startup interaction baseline and the desired auto-blink timing. Capture reads each setting
 * once. It turns the nested window position and size into value-type record structs, so later
 * changes to those source objects do not reach the snapshot. Lighting is assigned straight from
 * the settings.
 */
using Taldevan.Desktop.Features.Display.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// Immutable snapshot of the renderer display settings.
/// </summary>
public sealed record RendererDisplaySettingsSnapshot(
    RendererWindowPositionSnapshot? WindowPosition,
    RendererWindowSizeSnapshot? WindowSize,
    float CameraDistance,
    float CameraTargetHeight,
    float CameraFramingScale,
    float CharacterDisplayScale,
    float CameraOffsetX,
    float CameraOffsetY,
    LightingSettings Lighting)
{
    /// <summary>
    /// Throws ArgumentNullException for null settings. A missing WindowPosition or WindowSize
    /// becomes null in the snapshot rather than a zeroed struct, so an unset position stays
    /// distinct from a position of (0, 0).
    /// </summary>
    public static RendererDisplaySettingsSnapshot Capture(DisplaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return new RendererDisplaySettingsSnapshot(
            settings.WindowPosition is null
                ? null
                : new RendererWindowPositionSnapshot(settings.WindowPosition.X, settings.WindowPosition.Y),
            settings.WindowSize is null
                ? null
                : new RendererWindowSizeSnapshot(settings.WindowSize.Width, settings.WindowSize.Height),
            settings.CameraDistance,
            settings.CameraTargetHeight,
            settings.CameraFramingScale,
            settings.CharacterDisplayScale,
            settings.CameraOffsetX,
            settings.CameraOffsetY,
            settings.Lighting);
    }
}

public readonly record struct RendererWindowPositionSnapshot(int X, int Y);

public readonly record struct RendererWindowSizeSnapshot(int Width, int Height);

/// <summary>
/// Startup interaction baseline; the mode is always ClickThrough.
/// </summary>
public sealed record StableRendererInteractionBaseline(bool ForceTopmost)
{
    /// <summary>
    /// Computed rather than stored, so every baseline reports ClickThrough whatever ForceTopmost
    /// is, and Mode plays no part in record equality.
    /// </summary>
    public WindowInteractionMode Mode => WindowInteractionMode.ClickThrough;
}

/// <summary>
/// Desired auto-blink settings for the renderer.
/// </summary>
public sealed record RendererAutoBlinkDesiredState(
    bool Enabled,
    float MinIntervalSeconds,
    float MaxIntervalSeconds,
    float CloseSeconds,
    float HoldSeconds,
    float OpenSeconds);
