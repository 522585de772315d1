/*
 * Turns a voice level and an optional gain, given as numbers or numeric strings, into a bar height
 * for a one-way binding.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Converters;

/// <summary>
/// Converts a live voice level (0–100) into a bounded bar height using a
/// caller-supplied gain multiplier.
/// <para>
/// 16 px base × (level/100) × gain, clamped to [3, 16].
/// </para>
/// </summary>
public sealed class VoiceLevelToBarHeightConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or unrecognised level falls back to 0, so it still yields the minimum height of
        // 3.
        var level = ToDouble(value, culture);
        // With no parameter the gain is 1.0; for example, level 50 with gain "1.5" gives 16 × 0.5
        // × 1.5 = 12.
        var gain = ToDouble(parameter, culture, 1.0);
        var normalized = Math.Clamp(level, 0, 100) / 100.0;
        return Math.Clamp(16.0 * normalized * gain, 3, 16);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Strings try the invariant culture first; "1,5" fails there because thousands separators are
    /// not allowed, then parses as 1.5 under a culture using comma decimals.
    /// </summary>
    private static double ToDouble(object? value, CultureInfo culture, double fallback = 0.0)
        => value switch
        {
            double d => d,
            float f => f,
            int i => i,
            decimal m => (double)m,
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var invariant) => invariant,
            string s when double.TryParse(s, NumberStyles.Float, culture, out var cultureValue) => cultureValue,
            _ => fallback,
        };
}
