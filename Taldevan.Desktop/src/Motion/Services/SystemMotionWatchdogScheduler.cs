/*
 * Waits through Task.Delay; the returned task is cancelled when the token fires before the delay
 * ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

internal sealed class SystemMotionWatchdogScheduler : IMotionWatchdogScheduler
{
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        return Task.Delay(delay, cancellationToken);
    }
}
