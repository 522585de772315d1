/*
 * Turns a motion set's items into motion assignments, either replacing every assignment or only
 * filling targets that are not yet assigned. Apply first refuses any set that has unavailable
 * items. BuildAssignments then orders and validates the items, recording a warning for each one it
 * skips. FillEmptyOnly merges the result with the current assignments, and
 * EnrichCatalogAssignments rewrites catalog assets with motion names and cache paths. The result
 * carries metadata that includes a fingerprint of the final assignments.
 */
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

public static class MotionSetApplier
{
    public static MotionSetApplyResult Apply(
        DesktopMotionSetDetails motionSet,
        IReadOnlyList<MotionAssignmentSpec>? currentAssignments,
        MotionSetApplyMode mode,
        DateTimeOffset? appliedAt = null,
        Func<Guid, string>? buildCachePath = null)
    {
        ArgumentNullException.ThrowIfNull(motionSet);
        // Takes the larger of the reported count and the count of items that are unavailable or
        // have no motion, so either source alone blocks the apply; null Items counts as empty.
        var unavailableItemCount = Math.Max(
            motionSet.UnavailableItemCount,
            (motionSet.Items ?? []).Count(item => !item.IsAvailable || item.Motion == null));

        if (unavailableItemCount > 0)
        {
            throw new MotionSetUnavailableItemsException(unavailableItemCount);
        }

        var warnings = new List<string>();
        var resolvedAssignments = BuildAssignments(motionSet, warnings).ToArray();
        // Any mode other than FillEmptyOnly behaves like ReplaceAll.
        MotionAssignmentSpec[] resultAssignments = mode switch
        {
            MotionSetApplyMode.ReplaceAll => resolvedAssignments,
            MotionSetApplyMode.FillEmptyOnly => FillEmptyOnly(currentAssignments, resolvedAssignments),
            _ => resolvedAssignments
        };

        // Enrichment runs after the merge, so in FillEmptyOnly mode the kept current catalog
        // assignments are renamed and repathed as well.
        resultAssignments = EnrichCatalogAssignments(resultAssignments, motionSet, buildCachePath);

        // A revision of zero or less is stored as null, and the fingerprint covers the enriched
        // names and paths.
        var metadata = new AppliedMotionSetMetadata(
            motionSet.Id,
            motionSet.Name,
            appliedAt ?? DateTimeOffset.UtcNow,
            motionSet.Revision > 0 ? motionSet.Revision : null,
            MotionAssignmentFingerprint.Compute(resultAssignments));

        return new MotionSetApplyResult(resultAssignments, metadata, warnings);
    }

    private static MotionAssignmentSpec[] EnrichCatalogAssignments(
        IReadOnlyList<MotionAssignmentSpec> assignments,
        DesktopMotionSetDetails motionSet,
        Func<Guid, string>? buildCachePath)
    {
        // When several items share a MotionId, the first item's motion name wins, because GroupBy
        // keeps source order.
        var namesByMotionId = (motionSet.Items ?? Array.Empty<DesktopMotionSetItem>())
            .Where(item => item.Motion != null)
            .GroupBy(item => item.MotionId)
            .ToDictionary(group => group.Key, group => group.First().Motion!.Name);

        return assignments
            .Select(assignment =>
            {
                if (!string.Equals(assignment.Asset.Source, "catalog", StringComparison.OrdinalIgnoreCase) ||
                    !assignment.Asset.MotionId.HasValue)
                {
                    return assignment;
                }

                var motionId = assignment.Asset.MotionId.Value;
                var hasName = namesByMotionId.TryGetValue(motionId, out var name);
                if (!hasName && buildCachePath == null)
                {
                    return assignment;
                }

                // Id takes the motion name only when one was found; Path falls back to the
                // existing path when there is no builder or it returns null.
                return assignment with
                {
                    Asset = assignment.Asset with
                    {
                        Id = hasName ? name! : assignment.Asset.Id,
                        Path = buildCachePath?.Invoke(motionId) ?? assignment.Asset.Path
                    }
                };
            })
            .ToArray();
    }

    private static IEnumerable<MotionAssignmentSpec> BuildAssignments(
        DesktopMotionSetDetails motionSet,
        List<string> warnings)
    {
        // Sorting by SortOrder, then by target key ignoring case, then by MotionId gives a fixed
        // order to the result and its fingerprint.
        foreach (var item in (motionSet.Items ?? [])
                     .OrderBy(item => item.SortOrder)
                     .ThenBy(item => item.TargetMotionKey, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(item => item.MotionId))
        {
            if (string.IsNullOrWhiteSpace(item.TargetMotionKey))
            {
                warnings.Add("empty motion set target skipped");
                continue;
            }

            var key = new MotionStateKey(item.TargetMotionKey);
            if (!MotionStateCatalog.TryGet(key, out var definition))
            {
                warnings.Add("unknown motion set target skipped: " + item.TargetMotionKey);
                continue;
            }

            // item.Motion is non-null here because Apply has already thrown for items without a
            // motion; the fade stays null when unset.
            yield return MotionCatalogAssignmentFactory.Create(
                key.Value,
                definition.Kind,
                item.Motion!,
                item.FadeSeconds.HasValue ? (float)item.FadeSeconds.Value : null);
        }
    }

    private static MotionAssignmentSpec[] FillEmptyOnly(
        IReadOnlyList<MotionAssignmentSpec>? currentAssignments,
        IReadOnlyList<MotionAssignmentSpec> additions)
    {
        var current = currentAssignments?.ToArray() ?? Array.Empty<MotionAssignmentSpec>();
        // Targets are normalized through MotionStateKey and compared ignoring case; blank targets
        // do not count as occupied.
        var occupiedTargets = current
            .Where(assignment => !string.IsNullOrWhiteSpace(assignment.Target))
            .Select(assignment => new MotionStateKey(assignment.Target).Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var safeAdditions = additions
            .Where(assignment => !occupiedTargets.Contains(new MotionStateKey(assignment.Target).Value))
            .ToArray();

        // Current assignments keep their order and the additions are appended after them;
        // additions are not deduplicated among themselves.
        return current.Concat(safeAdditions).ToArray();
    }
}
