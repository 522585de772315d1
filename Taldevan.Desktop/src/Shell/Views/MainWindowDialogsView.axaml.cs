/*
 * Avalonia user control code-behind whose constructor builds its content from the paired XAML
 * markup.
 */
using Avalonia.Controls;

namespace Taldevan.Desktop.Features.Shell.Views;

public partial class MainWindowDialogsView : UserControl
{
    public MainWindowDialogsView()
    {
        InitializeComponent();
    }
}
