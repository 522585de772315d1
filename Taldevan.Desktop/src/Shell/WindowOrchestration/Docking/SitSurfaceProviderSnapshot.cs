/*
 * Pairs a surface set revision with the sit surfaces listed for it.
 */
using System.Collections.Immutable;
namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
public sealed record SitSurfaceProviderSnapshot(SurfaceSetRevision SurfaceSetRevision, IReadOnlyList<SitSurfaceSnapshot> Surfaces);
