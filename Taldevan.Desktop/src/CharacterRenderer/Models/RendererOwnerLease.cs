/*
 * Defines the lease values that tie renderer work to an owner. A generation is a non-negative
 * counter that Next advances by one. A lease pairs a defined target with a positive generation,
 * and an acquisition pairs a lease with whether it was retained. The two issuance tokens each bind
 * a lease to a positive revision: normal motion accepts Desktop or Preview leases, while
 * calibration accepts only Preview.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using System;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public readonly record struct RendererOwnerLeaseGeneration
{
    public RendererOwnerLeaseGeneration(long value)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        Value = value;
    }

    public long Value { get; }

    internal RendererOwnerLeaseGeneration Next()
    {
        // The check comes before the addition so that Value + 1 cannot overflow into a negative
        // number. At long.MaxValue the counter is exhausted and throws instead of wrapping.
        if (Value >= long.MaxValue)
        {
            throw new InvalidOperationException("Renderer owner lease generation is exhausted.");
        }

        return new RendererOwnerLeaseGeneration(Value + 1L);
    }
}

public readonly record struct RendererOwnerLease
{
    public RendererOwnerLease(CharacterRendererTarget target, RendererOwnerLeaseGeneration generation)
    {
        if (!Enum.IsDefined(target))
        {
            throw new ArgumentOutOfRangeException(nameof(target));
        }

        // Zero is a valid generation but not a valid lease generation. For example, a counter at 0
        // must be advanced once with Next, to 1, before a lease can be built from it.
        if (generation.Value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(generation));
        }

        Target = target;
        Generation = generation;
    }

    public CharacterRendererTarget Target { get; }

    public RendererOwnerLeaseGeneration Generation { get; }
}

public readonly record struct RendererOwnerAcquisition(RendererOwnerLease Lease, bool WasRetained);

public readonly record struct RendererNormalMotionIssuanceToken
{
    public RendererNormalMotionIssuanceToken(
        RendererOwnerLease ownerLease,
        long revision)
    {
        // A lease for any other defined target cannot carry a normal motion token.
        if (ownerLease.Target is not (CharacterRendererTarget.Desktop or CharacterRendererTarget.Preview))
        {
            throw new ArgumentException(
                "Normal motion issuance tokens belong to the Desktop or Preview target.",
                nameof(ownerLease));
        }

        // Revisions start at 1, so zero and negative values are rejected.
        if (revision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(revision));
        }

        OwnerLease = ownerLease;
        Revision = revision;
    }

    public RendererOwnerLease OwnerLease { get; }

    public long Revision { get; }
}

public readonly record struct RendererPreviewCalibrationIssuanceToken
{
    public RendererPreviewCalibrationIssuanceToken(
        RendererOwnerLease ownerLease,
        long revision)
    {
        // Only Preview leases can carry calibration tokens, unlike normal motion tokens, which
        // also accept Desktop.
        if (ownerLease.Target != CharacterRendererTarget.Preview)
        {
            throw new ArgumentException(
                "Preview calibration issuance tokens belong to the Preview target.",
                nameof(ownerLease));
        }

        if (revision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(revision));
        }

        OwnerLease = ownerLease;
        Revision = revision;
    }

    public RendererOwnerLease OwnerLease { get; }

    public long Revision { get; }
}
