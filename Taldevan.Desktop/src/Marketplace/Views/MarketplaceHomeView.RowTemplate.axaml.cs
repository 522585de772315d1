/*
 * Builds the visual tree for one marketplace list row in code: a bordered three-column grid
 * holding a fixed-size icon tile, a stacked title and summary, and a trailing status text. The
 * text comes from bindings to Title, Summary and Status on whatever data context the row inherits.
 * Colours come from named brush resources, so they follow those resources when they change. Each
 * call returns a new, separate tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.Marketplace.Views;

public partial class MarketplaceHomeView : UserControl
{
    private static class MarketplaceRowTemplate
    {
        public static Control Build()
        {
            var row = new Border();
            row.Classes.Add("marketplace-content-row");

            // Auto, star, Auto: the icon tile and the status text keep their natural widths, and
            // the text stack takes whatever width is left.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 12
            };
            row.Child = grid;

            var iconHost = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(9)
            };
            // The resource is looked up from this control's place in the tree. It resolves once
            // the row is attached under a host that defines the brush.
            iconHost.Bind(Border.BackgroundProperty, iconHost.GetResourceObservable("TaldevanBrushSurfaceControl"));
            grid.Children.Add(iconHost);

            var icon = new SymbolIcon
            {
                Symbol = Symbol.Document,
                IconVariant = IconVariant.Regular,
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TaldevanBrushTextSoft"));
            iconHost.Child = icon;

            var textStack = new StackPanel { Spacing = 2 };
            Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);

            var title = new TextBlock();
            // The binding path is resolved against the DataContext that the row inherits.
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Classes.Add("taldevan-group-title");
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TaldevanBrushTextStrong"));
            textStack.Children.Add(title);

            var note = new TextBlock();
            note.Bind(TextBlock.TextProperty, new Binding("Summary"));
            note.Classes.Add("taldevan-chat-note");
            note.Bind(TextBlock.ForegroundProperty, note.GetResourceObservable("TaldevanBrushTextFaint"));
            textStack.Children.Add(note);

            var trailing = new TextBlock();
            Grid.SetColumn(trailing, 2);
            trailing.Bind(TextBlock.TextProperty, new Binding("Status"));
            trailing.Bind(TextBlock.ForegroundProperty, trailing.GetResourceObservable("TaldevanBrushTextSoft"));
            trailing.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(trailing);

            return row;
        }
    }
}
