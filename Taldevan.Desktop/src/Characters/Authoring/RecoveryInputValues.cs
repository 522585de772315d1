/*
 * Snapshots named public properties of an object by reflection into JSON elements keyed by exact
 * name, and writes them back. Capture and Restore given the same names round-trip each value
 * through its declared property type.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace Taldevan.Desktop.Features.Characters.Authoring;

/// <summary>
/// 入力プロパティの値を名前ごとに JSON として一時退避し、後で復元するための共有変換です。
/// </summary>
public static class RecoveryInputValues
{
    public static Dictionary<string, JsonElement> Capture(object source, params string[] names)
    {
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            // A name with no matching property throws. A duplicate name simply overwrites the same
            // entry.
            var property = source.GetType().GetProperty(name) ?? throw new InvalidOperationException($"退避対象の入力が見つかりません: {name}");
            // Serializing by the declared type rather than the runtime type keeps the JSON shape
            // aligned with what Restore deserializes.
            values[name] = JsonSerializer.SerializeToElement(property.GetValue(source), property.PropertyType);
        }
        return values;
    }

    public static void Restore(object target, IReadOnlyDictionary<string, JsonElement> values, params string[] names)
    {
        foreach (var name in names)
        {
            // Names absent from the dictionary are skipped, but a present name with no matching
            // property throws.
            if (values.TryGetValue(name, out var value))
            {
                var property = target.GetType().GetProperty(name) ?? throw new InvalidOperationException($"復元対象の入力が見つかりません: {name}");
                property.SetValue(target, JsonSerializer.Deserialize(value, property.PropertyType));
            }
        }
    }
}
