using System.Collections.Immutable;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>Immutable startup snapshot for exactly one renderer endpoint.</summary>
public sealed class RendererBootstrapPlan
{
    /// <summary>
    /// Produced by CharacterRendererBootstrapPlanner only after every
    /// endpoint-bound upstream snapshot has been revalidated.
    /// </summary>
    internal RendererBootstrapPlan(
        CharacterRendererTarget target,
        RendererOwnerLease ownerLease,
        System.Collections.Generic.IEnumerable<RendererBootstrapStep> steps)
    {
        // Target and owner lease are stored as given; this constructor does not check that they
        // agree.
        Target = target;
        OwnerLease = ownerLease;
        // Copies the caller's sequence once so later changes to it cannot alter the plan's steps.
        Steps = steps.ToImmutableArray();
    }

    public CharacterRendererTarget Target { get; }

    public RendererOwnerLease OwnerLease { get; }

    /// <summary>
    /// Steps keep the order the planner supplied, and that order is the order they run in.
    /// </summary>
    public ImmutableArray<RendererBootstrapStep> Steps { get; }
}
