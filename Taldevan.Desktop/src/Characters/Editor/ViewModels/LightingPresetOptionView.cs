/*
 * A lighting preset entry with a fixed id and name, plus a selection flag that notifies observers.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class LightingPresetOptionView : ObservableObject
{
    public LightingPresetOptionView(string id, string displayName)
    {
        Id = id;
        DisplayName = displayName;
    }

    public string Id { get; }
    public string DisplayName { get; }

    /// <summary>
    /// The toolkit generates a notifying IsSelected property from this field.
    /// </summary>
    [ObservableProperty]
    private bool isSelected;
}
