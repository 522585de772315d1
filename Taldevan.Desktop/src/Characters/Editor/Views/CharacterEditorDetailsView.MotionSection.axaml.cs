/*
 * Builds the motion part of the details pane in code: a title bound to Title and an ItemsControl
 * over Groups, with each group built by BuildMotionGroup through a FuncDataTemplate. It also
 * creates a clickable entry button. The button passes its own data item to
 * OpenMotionPreviewCommand, which is found on the enclosing UserControl's DataContext. The entry's
 * name, icon and label take the button's Foreground, so they follow the color the button's theme
 * applies.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.Characters.Editor.Views;

/// <summary>
/// 右栏详情区视图。
///   - 每个 motion 组一行可点击条目
/// 所有按钮事件直接转发给 ViewModel 的命令，自身不做业务逻辑。
/// </summary>
public partial class CharacterEditorDetailsView : UserControl
{
    /// <summary>
    /// Paths such as DisplayName, ActionSymbol and ActionLabel resolve against the button's
    /// inherited DataContext, which is expected to be one motion entry.
    /// </summary>
    private Button BuildMotionEntryButton()
    {
        var button = new Button
        {
            Theme = this.FindResource("TaldevanListItemButton") as ControlTheme,
            Margin = new Thickness(0, 0, 0, 6),
        };
        // The command belongs to the view model, not to the item, so the binding climbs to the
        // first UserControl ancestor and reads its DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenMotionPreviewCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        // An empty Binding yields the DataContext itself, so the clicked entry becomes the command
        // parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // The star column gives the name the leftover width, and MinWidth 0 lets it shrink and
        // trim with an ellipsis instead of pushing the badge out.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            MinWidth = 0,
        };

        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        nameText.Bind(TextBlock.ForegroundProperty, CreateButtonForegroundBinding());
        grid.Children.Add(nameText);

        var badge = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The badge sits in the Auto column, so it keeps its natural width at the right edge.
        Grid.SetColumn(badge, 1);

        var icon = new SymbolIcon
        {
            IconVariant = IconVariant.Regular,
            FontSize = 14,
        };
        icon.Bind(SymbolIcon.SymbolProperty, new Binding("ActionSymbol"));
        icon.Bind(TemplatedControl.ForegroundProperty, CreateButtonForegroundBinding());
        badge.Children.Add(icon);

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.Bind(TextBlock.TextProperty, new Binding("ActionLabel"));
        label.Classes.Add("taldevan-field-label");
        label.Bind(TextBlock.ForegroundProperty, CreateButtonForegroundBinding());
        badge.Children.Add(label);

        grid.Children.Add(badge);
        button.Content = grid;
        return button;
    }

    private StackPanel BuildMotionSection()
    {
        var panel = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 4, 0, 14),
        };

        var title = new TextBlock();
        title.Classes.Add("taldevan-pane-title");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        panel.Children.Add(title);

        var groups = new ItemsControl();
        groups.Bind(ItemsControl.ItemsSourceProperty, new Binding("Groups"));
        // The template ignores both lambda arguments; each group reaches its built control through
        // DataContext.
        groups.ItemTemplate = new FuncDataTemplate<CharacterMotionGroupView>((_, _) => BuildMotionGroup());
        panel.Children.Add(groups);

        return panel;
    }

    /// <summary>
    /// Reads Foreground from the nearest Button in the visual tree, so content tracks whatever
    /// color the button's theme sets in each state.
    /// </summary>
    private static Binding CreateButtonForegroundBinding()
    {
        return new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button),
                Tree = TreeType.Visual,
            },
        };
    }
}
