/*
 * Keeps one sit surface per observed screen and publishes an immutable snapshot of them, ordered
 * by ordinal screen identity. Writers are serialized by a lock, while readers take the volatile
 * state reference without locking. A different screen set, a changed opaque identity or a
 * reinitialize bumps the topology generation and the set revision, and rebuilds every screen with
 * geometry revision 1. Otherwise only screens whose geometry differs get their own revision
 * bumped. An update that changes nothing returns false and keeps the published snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

public sealed class WorkAreaSitSurfaceProvider : ISitSurfaceProvider
{
    private readonly object _updateGate = new();
    private volatile ProviderState _state = ProviderState.Empty;

    public SurfaceSetRevision SurfaceSetRevision => CaptureSnapshot().SurfaceSetRevision;
    public IReadOnlyList<SitSurfaceSnapshot> CurrentSurfaces => CaptureSnapshot().Surfaces;

    public SitSurfaceProviderSnapshot CaptureSnapshot()
    {
        // Each call reads the state once; a caller that needs a matching revision and surface list
        // should read both from one returned snapshot rather than from the two properties.
        return _state.PublishedSnapshot;
    }

    public bool Update(IEnumerable<WorkAreaScreenObservation> observations)
    {
        ArgumentNullException.ThrowIfNull(observations);
        // Public observations are wrapped through ResolvedWorkAreaScreenObservation.Unavailable
        // before taking the shared path.
        return UpdateCore(observations.Select(ResolvedWorkAreaScreenObservation.Unavailable), providerReinitialized: false);
    }

    public bool Reinitialize(IEnumerable<WorkAreaScreenObservation> observations)
    {
        ArgumentNullException.ThrowIfNull(observations);
        return UpdateCore(observations.Select(ResolvedWorkAreaScreenObservation.Unavailable), providerReinitialized: true);
    }

    internal bool Update(IEnumerable<ResolvedWorkAreaScreenObservation> observations)
    {
        return UpdateCore(observations, providerReinitialized: false);
    }

    internal bool Reinitialize(IEnumerable<ResolvedWorkAreaScreenObservation> observations)
    {
        return UpdateCore(observations, providerReinitialized: true);
    }

    private bool UpdateCore(IEnumerable<ResolvedWorkAreaScreenObservation> observations, bool providerReinitialized)
    {
        ArgumentNullException.ThrowIfNull(observations);
        // A duplicate ScreenIdentity makes ToDictionary throw here, before the lock, so the state
        // is left untouched.
        var observed = observations.ToDictionary(
            observation => observation.ScreenIdentity,
            StringComparer.Ordinal);

        lock (_updateGate)
        {
            return UpdateCoreLocked(observed, providerReinitialized);
        }
    }

    private bool UpdateCoreLocked(
        IReadOnlyDictionary<string, ResolvedWorkAreaScreenObservation> observed,
        bool providerReinitialized)
    {
        var current = _state;
        // On the first update with an empty list, the counts are both zero and nothing changes, so
        // false is returned.
        var topologyChanged = providerReinitialized || HasTopologyChanged(current.Screens, observed);
        var generation = current.ScreenTopologyGeneration;
        var setRevision = current.SurfaceSetRevision;
        Dictionary<string, TrackedScreen> nextScreens;

        if (topologyChanged)
        {
            generation = NextRevision(generation, "WorkArea screen topology generation");
            setRevision = NextRevision(setRevision, "WorkArea surface set revision");
            nextScreens = observed.ToDictionary(
                pair => pair.Key,
                pair => TrackedScreen.Create(pair.Value, generation, geometryRevision: 1),
                StringComparer.Ordinal);
        }
        else
        {
            // Copying the current map keeps the records, identities and revisions of screens that
            // did not move.
            nextScreens = new Dictionary<string, TrackedScreen>(current.Screens, StringComparer.Ordinal);
            var geometryChanged = false;
            foreach (var (key, resolvedObservation) in observed)
            {
                // The indexer cannot miss here, because HasTopologyChanged found equal counts and
                // every observed key present, so the key sets match.
                var previous = current.Screens[key];
                if (previous.HasSameGeometry(resolvedObservation))
                {
                    continue;
                }

                // For example, with two screens where one is resized, the generation and set
                // revision stay the same and that screen's geometry revision goes from 1 to 2.
                var geometryRevision = NextRevision(previous.GeometryRevision, "WorkArea geometry revision");
                nextScreens[key] = previous.WithGeometry(resolvedObservation, geometryRevision);
                geometryChanged = true;
            }

            if (!geometryChanged)
            {
                return false;
            }
        }

        // The new snapshot still carries the old set revision after a geometry-only change; only
        // the per-screen revisions show the change.
        var surfaces = BuildSnapshots(nextScreens);
        // One reference write to the volatile field lets readers see either the whole old state or
        // the whole new one.
        _state = new ProviderState(
            nextScreens,
            generation,
            setRevision,
            new SitSurfaceProviderSnapshot(new SurfaceSetRevision(setRevision), surfaces));
        return true;
    }

    private static bool HasTopologyChanged(
        IReadOnlyDictionary<string, TrackedScreen> currentScreens,
        IReadOnlyDictionary<string, ResolvedWorkAreaScreenObservation> observed)
    {
        // Unequal counts are enough, so the per-key loop only runs when the sizes match.
        if (currentScreens.Count != observed.Count)
        {
            return true;
        }

        foreach (var (key, resolvedObservation) in observed)
        {
            // The same screen key with a different opaque identity counts as a topology change,
            // not a geometry change.
            if (!currentScreens.TryGetValue(key, out var current) ||
                !string.Equals(
                    current.Observation.OpaqueIdentity,
                    resolvedObservation.Observation.OpaqueIdentity,
                    StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static IReadOnlyList<SitSurfaceSnapshot> BuildSnapshots(
        IReadOnlyDictionary<string, TrackedScreen> screens)
    {
        return screens.Values
            .OrderBy(screen => screen.Observation.ScreenIdentity, StringComparer.Ordinal)
            .Select(screen => screen.ToSnapshot())
            .ToArray()
            .AsReadOnly();
    }

    private static long NextRevision(long value, string name)
    {
        // NextRevision throws before the state is replaced, so an exhausted counter leaves the
        // published snapshot as it was.
        if (value >= long.MaxValue)
        {
            throw new InvalidOperationException($"{name} is exhausted.");
        }

        return value + 1L;
    }

    private sealed class ProviderState
    {
        /// <summary>
        /// All counters start at 0, so the first topology change produces generation 1 and set
        /// revision 1.
        /// </summary>
        public static ProviderState Empty { get; } = new(
            new Dictionary<string, TrackedScreen>(StringComparer.Ordinal),
            screenTopologyGeneration: 0,
            surfaceSetRevision: 0,
            new SitSurfaceProviderSnapshot(
                new SurfaceSetRevision(0),
                Array.Empty<SitSurfaceSnapshot>()));

        public ProviderState(
            IReadOnlyDictionary<string, TrackedScreen> screens,
            long screenTopologyGeneration,
            long surfaceSetRevision,
            SitSurfaceProviderSnapshot publishedSnapshot)
        {
            Screens = screens;
            ScreenTopologyGeneration = screenTopologyGeneration;
            SurfaceSetRevision = surfaceSetRevision;
            PublishedSnapshot = publishedSnapshot;
        }

        public IReadOnlyDictionary<string, TrackedScreen> Screens { get; }
        public long ScreenTopologyGeneration { get; }
        public long SurfaceSetRevision { get; }
        public SitSurfaceProviderSnapshot PublishedSnapshot { get; }
    }

    private sealed record TrackedScreen(
        ResolvedWorkAreaScreenObservation ResolvedObservation,
        SurfaceIdentity.WorkArea Identity,
        long GeometryRevision)
    {
        public WorkAreaScreenObservation Observation => ResolvedObservation.Observation;

        public static TrackedScreen Create(
            ResolvedWorkAreaScreenObservation observation,
            long topologyGeneration,
            long geometryRevision)
        {
            return new TrackedScreen(
                observation,
                new SurfaceIdentity.WorkArea(observation.Observation.ScreenIdentity, topologyGeneration),
                geometryRevision);
        }

        public bool HasSameGeometry(ResolvedWorkAreaScreenObservation observation)
        {
            // The opaque identity is not compared here because the topology check has already
            // matched it.
            return Observation.Bounds == observation.Observation.Bounds &&
                Observation.WorkingArea == observation.Observation.WorkingArea &&
                Observation.Scaling.Equals(observation.Observation.Scaling) &&
                ResolvedObservation.RawInset == observation.RawInset;
        }

        public TrackedScreen WithGeometry(ResolvedWorkAreaScreenObservation observation, long geometryRevision)
        {
            // Identity is kept, so a geometry change does not change the surface identity or the
            // generation it carries.
            return this with
            {
                ResolvedObservation = observation,
                GeometryRevision = geometryRevision,
            };
        }

        public SitSurfaceSnapshot ToSnapshot()
        {
            // Edges are taken from the working area, not Bounds, and only bottom, left and right
            // go into the snapshot.
            var bounds = CheckedPixelRect.Create(Observation.WorkingArea, "WorkingArea");
            return new SitSurfaceSnapshot(
                Identity,
                GeometryRevision,
                Observation.ScreenIdentity,
                bounds.Bottom,
                bounds.Left,
                bounds.Right);
        }
    }
}
