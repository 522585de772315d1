/*
 * Builds in code the controls for the details view's item templates: a selectable status row,
 * horizontal stack panels and an items control that lays motion groups out in a row. Each builder
 * takes the template's service provider, which resolves static resources, and returns a new
 * control tree on every call. The status row binds its text to its own list item, but takes its
 * command from the enclosing user control's data context. BuildMotionGroupList gets its panel from
 * BuildMotionGroupsPanel and its per-item controls from BuildSegmentOptionButton.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Editor.Views;

public partial class CharacterEditorDetailsView : UserControl
{
    private partial class ItemTemplates
    {
        public static object BuildStatusListItem(IServiceProvider e)
        {
            var button = new Button();
            // The resource is looked up through the service provider, and the as cast leaves Theme
            // null when the resource is not a ControlTheme.
            button.Theme = new StaticResourceExtension("TaldevanListItemButton").ProvideValue(e) as ControlTheme;
            // The "active" style class is added or removed as the item's OptionsVisible changes.
            button.BindClass("active", new Binding("OptionsVisible"), null);
            button.Margin = new Thickness(0, 0, 0, 6);
            // The row's DataContext is the list item, so the command is read from the nearest
            // UserControl ancestor in the logical tree, through its DataContext.SelectedItem.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectedItem.SelectItemCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                    Tree = TreeType.Logical
                }
            });
            // An empty Binding passes the row's item itself as the command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());

            // The star column takes the leftover width for the name, and the Auto column keeps the
            // status at its natural size.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8,
                MinWidth = 0
            };
            button.Content = grid;

            var nameText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            // Taking Foreground from the ancestor Button in the visual tree makes the name follow
            // whatever foreground the button's theme sets.
            nameText.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Button),
                    Tree = TreeType.Visual
                }
            });
            grid.Children.Add(nameText);

            // Both status texts share this single cell, and only one shows at a time because their
            // visibility is bound to IsCharacterSelected and to its negation.
            var statusGrid = new Grid();
            Grid.SetColumn(statusGrid, 1);
            grid.Children.Add(statusGrid);

            var statusText = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            statusText.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Button),
                    Tree = TreeType.Visual
                }
            });
            statusText.Bind(Visual.IsVisibleProperty, new Binding("!IsCharacterSelected"));
            statusGrid.Children.Add(statusText);

            var warningText = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            warningText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            // DynamicResourceExtension re-applies the brush whenever the resource changes after
            // the row is built.
            warningText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TaldevanBrushWarning"));
            warningText.Bind(Visual.IsVisibleProperty, new Binding("IsCharacterSelected"));
            statusGrid.Children.Add(warningText);

            return button;
        }

        public static object BuildHorizontalPanel(IServiceProvider e)
        {
            var panel = new StackPanel();
            // Template priority ranks below local values, so a value set directly on the panel
            // overrides these.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        }

        public static object BuildMotionGroupList(IServiceProvider e)
        {
            var itemsControl = new ItemsControl();
            itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
            // The direct cast to Panel succeeds because BuildMotionGroupsPanel always returns a
            // StackPanel.
            itemsControl.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildMotionGroupsPanel(e));
            // Each group gets its own template from BuildSegmentOptionButton, placed left to right by the
            // horizontal panel from BuildMotionGroupsPanel.
            itemsControl.ItemTemplate = new FuncDataTemplate<CharacterMotionGroupView>((_, _) => (Control)BuildSegmentOptionButton(e));
            return itemsControl;
        }

        public static object BuildMotionGroupsPanel(IServiceProvider e)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            // With 8 spacing, three groups get two 8-unit gaps, 16 in all.
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        }
    }
}
