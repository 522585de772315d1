/*
 * Maps loose theme mode text onto three canonical values and Japanese labels. Appearance settings
 * pair a mode with a ReduceMotion flag.
 */
namespace Taldevan.Desktop.Features.Shell.Models;

public static class AppThemeModes
{
    public const string System = "system";
    public const string Light = "light";
    public const string Dark = "dark";

    public static readonly string[] All =
    [
        System,
        Light,
        Dark
    ];

    public static string Normalize(string? value)
    {
        // Trims and lowercases before matching, so " Dark " becomes "dark"; null, empty or unknown
        // text falls back to "system".
        return value?.Trim().ToLowerInvariant() switch
        {
            Light => Light,
            Dark => Dark,
            _ => System
        };
    }

    public static string ToDisplayName(string? value)
    {
        return Normalize(value) switch
        {
            Light => "ライト",
            Dark => "ダーク",
            _ => "システム設定"
        };
    }

    public static string ToDescription(string? value)
    {
        return Normalize(value) switch
        {
            Light => "常にライトモードで表示します。",
            Dark => "常にダークモードで表示します。",
            _ => "OSのライト/ダーク設定に従います。"
        };
    }
}

public sealed record AppAppearanceSettingsState(string ThemeMode)
{
    public static AppAppearanceSettingsState Default { get; } = new("system");

    public bool ReduceMotion { get; init; }

    public AppAppearanceSettingsState Normalize()
    {
        // ReduceMotion sits outside the positional constructor, so it must be copied here or the
        // normalized copy would reset it to false.
        return new AppAppearanceSettingsState(AppThemeModes.Normalize(ThemeMode))
        {
            ReduceMotion = ReduceMotion
        };
    }
}
