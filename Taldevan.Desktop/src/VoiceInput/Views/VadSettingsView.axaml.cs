/*
 * Code-behind for a user control whose content comes from markup.
 */
using Avalonia.Controls;

namespace Taldevan.Desktop.Features.VoiceInput.Views;

public partial class VadSettingsView : UserControl
{
    public VadSettingsView()
    {
        // Loads the paired AXAML layout; without this call the control has no content.
        InitializeComponent();
    }
}
