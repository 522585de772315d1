namespace Taldevan.Desktop.Features.Shell.Views;

/// <summary>
/// Lets one close confirmation flow run at a time; Reset reopens it when the flow ends without
/// closing.
/// </summary>
internal sealed class ApplicationCloseFlowGate
{
    private int _isRunning;

    public bool TryBegin() => Interlocked.Exchange(ref _isRunning, 1) == 0;

    public void Reset() => Volatile.Write(ref _isRunning, 0);
}
