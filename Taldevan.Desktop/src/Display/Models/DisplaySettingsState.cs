/*
 * Holds the saved display layout (window position and size, camera distance and target height,
 * lighting, character scale and two flags) and turns it into consistent values. Normalize does the
 * clamping that loading and saving pass through: it bounds the window width, derives the height
 * from a fixed 2:3 aspect and bounds the character scale. It takes lighting from the record, then
 * from old flat light keys captured as extra JSON properties, then from defaults. ToProto
 * normalizes first, then copies the result into the renderer message, along with camera framing
 * that is normalized separately.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Shared.DesktopUnity.Models;
using ProtoScreenPoint = Taldevan.Desktop.Features.CharacterRenderer.Models.ScreenPoint;
using ProtoScreenSize = Taldevan.Desktop.Features.CharacterRenderer.Models.ScreenSize;

namespace Taldevan.Desktop.Features.Display.Models;

public sealed record DisplaySettingsState(
    int WindowX,
    int WindowY,
    int WindowWidth,
    int WindowHeight,
    float CameraDistance,
    float CameraTargetHeight,
    LightingSettings Lighting)
{
    public const int DefaultWindowWidth = 540;
    public const int DefaultWindowHeight = 810;
    public const int MinimumWindowWidth = 240;
    public const int MinimumWindowHeight = 360;
    public const int MaximumWindowWidth = 1440;
    public const int MaximumWindowHeight = 2160;
    public const int AspectWidth = 2;
    public const int AspectHeight = 3;
    public const float DefaultCharacterDisplayScale = 1.0f;
    public const float MinimumCharacterDisplayScale = 0.5f;
    public const float MaximumCharacterDisplayScale = 2.0f;

    public bool FollowActiveDesktop { get; init; } = true;

    public bool AutoGroundingEnabled { get; init; } = true;

    public float CharacterDisplayScale { get; init; } = DefaultCharacterDisplayScale;

    /// <summary>
    /// Collects JSON properties that match no member, which is where the lightIntensity and
    /// lightX/lightY/lightZ keys end up when they are present in the file.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; init; }

    public static DisplaySettingsState Default { get; } = new(
        WindowX: 100,
        WindowY: 100,
        WindowWidth: DefaultWindowWidth,
        WindowHeight: DefaultWindowHeight,
        CameraDistance: 3.0f,
        CameraTargetHeight: 1.1f,
        Lighting: LightingSettings.Default);

    public DisplaySettingsState Normalize()
    {
        var normalizedWidth = NormalizeWindowWidth(WindowWidth, WindowHeight);
        // Lighting can still be null after deserialization even though its type is non-nullable;
        // the legacy keys are used only then, so a file that has both keeps its explicit lighting.
        var normalizedLighting = (Lighting ?? ResolveLegacyLighting() ?? LightingSettings.Default).Normalize();
        return this with
        {
            WindowWidth = normalizedWidth,
            WindowHeight = CalculateWindowHeight(normalizedWidth),
            CharacterDisplayScale = NormalizeCharacterDisplayScale(CharacterDisplayScale),
            Lighting = normalizedLighting,
            ExtensionData = null
        };
    }

    /// <summary>
    /// Picks a width clamped to 240..1440 and, when a height is given, wide enough that the 2:3
    /// window reaches that height. Example: width 600 and height 1200 give an aspect height of 900,
    /// which is below 1200, so the width becomes max(600, ceil(1200 * 2 / 3)) = 800. Width 0 with
    /// height 900 gives 600, and width 0 with no height gives the default 540.
    /// </summary>
    public static int NormalizeWindowWidth(int width, int height = 0)
    {
        if (height > 0)
        {
            var aspectWidth = NormalizeDimension(
                width,
                DefaultWindowWidth,
                MinimumWindowWidth,
                MaximumWindowWidth);

            if (width <= 0 || height > CalculateAspectHeight(aspectWidth))
            {
                var heightConstrainedWidth = CalculateAspectWidth(height);
                width = width <= 0
                    ? heightConstrainedWidth
                    : Math.Max(width, heightConstrainedWidth);
            }
        }

        return NormalizeDimension(width, DefaultWindowWidth, MinimumWindowWidth, MaximumWindowWidth);
    }

    public static int CalculateWindowHeight(int width)
    {
        // Renormalizes the width with no height and then scales it by 3/2, so 540 gives 810 and
        // 1440 gives 2160.
        return CalculateAspectHeight(NormalizeWindowWidth(width));
    }

    private static int CalculateAspectHeight(int width)
    {
        return Math.Clamp(
            (int)Math.Round(width * (AspectHeight / (double)AspectWidth)),
            MinimumWindowHeight,
            MaximumWindowHeight);
    }

    private static int CalculateAspectWidth(int height)
    {
        // Rounds up so that the height derived from this width is never below the requested
        // height.
        return (int)Math.Ceiling(height * (AspectWidth / (double)AspectHeight));
    }

    public DisplaySettings ToProto(float cameraFramingScale = 1.0f, float cameraOffsetX = 0.0f, float cameraOffsetY = 0.0f)
    {
        var normalized = Normalize();
        var framing = new CameraFramingSettings(cameraFramingScale, cameraOffsetX, cameraOffsetY).Normalize();
        return new DisplaySettings
        {
            WindowPosition = new ProtoScreenPoint
            {
                X = normalized.WindowX,
                Y = normalized.WindowY
            },
            WindowSize = new ProtoScreenSize
            {
                Width = normalized.WindowWidth,
                Height = normalized.WindowHeight
            },
            CameraDistance = normalized.CameraDistance,
            CameraTargetHeight = normalized.CameraTargetHeight,
            CameraFramingScale = framing.FramingScale,
            CharacterDisplayScale = normalized.CharacterDisplayScale,
            CameraOffsetX = framing.OffsetX,
            CameraOffsetY = framing.OffsetY,
            Lighting = (normalized.Lighting ?? LightingSettings.Default).Normalize()
        };
    }

    private static int NormalizeDimension(int value, int fallback, int minimum, int maximum)
    {
        // Zero or a negative value counts as unset and yields the fallback rather than the
        // minimum.
        return value <= 0 ? fallback : Math.Clamp(value, minimum, maximum);
    }

    /// <summary>
    /// NaN, infinities, zero and negatives give 1.0; other values are clamped, so 3.0 becomes 2.0
    /// and 0.1 becomes 0.5.
    /// </summary>
    public static float NormalizeCharacterDisplayScale(float value)
    {
        if (!float.IsFinite(value) || value <= 0)
        {
            return DefaultCharacterDisplayScale;
        }

        return Math.Clamp(value, MinimumCharacterDisplayScale, MaximumCharacterDisplayScale);
    }

    private LightingSettings? ResolveLegacyLighting()
    {
        if (ExtensionData is null)
        {
            return null;
        }

        var found = false;
        var defaults = LightingSettings.Default;
        var brightness = defaults.Brightness;
        var azimuth = defaults.KeyAzimuthDegrees;
        var elevation = defaults.KeyElevationDegrees;
        // Each legacy part counts on its own, so an intensity alone is enough to produce lighting
        // with the default angles.
        if (TryGetLegacyFloat("lightIntensity", out var intensity))
        {
            brightness = intensity;
            found = true;
        }

        if (TryGetLegacyFloat("lightX", out var lightX) &&
            TryGetLegacyFloat("lightY", out var lightY) &&
            TryGetLegacyFloat("lightZ", out var lightZ))
        {
            // The old position is taken relative to a point on the vertical axis at the camera
            // target height and turned into a direction from there. Example: a light at (0, 2.1,
            // 1) with target height 1.1 gives direction (0, 1, 1), an azimuth of atan2(0, 1) = 0
            // degrees and an elevation of asin(1/√2) = 45 degrees.
            var targetHeight = float.IsFinite(CameraTargetHeight)
                ? CameraTargetHeight
                : 1.1f;
            var x = lightX;
            var y = lightY - targetHeight;
            var z = lightZ;
            var length = MathF.Sqrt(x * x + y * y + z * z);
            // A light sitting on that point has no direction, so the angles keep their defaults
            // and this part does not count as found.
            if (length > 0.0001f)
            {
                azimuth = RadiansToDegrees(MathF.Atan2(x, z));
                elevation = RadiansToDegrees(MathF.Asin(Math.Clamp(y / length, -1f, 1f)));
                found = true;
            }
        }

        if (!found)
        {
            return null;
        }

        return new LightingSettings(
            "studio",
            brightness,
            azimuth,
            elevation,
            defaults.Warmth,
            defaults.Fill,
            1).Normalize();
    }

    /// <summary>
    /// Accepts only JSON numbers that convert to a float; strings, booleans and missing keys return
    /// false.
    /// </summary>
    private bool TryGetLegacyFloat(string propertyName, out float value)
    {
        value = 0;
        if (ExtensionData is null ||
            !ExtensionData.TryGetValue(propertyName, out var element) ||
            element.ValueKind != JsonValueKind.Number ||
            !element.TryGetSingle(out value))
        {
            return false;
        }

        return true;
    }

    private static float RadiansToDegrees(float radians)
    {
        return radians * (180.0f / MathF.PI);
    }
}
