/*
 * Builds the data templates and items panel used by the settings view in code instead of markup,
 * as static fields shared by every instance of the view. Each text template binds one named
 * property of the item into a vertically centred TextBlock. The chip template wraps bound text in
 * a rounded border whose brushes come from theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Taldevan.Desktop.Features.Shell.Views;

public partial class SettingsTopView : UserControl
{
    private static readonly IDataTemplate LabelItemTemplate = CenteredTextTemplate("Label", trim: false);

    private static readonly IDataTemplate DisplayNameItemTemplate = CenteredTextTemplate("DisplayName", trim: false);

    /// <summary>
    /// Trimming shows long names with an ellipsis instead of letting them overflow; the
    /// selected-name template is built separately with the same settings.
    /// </summary>
    private static readonly IDataTemplate NameItemTemplate = CenteredTextTemplate("Name", trim: true);

    private static readonly IDataTemplate SelectedNameTemplate = CenteredTextTemplate("Name", trim: true);

    private static readonly IDataTemplate TitleItemTemplate = CenteredTextTemplate("Title", trim: false);

    /// <summary>
    /// Each use creates a new horizontal StackPanel, laying items in a row 6 units apart.
    /// </summary>
    private static readonly ITemplate<Panel?> HorizontalItemsPanel =
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6d,
        });

    private static readonly IDataTemplate ChipItemTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var label = new TextBlock();
            label.Classes.Add("taldevan-field-label");
            label.Bind(TextBlock.TextProperty, new Binding("Text"));

            var chip = new Border
            {
                Padding = new Thickness(10d, 6d, 10d, 6d),
                CornerRadius = new CornerRadius(7d),
                BorderThickness = new Thickness(1d),
                Child = label,
            };
            // Resource observables keep the chip's brushes following theme resource changes while
            // it stays in the tree.
            chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("TaldevanBrushSurfaceControl"));
            chip.Bind(Border.BorderBrushProperty, chip.GetResourceObservable("TaldevanBrushBorderControl"));
            return chip;
        });

    /// <summary>
    /// The lambda ignores its item and namescope arguments. The binding resolves against each
    /// item's DataContext, so one template serves any item type that exposes the given property.
    /// </summary>
    private static IDataTemplate CenteredTextTemplate(string path, bool trim) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            if (trim)
                text.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Bind(TextBlock.TextProperty, new Binding(path));
            return text;
        });
}
