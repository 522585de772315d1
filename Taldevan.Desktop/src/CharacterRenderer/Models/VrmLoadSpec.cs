/*
 * Describes which VRM file to load and the expression overrides to apply to it, as immutable
 * snapshots. FromExpressionMap turns a character's expression map into nested override and binding
 * snapshots, replacing missing lists with empty ones. ContentEquals compares two specs field by
 * field down to each binding, in order.
 */
using System.Collections.Immutable;
using Taldevan.Desktop.Features.Characters.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public readonly record struct VrmExpressionBlendShapeBindingSnapshot
{
    public VrmExpressionBlendShapeBindingSnapshot(
        string relativePath,
        int index,
        string blendShapeName,
        float weight)
    {
        // Null strings become empty, so binding equality never has to handle null.
        RelativePath = relativePath ?? string.Empty;
        Index = index;
        BlendShapeName = blendShapeName ?? string.Empty;
        Weight = weight;
    }

    public string RelativePath { get; }

    public int Index { get; }

    public string BlendShapeName { get; }

    public float Weight { get; }
}

public sealed class VrmExpressionOverrideSnapshot
{
    public VrmExpressionOverrideSnapshot(
        string preset,
        string? customName,
        string overrideBlink,
        IEnumerable<VrmExpressionBlendShapeBindingSnapshot>? blendShapeBindings)
    {
        // Preset and OverrideBlink fall back to empty strings while CustomName keeps null, so a
        // null and an empty custom name count as different in ContentEquals.
        Preset = preset ?? string.Empty;
        CustomName = customName;
        OverrideBlink = overrideBlink ?? string.Empty;
        BlendShapeBindings = blendShapeBindings is null
            ? ImmutableArray<VrmExpressionBlendShapeBindingSnapshot>.Empty
            : blendShapeBindings.ToImmutableArray();
    }

    public string Preset { get; }

    public string? CustomName { get; }

    public string OverrideBlink { get; }

    public ImmutableArray<VrmExpressionBlendShapeBindingSnapshot> BlendShapeBindings { get; }

    public bool ContentEquals(VrmExpressionOverrideSnapshot other)
    {
        ArgumentNullException.ThrowIfNull(other);

        // Bindings compare by the record struct's value equality over path, index, name and
        // weight, element by element in order.
        return string.Equals(Preset, other.Preset, StringComparison.Ordinal)
               && string.Equals(CustomName, other.CustomName, StringComparison.Ordinal)
               && string.Equals(OverrideBlink, other.OverrideBlink, StringComparison.Ordinal)
               && BlendShapeBindings.SequenceEqual(other.BlendShapeBindings);
    }
}

/// <summary>
/// Resolved VRM source together with read-only snapshots of its expression overrides.
/// </summary>
public sealed class VrmLoadSpec
{
    public VrmLoadSpec(
        string resolvedSourcePathOrUri,
        string fileName,
        IEnumerable<VrmExpressionOverrideSnapshot>? expressionOverridesSnapshot)
    {
        // Only emptiness is checked here; the source is not checked to exist or to be a path or
        // URI.
        if (string.IsNullOrWhiteSpace(resolvedSourcePathOrUri))
            throw new ArgumentException("Resolved VRM source must not be empty.", nameof(resolvedSourcePathOrUri));
        if (string.IsNullOrWhiteSpace(fileName))
            throw new ArgumentException("VRM file name must not be empty.", nameof(fileName));

        ResolvedSourcePathOrUri = resolvedSourcePathOrUri;
        FileName = fileName;
        ExpressionOverridesSnapshot = expressionOverridesSnapshot is null
            ? ImmutableArray<VrmExpressionOverrideSnapshot>.Empty
            : expressionOverridesSnapshot.ToImmutableArray();
    }

    public string ResolvedSourcePathOrUri { get; }

    public string FileName { get; }

    public ImmutableArray<VrmExpressionOverrideSnapshot> ExpressionOverridesSnapshot { get; }

    public bool ContentEquals(VrmLoadSpec other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // The length check comes first because Zip stops at the shorter sequence. Without it, a
        // spec with two overrides would equal one with three whose first two match.
        return string.Equals(ResolvedSourcePathOrUri, other.ResolvedSourcePathOrUri, StringComparison.Ordinal)
               && string.Equals(FileName, other.FileName, StringComparison.Ordinal)
               && ExpressionOverridesSnapshot.Length == other.ExpressionOverridesSnapshot.Length
               && ExpressionOverridesSnapshot.Zip(other.ExpressionOverridesSnapshot)
                   .All(pair => pair.First.ContentEquals(pair.Second));
    }

    public static VrmLoadSpec FromExpressionMap(
        string resolvedSourcePathOrUri,
        string fileName,
        CharacterExpressionMap? expressionMap)
    {
        // A null map or null expression list yields an empty collection. An expression with null
        // bindings passes null, which the override constructor turns into an empty array, and the
        // lazy Select sequences are materialized by those constructors.
        var expressionOverrides = expressionMap?.Expressions?.Select(expression =>
            new VrmExpressionOverrideSnapshot(
                expression.Preset,
                expression.CustomName,
                expression.OverrideBlink,
                expression.BlendShapeBindings?.Select(binding =>
                    new VrmExpressionBlendShapeBindingSnapshot(
                        binding.RelativePath,
                        binding.Index,
                        binding.BlendShapeName,
                        binding.Weight)))) ?? [];

        return new VrmLoadSpec(resolvedSourcePathOrUri, fileName, expressionOverrides);
    }
}
