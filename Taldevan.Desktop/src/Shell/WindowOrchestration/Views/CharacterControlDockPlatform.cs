/*
 * Platforms the character control dock distinguishes, plus Unsupported.
 */
using Avalonia;
using Avalonia.Threading;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;

internal enum CharacterControlDockPlatform
{
    Windows,
    MacOS,
    Unsupported
}
