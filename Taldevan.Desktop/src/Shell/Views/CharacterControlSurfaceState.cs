namespace Taldevan.Desktop.Features.Shell.Views;

/// <summary>
/// Whether the character control dock shows. A dismissed dock stays hidden only while another
/// recovery surface (taskbar controls, menu bar) can bring it back.
/// </summary>
internal sealed class CharacterControlSurfaceState
{
    private bool _isDockDismissed;
    private bool _isRecoverySurfaceAvailable;

    public bool IsSessionActive { get; private set; }

    public bool ShouldShowDock => IsSessionActive && (!_isDockDismissed || !_isRecoverySurfaceAvailable);

    public void BeginSession()
    {
        IsSessionActive = true;
        _isDockDismissed = false;
        _isRecoverySurfaceAvailable = false;
    }

    public void EndSession()
    {
        IsSessionActive = false;
        _isDockDismissed = false;
        _isRecoverySurfaceAvailable = false;
    }

    public void DismissDock() => _isDockDismissed = true;

    public void RestoreDock() => _isDockDismissed = false;

    public void SetRecoverySurfaceAvailable(bool available) => _isRecoverySurfaceAvailable = available;
}
