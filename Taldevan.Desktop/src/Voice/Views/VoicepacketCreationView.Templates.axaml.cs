/*
 * Builds code-defined Avalonia templates for the voice packet creation view: a text item template
 * bound to each item's Text, and horizontal stack panels whose items render as thin rounded bars
 * whose height binds to each item's Value. The live and preview bar templates both call
 * CreateLevelBar, so the two meters look the same.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Taldevan.Desktop.Features.Voice.ViewModels;
using CommunityToolkit.Mvvm.Input;
using FluentIcons.Common;
using System.Text.Json;

namespace Taldevan.Desktop.Features.Voice.Views;

public partial class VoicepacketCreationView : UserControl
{
    private static readonly IDataTemplate TextItemTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var textBlock = new TextBlock();
            // Binds by path against the item's DataContext, so any item type exposing Text works
            // with this template.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
            return textBlock;
        });

    private static readonly ITemplate<Panel?> LevelBarsPanelTemplate =
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Each item gets a new Border, because a control can have only one parent and so cannot be
    /// shared between items.
    /// </summary>
    private static readonly IDataTemplate LevelBarTemplate =
        new FuncDataTemplate<object>((_, _) => CreateLevelBar());

    private static readonly ITemplate<Panel?> PreviewLevelBarsPanelTemplate =
        new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

    private static readonly IDataTemplate PreviewLevelBarTemplate =
        new FuncDataTemplate<object>((_, _) => CreateLevelBar());

    private static Border CreateLevelBar()
    {
        var bar = new Border
        {
            Width = 4,
            Margin = new Thickness(1, 0, 1, 0),
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Value is used directly as height in pixels, so 12 gives a 12-pixel bar; with Width 4 and
        // 1-pixel side margins, each bar takes 6 pixels across.
        bar.Bind(Layoutable.HeightProperty, new Binding("Value"));
        // Follows the resource as a live lookup, so the bar picks up a new colour when the app's
        // TaldevanBrushMain changes.
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("TaldevanBrushMain"));
        return bar;
    }
}
