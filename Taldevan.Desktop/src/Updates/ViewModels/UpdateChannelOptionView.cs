/*
 * Represents one selectable update channel with a fixed channel, label and description, plus a
 * selection flag that raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Taldevan.Desktop.Features.Updates.Models;

namespace Taldevan.Desktop.Features.Updates.ViewModels;

public sealed partial class UpdateChannelOptionView : ObservableObject
{
    public UpdateChannelOptionView(string channel, string label, string description)
    {
        // Only the channel is normalized; label and description are stored as given.
        Channel = DaldalixUpdateChannels.Normalize(channel);
        Label = label;
        Description = description;
    }

    public string Channel { get; }

    public string Label { get; }

    public string Description { get; }

    /// <summary>
    /// The toolkit generates the public IsSelected property from this field.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}
