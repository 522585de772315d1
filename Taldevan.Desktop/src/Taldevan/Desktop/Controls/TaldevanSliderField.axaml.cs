/*
 * Provides a settings slider whose value is also shown as text beside it. Value, range, tick
 * spacing and format are styled properties, and the markup's slider binds to them. On each change
 * to Value or its format string, OnPropertyChanged rebuilds the read-only FormattedValue. On each
 * change to TickFrequency, it switches snapping on the named slider. The constructor runs both
 * updates once after the markup loads, so the initial state matches the defaults before any change
 * arrives.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Taldevan.Desktop.Controls;

/// <summary>
/// Native settings slider with centered label and formatted trailing numeric value.
/// </summary>
public partial class TaldevanSliderField : UserControl
{
    public static readonly StyledProperty<string> LabelProperty =
        AvaloniaProperty.Register<TaldevanSliderField, string>(
            nameof(Label),
            string.Empty);

    public static readonly StyledProperty<string?> HelpTextProperty =
        AvaloniaProperty.Register<TaldevanSliderField, string?>(
            nameof(HelpText));

    /// <summary>
    /// Binds two-way by default, so a slider drag written into Value flows back to a bound
    /// view-model property without the binding having to request TwoWay.
    /// </summary>
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<TaldevanSliderField, double>(
            nameof(Value),
            defaultValue: 0,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<TaldevanSliderField, double>(
            nameof(Minimum),
            defaultValue: 0);

    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<TaldevanSliderField, double>(
            nameof(Maximum),
            defaultValue: 1);

    public static readonly StyledProperty<double> TickFrequencyProperty =
        AvaloniaProperty.Register<TaldevanSliderField, double>(
            nameof(TickFrequency),
            defaultValue: 0);

    public static readonly StyledProperty<string> ValueStringFormatProperty =
        AvaloniaProperty.Register<TaldevanSliderField, string>(
            nameof(ValueStringFormat),
            defaultValue: "0.00");

    /// <summary>
    /// A direct, getter-only property whose value lives in the backing field below; only the
    /// private setter changes it, and SetAndRaise notifies bindings of each new string.
    /// </summary>
    public static readonly DirectProperty<TaldevanSliderField, string> FormattedValueProperty =
        AvaloniaProperty.RegisterDirect<TaldevanSliderField, string>(
            nameof(FormattedValue),
            field => field.FormattedValue);

    /// <summary>
    /// Starts as "0.00", the text that the default Value of 0 and the default format "0.00"
    /// produce. Bindings therefore read a consistent string before the constructor recomputes it.
    /// </summary>
    private string _formattedValue = 0d.ToString(
        "0.00",
        CultureInfo.InvariantCulture);

    public TaldevanSliderField()
    {
        InitializeComponent();
        // Must follow InitializeComponent, since the snap update reads the slider created from
        // markup; before that call the named field is unset.
        UpdateFormattedValue();
        UpdateSliderSnapState();
    }

    public string Label
    {
        get { return GetValue(LabelProperty); }
        set { SetValue(LabelProperty, value); }
    }

    public string? HelpText
    {
        get { return GetValue(HelpTextProperty); }
        set { SetValue(HelpTextProperty, value); }
    }

    public double Value
    {
        get { return GetValue(ValueProperty); }
        set { SetValue(ValueProperty, value); }
    }

    public double Minimum
    {
        get { return GetValue(MinimumProperty); }
        set { SetValue(MinimumProperty, value); }
    }

    public double Maximum
    {
        get { return GetValue(MaximumProperty); }
        set { SetValue(MaximumProperty, value); }
    }

    public double TickFrequency
    {
        get { return GetValue(TickFrequencyProperty); }
        set { SetValue(TickFrequencyProperty, value); }
    }

    public string ValueStringFormat
    {
        get { return GetValue(ValueStringFormatProperty); }
        set { SetValue(ValueStringFormatProperty, value); }
    }

    public string FormattedValue
    {
        get { return _formattedValue; }
        private set { SetAndRaise(FormattedValueProperty, ref _formattedValue, value); }
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Only these two inputs feed the text, so changes to Minimum, Maximum or the labels skip
        // reformatting.
        if (change.Property == ValueProperty || change.Property == ValueStringFormatProperty)
        {
            UpdateFormattedValue();
        }

        if (change.Property == TickFrequencyProperty)
        {
            UpdateSliderSnapState();
        }
    }

    private void UpdateFormattedValue()
    {
        // The invariant culture keeps "." as the decimal separator in every locale, e.g. Value 0.5
        // with "0.00" gives "0.50", and 1234.5 gives "1234.50".
        FormattedValue = Value.ToString(ValueStringFormat, CultureInfo.InvariantCulture);
    }

    private void UpdateSliderSnapState()
    {
        // Skips the update when the slider field is still null.
        if (ValueSlider != null)
        {
            // Zero or a negative frequency disables snapping, so the default of 0 gives a
            // continuous slider; a frequency of 0.25 snaps to multiples of 0.25.
            ValueSlider.IsSnapToTickEnabled = TickFrequency > 0;
        }
    }
}
