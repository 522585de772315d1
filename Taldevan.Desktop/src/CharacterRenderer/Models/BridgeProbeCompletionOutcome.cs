/*
 * Four outcomes of a bridge probe completing, from ignored stale results to readiness with reset.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public enum BridgeProbeCompletionOutcome
{
    IgnoredStale,
    RetryRequired,
    ProtocolReady,
    ProtocolReadyAndResetCompleted
}
