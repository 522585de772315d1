/*
 * Builds, in code, the visual for one entry of a character list: a themed button whose content is
 * a three-column grid holding a square preview, a name and description stack, and a badge label.
 * Every child binds to properties of the entry's data context. The button's command is taken from
 * the nearest enclosing user control instead, and the entry itself is passed as the parameter.
 * Brushes come from resource observables, so they update when the resources change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.Characters.Editor.Views;

public partial class CharacterEditorDetailsView : UserControl
{
    private Button CreateCharacterListItem()
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 0, 8),
        };
        // When the resource is missing, the button keeps its default theme; a resource that is not
        // a ControlTheme sets Theme to null through the `as` cast.
        if (this.TryFindResource("TaldevanListItemButton", out var theme))
        {
            button.Theme = theme as ControlTheme;
        }
        // Toggles the "active" style class with the entry's IsSelected value, so styles can mark
        // the selected entry.
        button.BindClass("active", new Binding("IsSelected"), null);
        // The path is resolved on the DataContext of the nearest UserControl found by walking the
        // logical tree, not on the entry's own context.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCharacterCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
                Tree = TreeType.Logical,
            },
        });
        // An empty binding path yields the whole data context, so the command receives the clicked
        // entry.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // The first column's 72 matches the preview's fixed 72 by 72 size, the badge column sizes
        // to its text, and the details take the rest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("72,*,Auto"),
            ColumnSpacing = 12,
        };
        button.Content = grid;

        var preview = new Border
        {
            Width = 72,
            Height = 72,
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            BorderThickness = new Thickness(1),
        };
        preview.Bind(Border.BackgroundProperty, preview.GetResourceObservable("TaldevanBrushSurfacePreview"));
        preview.Bind(Border.BorderBrushProperty, preview.GetResourceObservable("TaldevanBrushBorderPreview"));
        grid.Children.Add(preview);

        var previewGrid = new Grid();
        preview.Child = previewGrid;

        // The image and the placeholder share one cell; the HasImage and !HasImage bindings show
        // one or the other.
        var image = new Image
        {
            Stretch = Stretch.UniformToFill,
        };
        image.Bind(Image.SourceProperty, new Binding("Image"));
        image.Bind(Visual.IsVisibleProperty, new Binding("HasImage"));
        previewGrid.Children.Add(image);

        var placeholder = new SymbolIcon
        {
            Symbol = Symbol.Person,
            IconVariant = IconVariant.Regular,
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        placeholder.Bind(TemplatedControl.ForegroundProperty, placeholder.GetResourceObservable("TaldevanBrushTextFaint"));
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("!HasImage"));
        previewGrid.Children.Add(placeholder);

        var details = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var title = new TextBlock();
        title.Classes.Add("taldevan-section-title");
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        // The name takes its colour from the hosting button's Foreground, so it follows whatever
        // foreground the button's theme and classes give it.
        title.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button),
            },
        });
        details.Children.Add(title);

        var description = new TextBlock();
        description.Classes.Add("taldevan-hint");
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription"));
        details.Children.Add(description);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(label, 2);
        label.Classes.Add("taldevan-field-label");
        label.Bind(TextBlock.TextProperty, new Binding("Badge"));
        grid.Children.Add(label);

        return button;
    }
}
