namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// Whether the character control dock shows during one character session. The user may dismiss
/// the dock only while another surface (taskbar controls, menu bar) can bring it back; when that
/// surface goes away, the dock shows again so the controls are never out of reach.
/// </summary>
internal sealed class CharacterControlSurfaceState
{
    private bool _isDockDismissed;
    private bool _isRecoverySurfaceAvailable;

    public bool IsSessionActive { get; private set; }

    public bool ShouldShowDock =>
        IsSessionActive && (!_isDockDismissed || !_isRecoverySurfaceAvailable);

    /// <summary>
    /// A new session starts with the dock shown and no recovery surface known yet.
    /// </summary>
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

    public void DismissDock()
    {
        if (IsSessionActive)
        {
            _isDockDismissed = true;
        }
    }

    public void RestoreDock()
    {
        _isDockDismissed = false;
    }

    public void SetRecoverySurfaceAvailable(bool available)
    {
        if (IsSessionActive)
        {
            _isRecoverySurfaceAvailable = available;
        }
    }
}
