/*
 * Turns a character's motion assignments, or a stored motion set, into ordered set items plus
 * issues explaining what cannot be saved. Both Build paths lowercase and trim target keys, reject
 * unsupported targets, unusable motions, empty ids and repeated target/motion pairs, and add a
 * final issue when no item survives. Every issue they create is Blocking. The result reports
 * CanSave only with items and no blocking issue, and BuildRequests turns items into requests in
 * sort order.
 */
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Shared.BackendDesktop.Motions;

namespace Taldevan.Desktop.Features.Characters.Editor.Services;

public static class MotionSetDraftBuilder
{
    public static MotionSetDraftBuildResult Build(CharacterEditorDraftView draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        return Build(draft.BuildMotionAssignments());
    }

    /// <summary>
    /// A null list is treated as empty, and null entries are skipped with no issue. Every other
    /// rejected entry adds one issue and is left out, so one call can return both items and issues.
    /// </summary>
    public static MotionSetDraftBuildResult Build(
        IReadOnlyList<MotionAssignmentSpec> assignments)
    {
        var items = new List<MotionSetDraftItem>();
        var issues = new List<MotionSetDraftIssue>();
        // Keys use the normalized target, so " Idle" and "idle" with the same motion id count as
        // duplicates. The first occurrence is kept.
        var seen = new HashSet<(string Target, Guid MotionId)>();

        foreach (var assignment in assignments ?? Array.Empty<MotionAssignmentSpec>())
        {
            if (assignment is null)
            {
                continue;
            }

            var target = NormalizeTarget(assignment.Target);
            // The unknown_target issue reports the raw target as given, not the normalized one.
            if (!AssignableMotionStateKeys.IsSupported(target))
            {
                issues.Add(new MotionSetDraftIssue(
                    "unknown_target",
                    MotionSetDraftIssueSeverity.Blocking,
                    assignment.Target,
                    assignment.Asset?.Source,
                    "未対応のモーション状態が含まれています。"));
                continue;
            }

            var asset = assignment.Asset;
            // The source check ignores case and surrounding whitespace, so " Catalog " passes. A
            // null asset or null source is rejected.
            if (asset is null ||
                !string.Equals(asset.Source?.Trim(), "catalog", StringComparison.OrdinalIgnoreCase))
            {
                issues.Add(new MotionSetDraftIssue(
                    "unsupported_source",
                    MotionSetDraftIssueSeverity.Blocking,
                    target,
                    asset?.Source,
                    "カタログ以外のモーションはセットに保存できません。先に「自分のモーション」へアップロードしてください。"));
                continue;
            }

            if (asset.MotionId is not { } motionId || motionId == Guid.Empty)
            {
                issues.Add(new MotionSetDraftIssue(
                    "missing_motion_id",
                    MotionSetDraftIssueSeverity.Blocking,
                    target,
                    asset.Source,
                    "カタログモーションIDがないためセットに保存できません。"));
                continue;
            }

            if (!seen.Add((target, motionId)))
            {
                issues.Add(new MotionSetDraftIssue(
                    "duplicate_item",
                    MotionSetDraftIssueSeverity.Blocking,
                    target,
                    asset.Source,
                    "同じ状態に同じモーションが重複しています。"));
                continue;
            }

            // SortOrder is the count of items accepted so far, so it numbers accepted entries
            // only. Example: if the second of three assignments is rejected, the other two get 0
            // and 1.
            items.Add(new MotionSetDraftItem(
                motionId,
                target,
                items.Count,
                assignment.PolicyOverride?.FadeSeconds));
        }

        AddEmptyIssueIfNeeded(items, issues);

        return new MotionSetDraftBuildResult(items.ToArray(), issues.ToArray());
    }

    /// <summary>
    /// Items are processed by stored SortOrder, then by Id, which makes ties deterministic. The
    /// stored SortOrder values are then replaced by dense renumbering from 0. Every issue here
    /// names catalog as the source.
    /// </summary>
    public static MotionSetDraftBuildResult Build(DesktopMotionSetDetails source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var items = new List<MotionSetDraftItem>();
        var issues = new List<MotionSetDraftIssue>();
        var seen = new HashSet<(string Target, Guid MotionId)>();

        foreach (var item in (source.Items ?? Array.Empty<DesktopMotionSetItem>())
                 .OrderBy(value => value.SortOrder)
                 .ThenBy(value => value.Id))
        {
            var target = NormalizeTarget(item.TargetMotionKey);
            if (!AssignableMotionStateKeys.IsSupported(target))
            {
                issues.Add(new MotionSetDraftIssue(
                    "unknown_target",
                    MotionSetDraftIssueSeverity.Blocking,
                    item.TargetMotionKey,
                    "catalog",
                    "未対応のモーション状態が含まれています。"));
                continue;
            }

            // An item counts as unavailable when it is flagged so or when its motion data is
            // missing. The reason is appended to the message only when it is not blank.
            if (!item.IsAvailable || item.Motion is null)
            {
                issues.Add(new MotionSetDraftIssue(
                    "unavailable_motion",
                    MotionSetDraftIssueSeverity.Blocking,
                    target,
                    "catalog",
                    string.IsNullOrWhiteSpace(item.UnavailableReason)
                        ? "利用できないモーションが含まれています。"
                        : $"利用できないモーションが含まれています: {item.UnavailableReason}"));
                continue;
            }

            if (item.MotionId == Guid.Empty)
            {
                issues.Add(new MotionSetDraftIssue(
                    "missing_motion_id",
                    MotionSetDraftIssueSeverity.Blocking,
                    target,
                    "catalog",
                    "カタログモーションIDがないためセットに保存できません。"));
                continue;
            }

            if (!seen.Add((target, item.MotionId)))
            {
                issues.Add(new MotionSetDraftIssue(
                    "duplicate_item",
                    MotionSetDraftIssueSeverity.Blocking,
                    target,
                    "catalog",
                    "同じ状態に同じモーションが重複しています。"));
                continue;
            }

            items.Add(new MotionSetDraftItem(
                item.MotionId,
                target,
                items.Count,
                item.FadeSeconds));
        }

        AddEmptyIssueIfNeeded(items, issues);
        return new MotionSetDraftBuildResult(items.ToArray(), issues.ToArray());
    }

    /// <summary>
    /// Null becomes an empty string, so the support check and the duplicate set never receive null.
    /// </summary>
    private static string NormalizeTarget(string? value)
    {
        return value?.Trim().ToLowerInvariant() ?? string.Empty;
    }

    /// <summary>
    /// This runs after the loop, so when every entry was rejected the result carries this issue in
    /// addition to the per-entry ones.
    /// </summary>
    private static void AddEmptyIssueIfNeeded(
        IReadOnlyCollection<MotionSetDraftItem> items,
        ICollection<MotionSetDraftIssue> issues)
    {
        if (items.Count > 0)
        {
            return;
        }

        issues.Add(new MotionSetDraftIssue(
            "no_catalog_assignments",
            MotionSetDraftIssueSeverity.Blocking,
            null,
            null,
            "保存できるカタログモーションがありません。"));
    }
}

public sealed record MotionSetDraftItem(
    Guid MotionId,
    string TargetMotionKey,
    int SortOrder,
    double? FadeSeconds)
{
    /// <summary>
    /// SortOrder is not copied into the request; order is carried only by the sequence
    /// BuildRequests returns.
    /// </summary>
    public MotionSetItemRequest ToRequest()
    {
        return new MotionSetItemRequest(MotionId, TargetMotionKey, FadeSeconds);
    }
}

public sealed record MotionSetDraftIssue(
    string Code,
    MotionSetDraftIssueSeverity Severity,
    string? TargetMotionKey,
    string? Source,
    string Message);

public sealed record MotionSetDraftBuildResult(
    IReadOnlyList<MotionSetDraftItem> Items,
    IReadOnlyList<MotionSetDraftIssue> Issues)
{
    public bool HasBlockingIssues => Issues.Any(issue =>
        issue.Severity == MotionSetDraftIssueSeverity.Blocking);

    public bool CanSave => Items.Count > 0 && !HasBlockingIssues;

    public IReadOnlyList<MotionSetItemRequest> BuildRequests()
    {
        return Items
            .OrderBy(item => item.SortOrder)
            .Select(item => item.ToRequest())
            .ToArray();
    }
}
