using System;
using Avalonia.Controls;

namespace Taldevan.Desktop.Features.Shell.Views;

/// <summary>
/// Settings top view.
/// </summary>
public partial class SettingsTopView : UserControl
{
    public SettingsTopView()
    {
        // Must run first, since it loads the XAML and assigns MacCharacterDisplaySettingsSection
        // used below.
        InitializeComponent();
        // Hide mac-only character display section on non-mac platforms.
        MacCharacterDisplaySettingsSection.IsVisible = OperatingSystem.IsMacOS();
    }
}
