/*
 * Defines three validated revision keys for grounding work: a settle-operation key and a
 * standing-convergence key, each pairing a correlation with a strictly positive revision, and a
 * candidate-projection key that nests a settle key beside a positive requested projection
 * revision. Each constructor runs the same static check that the public Validate() re-runs.
 */
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

public readonly record struct GroundingSettleOperationKey : IEquatable<GroundingSettleOperationKey>
{
    public GroundingSettleOperationKey(
        GroundingOperationCorrelation correlation,
        long settleRevision)
    {
        Validate(correlation, settleRevision);

        Correlation = correlation;
        SettleRevision = settleRevision;
    }

    public GroundingOperationCorrelation Correlation { get; }

    public long SettleRevision { get; }

    /// <summary>
    /// A default(GroundingSettleOperationKey) skips the constructor and carries revision 0, so
    /// callers can invoke this to reject such a value; 0 fails the positive-revision check.
    /// </summary>
    public void Validate() => Validate(Correlation, SettleRevision);

    private static void Validate(
        GroundingOperationCorrelation correlation,
        long settleRevision)
    {
        correlation.Validate();

        // Zero is rejected as well as negatives, so the smallest valid settle revision is 1.
        if (settleRevision <= 0)
            throw new ArgumentOutOfRangeException(nameof(settleRevision));
    }
}

public readonly record struct GroundingStandingConvergenceKey : IEquatable<GroundingStandingConvergenceKey>
{
    public GroundingStandingConvergenceKey(
        GroundingOperationCorrelation correlation,
        long standingConvergenceRevision)
    {
        Validate(correlation, standingConvergenceRevision);

        Correlation = correlation;
        StandingConvergenceRevision = standingConvergenceRevision;
    }

    public GroundingOperationCorrelation Correlation { get; }

    public long StandingConvergenceRevision { get; }

    public void Validate() =>
        Validate(Correlation, StandingConvergenceRevision);

    private static void Validate(
        GroundingOperationCorrelation correlation,
        long standingConvergenceRevision)
    {
        correlation.Validate();

        // As with the settle key, a revision of 0, which a default instance carries, is rejected.
        if (standingConvergenceRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(standingConvergenceRevision));
        }
    }
}

public readonly record struct GroundingCandidateProjectionKey
    : IEquatable<GroundingCandidateProjectionKey>
{
    public GroundingCandidateProjectionKey(
        GroundingSettleOperationKey operationKey,
        long requestedProjectionRevision)
    {
        Validate(operationKey, requestedProjectionRevision);

        OperationKey = operationKey;
        RequestedProjectionRevision = requestedProjectionRevision;
    }

    public GroundingSettleOperationKey OperationKey { get; }

    public long RequestedProjectionRevision { get; }

    public void Validate() =>
        Validate(OperationKey, RequestedProjectionRevision);

    private static void Validate(
        GroundingSettleOperationKey operationKey,
        long requestedProjectionRevision)
    {
        // Validating the nested key rechecks its correlation and settle revision, so a candidate
        // key built around a default settle key fails here.
        operationKey.Validate();

        if (requestedProjectionRevision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requestedProjectionRevision));
        }
    }
}
