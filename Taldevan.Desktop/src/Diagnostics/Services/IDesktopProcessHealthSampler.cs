/*
 * Produces one process health snapshot per call; ValueTask allows synchronous completion.
 */
using Taldevan.Desktop.Features.Diagnostics.Models;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

internal interface IDesktopProcessHealthSampler
{
    ValueTask<DesktopProcessHealthSnapshot> SampleAsync(CancellationToken cancellationToken);
}
