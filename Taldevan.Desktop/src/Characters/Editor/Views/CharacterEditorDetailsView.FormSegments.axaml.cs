/*
 * Builds in code the button shown for each segment option. It takes the shared segment button
 * theme when the application has one, marks itself active from the item's IsActive, and hands its
 * own item to the select command on the nearest enclosing user control.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Editor.Views;

public partial class CharacterEditorDetailsView : UserControl
{
    private partial class ItemTemplates
    {
        // Segment option button: highlighted when its option is active,
        // selects the option through the details view model.
        public static object BuildSegmentOptionButton(IServiceProvider serviceProvider)
        {
            var button = new Button();

            // With no running application, or no matching resource, the button keeps its default
            // theme.
            if (Application.Current != null
                && Application.Current.TryFindResource("TaldevanSegmentButton", out var theme)
                && theme is ControlTheme controlTheme)
            {
                button.Theme = controlTheme;
            }

            button.BindClass("active", new Binding(IsActiveProperty), null);

            // Walks the logical tree up to the nearest UserControl, because the item's own
            // DataContext carries Label and IsActive rather than the command.
            button.Bind(Button.CommandProperty, new Binding(
                $"DataContext.Form.Segments.SelectCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                    Tree = TreeType.Logical
                }
            });

            // An empty binding passes the item's whole DataContext as the command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var label = new TextBlock();
            button.Content = label;

            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            // Follows the button's Foreground through the visual tree, so the label takes whatever
            // colour the button's theme sets.
            label.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Button),
                    Tree = TreeType.Visual
                }
            });
            label.VerticalAlignment = VerticalAlignment.Center;

            return button;
        }

        private const string IsActiveProperty = "IsActive";
    }
}
