/*
 * Keeps a motion's grounding offset in meters consistent across storage, JSON and runtime use.
 * NormalizeStored turns null and non-finite input into null and clamps every other value to the
 * -2..2 range, and ResolveRuntime turns null into 0. The JSON converter reads and writes through
 * that same normalization. The warnings helper reports assignment entries whose raw token is not a
 * finite number or null. The profile record pairs the normalized configured value with its runtime
 * value.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Motion.Models;

public static class MotionGroundingOffset
{
    /// <summary>
    /// Stored offsets are clamped into this range; for example, 3.5 becomes 2.0 and -7 becomes
    /// -2.0.
    /// </summary>
    public const double MinimumMeters = -2.0;
    public const double MaximumMeters = 2.0;

    /// <summary>null および非有限値は未校正として null を返します。</summary>
    public static double? NormalizeStored(double? value)
    {
        if (value is null || !double.IsFinite(value.Value)) return null;
        // A -0.0 input compares equal to zero here, so it comes back as positive 0.0 instead of
        // passing through Clamp unchanged.
        if (value.Value == 0.0) return 0.0;
        return Math.Clamp(value.Value, MinimumMeters, MaximumMeters);
    }

    /// <summary>
    /// Uncalibrated or invalid input resolves to 0.0; for example, null or NaN gives 0.0, and 2.7
    /// gives 2.0.
    /// </summary>
    public static double ResolveRuntime(double? configuredValue)
        => NormalizeStored(configuredValue) ?? 0.0;
}

public sealed class GroundingOffsetMetersJsonConverter : JsonConverter<double?>
{
    /// <summary>
    /// Without this, the serializer would handle JSON null and null values itself and never call
    /// Read or Write for them.
    /// </summary>
    public override bool HandleNull => true;

    public override double? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null) return null;
        // A number that parses as a double is normalized; a string, a boolean or an unparsable
        // number falls through and yields null.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetDouble(out var value))
            return MotionGroundingOffset.NormalizeStored(value);
        // Objects and arrays are skipped so the reader ends on the value's closing token, leaving
        // the reader in place for the next property; scalar tokens need no skip.
        if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
            reader.Skip();
        return null;
    }

    public override void Write(
        Utf8JsonWriter writer,
        double? value,
        JsonSerializerOptions options)
    {
        // Writing uses the same normalization, so an out-of-range value is written clamped and a
        // non-finite value is written as null.
        var normalized = MotionGroundingOffset.NormalizeStored(value);
        if (normalized is not null) writer.WriteNumberValue(normalized.Value);
        else writer.WriteNullValue();
    }
}

/// <summary>
/// Adds a warning for each assignment whose groundingOffsetMeters is neither
/// null nor a finite number; such values are treated as uncalibrated.
/// </summary>
public static class MotionGroundingOffsetJsonWarnings
{
    public static void AppendInvalidFieldWarnings(JsonElement motionMap, ICollection<string> warnings,
        string sourceName)
    {
        // A missing, non-object map or a missing, non-array assignments value adds no warnings
        // instead of failing.
        if (motionMap.ValueKind != JsonValueKind.Object ||
            !motionMap.TryGetProperty("assignments", out var assignments) ||
            assignments.ValueKind != JsonValueKind.Array) return;
        foreach (var assignment in assignments.EnumerateArray())
        {
            // Entries without a policyOverride object or a groundingOffsetMeters field are
            // skipped, as are entries whose field is valid, so only present-but-invalid values
            // such as a string or an object add a warning.
            if (assignment.ValueKind != JsonValueKind.Object ||
                !assignment.TryGetProperty("policyOverride", out var policy) ||
                policy.ValueKind != JsonValueKind.Object ||
                !policy.TryGetProperty("groundingOffsetMeters", out var token) ||
                IsValidStoredToken(token)) continue;
            // When target is absent or not a string, the message uses a placeholder label instead.
            var target = assignment.TryGetProperty("target", out var targetElement) &&
                targetElement.ValueKind == JsonValueKind.String ? targetElement.GetString() : null;
            warnings.Add($"groundingOffsetMeters が無効なため未校正として扱いました: {target ?? "(target不明)"}: {sourceName}");
        }
    }

    /// <summary>
    /// A number that parses to a finite double counts as valid, and so does null; every other token
    /// kind is invalid.
    /// </summary>
    private static bool IsValidStoredToken(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetDouble(out var number) && double.IsFinite(number),
            JsonValueKind.Null => true,
            _ => false
        };
}

/// <summary>モーションの接地オフセット状態。</summary>
public sealed record MotionGroundingProfile
{
    // Motions without this field stay in an explicit uncalibrated state.
    public static MotionGroundingProfile Uncalibrated { get; } = FromConfigured(null);

    /// <summary>
    /// The constructor is private, so instances come only from the factory methods, which normalize
    /// both values before storing them.
    /// </summary>
    private MotionGroundingProfile(double? configuredOffsetMeters,
        double resolvedOffsetMeters)
    {
        ConfiguredOffsetMeters = configuredOffsetMeters;
        ResolvedOffsetMeters = resolvedOffsetMeters;
    }

    /// <summary>
    /// Null is an uncalibrated state, distinct from an explicit zero.
    /// </summary>
    public double? ConfiguredOffsetMeters { get; }

    /// <summary>Runtime offset; an uncalibrated value resolves to 0.</summary>
    public double ResolvedOffsetMeters { get; }

    /// <summary>
    /// A configured value that survives normalization makes the profile calibrated, an explicit 0
    /// included; null does not.
    /// </summary>
    public bool IsCalibrated => ConfiguredOffsetMeters is not null;

    public static MotionGroundingProfile FromConfigured(double? configuredOffsetMeters)
    {
        // For example, FromConfigured(5.0) stores configured 2.0 and resolved 2.0, while
        // FromConfigured(NaN) stores null and resolves to 0.0.
        var configured = MotionGroundingOffset.NormalizeStored(configuredOffsetMeters);
        return new MotionGroundingProfile(
            configured,
            MotionGroundingOffset.ResolveRuntime(configured));
    }

    /// <summary>
    /// Builds an uncalibrated profile that carries only the given runtime value.
    /// </summary>
    public static MotionGroundingProfile FromResolvedRuntime(double resolvedOffsetMeters)
    {
        // Non-finite input throws here, because NormalizeStored would return null for it and the
        // Value access below needs a number.
        if (!double.IsFinite(resolvedOffsetMeters))
            throw new ArgumentOutOfRangeException(nameof(resolvedOffsetMeters));
        // Finite input always normalizes to a number, so the Value access cannot fail. The runtime
        // value is clamped to -2..2, while the configured value stays null and IsCalibrated
        // reports false.
        var resolved = MotionGroundingOffset.NormalizeStored(resolvedOffsetMeters)!.Value;
        return new MotionGroundingProfile(null, resolved);
    }
}
