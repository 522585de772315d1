/*
 * Chooses a character's lighting: Resolve normalizes the mode, turning anything but a
 * case-insensitive "custom" (null included) into inherit, then returns either the character's own
 * settings or the caller's inherited ones, normalized, with the default studio settings standing
 * in for null.
 */
namespace Taldevan.Desktop.Features.Display.Models;

public sealed record CharacterLightingSettings(string Mode, LightingSettings Settings)
{
    public const string InheritMode = "inherit";
    public const string CustomMode = "custom";

    /// <summary>
    /// Resolve ignores the settings carried here while the mode is inherit, because it uses its
    /// inherited argument instead.
    /// </summary>
    public static CharacterLightingSettings Inherit => new(InheritMode, LightingSettings.Default);

    public CharacterLightingSettings Normalize()
    {
        var mode = string.Equals(Mode, CustomMode, System.StringComparison.OrdinalIgnoreCase)
            ? CustomMode
            : InheritMode;
        return this with
        {
            Mode = mode,
            Settings = (Settings ?? LightingSettings.Default).Normalize()
        };
    }

    public LightingSettings Resolve(LightingSettings inherited)
    {
        var normalized = Normalize();
        return normalized.Mode == CustomMode
            ? (normalized.Settings ?? LightingSettings.Default).Normalize()
            : (inherited ?? LightingSettings.Default).Normalize();
    }
}
