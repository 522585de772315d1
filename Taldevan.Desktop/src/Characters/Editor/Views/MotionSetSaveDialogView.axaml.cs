using Avalonia.Controls;

namespace Taldevan.Desktop.Features.Characters.Editor.Views;

public partial class MotionSetSaveDialogView : UserControl
{
    public MotionSetSaveDialogView()
    {
        // Loads the paired XAML; bindings expect an inherited CharacterEditorDetailsViewModel
        // DataContext.
        InitializeComponent();
    }
}
