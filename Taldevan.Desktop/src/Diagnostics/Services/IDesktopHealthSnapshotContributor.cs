using Taldevan.Desktop.Features.Diagnostics.Models;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// Called with each process health snapshot, so a subsystem can export its own health alongside.
/// </summary>
internal interface IDesktopHealthSnapshotContributor
{
    Task OnSnapshotAsync(DesktopProcessHealthSnapshot snapshot, CancellationToken cancellationToken);
}
