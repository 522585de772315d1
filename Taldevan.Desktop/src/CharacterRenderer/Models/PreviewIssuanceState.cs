/*
 * Models Preview renderer ownership as validated, immutable records. PreviewIssuanceState is a
 * closed choice between one shared Ready value and a Suspended value that carries a defined
 * reason. PreviewOwnerSnapshot combines a lease generation, an owner state and an issuance state.
 * Its constructor throws unless an Inactive owner appears exactly together with an OwnerInactive
 * suspension, and it also rejects a non-Inactive owner with generation zero.
 */
using System;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public abstract record PreviewIssuanceState
{
    /// <summary>
    /// The private constructor allows only the nested ReadyState and SuspendedState to derive, so
    /// these two are the only cases.
    /// </summary>
    private PreviewIssuanceState()
    {
    }

    public static ReadyState Ready { get; } = new();

    public static SuspendedState Suspended(PreviewIssuanceSuspensionReason reason) =>
        new(reason);

    public sealed record ReadyState : PreviewIssuanceState;

    public sealed record SuspendedState : PreviewIssuanceState
    {
        public SuspendedState(PreviewIssuanceSuspensionReason reason)
        {
            // A cast integer outside the enum's named members is rejected here.
            if (!Enum.IsDefined(reason))
            {
                throw new ArgumentOutOfRangeException(nameof(reason));
            }

            Reason = reason;
        }

        public PreviewIssuanceSuspensionReason Reason { get; }
    }
}

public sealed record PreviewOwnerSnapshot
{
    public PreviewOwnerSnapshot(
        RendererOwnerLeaseGeneration generation,
        PreviewOwnerState ownerState,
        PreviewIssuanceState issuanceState)
    {
        if (!Enum.IsDefined(ownerState))
        {
            throw new ArgumentOutOfRangeException(nameof(ownerState));
        }

        ArgumentNullException.ThrowIfNull(issuanceState);

        var isOwnerInactive = issuanceState is PreviewIssuanceState.SuspendedState
        {
            Reason: PreviewIssuanceSuspensionReason.OwnerInactive
        };
        // Both sides must agree. Inactive with Suspended(OwnerInactive) passes; Inactive with
        // Ready throws, and so does any other owner state with Suspended(OwnerInactive).
        if ((ownerState is PreviewOwnerState.Inactive) != isOwnerInactive)
        {
            throw new ArgumentException(
                "Inactive Preview ownership must match the OwnerInactive issuance suspension.",
                nameof(issuanceState));
        }

        // Only an Inactive owner may hold generation zero.
        if (ownerState is not PreviewOwnerState.Inactive && generation.Value == 0L)
        {
            throw new ArgumentOutOfRangeException(nameof(generation));
        }

        Generation = generation;
        OwnerState = ownerState;
        IssuanceState = issuanceState;
    }

    public RendererOwnerLeaseGeneration Generation { get; }

    public PreviewOwnerState OwnerState { get; }

    public PreviewIssuanceState IssuanceState { get; }

    public bool IsOwnerActive => OwnerState is not PreviewOwnerState.Inactive;
}
