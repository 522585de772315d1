/*
 * An editable user and assistant text pair whose toolkit-generated properties raise change
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterFewShotExampleDraftView : ObservableObject
{
    public CharacterFewShotExampleDraftView(string userText, string assistantText)
    {
        // Setting the fields directly means construction raises no change notifications.
        _userText = userText;
        _assistantText = assistantText;
    }

    [ObservableProperty]
    private string _userText = string.Empty;

    [ObservableProperty]
    private string _assistantText = string.Empty;
}
