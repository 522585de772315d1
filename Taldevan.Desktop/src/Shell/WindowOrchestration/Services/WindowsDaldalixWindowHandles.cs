namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

// Avalonia Window から抽出した生 HWND。オブジェクト参照を保持しない純粋なデータ。
internal readonly record struct WindowsDaldalixWindowHandles(
    nint CharacterDisplay,
    nint ControlDock,
    nint TaskbarControl);
