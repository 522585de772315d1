using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public sealed partial class PushToTalkWaveformBarView : ObservableObject
{
    /// <summary>
    /// A change is raised only when the value differs, so a bar whose height stays the same during
    /// a shift raises nothing.
    /// </summary>
    [ObservableProperty]
    private double _height;
}
