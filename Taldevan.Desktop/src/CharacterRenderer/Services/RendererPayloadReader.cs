/*
 * Extension readers that take one named property from a JSON element without throwing for a
 * missing or mistyped value. String reads fall back to a caller-supplied value. Number and boolean
 * reads fall back to zero or false. The bounded readers also limit the value to a range.
 */
using System.Text.Json;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

internal static class RendererPayloadReader
{
    /// <summary>
    /// A property that is absent or not a JSON string yields the fallback, so a JSON null also
    /// gives the fallback.
    /// </summary>
    public static string GetString(this JsonElement element, string propertyName, string fallback)
    {
        if (!element.TryGetProperty(propertyName, out var property) ||
            property.ValueKind != JsonValueKind.String)
        {
            return fallback;
        }

        return property.GetString() ?? fallback;
    }

    public static int GetInt32(this JsonElement element, string propertyName)
    {
        // A fractional number or one outside the int range fails TryGetInt32, so 3.5 and
        // 3000000000 both read as 0, the same as a real 0.
        if (!element.TryGetProperty(propertyName, out var property) ||
            property.ValueKind != JsonValueKind.Number ||
            !property.TryGetInt32(out var value))
        {
            return 0;
        }

        return value;
    }

    public static bool GetBoolean(this JsonElement element, string propertyName)
    {
        var hasBoolean = element.TryGetProperty(propertyName, out var property);
        if (hasBoolean)
        {
            // The kind is checked first because JsonElement.GetBoolean throws for any kind other
            // than True or False.
            hasBoolean = property.ValueKind is JsonValueKind.True or JsonValueKind.False;
        }

        return hasBoolean && property.GetBoolean();
    }

    public static long GetInt64OrDefault(this JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property) ||
            property.ValueKind != JsonValueKind.Number ||
            !property.TryGetInt64(out var value))
        {
            return 0L;
        }

        return value;
    }

    public static float GetSingleOrDefault(this JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property) ||
            property.ValueKind != JsonValueKind.Number ||
            !property.TryGetSingle(out var value))
        {
            return 0f;
        }

        return value;
    }

    public static int GetBoundedInt32(this JsonElement element, string propertyName, int minimum, int maximum)
    {
        if (!element.TryGetProperty(propertyName, out var property) ||
            property.ValueKind != JsonValueKind.Number ||
            !property.TryGetInt32(out var value))
        {
            return 0;
        }

        // Values above the maximum are clamped down, but values below the minimum become 0 rather
        // than the minimum. For example, with minimum 1 and maximum 10, 15 gives 10, 5 gives 5,
        // and -3 gives 0.
        if (value >= minimum)
        {
            return Math.Min(value, maximum);
        }

        return 0;
    }

    public static double GetBoundedDouble(this JsonElement element, string propertyName, double minimum, double maximum)
    {
        if (!element.TryGetProperty(propertyName, out var property) ||
            property.ValueKind != JsonValueKind.Number ||
            !property.TryGetDouble(out var value) ||
            !double.IsFinite(value))
        {
            // Any number that parses clamps to the nearest bound. Only a missing, non-numeric or
            // non-finite value gives 0, which may lie outside the range.
            return 0d;
        }

        return Math.Clamp(value, minimum, maximum);
    }
}
