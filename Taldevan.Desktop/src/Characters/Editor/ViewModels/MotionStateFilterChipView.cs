/*
 * Holds one filter chip's fixed label and motion key plus an observable selection flag. The
 * constructor sets the backing field directly, so the initial selection raises no change
 * notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class MotionStateFilterChipView : ObservableObject
{
    public MotionStateFilterChipView(string label, string motionKey, bool isSelected)
    {
        Label = label;
        MotionKey = motionKey;
        _isSelected = isSelected;
    }

    public string Label { get; }

    public string MotionKey { get; }

    [ObservableProperty]
    private bool _isSelected;
}
