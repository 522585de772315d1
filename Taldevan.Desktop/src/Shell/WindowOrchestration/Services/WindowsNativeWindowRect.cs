namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// A native window rectangle in physical pixels, as Windows reports it (right and bottom exclusive).
/// </summary>
internal readonly record struct WindowsNativeWindowRect(
    int Left,
    int Top,
    int Right,
    int Bottom);
