/*
 * Builds the visual card for one character wizard preset as a Button whose content is bound rather
 * than filled in, so the card shows whatever preset item becomes its DataContext. A badge shows
 * the item's IconText beside its Name and Tagline, and a click sends that item to a select command
 * on the enclosing view.
 */
namespace Taldevan.Desktop.Features.Characters.Wizard.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

public partial class CharacterWizardView
{
    /// <summary>
    /// The tree is built once with bindings only, and its DataContext is expected to be a preset
    /// item.
    /// </summary>
    private static Control BuildWizardCard()
    {
        var card = new Button
        {
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 78,
        };
        card.Classes.Add("wizard-card");
        // The command lives on the nearest enclosing UserControl's data context, not on the item,
        // so the binding climbs to that ancestor and reads its DataContext.
        card.Bind(Button.CommandProperty, new Binding("DataContext.SelectCharacterWizardPresetCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        // An empty Binding yields the card's own DataContext, so the command receives the preset
        // item itself.
        card.Bind(Button.CommandParameterProperty, new Binding());

        // The 48-pixel first column holds the 44-pixel badge, and the star column gives the texts
        // the remaining width.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("48,*"),
            ColumnSpacing = 12,
        };
        card.Content = layout;

        var badge = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
        };
        // Resource observables keep these brushes current if the named resources change later.
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("TaldevanBrushBackground"));
        badge.Bind(Border.BorderBrushProperty, badge.GetResourceObservable("TaldevanBrushBorderSubtle"));
        layout.Children.Add(badge);

        var symbol = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        symbol.Classes.Add("taldevan-section-title");
        symbol.Bind(TextBlock.TextProperty, new Binding("IconText"));
        symbol.Bind(TextBlock.ForegroundProperty, symbol.GetResourceObservable("TaldevanBrushMain"));
        badge.Child = symbol;

        var texts = new StackPanel
        {
            Spacing = 3,
        };
        Grid.SetColumn(texts, 1);
        layout.Children.Add(texts);

        var name = new TextBlock();
        name.Classes.Add("taldevan-section-title");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        texts.Children.Add(name);

        // The tagline is capped at two lines and cut with an ellipsis.
        var hint = new TextBlock
        {
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        hint.Classes.Add("taldevan-hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Tagline"));
        texts.Children.Add(hint);

        return card;
    }
}
