/*
 * Three results of updating durable renderer state: applied, stale or inactive owner, or not
 * retained.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public enum DurableRendererStateUpdateOutcome
{
    Applied,
    StaleOrInactiveOwner,
    EphemeralNotRetained
}
