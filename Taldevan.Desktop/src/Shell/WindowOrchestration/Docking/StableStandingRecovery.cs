using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

/// <summary>Validates complete ordered snapshots of current live surface candidates.</summary>
internal static class DockingSitSurfaceCandidateSet
{
    /// <summary>Validates candidate ordering and per-screen uniqueness.</summary>
    /// <param name="candidates">Candidates to inspect.</param>
    /// <param name="parameterName">Caller parameter name for exceptions.</param>
    public static void Validate(IReadOnlyList<DockingSitSurfaceCandidate> candidates, string parameterName)
    {
        // Null candidate lists and null entries both report the caller's parameter name, so the
        // exception points at the caller's argument rather than at this helper.
        ArgumentNullException.ThrowIfNull(candidates, parameterName);
        // Screen identities are compared ordinally, so identities that differ only in case or
        // culture count as separate screens.
        var orderingRevisionByScreen = new Dictionary<string, long>(StringComparer.Ordinal);
        var orderIdentities = new HashSet<(string ScreenIdentity, long OrderingRevision, int Rank)>();
        foreach (var candidate in candidates)
        {
            if (candidate is null)
            {
                throw new ArgumentNullException(parameterName);
            }

            var screenIdentity = candidate.Surface.ScreenIdentity;
            // The first candidate seen on a screen fixes that screen's ordering revision; every
            // later candidate on the same screen must match it, so one snapshot never mixes
            // front-to-back orders taken at different times.
            if (orderingRevisionByScreen.TryGetValue(
                    screenIdentity,
                    out var existingOrderingRevision))
            {
                if (existingOrderingRevision != candidate.OrderingRevision)
                {
                    throw new ArgumentException(
                        "Candidates on the same screen must share one ordering revision.",
                        parameterName);
                }
            }
            else
            {
                orderingRevisionByScreen.Add(screenIdentity, candidate.OrderingRevision);
            }

            // Ranks only need to be unique within one screen and revision. Two candidates with
            // index 0 on different screens pass, while two with index 0 on the same screen fail
            // here. An empty list passes with no checks.
            if (!orderIdentities.Add((
                    screenIdentity,
                    candidate.OrderingRevision,
                    candidate.FrontToBackIndex)))
            {
                throw new ArgumentException(
                    "Candidate front-to-back ranks must be unique within a screen ordering revision.",
                    parameterName);
            }
        }
    }
}

/// <summary>Identifies one authority-surface publication revision.</summary>
public readonly record struct SurfaceSetRevision
{
    /// <summary>Initializes and validates the revision value.</summary>
    /// <param name="value">Revision value independent of scene generations.</param>
    public SurfaceSetRevision(long value)
    {
        // Revision 0 is allowed here, unlike StableConvergenceKey, where the revision must be at
        // least 1.
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }

        Value = value;
    }

    /// <summary>Revision value independent of scene generations.</summary>
    public long Value { get; }
}

/// <summary>Identifies one runtime-only stable-convergence request or drain operation.</summary>
public readonly record struct StableConvergenceKey
{
    /// <summary>Initializes a key and validates every semantic bound.</summary>
    /// <param name="targetGeneration">Exact target generation of the keyed operation.</param>
    /// <param name="revision">Strictly monotonic positive operation revision.</param>
    public StableConvergenceKey(long targetGeneration, long revision)
    {
        if (targetGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(targetGeneration));
        }

        if (revision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(revision));
        }

        TargetGeneration = targetGeneration;
        Revision = revision;
    }

    /// <summary>Exact target generation of the keyed operation.</summary>
    public long TargetGeneration { get; }

    /// <summary>Strictly monotonic positive operation revision.</summary>
    public long Revision { get; }

    /// <summary>Validates a key named by replay or failure policy.</summary>
    public void Validate()
    {
        // Validate repeats the constructor's bounds because a default instance skips the
        // constructor and has revision 0, which must be rejected when the key is used.
        if (TargetGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(TargetGeneration));
        }

        if (Revision <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(Revision));
        }
    }
}

/// <summary>Requests convergence of one character target to a stable state.</summary>
public sealed record StableConvergenceRequest
{
    /// <summary>Initializes and validates a convergence request.</summary>
    /// <param name="target">Concrete character target.</param>
    /// <param name="origin">Origin of the settle request.</param>
    /// <param name="targetGeneration">Exact target generation.</param>
    /// <param name="key">Key required for external convergence.</param>
    public StableConvergenceRequest(
        CharacterRendererTarget target,
        SettleOrigin origin,
        long targetGeneration,
        StableConvergenceKey? key)
    {
        Target = target;
        Origin = origin;
        TargetGeneration = targetGeneration;
        Key = key;
        // Validate runs after every property is assigned because it reads the properties, not the
        // constructor arguments.
        Validate();
    }

    /// <summary>Concrete character target.</summary>
    public CharacterRendererTarget Target { get; }

    /// <summary>Origin of the settle request.</summary>
    public SettleOrigin Origin { get; }

    /// <summary>Exact target generation.</summary>
    public long TargetGeneration { get; }

    /// <summary>Key required for external convergence.</summary>
    public StableConvergenceKey? Key { get; }

    /// <summary>Validates the request and its key pairing.</summary>
    public void Validate()
    {
        if (!Enum.IsDefined(Target))
        {
            throw new ArgumentOutOfRangeException(nameof(Target));
        }

        if (!Enum.IsDefined(Origin))
        {
            throw new ArgumentOutOfRangeException(nameof(Origin));
        }

        if (TargetGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(TargetGeneration));
        }

        if (Key is { } key)
        {
            key.Validate();
            // A key for generation 5 on a request for generation 6 is rejected even though both
            // values are valid on their own.
            if (key.TargetGeneration != TargetGeneration)
            {
                throw new ArgumentException(
                    "The stable convergence key must use the request target generation.",
                    nameof(Key));
            }
        }

        // The key rule runs both ways: an external origin without a key fails, and an internal
        // origin with a key fails too. The key's own bounds and generation match are checked
        // first, so a bad key reports that fault before the pairing fault.
        if (Origin.IsExternal() != Key.HasValue)
        {
            throw new ArgumentException(
                "External convergence requires a key and internal convergence must be unkeyed.",
                nameof(Key));
        }
    }
}

/// <summary>Authenticated recovery source holding exactly one keyed operation.</summary>
public readonly record struct StableStandingRecoverySource
{
    /// <summary>Initializes a source from a drag completion.</summary>
    /// <param name="key">Drag completion key.</param>
    public StableStandingRecoverySource(DragCompletionKey key)
    {
        // These three checks repeat the drag-key bounds that Validate checks again later: session
        // id and release epoch must be positive, and the generation must not be negative. Any
        // failure is reported against the whole key.
        if (key.DragSessionId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(key));
        }

        if (key.TargetGeneration < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(key));
        }

        if (key.ReleaseEpoch <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(key));
        }

        Kind = StableStandingRecoverySourceKind.DragCompletion;
        DragCompletionKey = key;
        StableConvergenceKey = null;
    }

    /// <summary>Initializes a source from a stable-convergence operation.</summary>
    /// <param name="key">Stable-convergence key.</param>
    public StableStandingRecoverySource(StableConvergenceKey key)
    {
        // Reusing the key's own Validate keeps a target generation of at least 0 and a revision of
        // at least 1 as the single rule for both construction paths.
        key.Validate();
        Kind = StableStandingRecoverySourceKind.StableConvergence;
        DragCompletionKey = null;
        StableConvergenceKey = key;
    }

    /// <summary>Kind of keyed operation.</summary>
    public StableStandingRecoverySourceKind Kind { get; }

    /// <summary>Drag completion key for drag sources.</summary>
    public DragCompletionKey? DragCompletionKey { get; }

    /// <summary>Convergence key for stable-convergence sources.</summary>
    public StableConvergenceKey? StableConvergenceKey { get; }

    /// <summary>Exact target generation of the keyed operation.</summary>
    public long TargetGeneration => Kind switch
    {
        StableStandingRecoverySourceKind.DragCompletion => DragCompletionKey is { } dragKey
            ? dragKey.TargetGeneration
            : throw new InvalidOperationException("A drag recovery source must retain its completion key."),
        StableStandingRecoverySourceKind.StableConvergence => StableConvergenceKey is { } convergenceKey
            ? convergenceKey.TargetGeneration
            : throw new InvalidOperationException("A stable recovery source must retain its convergence key."),
        _ => throw new ArgumentOutOfRangeException(nameof(Kind)),
    };

    /// <summary>Validates that exactly one keyed operation is retained.</summary>
    public void Validate()
    {
        // A default instance has Kind equal to zero and no keys. Unless zero is a defined kind, it
        // fails here; otherwise it reaches the exactly-one-key error.
        if (!Enum.IsDefined(Kind))
        {
            throw new ArgumentOutOfRangeException(nameof(Kind));
        }

        switch (Kind)
        {
            case StableStandingRecoverySourceKind.DragCompletion:
                // A drag source is valid only if it holds the drag key and no convergence key.
                // Anything else falls through to the exactly-one-key error below.
                if (DragCompletionKey is { } dragKey && StableConvergenceKey is null)
                {
                    if (dragKey.DragSessionId <= 0 || dragKey.TargetGeneration < 0 || dragKey.ReleaseEpoch <= 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(DragCompletionKey));
                    }

                    return;
                }

                break;
            case StableStandingRecoverySourceKind.StableConvergence:
                if (StableConvergenceKey is { } convergenceKey && DragCompletionKey is null)
                {
                    convergenceKey.Validate();
                    return;
                }

                break;
        }

        // This error is reached when the kind matches the wrong key, both keys, or neither key.
        throw new ArgumentException("A Standing recovery source must retain exactly one keyed operation.");
    }
}

/// <summary>Inputs for preserving or recovering one actual-Standing guarantee.</summary>
public readonly record struct StableStandingRecoveryRequest
{
    /// <summary>Initializes and validates a recovery request.</summary>
    /// <param name="target">Concrete character target whose authority is observed.</param>
    /// <param name="source">Authenticated recovery source and exact target generation.</param>
    /// <param name="reason">Why preservation could not complete synchronously.</param>
    public StableStandingRecoveryRequest(
        CharacterRendererTarget target,
        StableStandingRecoverySource source,
        StableStandingRecoveryReason reason)
    {
        if (!Enum.IsDefined(target))
        {
            throw new ArgumentOutOfRangeException(nameof(target));
        }

        // The source is checked between the two enum checks, so an invalid source is reported
        // before an invalid reason.
        source.Validate();
        if (!Enum.IsDefined(reason))
        {
            throw new ArgumentOutOfRangeException(nameof(reason));
        }

        Target = target;
        Source = source;
        Reason = reason;
    }

    /// <summary>Concrete character target whose authority is observed.</summary>
    public CharacterRendererTarget Target { get; }

    /// <summary>Authenticated recovery source and exact target generation.</summary>
    public StableStandingRecoverySource Source { get; }

    /// <summary>Why preservation could not complete synchronously.</summary>
    public StableStandingRecoveryReason Reason { get; }

    /// <summary>Exact target generation of the recovery source.</summary>
    public long TargetGeneration => Source.TargetGeneration;

    /// <summary>Validates the request.</summary>
    public void Validate()
    {
        if (!Enum.IsDefined(Target))
        {
            throw new ArgumentOutOfRangeException(nameof(Target));
        }

        Source.Validate();
        if (!Enum.IsDefined(Reason))
        {
            throw new ArgumentOutOfRangeException(nameof(Reason));
        }
    }
}

/// <summary>Validated recovery actions selected by a convergence coordinator.</summary>
public abstract record StableConvergencePlan;

/// <summary>Replays a verified-off public Goal before capturing standing Standing.</summary>
public sealed record StableStandingPlan : StableConvergencePlan;

/// <summary>Commits or compensates one exact non-drag landing attempt.</summary>
public sealed record StableLandingPlan : StableConvergencePlan
{
    /// <summary>Initializes and validates a landing plan.</summary>
    /// <param name="landingAttemptKey">Authenticated in-progress landing namespace and identity.</param>
    /// <param name="landingPlan">Validated non-drag landing plan to commit or fail.</param>
    public StableLandingPlan(LandingAttemptKey landingAttemptKey, NonDragLandingPlan landingPlan)
    {
        // The key is checked before the null check on the plan, so a bad key is reported even when
        // the plan is also null.
        landingAttemptKey.Validate();
        ArgumentNullException.ThrowIfNull(landingPlan);
        LandingAttemptKey = landingAttemptKey;
        LandingPlan = landingPlan;
    }

    /// <summary>Authenticated in-progress landing namespace and identity.</summary>
    public LandingAttemptKey LandingAttemptKey { get; }

    /// <summary>Validated non-drag landing plan to commit or fail.</summary>
    public NonDragLandingPlan LandingPlan { get; }
}

/// <summary>Identifies the exact screen and factors used to project a grounding proof.</summary>
public readonly record struct StageGroundingProjectionContext
{
    /// <summary>Validates and stores canonical screen and scale context.</summary>
    /// <param name="screenIdentity">Canonical screen identity.</param>
    /// <param name="scaling">Effective projection multiplier.</param>
    public StageGroundingProjectionContext(string screenIdentity, double scaling)
    {
        // The check runs on the untrimmed input, and the stored identity is trimmed. A value like
        // " A " passes and is stored as "A", while a whitespace-only value fails before Trim is
        // called.
        Validate(screenIdentity, scaling);
        ScreenIdentity = screenIdentity.Trim();
        Scaling = scaling;
    }

    /// <summary>Canonical screen identity.</summary>
    public string ScreenIdentity { get; }

    /// <summary>Effective projection multiplier.</summary>
    public double Scaling { get; }

    /// <summary>Validates the context independently of auxiliary proof facts.</summary>
    public void Validate()
    {
        // This rechecks the stored values, which matters for a default instance whose
        // ScreenIdentity is null.
        Validate(ScreenIdentity, Scaling);
    }

    private static void Validate(string screenIdentity, double scaling)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(screenIdentity);
        // Using IsFinite rejects NaN and both infinities, and the second test rejects 0 and
        // negative values. For example, 1.5 passes and 0 or NaN throw.
        if (!double.IsFinite(scaling) || scaling <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(scaling));
        }
    }
}
