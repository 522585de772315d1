/*
 * Builds in code the item templates the debug window uses for its entry list, its text lines and
 * its lighting preset buttons. Each template ignores the data item passed to it and fills its
 * controls through bindings on the DataContext, reading Header, Id, IsSelected, Text and
 * DisplayName. Every read of a template property creates a new template. Preset buttons send their
 * clicks to the window's OnLightingPresetClick handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;

namespace Taldevan.Desktop.Features.Shell.Views;

public partial class DebugWindow : Window
{
    internal FuncDataTemplate<object> EntryRowTemplate => new((_, _) => BuildEntryRow());

    internal FuncDataTemplate<object> LineTemplate => new((_, _) => BuildLine());

    /// <summary>
    /// Presets sit in a WrapPanel so buttons flow onto new rows, spaced by each button's right and
    /// bottom margin of 8.
    /// </summary>
    internal FuncTemplate<Panel?> LightingPresetsPanelTemplate => new(() => new WrapPanel());

    internal FuncDataTemplate<object> LightingPresetTemplate => new((_, _) => BuildLightingPresetButton());

    private static Control BuildEntryRow()
    {
        var border = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // A resource observable updates the brush whenever the resource changes, instead of
        // reading it once at build time.
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("TaldevanBrushBorderSubtle"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("220,*,72"),
            ColumnSpacing = 12
        };
        border.Child = grid;

        var header = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        header.Bind(TextBlock.TextProperty, new Binding("Header"));
        header.Classes.Add("taldevan-hint");
        grid.Children.Add(header);

        var id = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Cursor = new Cursor(StandardCursorType.Ibeam),
            FontSize = 12,
            FontWeight = FontWeight.Medium
        };
        Grid.SetColumn(id, 1);
        id.Bind(TextBlock.TextProperty, new Binding("Id"));
        id.Bind(TextBlock.ForegroundProperty, id.GetResourceObservable("TaldevanBrushTextStrong"));
        ToolTip.SetTip(id, "IDを選択してコピーできます");
        grid.Children.Add(id);

        var selected = new TextBlock { Text = "selected" };
        Grid.SetColumn(selected, 2);
        // When IsSelected is false the marker is hidden, but its fixed-width column keeps the
        // layout aligned.
        selected.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        selected.Classes.Add("taldevan-hint");
        grid.Children.Add(selected);

        return border;
    }

    private static Control BuildLine()
    {
        var line = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        line.Bind(TextBlock.TextProperty, new Binding("Text"));
        return line;
    }

    /// <summary>
    /// This builder is an instance method, unlike the others, because it attaches the window's own
    /// click handler.
    /// </summary>
    private Control BuildLightingPresetButton()
    {
        var button = new Button { Margin = new Thickness(0, 0, 8, 8) };
        button.Classes.Add("lighting-preset");
        // The "active" class follows IsSelected, so styles for lighting-preset can highlight the
        // current preset.
        button.BindClass("active", new Binding("IsSelected"), null!);
        button.Click += OnLightingPresetClick;

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        button.Content = label;

        return button;
    }
}
