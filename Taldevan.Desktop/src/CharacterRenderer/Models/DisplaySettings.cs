/*
 * Mutable settings for the character window, holding optional position and size, camera placement
 * and framing, a display scale and optional lighting.
 */
using Taldevan.Desktop.Features.Display.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public sealed class DisplaySettings
{
    public ScreenPoint? WindowPosition { get; set; }

    public ScreenSize? WindowSize { get; set; }

    public float CameraDistance { get; set; }

    public float CameraTargetHeight { get; set; }

    public float CameraFramingScale { get; set; }

    public float CameraOffsetX { get; set; }

    public float CameraOffsetY { get; set; }

    /// <summary>
    /// Starts at 1.0 instead of zero, so a new instance has a neutral scale factor while every
    /// camera value starts at zero.
    /// </summary>
    public float CharacterDisplayScale { get; set; } = 1.0f;

    public LightingSettings? Lighting { get; set; }
}

public sealed class ScreenPoint
{
    public int X { get; set; }

    public int Y { get; set; }
}

public sealed class ScreenSize
{
    public int Width { get; set; }

    public int Height { get; set; }
}
