using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

/// <summary>
/// The push-to-talk indicator's waveform: each sample of the input level becomes the newest bar at
/// the right, and the older bars move one place to the left.
/// </summary>
public sealed partial class PushToTalkIndicatorViewModel : ObservableObject
{
    private const int BarCount = 40;
    internal const double MinimumBarHeight = 3;
    internal const double MaximumBarHeight = 30;

    public PushToTalkIndicatorViewModel()
    {
        for (var index = 0; index < BarCount; index++)
        {
            WaveformBars.Add(new PushToTalkWaveformBarView { Height = MinimumBarHeight });
        }
    }

    [ObservableProperty]
    private bool _reduceMotionEnabled;

    public ObservableCollection<PushToTalkWaveformBarView> WaveformBars { get; } = new();

    /// <summary>
    /// Levels outside 0 to 1, and NaN, are clamped, so a bar never leaves the indicator.
    /// </summary>
    public void Sample(double level)
    {
        var normalized = double.IsNaN(level) ? 0 : Math.Clamp(level, 0, 1);
        for (var index = 0; index < WaveformBars.Count - 1; index++)
        {
            WaveformBars[index].Height = WaveformBars[index + 1].Height;
        }

        WaveformBars[^1].Height = MinimumBarHeight + normalized * (MaximumBarHeight - MinimumBarHeight);
    }

    public void Reset()
    {
        foreach (var bar in WaveformBars)
        {
            bar.Height = MinimumBarHeight;
        }
    }
}
