/*
 * Builds in code the controls for the motion-set panel: a selectable list-item button for each
 * motion set, and coverage rows whose chips mark each motion key as present or missing. Each
 * builder only creates controls and bindings, so the controls take their values from whatever item
 * the hosting items control gives them as DataContext. The fields hold state shared across the
 * partial view class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using System.Collections.Generic;

namespace Taldevan.Desktop.Features.Characters.Editor.Views;

public partial class CharacterEditorDetailsView : UserControl
{
    /// <summary>
    /// Static, so one dictionary is shared by every instance of the view; keys match
    /// case-insensitively and values may be null.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> ScriptMediaPreviewCache =
        new(System.StringComparer.OrdinalIgnoreCase);

    private Canvas? _mapCanvas;
    private Button? _mapCancelButton;
    private TextBox? _backgroundPathTextBox;
    private TextBlock? _mapStatusTextBlock;
    private CharacterEditorMapViewModel? _boundMapViewModel;
    private bool _mapDragging;
    private bool _panelDragging;
    private Point _mapStartPoint;
    private Rect _mapStartRect;
    private CharacterEditorScriptBoundsOverlayViewModel? _boundsOverlay;
    private CharacterEditorCanvasModels? _canvasModels;
    private Button? _boundsCancelButton;
    private Image? _boundsMediaPreviewImage;
    private TextBlock? _boundsMediaPreviewText;
    private CharacterEditorDetailsViewModel? _boundDetailsViewModel;
    private TextBlock? _boundsStatusTextBlock;
    private Point _panelStartPoint;
    private Rect _panelStartRect;
    private CharacterEditorDetailsViewModel? _rightDragPanOwner;
    private Point _rightDragPanLastPoint;

    /// <summary>
    /// Not static because the theme lookup starts at this control and walks up its resource scopes.
    /// </summary>
    private Button BuildMotionSetListItem()
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 0, 8),
        };
        // If the resource is missing or is not a ControlTheme, the button keeps its default theme.
        if (this.TryFindResource("TaldevanListItemButton", out var theme) && theme is ControlTheme controlTheme)
        {
            button.Theme = controlTheme;
        }

        // Adds the "active" class while the item's IsActive is true and removes it otherwise, so
        // theme styles can highlight the selected set.
        button.BindClass("active", new Binding("IsActive"), null);
        // The button's DataContext is the motion-set item, so the command is read from the nearest
        // UserControl's DataContext instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.MotionSets.SelectCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        // An empty Binding passes the whole item as the command parameter, so the select command
        // receives the motion set that was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var title = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        title.Classes.Add("taldevan-field-label");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The title takes the button's own Foreground, so colour changes from the theme's states
        // also recolour the title.
        title.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button),
                Tree = TreeType.Visual,
            },
        });

        var summary = new TextBlock();
        summary.Classes.Add("taldevan-hint");
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));

        var content = new StackPanel
        {
            Spacing = 4,
        };
        content.Children.Add(title);
        content.Children.Add(summary);
        button.Content = content;
        return button;
    }

    /// <summary>
    /// Two columns: a label 96 units wide, with the chips filling the rest of the row.
    /// </summary>
    private static Grid BuildMotionSetCoverageRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("96,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 8),
        };

        var label = new TextBlock();
        label.Classes.Add("taldevan-field-label");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        row.Children.Add(label);

        // Chips wrap onto new lines; the template ignores its arguments because each chip binds
        // through its DataContext.
        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<MotionSetCoverageChipView>((_, _) => BuildMotionSetCoverageChip()),
        };
        Grid.SetColumn(chips, 1);
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));
        row.Children.Add(chips);
        return row;
    }

    /// <summary>
    /// Both variants sit in the same grid cell, with visibility bound to IsMissing and to its
    /// negation, so only one shows for each motion key.
    /// </summary>
    private static Grid BuildMotionSetCoverageChip()
    {
        var chip = new Grid
        {
            Margin = new Thickness(0, 0, 6, 6),
        };

        var presentChip = new Border();
        presentChip.Classes.Add("motion-chip");
        presentChip.Classes.Add("subtle");
        presentChip.Bind(Visual.IsVisibleProperty, new Binding("!IsMissing"));
        var presentText = new TextBlock();
        presentText.Classes.Add("taldevan-field-label");
        presentText.Bind(TextBlock.TextProperty, new Binding("MotionKey"));
        // The brush comes from a resource observable, so it updates if that resource changes.
        presentText.Bind(TextBlock.ForegroundProperty, presentText.GetResourceObservable("TaldevanBrushTextSoft"));
        presentChip.Child = presentText;
        chip.Children.Add(presentChip);

        var missingChip = new Grid();
        missingChip.Bind(Visual.IsVisibleProperty, new Binding("IsMissing"));
        var outline = new Rectangle();
        outline.Classes.Add("motion-missing-chip-outline");
        missingChip.Children.Add(outline);
        var missingText = new TextBlock();
        missingText.Classes.Add("taldevan-field-label");
        missingText.Bind(TextBlock.TextProperty, new Binding("MotionKey"));
        // The text sits over a bare Rectangle rather than inside a Border, so this margin is what
        // keeps it clear of the outline.
        missingText.Margin = new Thickness(9, 4, 9, 4);
        missingText.Bind(TextBlock.ForegroundProperty, missingText.GetResourceObservable("TaldevanBrushTextFaint"));
        missingChip.Children.Add(missingText);
        chip.Children.Add(missingChip);
        return chip;
    }
}
