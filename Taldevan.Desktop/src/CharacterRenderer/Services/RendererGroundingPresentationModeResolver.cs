/*
 * Chooses where renderer grounding is presented: a native window only for the desktop target on
 * macOS or Windows, and the renderer root in every other case. The host platform is fixed when the
 * resolver is built, either passed in or detected from the running operating system.
 */
using System;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

internal sealed class RendererGroundingPresentationModeResolver
    : IRendererGroundingPresentationModeResolver
{
    private readonly RendererHostPlatform _hostPlatform;

    internal RendererGroundingPresentationModeResolver(
        RendererHostPlatform hostPlatform)
    {
        // Undefined values cast from integers are rejected here; otherwise they would silently
        // resolve to RendererRoot.
        if (!Enum.IsDefined(hostPlatform))
        {
            throw new ArgumentOutOfRangeException(nameof(hostPlatform));
        }

        _hostPlatform = hostPlatform;
    }

    public RendererGroundingPresentationMode Resolve(
        CharacterRendererTarget target)
    {
        if (!Enum.IsDefined(target))
        {
            throw new ArgumentOutOfRangeException(nameof(target));
        }

        return target == CharacterRendererTarget.Desktop
            && _hostPlatform
                is RendererHostPlatform.MacOS or RendererHostPlatform.Windows
            ? RendererGroundingPresentationMode.NativeWindow
            : RendererGroundingPresentationMode.RendererRoot;
    }

    internal static RendererGroundingPresentationModeResolver
        CreateForCurrentPlatform() =>
        new(DetectCurrentPlatform());

    /// <summary>
    /// Any operating system other than macOS or Windows, such as Linux, maps to Other.
    /// </summary>
    private static RendererHostPlatform DetectCurrentPlatform() =>
        OperatingSystem.IsMacOS()
            ? RendererHostPlatform.MacOS
            : OperatingSystem.IsWindows()
                ? RendererHostPlatform.Windows
                : RendererHostPlatform.Other;
}
