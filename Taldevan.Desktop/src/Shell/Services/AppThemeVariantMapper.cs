using Avalonia.Styling;
using Taldevan.Desktop.Features.Shell.Models;

namespace Taldevan.Desktop.Features.Shell.Services;

public static class AppThemeVariantMapper
{
    /// <summary>
    /// The system mode, and any unknown value, follows the OS setting.
    /// </summary>
    public static ThemeVariant ToThemeVariant(string? themeMode)
        => AppThemeModes.Normalize(themeMode) switch
        {
            AppThemeModes.Light => ThemeVariant.Light,
            AppThemeModes.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
}
