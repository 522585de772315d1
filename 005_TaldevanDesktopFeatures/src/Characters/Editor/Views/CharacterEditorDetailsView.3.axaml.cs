using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Editor.Views;

public partial class CharacterEditorDetailsView : UserControl
{
#pragma warning disable CS8618
    /// <summary>
    /// Code-behind only loads markup; behaviour is bound in XAML to the editor view model.
    /// </summary>
    public CharacterEditorDetailsView()
    {
        // Builds the visual tree from the paired XAML before any named control is used.
        AvaloniaXamlLoader.Load(this);
    }
#pragma warning restore CS8618
}
