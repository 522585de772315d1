/*
 * Stops a voice capture session in discard mode and reports how it went instead of throwing:
 * Stopped when StopAsync returns true, AlreadyStopped when it returns false.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal static class DesktopVoiceCaptureInterruptionExtensions
{
    internal static async Task<VoiceCaptureInterruptionResult> InterruptAsync(
        this IDesktopVoiceCaptureService captureService,
        VoiceCaptureSessionId sessionId,
        CancellationToken cancellationToken)
    {
        try
        {
            return new VoiceCaptureInterruptionResult(
                await captureService.StopAsync(
                    sessionId,
                    VoiceCaptureStopMode.Discard,
                    cancellationToken).ConfigureAwait(false)
                    ? VoiceCaptureInterruptionOutcome.Stopped
                    : VoiceCaptureInterruptionOutcome.AlreadyStopped,
                null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is left out by the filter so it still reaches the caller. Any other
            // failure becomes a warning carrying its message.
            return new VoiceCaptureInterruptionResult(
                VoiceCaptureInterruptionOutcome.CleanupWarning,
                exception.Message);
        }
    }
}
