/*
 * Builds, in code, a horizontal row with a text label and either a drop-down or a switch, all
 * bound by path to whatever object the row's DataContext holds. BuildWorkerSettingRow assembles
 * the row, and BuildWorkerChoiceItem renders each drop-down entry. User picks and switch flips
 * flow back to that object through two-way bindings, so the row keeps no state of its own.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Taldevan.Desktop.Features.WorkChat.ViewModels;

namespace Taldevan.Desktop.Features.WorkChat.Views;

public partial class WorkChatView : UserControl
{
    private Control BuildWorkerSettingRow()
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 0, 12, 0)
        };

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("taldevan-chat-item-label");
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);

        // If the theme resource is missing or isn't a ControlTheme, the cast yields null and the
        // control keeps its default theme.
        var choices = new ComboBox
        {
            Theme = this.FindResource("TaldevanComboBox") as ControlTheme,
            MinWidth = 140
        };
        // The drop-down and the switch are both always present; IsSelect and IsBoolean decide which
        // one is shown.
        choices.Bind(IsVisibleProperty, new Binding("IsSelect"));
        // With no choices the drop-down stays visible, if IsSelect is true, but can't be opened.
        choices.Bind(IsEnabledProperty, new Binding("HasChoices"));
        // Both inputs take their accessible name from the same Label the text block shows.
        choices.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        choices.Bind(ComboBox.ItemsSourceProperty, new Binding("Choices"));
        // TwoWay writes the user's selection back to SelectedChoice.
        choices.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedChoice") { Mode = BindingMode.TwoWay });
        // The template ignores its item argument; Label binds through each choice's own
        // DataContext.
        choices.ItemTemplate = new FuncDataTemplate<WorkerConfigurationChoiceView>((_, _) => BuildWorkerChoiceItem());
        row.Children.Add(choices);

        var toggle = new ToggleSwitch
        {
            Theme = this.FindResource("TaldevanToggleSwitch") as ControlTheme
        };
        toggle.Bind(IsVisibleProperty, new Binding("IsBoolean"));
        // TwoWay pushes each flip back to BooleanValue.
        toggle.Bind(ToggleSwitch.IsCheckedProperty, new Binding("BooleanValue") { Mode = BindingMode.TwoWay });
        toggle.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        row.Children.Add(toggle);

        return row;
    }

    /// <summary>
    /// Uses the same label class as the row, and cuts long choice labels with an ellipsis.
    /// </summary>
    private static Control BuildWorkerChoiceItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Label"));
        text.Classes.Add("taldevan-chat-item-label");
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        return text;
    }
}
