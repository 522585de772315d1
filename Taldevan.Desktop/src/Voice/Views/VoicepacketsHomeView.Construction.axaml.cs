/*
 * Constructs the view by loading its markup-defined controls, and keeps one shared template that
 * builds horizontal wrap panels.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;

namespace Taldevan.Desktop.Features.Voice.Views;

public partial class VoicepacketsHomeView : UserControl
{
    private static readonly FuncTemplate<Panel?> WrapItemsPanel =
        new(() => new WrapPanel { Orientation = Orientation.Horizontal });

    public VoicepacketsHomeView()
    {
        // Loads the markup, so named controls are unset until this call returns.
        InitializeComponent();
    }
}
