/*
 * Holds a camera framing as a scale and two offsets, with value-based equality and hashing over
 * all three fields. The constructor accepts any floats. Normalize returns a new instance whose
 * values are finite and inside the declared ranges, leaving the original untouched.
 */
using System;

namespace Taldevan.Shared.DesktopUnity.Models;

public sealed class CameraFramingSettings : IEquatable<CameraFramingSettings>
{
    public const float DefaultFramingScale = 1f;
    public const float DefaultOffset = 0f;
    public const float MinimumFramingScale = 0.5f;
    public const float MaximumFramingScale = 2f;
    public const float MinimumOffset = -0.75f;
    public const float MaximumOffset = 0.75f;

    /// <summary>
    /// Values are stored unchecked, so NaN, infinities or out-of-range numbers remain until
    /// Normalize is called.
    /// </summary>
    public CameraFramingSettings(float framingScale, float offsetX, float offsetY)
    {
        FramingScale = framingScale;
        OffsetX = offsetX;
        OffsetY = offsetY;
    }

    public float FramingScale { get; private set; }

    public float OffsetX { get; private set; }

    public float OffsetY { get; private set; }

    /// <summary>
    /// Each access builds a new instance.
    /// </summary>
    public static CameraFramingSettings Default => new(
        DefaultFramingScale,
        DefaultOffset,
        DefaultOffset);

    public CameraFramingSettings Normalize()
    {
        // A non-finite or non-positive scale is replaced by the default before clamping, so -3
        // becomes 1 rather than 0.5, while 5 clamps to 2 and 0.2 to 0.5.
        var normalizedFramingScale = IsFinite(FramingScale) && FramingScale > 0f
            ? FramingScale
            : DefaultFramingScale;

        return new CameraFramingSettings(
            Clamp(normalizedFramingScale, MinimumFramingScale, MaximumFramingScale),
            NormalizeOffset(OffsetX),
            NormalizeOffset(OffsetY));
    }

    public bool Equals(CameraFramingSettings? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // float.Equals treats NaN as equal to NaN, so instances holding NaN still compare equal,
        // which keeps equality consistent with GetHashCode.
        return FramingScale.Equals(other.FramingScale) &&
               OffsetX.Equals(other.OffsetX) &&
               OffsetY.Equals(other.OffsetY);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as CameraFramingSettings);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            var hashCode = 17;
            hashCode = (hashCode * 31) + FramingScale.GetHashCode();
            hashCode = (hashCode * 31) + OffsetX.GetHashCode();
            hashCode = (hashCode * 31) + OffsetY.GetHashCode();
            return hashCode;
        }
    }

    private static float NormalizeOffset(float value)
    {
        // NaN and infinities map to 0 rather than to a bound. Finite values are clamped, so 1.2
        // becomes 0.75.
        if (!IsFinite(value))
        {
            return DefaultOffset;
        }

        return Clamp(value, MinimumOffset, MaximumOffset);
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static float Clamp(float value, float minimum, float maximum)
    {
        if (value < minimum)
        {
            return minimum;
        }

        return value > maximum ? maximum : value;
    }
}
