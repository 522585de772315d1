/*
 * A small Avalonia window of dock controls that does not take focus when shown; SetMoveOnly
 * switches between the full panel and a single move button, and the restore click raises
 * RestoreDockRequested.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Views;

public partial class CharacterTaskbarControlsWindow : Window
{
    public const double FullWidth = 108;
    public const double MoveOnlyWidth = 36;
    public const double ControlHeight = 36;

    public CharacterTaskbarControlsWindow()
    {
        InitializeComponent();
    }

    public event EventHandler? RestoreDockRequested;

    public void SetMoveOnly(bool moveOnly)
    {
        FullControlsPanel.IsVisible = !moveOnly;
        MoveOnlyButton.IsVisible = moveOnly;
        // Move-only shrinks the window to 36 wide, leaving a 36 by 36 square; otherwise it is 108
        // wide.
        Width = moveOnly ? MoveOnlyWidth : FullWidth;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // The native handle is available once the window has opened.
        WindowsWindowInterop.SetNoActivate(TryGetPlatformHandle(), true);
    }

    private void OnRestoreDockClick(object? sender, RoutedEventArgs e)
    {
        RestoreDockRequested?.Invoke(this, EventArgs.Empty);
        // Marks the click as handled so it stops routing to parent controls.
        e.Handled = true;
    }
}
