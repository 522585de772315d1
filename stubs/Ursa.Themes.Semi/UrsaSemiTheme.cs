// Stand-in for the Ursa Semi theme (Irihi.Ursa.Themes.Semi), which no registry reachable here
// serves. The program uses no Ursa control, so the theme adds no styles; it only lets App.axaml
// load with the Locale it sets.
using System.Globalization;
using Avalonia.Styling;

namespace Ursa.Themes.Semi;

public class UrsaSemiTheme : Styles
{
    public CultureInfo? Locale { get; set; }
}
