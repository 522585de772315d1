/*
 * Computes a lowercase hex SHA-256 fingerprint of a list of motion assignments. Assignments are
 * grouped by trimmed, lowercased target, the groups are sorted ordinally, and each assignment
 * becomes a canonical record carrying its position within its group before the array is serialized
 * with web JSON defaults and hashed. Reordering assignments with different targets therefore keeps
 * the hash, while reordering ones that share a target changes it.
 */
namespace Taldevan.Desktop.Features.Motion.Services;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using Taldevan.Desktop.Features.Motion.Models;

public static class MotionAssignmentFingerprint
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static string Compute(IReadOnlyList<MotionAssignmentSpec> assignments)
    {
        // A null list hashes as the empty array; GroupBy keeps source order inside each group,
        // which the index passed to From relies on.
        var canonical = (assignments ?? [])
            .GroupBy(GetNormalizedTarget, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .SelectMany(group => group.Select(CanonicalMotionAssignment.From))
            .ToArray();
        var json = JsonSerializer.Serialize(canonical, JsonOptions);
        // Always 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }

    private static string GetNormalizedTarget(MotionAssignmentSpec assignment)
    {
        // A null list element throws here, during grouping, before any record is built.
        ArgumentNullException.ThrowIfNull(assignment);
        return NormalizeIdentityPart(assignment.Target);
    }

    private static string NormalizeIdentityPart(string? value) => value?.Trim().ToLowerInvariant() ?? string.Empty;

    /// <summary>
    /// Property names and order set the serialized JSON, so changing them changes every
    /// fingerprint.
    /// </summary>
    private sealed record CanonicalMotionAssignment(
        int OrderWithinTarget,
        string Target,
        string Kind,
        string? AssetIdentity,
        bool? Loop,
        float? Speed,
        float? FadeSeconds,
        double? GroundingOffsetMeters)
    {
        public static CanonicalMotionAssignment From(MotionAssignmentSpec assignment, int order)
        {
            ArgumentNullException.ThrowIfNull(assignment);
            // A missing asset throws instead of being hashed as an absent identity.
            var asset = assignment.Asset ?? throw new ArgumentException("Motion assignment asset must not be null.", nameof(assignment));
            var policyOverride = assignment.PolicyOverride;

            return new CanonicalMotionAssignment(
                order,
                NormalizeIdentityPart(assignment.Target),
                assignment.Kind.ToString(),
                MotionAssetIdentity.Create(asset)?.ToString(),
                policyOverride?.Loop,
                policyOverride?.Speed,
                policyOverride?.FadeSeconds,
                policyOverride?.GroundingOffsetMeters);
        }
    }
}
