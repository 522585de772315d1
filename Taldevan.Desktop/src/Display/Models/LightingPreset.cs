/*
 * Defines the lighting profile model, its presets and the rules for upgrading stored profiles.
 * Normalize is the entry point: it leaves profiles newer than the current version alone, and
 * replaces untagged profiles that exactly match an old preset with the current preset. Any other
 * profile is tagged as current or legacy, and each field is clamped to that version's range, with
 * the matching preset's value used for NaN or infinity. The Resolve methods fill in defaults for
 * the optional sky and ground fields, and NormalizePresetId maps any id onto a known preset id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taldevan.Desktop.Features.Display.Models;

/// <summary>
/// Positional values are not checked on construction; ProfileVersion defaults to 0, which Normalize
/// treats as an untagged profile.
/// </summary>
public sealed record LightingSettings(
    string PresetId,
    float Brightness,
    float KeyAzimuthDegrees,
    float KeyElevationDegrees,
    float Warmth,
    float Fill,
    int ProfileVersion = LightingSettings.UnspecifiedProfileVersion)
{
    /// <summary>
    /// Versions at or below zero count as untagged, 1 as legacy and 2 as current; Normalize picks
    /// brightness limits and fallbacks from them.
    /// </summary>
    public const int UnspecifiedProfileVersion = 0;
    public const int LegacyProfileVersion = 1;
    public const int CurrentProfileVersion = 2;

    public const string StudioPresetId = "studio";
    public const string BrightPresetId = "bright";
    public const string SoftPresetId = "soft";
    public const string DramaticPresetId = "dramatic";
    public const string CoolPresetId = "cool";

    public const float MinimumBrightness = 0.4f;
    public const float MaximumBrightness = 1.8f;
    /// <summary>
    /// Upper brightness bound for legacy profiles, so stored values up to 8 survive normalization
    /// while current profiles are clamped to 1.8.
    /// </summary>
    public const float LegacyMaximumBrightness = 8f;
    public const float MinimumKeyAzimuthDegrees = -80f;
    public const float MaximumKeyAzimuthDegrees = 80f;
    public const float MinimumKeyElevationDegrees = 15f;
    public const float MaximumKeyElevationDegrees = 75f;
    public const float MinimumWarmth = -1f;
    public const float MaximumWarmth = 1f;
    public const float MinimumFill = 0f;
    public const float MaximumFill = 1f;
    public const float MinimumSkyStrength = 0f;
    public const float MaximumSkyStrength = 2f;
    public const float DefaultSkyStrength = 1f;
    public const float MinimumGroundStrength = 0f;
    public const float MaximumGroundStrength = 2f;
    public const float DefaultGroundStrength = 1f;
    public const float MinimumEnvironmentStrength = 0f;
    public const float MaximumEnvironmentStrength = 2f;
    public const float MinimumSkyWarmthOffset = -1f;
    public const float MaximumSkyWarmthOffset = 1f;
    public const float DefaultSkyWarmthOffset = 0f;
    public const float MinimumGroundWarmthOffset = -1f;
    public const float MaximumGroundWarmthOffset = 1f;
    public const float DefaultGroundWarmthOffset = 0f;
    public const float MinimumWarmthOffset = -1f;
    public const float MaximumWarmthOffset = 1f;

    /// <summary>
    /// Null means the value was absent; WhenWritingNull leaves it out of JSON, and the Resolve
    /// methods substitute the defaults.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public float? SkyStrength { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public float? GroundStrength { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public float? SkyWarmthOffset { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public float? GroundWarmthOffset { get; init; }
    /// <summary>
    /// Collects JSON properties with no matching member so they can be written back; the with
    /// expressions in Normalize carry the same dictionary into their result.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }

    public static LightingSettings Default => FromPreset(StudioPresetId);

    public static LightingSettings FromPreset(string presetId)
    {
        // Matching ignores case but does not trim; an unknown or null id yields Presets[0], the
        // studio preset, so that entry must stay first.
        return Presets.FirstOrDefault(preset => IsPresetId(preset.Id, presetId))?.Settings ?? Presets[0].Settings;
    }

    public LightingSettings Normalize()
    {
        // Nothing is clamped or resolved for such a profile, so callers can receive out-of-range
        // or NaN values from it.
        if (ProfileVersion > CurrentProfileVersion)
        {
            // Preserve unknown future fields instead of silently downgrading them.
            return this;
        }

        // Example: an untagged profile with PresetId " soft", values 0.95, -15, 38, 0.2, 0.8 and
        // no sky or ground fields matches the legacy soft preset and is replaced wholesale by the
        // current soft preset, brightness 1.1.
        if (ProfileVersion <= UnspecifiedProfileVersion && TryResolveKnownLegacyPreset(out var resolvedPresetId))
        {
            return FromPreset(resolvedPresetId);
        }

        // Any value other than exactly 2 becomes legacy version 1, including 0 or negative
        // versions that matched no legacy preset.
        var profileVersion = ProfileVersion == CurrentProfileVersion ? CurrentProfileVersion : LegacyProfileVersion;
        var presetId = NormalizePresetId(PresetId);
        var fallback = profileVersion == CurrentProfileVersion
            ? FromPreset(presetId)
            : FromLegacyPreset(presetId);
        // Example: brightness 5 stays 5 in a legacy profile but becomes 1.8 in a current one; a
        // NaN brightness takes the fallback preset's value instead.
        var maximumBrightness = profileVersion == CurrentProfileVersion
            ? MaximumBrightness
            : LegacyMaximumBrightness;

        // Current profiles always end up with non-null, clamped sky and ground values, while
        // legacy profiles keep these fields exactly as stored, null included.
        return this with
        {
            ProfileVersion = profileVersion,
            PresetId = presetId,
            Brightness = ClampFinite(
                Brightness,
                fallback.Brightness,
                MinimumBrightness,
                maximumBrightness),
            KeyAzimuthDegrees = ClampFinite(
                KeyAzimuthDegrees,
                fallback.KeyAzimuthDegrees,
                MinimumKeyAzimuthDegrees,
                MaximumKeyAzimuthDegrees),
            KeyElevationDegrees = ClampFinite(
                KeyElevationDegrees,
                fallback.KeyElevationDegrees,
                MinimumKeyElevationDegrees,
                MaximumKeyElevationDegrees),
            Warmth = ClampFinite(Warmth, fallback.Warmth, MinimumWarmth, MaximumWarmth),
            Fill = ClampFinite(Fill, fallback.Fill, MinimumFill, MaximumFill),
            SkyStrength = profileVersion == CurrentProfileVersion
                ? ResolveSkyStrength()
                : SkyStrength,
            GroundStrength = profileVersion == CurrentProfileVersion
                ? ResolveGroundStrength()
                : GroundStrength,
            SkyWarmthOffset = profileVersion == CurrentProfileVersion
                ? ResolveSkyWarmthOffset()
                : SkyWarmthOffset,
            GroundWarmthOffset = profileVersion == CurrentProfileVersion
                ? ResolveGroundWarmthOffset()
                : GroundWarmthOffset
        };
    }

    /// <summary>
    /// Null or non-finite values resolve to the default of 1, and other values are clamped into 0
    /// to 2; the three Resolve methods below follow the same pattern with their own limits.
    /// </summary>
    public float ResolveSkyStrength()
    {
        return ClampFinite(
            SkyStrength ?? DefaultSkyStrength,
            DefaultSkyStrength,
            MinimumSkyStrength,
            MaximumSkyStrength);
    }

    public float ResolveGroundStrength()
    {
        return ClampFinite(
            GroundStrength ?? DefaultGroundStrength,
            DefaultGroundStrength,
            MinimumGroundStrength,
            MaximumGroundStrength);
    }

    public float ResolveSkyWarmthOffset()
    {
        return ClampFinite(
            SkyWarmthOffset ?? DefaultSkyWarmthOffset,
            DefaultSkyWarmthOffset,
            MinimumSkyWarmthOffset,
            MaximumSkyWarmthOffset);
    }

    public float ResolveGroundWarmthOffset()
    {
        return ClampFinite(
            GroundWarmthOffset ?? DefaultGroundWarmthOffset,
            DefaultGroundWarmthOffset,
            MinimumGroundWarmthOffset,
            MaximumGroundWarmthOffset);
    }

    /// <summary>
    /// Trims and matches ignoring case, then returns the preset's own id, so " Bright" becomes
    /// "bright"; null, blank or unknown ids become studio.
    /// </summary>
    public static string NormalizePresetId(string? presetId)
    {
        var normalized = presetId?.Trim();
        return Presets.FirstOrDefault(preset => IsPresetId(preset.Id, normalized))?.Id
            ?? StudioPresetId;
    }

    private static bool IsPresetId(string id, string? value)
    {
        return string.Equals(id, value, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unknown ids fall back to the first legacy entry, the legacy studio preset.
    /// </summary>
    private static LightingSettings FromLegacyPreset(string presetId)
    {
        return LegacyPresets.FirstOrDefault(preset => IsPresetId(preset.PresetId, presetId))
            ?? LegacyPresets[0];
    }

    private static LightingSettings CreateCurrentPreset(
        string presetId,
        float brightness,
        float keyAzimuthDegrees,
        float keyElevationDegrees,
        float warmth,
        float fill)
    {
        // All four optional fields are set, so current presets never hold null there and those
        // fields are written to JSON.
        return new LightingSettings(
            presetId,
            brightness,
            keyAzimuthDegrees,
            keyElevationDegrees,
            warmth,
            fill,
            CurrentProfileVersion)
        {
            SkyStrength = DefaultSkyStrength,
            GroundStrength = DefaultGroundStrength,
            SkyWarmthOffset = DefaultSkyWarmthOffset,
            GroundWarmthOffset = DefaultGroundWarmthOffset
        };
    }

    private bool TryResolveKnownLegacyPreset(out string presetId)
    {
        // A profile carrying any sky or ground field is never taken as a known legacy preset, so
        // its values go through ordinary clamping instead.
        if (SkyStrength is not null
            || GroundStrength is not null
            || SkyWarmthOffset is not null
            || GroundWarmthOffset is not null)
        {
            presetId = string.Empty;
            return false;
        }

        var normalizedPresetId = PresetId?.Trim();
        // Every numeric field must match the candidate within 0.0001; a matching preset id alone
        // is not enough.
        var preset = KnownLegacyPresets.FirstOrDefault(candidate =>
            IsPresetId(candidate.PresetId, normalizedPresetId)
            && ApproximatelyEqual(Brightness, candidate.Brightness)
            && ApproximatelyEqual(KeyAzimuthDegrees, candidate.KeyAzimuthDegrees)
            && ApproximatelyEqual(KeyElevationDegrees, candidate.KeyElevationDegrees)
            && ApproximatelyEqual(Warmth, candidate.Warmth)
            && ApproximatelyEqual(Fill, candidate.Fill));
        presetId = preset?.PresetId ?? string.Empty;
        return preset is not null;
    }

    private static bool ApproximatelyEqual(float value, float expected)
    {
        // NaN and infinities never count as equal.
        return float.IsFinite(value) && System.MathF.Abs(value - expected) <= 0.0001f;
    }

    private static float ClampFinite(float value, float fallback, float minimum, float maximum)
    {
        // Non-finite input returns the fallback without clamping, so fallback values must already
        // lie inside the range.
        return float.IsFinite(value) ? System.Math.Clamp(value, minimum, maximum) : fallback;
    }

    /// <summary>
    /// Fallback values for legacy profiles; index 0 is also the default for unknown ids, so studio
    /// must stay first.
    /// </summary>
    private static IReadOnlyList<LightingSettings> LegacyPresets { get; } = new[]
    {
        new LightingSettings(StudioPresetId, 1.2f, -20f, 40f, 0.1f, 0.33f, LegacyProfileVersion),
        new LightingSettings(BrightPresetId, 1.25f, 0f, 50f, 0f, 0.65f, LegacyProfileVersion),
        new LightingSettings(SoftPresetId, 0.95f, -15f, 38f, 0.2f, 0.8f, LegacyProfileVersion),
        new LightingSettings(DramaticPresetId, 1.05f, -55f, 35f, 0.05f, 0.25f, LegacyProfileVersion),
        new LightingSettings(CoolPresetId, 0.9f, 25f, 45f, -0.35f, 0.5f, LegacyProfileVersion)
    };

    /// <summary>
    /// Static initializers run in declaration order, so this must stay below LegacyPresets; the
    /// extra studio entry lets a second older studio profile also upgrade to the current studio
    /// preset.
    /// </summary>
    private static IReadOnlyList<LightingSettings> KnownLegacyPresets { get; } =
        LegacyPresets.Concat(new[]
        {
            new LightingSettings(StudioPresetId, 1.0f, -20f, 40f, 0.1f, 0.45f, LegacyProfileVersion)
        }).ToArray();

    /// <summary>
    /// The first entry is the fallback for FromPreset, and so also for Default.
    /// </summary>
    public static IReadOnlyList<LightingPreset> Presets { get; } = new[]
    {
        new LightingPreset(StudioPresetId, "標準", CreateCurrentPreset(StudioPresetId, 1.0f, -20f, 40f, 0.0f, 0.5f)),
        new LightingPreset(BrightPresetId, "明るめ", CreateCurrentPreset(BrightPresetId, 1.3f, 0f, 50f, 0.0f, 0.35f)),
        new LightingPreset(SoftPresetId, "ソフト", CreateCurrentPreset(SoftPresetId, 1.1f, -15f, 38f, 0.2f, 0.8f)),
        new LightingPreset(DramaticPresetId, "立体感", CreateCurrentPreset(DramaticPresetId, 1.25f, -55f, 35f, 0.05f, 0.12f)),
        new LightingPreset(CoolPresetId, "クール", CreateCurrentPreset(CoolPresetId, 1.15f, 25f, 45f, -0.35f, 0.35f))
    };
}

/// <summary>
/// Pairs a preset id with its display label and its current-version settings.
/// </summary>
public sealed record LightingPreset(string Id, string DisplayName, LightingSettings Settings);
