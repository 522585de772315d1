/*
 * Reads and writes a character's expressions.json and normalizes the expression map on both paths.
 * Load treats a missing file as an empty map, and it reports read or parse failures through the
 * caller's warnings list instead of throwing. SaveAsync normalizes the map before overwriting the
 * file. Normalize drops blank presets, collapses duplicates by keeping the last entry, and removes
 * expressions whose bindings were all invalid.
 */
using System.Text.Json;

using Taldevan.Desktop.Features.Characters.Models;

namespace Taldevan.Desktop.Features.Characters.Services;

internal static class CharacterExpressionMapStore
{
    public static CharacterExpressionMap Load(
        string directory,
        JsonSerializerOptions jsonOptions,
        List<string> warnings)
    {
        var path = System.IO.Path.Combine(directory, "expressions.json");
        if (!System.IO.File.Exists(path))
            return CharacterExpressionMap.Empty;

        try
        {
            using var stream = System.IO.File.OpenRead(path);
            // Deserialize can return null, and Normalize turns that into
            // CharacterExpressionMap.Empty.
            return Normalize(JsonSerializer.Deserialize<CharacterExpressionMap>(stream, jsonOptions));
        }
        catch (Exception ex)
        {
            warnings.Add($"expressions.json を読み込めません: {path}: {ex.Message}");
            return CharacterExpressionMap.Empty;
        }
    }

    public static async Task SaveAsync(
        string directory,
        CharacterExpressionMap expressionMap,
        JsonSerializerOptions jsonOptions,
        CancellationToken cancellationToken)
    {
        var path = System.IO.Path.Combine(directory, "expressions.json");
        await using var stream = System.IO.File.Create(path);
        await JsonSerializer.SerializeAsync(stream, Normalize(expressionMap), jsonOptions, cancellationToken)
            .ConfigureAwait(false);
    }

    public static CharacterExpressionMap Normalize(CharacterExpressionMap map)
    {
        if (map?.Expressions is null || map.Expressions.Length == 0)
            return CharacterExpressionMap.Empty;

        // Duplicates are matched case-insensitively and the last one wins, so "Happy" followed by
        // "happy" leaves only the second. Custom expressions are keyed by their name, so customs
        // "A" and "B" both stay.
        var expressions = map.Expressions
            .Where(expression => !string.IsNullOrWhiteSpace(expression.Preset))
            .GroupBy(expression => BuildExpressionKey(expression.Preset, expression.CustomName), StringComparer.OrdinalIgnoreCase)
            .Select(group => NormalizeExpressionDefinition(group.Last()))
            .OfType<CharacterExpressionDefinition>()
            .ToArray();

        return expressions.Length == 0
            ? CharacterExpressionMap.Empty
            : new CharacterExpressionMap(2, expressions);
    }

    private static CharacterExpressionDefinition NormalizeExpressionDefinition(
        CharacterExpressionDefinition expression)
    {
        var originalBindings = expression.BlendShapeBindings ?? [];
        var bindings = originalBindings
            .Where(binding => binding is not null && binding.Index >= 0)
            .GroupBy(
                binding => $"{binding.RelativePath ?? string.Empty}\u001F{binding.Index}",
                StringComparer.Ordinal)
            .Select(group => NormalizeExpressionBinding(group.Last()))
            .ToArray();

        // An expression that starts with no bindings is kept, but one whose bindings were all null
        // or had a negative index is dropped.
        if (originalBindings.Length > 0 && bindings.Length == 0)
            return null!;

        return new CharacterExpressionDefinition(
            expression.Preset.Trim(),
            string.IsNullOrWhiteSpace(expression.CustomName) ? null : expression.CustomName.Trim(),
            NormalizeOverrideBlink(expression.OverrideBlink),
            bindings,
            NormalizeMotionCue(expression.MotionCue));
    }

    private static CharacterExpressionBlendShapeBinding NormalizeExpressionBinding(
        CharacterExpressionBlendShapeBinding binding)
    {
        return new CharacterExpressionBlendShapeBinding(
            binding.RelativePath?.Trim() ?? string.Empty,
            Math.Max(0, binding.Index),
            binding.BlendShapeName?.Trim() ?? string.Empty,
            Math.Clamp(binding.Weight, 0f, 1f));
    }

    /// <summary>
    /// Any value other than "block" or "blend", compared after trimming and ignoring case, becomes
    /// "none"; this includes null.
    /// </summary>
    private static string NormalizeOverrideBlink(string value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "block" => "block",
            "blend" => "blend",
            _ => "none"
        };

    private static string NormalizeMotionCue(string value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string BuildExpressionKey(string preset, string customName) =>
        string.Equals(preset, "custom", StringComparison.OrdinalIgnoreCase)
            ? "custom:" + (customName ?? string.Empty)
            : preset;
}
