/*
 * Immutable value pairing an optional capture owner with a lease id.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal readonly partial record struct MicrophoneCaptureState(
    MicrophoneCaptureOwnerKind? OwnerKind,
    string? OwnerDisplayName,
    long LeaseId)
{
    /// <summary>
    /// Null owner and zero lease represent no holder.
    /// </summary>
    public static MicrophoneCaptureState Available { get; } = new(null, null, 0L);
}
