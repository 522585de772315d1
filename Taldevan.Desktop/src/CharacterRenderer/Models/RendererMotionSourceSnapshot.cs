/*
 * Captures a character's motion directory and motion assignments as a value detached from the
 * caller's objects. The constructor normalizes the directory and deep-copies each assignment, and
 * ContentEquals compares character ID, directory and assignments.
 */
using System.Collections.Immutable;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public sealed class RendererMotionSourceSnapshot
{
    /// <summary>
    /// Windows compares directories ignoring case and other systems compare them case-sensitively,
    /// so "C:\Motions" and "c:\motions" match only on Windows.
    /// </summary>
    private static readonly StringComparer DirectoryPathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    public RendererMotionSourceSnapshot(
        string? characterId,
        string directoryPath,
        IEnumerable<MotionAssignmentSpec>? assignments)
    {
        if (characterId != null && string.IsNullOrWhiteSpace(characterId))
            throw new ArgumentException("Character ID must be null or non-empty.", nameof(characterId));
        if (string.IsNullOrWhiteSpace(directoryPath))
            throw new ArgumentException("Motion source directory must not be empty.", nameof(directoryPath));

        CharacterId = characterId;
        // A relative directory is made absolute against the current working directory when the
        // snapshot is built, not when it is compared.
        DirectoryPath = Path.GetFullPath(directoryPath.Trim());
        // A null list becomes empty, and a given list is copied at once.
        Assignments = assignments is null
            ? ImmutableArray<MotionAssignmentSpec>.Empty
            : assignments.Select(CloneAssignment).ToImmutableArray();
    }

    public string? CharacterId { get; }

    public string DirectoryPath { get; }

    public ImmutableArray<MotionAssignmentSpec> Assignments { get; }

    public bool ContentEquals(RendererMotionSourceSnapshot other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Assignments must match pairwise in the same order under MotionAssignmentSpec's own
        // equality, so a reordered list counts as different.
        return string.Equals(CharacterId, other.CharacterId, StringComparison.Ordinal)
               && DirectoryPathComparer.Equals(DirectoryPath, other.DirectoryPath)
               && Assignments.SequenceEqual(other.Assignments);
    }

    /// <summary>
    /// Rebuilds the spec, asset reference and any override as new objects. A null assignment or
    /// asset throws, and a null override stays null.
    /// </summary>
    private static MotionAssignmentSpec CloneAssignment(MotionAssignmentSpec assignment)
    {
        ArgumentNullException.ThrowIfNull(assignment);
        var asset = assignment.Asset;
        ArgumentNullException.ThrowIfNull(asset);
        var policyOverride = assignment.PolicyOverride;

        return new MotionAssignmentSpec(
            assignment.Target,
            assignment.Kind,
            new MotionAssetRef(
                asset.Source,
                asset.Id,
                asset.Path,
                asset.AssetId,
                asset.MotionId,
                asset.ProductId,
                asset.ReleaseId,
                asset.ItemId),
            policyOverride == null
                ? null
                : new MotionPlaybackPolicyOverride(
                    policyOverride.Loop,
                    policyOverride.Speed,
                    policyOverride.FadeSeconds,
                    policyOverride.GroundingOffsetMeters));
    }
}
