/*
 * Builds the pieces of a waveform display: a one-row panel that holds the samples, and for each
 * sample a two-row grid of bars whose heights are bound by name to UpperHeight and LowerHeight,
 * with the top bar aligned down and the bottom bar aligned up so that they meet between the rows.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;

namespace Taldevan.Desktop.Features.VoiceInput.Views;

public partial class VadSettingsView : global::Avalonia.Controls.UserControl
{
    private static Panel CreateWaveSamplesPanel()
    {
        // With a single row, every sample sits side by side at equal width.
        return new UniformGrid
        {
            Rows = 1,
        };
    }

    private static Control CreateWaveSample()
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
        };

        // Upper half of the sample, growing upwards
        var upper = new Border();
        grid.Children.Add(upper);
        upper.Classes.Add("vad-wave-sample");
        upper.Bind(Layoutable.HeightProperty, new ReflectionBinding("UpperHeight"));
        upper.VerticalAlignment = VerticalAlignment.Bottom;

        // Lower half of the sample, growing downwards
        var lower = new Border();
        grid.Children.Add(lower);
        // Without row 1, this bar would share row 0 with the upper bar and overlap it.
        Grid.SetRow(lower, 1);
        lower.Classes.Add("vad-wave-sample");
        lower.Bind(Layoutable.HeightProperty, new ReflectionBinding("LowerHeight"));
        lower.VerticalAlignment = VerticalAlignment.Top;

        return grid;
    }
}
