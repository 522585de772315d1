/*
 * Builds an immutable key from a grounding correlation, three revision counters and a stage
 * projection context, and rejects invalid values during construction. The same checks are exposed
 * through a public Validate, so a stored or default instance, which never ran the constructor, can
 * be checked again.
 */
using System;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking
{
#pragma warning disable MA0013, MA0048
public readonly record struct GroundingSafeStageProjectionKey
{
#pragma warning restore MA0013, MA0048
    public GroundingSafeStageProjectionKey(
        GroundingOperationCorrelation correlation,
        long settleRevision,
        long requirementRevision,
        long requestedProjectionRevision,
        StageGroundingProjectionContext projectionContext)
    {
        // Runs before any property is assigned, so invalid input throws before any key exists.
        Validate(
            correlation,
            settleRevision,
            requirementRevision,
            requestedProjectionRevision,
            projectionContext);

        Correlation = correlation;
        SettleRevision = settleRevision;
        RequirementRevision = requirementRevision;
        RequestedProjectionRevision = requestedProjectionRevision;
        ProjectionContext = projectionContext;
    }

    public GroundingOperationCorrelation Correlation { get; }

    public long SettleRevision { get; }

    public long RequirementRevision { get; }

    public long RequestedProjectionRevision { get; }

    public StageGroundingProjectionContext ProjectionContext { get; }

    /// <summary>
    /// A default instance has every revision at zero, so if its nested checks pass it still fails
    /// here on requirementRevision.
    /// </summary>
    public void Validate()
    {
        Validate(
            Correlation,
            SettleRevision,
            RequirementRevision,
            RequestedProjectionRevision,
            ProjectionContext);
    }

    private static void Validate(
        GroundingOperationCorrelation correlation,
        long settleRevision,
        long requirementRevision,
        long requestedProjectionRevision,
        StageGroundingProjectionContext projectionContext)
    {
        // The nested checks run first, so their failures surface before any revision range error.
        correlation.Validate();
        projectionContext.Validate();

        // Zero is allowed only for the settle revision. For example, settle 0 with requirement 1
        // and requested 1 passes, while requirement 0 throws naming requirementRevision.
        if (settleRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(settleRevision));
        }

        if (requirementRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requirementRevision));
        }

        if (requestedProjectionRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requestedProjectionRevision));
        }
    }
}
}
