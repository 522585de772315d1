/*
 * Holds one font family string: a font resource key, then Noto Sans JP after the '#' separator.
 */
namespace Taldevan.Desktop;

internal static class DaldalixDesktopFonts
{
    public const string FontFamily = "fonts:daldalix-desktop#Noto Sans JP";
}
