/*
 * Describes a rectangular petting area on a character in meters: a center offset on X and Y plus a
 * width and a height, with default values and allowed ranges. Normalize returns a copy that keeps
 * every value inside those ranges, and a custom JSON converter type handles serialization.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Characters.Models;

/// <summary>
/// Character-local petting affordance.
/// </summary>
[JsonConverter(typeof(CharacterPettingSettingsJsonConverter))]
public sealed record CharacterPettingSettings(
    float CenterOffsetXMeters,
    float CenterOffsetYMeters,
    float WidthMeters,
    float HeightMeters)
{
    public const float DefaultCenterOffsetXMeters = 0f;
    public const float DefaultCenterOffsetYMeters = 0.10f;
    public const float DefaultWidthMeters = 0.28f;
    public const float DefaultHeightMeters = 0.13f;

    public const float MinimumOffsetMeters = -0.50f;
    public const float MaximumOffsetMeters = 0.50f;
    public const float MinimumSizeMeters = 0.02f;
    public const float MaximumSizeMeters = 0.80f;

    public static CharacterPettingSettings Default { get; } = new(
        DefaultCenterOffsetXMeters,
        DefaultCenterOffsetYMeters,
        DefaultWidthMeters,
        DefaultHeightMeters);

    /// <summary>
    /// Returns a copy and leaves this instance unchanged. For example, a width of 1.2 becomes 0.80,
    /// an X offset of -0.7 becomes -0.50, and a NaN height becomes the default 0.13.
    /// </summary>
    public CharacterPettingSettings Normalize() => this with
    {
        CenterOffsetXMeters = ClampFinite(CenterOffsetXMeters, DefaultCenterOffsetXMeters, MinimumOffsetMeters, MaximumOffsetMeters),
        CenterOffsetYMeters = ClampFinite(CenterOffsetYMeters, DefaultCenterOffsetYMeters, MinimumOffsetMeters, MaximumOffsetMeters),
        WidthMeters = ClampFinite(WidthMeters, DefaultWidthMeters, MinimumSizeMeters, MaximumSizeMeters),
        HeightMeters = ClampFinite(HeightMeters, DefaultHeightMeters, MinimumSizeMeters, MaximumSizeMeters),
    };

    private static float ClampFinite(float value, float fallback, float minimum, float maximum)
    {
        // NaN and infinities take the fallback instead of being clamped, because Math.Clamp
        // returns NaN unchanged and would clamp an infinity to a range edge.
        if (!float.IsFinite(value))
        {
            return fallback;
        }

        return Math.Clamp(value, minimum, maximum);
    }
}
