/*
 * Reads and writes `CharacterPettingSettings` as a JSON object of four float fields. `Read` never
 * throws on bad shapes: null, arrays and other non-object tokens all give `Default`. Inside an
 * object, each field that is missing, non-numeric or not finite falls back to its own default.
 * Both directions call `Normalize` and honour the serializer's naming policy.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Characters.Models;

public sealed class CharacterPettingSettingsJsonConverter : JsonConverter<CharacterPettingSettings>
{
    /// <summary>
    /// With this set, `Read` also receives JSON null tokens and `Write` also receives null values;
    /// otherwise the serializer would handle null itself and give a null settings object.
    /// </summary>
    public override bool HandleNull => true;

    public override CharacterPettingSettings Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return CharacterPettingSettings.Default;
        }

        if (reader.TokenType != JsonTokenType.StartObject)
        {
            // An array must be skipped to its matching end token so the reader ends on this
            // value's last token. Scalars are already a single token and need no skip.
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                reader.Skip();
            }
            return CharacterPettingSettings.Default;
        }

        // Consumes the whole object and leaves the reader on its closing brace. Unknown properties
        // are ignored.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // Each field is resolved on its own. For example, `{"WidthMeters":"0.3"}` gives X 0, Y
        // 0.10, width 0.28 (a string, so the fallback is used) and height 0.13.
        return new CharacterPettingSettings(
            ReadFiniteNumber(root, nameof(CharacterPettingSettings.CenterOffsetXMeters), 0f, options),
            ReadFiniteNumber(root, nameof(CharacterPettingSettings.CenterOffsetYMeters), 0.10f, options),
            ReadFiniteNumber(root, nameof(CharacterPettingSettings.WidthMeters), 0.28f, options),
            ReadFiniteNumber(root, nameof(CharacterPettingSettings.HeightMeters), 0.13f, options))
            .Normalize();
    }

    public override void Write(
        Utf8JsonWriter writer,
        CharacterPettingSettings value,
        JsonSerializerOptions options)
    {
        // A null value is written as the normalized `Default`, never as JSON null.
        var normalized = (value ?? CharacterPettingSettings.Default).Normalize();
        writer.WriteStartObject();
        WriteNumber(writer, nameof(CharacterPettingSettings.CenterOffsetXMeters), normalized.CenterOffsetXMeters, options);
        WriteNumber(writer, nameof(CharacterPettingSettings.CenterOffsetYMeters), normalized.CenterOffsetYMeters, options);
        WriteNumber(writer, nameof(CharacterPettingSettings.WidthMeters), normalized.WidthMeters, options);
        WriteNumber(writer, nameof(CharacterPettingSettings.HeightMeters), normalized.HeightMeters, options);
        writer.WriteEndObject();
    }

    private static float ReadFiniteNumber(
        JsonElement root,
        string propertyName,
        float fallback,
        JsonSerializerOptions options)
    {
        // The `IsFinite` check means any value that does not come out as a finite float takes the
        // fallback instead of reaching `Normalize`.
        if (TryGetProperty(root, propertyName, options, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetSingle(out var value)
            && float.IsFinite(value))
        {
            return value;
        }

        return fallback;
    }

    private static bool TryGetProperty(
        JsonElement root,
        string propertyName,
        JsonSerializerOptions options,
        out JsonElement value)
    {
        // With a camelCase policy, "WidthMeters" becomes "widthMeters". Either that name or the
        // raw C# name matches, so JSON written under a different policy still reads back.
        var convertedName = options.PropertyNamingPolicy?.ConvertName(propertyName) ?? propertyName;
        var comparison = options.PropertyNameCaseInsensitive
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // Properties are checked in document order, so if a name appears twice, the first match
        // wins.
        foreach (var property in root.EnumerateObject())
        {
            if (!string.Equals(property.Name, convertedName, comparison)
                && !string.Equals(property.Name, propertyName, comparison))
            {
                continue;
            }

            value = property.Value;
            return true;
        }

        value = default;
        return false;
    }

    private static void WriteNumber(
        Utf8JsonWriter writer,
        string propertyName,
        float value,
        JsonSerializerOptions options)
    {
        // Only the policy-converted name is written, so output follows the caller's naming even
        // though `Read` accepts both forms.
        writer.WriteNumber(
            options.PropertyNamingPolicy?.ConvertName(propertyName) ?? propertyName,
            value);
    }
}
