/*
 * Avalonia user control whose constructor loads its layout from the paired XAML markup.
 */
using Avalonia.Controls;

namespace Taldevan.Desktop.Features.Updates.Views;

public partial class UpdateSettingsView : UserControl
{
    public UpdateSettingsView()
    {
        InitializeComponent();
    }
}
