/*
 * Five results of an endpoint reset request, including started, coalesced and ignored as stale.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public enum EndpointResetOutcome
{
    Started,
    SupersededByNewerNavigation,
    Coalesced,
    ExcludedOwnerDeactivated,
    IgnoredStale
}
