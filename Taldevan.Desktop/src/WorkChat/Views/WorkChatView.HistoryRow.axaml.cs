/*
 * Builds in code the visual for one conversation entry in the work chat history list. A bordered
 * row holds a grid with three buttons: a wide select button showing title and detail text, and
 * archive and delete icon buttons. Every displayed value is a binding, so the returned control
 * takes its data from whatever item the list gives it. Clicks go to the class's select, archive
 * and delete handlers.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Styling;
using Taldevan.Desktop.Features.WorkChat.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.WorkChat.Views;

public partial class WorkChatView : UserControl
{
    /// <summary>
    /// Builds one history row; its bindings resolve against the inherited DataContext, expected to
    /// be a WorkChatConversationItemView. Each button passes that same item as its CommandParameter through an
    /// empty Binding.
    /// </summary>
    private Control RenderMessageHistoryRow()
    {
        var row = new Border
        {
            Classes = { "workchat-history-row" },
            Margin = new Thickness(22, 0, 0, 6)
        };
        // Adds or removes the "selected" style class as IsSelected changes, so row styles can mark
        // the current conversation.
        row.BindClass("selected", new Binding(nameof(WorkChatConversationItemView.IsSelected)), null);

        // Column 0 takes the remaining width and the two fixed 28-pixel columns fit the 28x28 icon
        // buttons; a 300-pixel grid leaves 300-28-28-2*6 = 232 for the select button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1*,28,28"),
            ColumnSpacing = 6
        };

        var timestampText = new TextBlock
        {
            Classes = { "taldevan-chat-micro" },
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding(nameof(WorkChatConversationItemView.Detail))
        };
        // Binding to the resource observable rather than reading the brush once lets the text
        // follow later changes to that resource.
        timestampText.Bind(TextBlock.ForegroundProperty, timestampText.GetResourceObservable("TaldevanBrushTextFaint"));

        var selectButton = new Button
        {
            Classes = { "workchat-row-button" },
            [!Button.CommandParameterProperty] = new Binding(),
            Content = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "taldevan-chat-item-label" },
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        [!TextBlock.TextProperty] = new Binding(nameof(WorkChatConversationItemView.Title))
                    },
                    timestampText
                }
            }
        };
        // With handledEventsToo false, the handler runs only if nothing earlier in the routing
        // marked the click handled.
        selectButton.AddHandler(Button.ClickEvent, OnSelectWorkChatConversationClick, handledEventsToo: false);

        var archiveButton = new Button
        {
            Theme = this.FindResource("TaldevanIconButton") as ControlTheme,
            Width = 28,
            Height = 28,
            [!Visual.IsVisibleProperty] = new Binding(nameof(WorkChatConversationItemView.CanArchive)),
            [!Button.CommandParameterProperty] = new Binding()
        };
        archiveButton.AddHandler(Button.ClickEvent, OnRequestArchiveWorkChatConversationClick, handledEventsToo: false);
        ToolTip.SetTip(archiveButton, "チャットをアーカイブ");
        // The same text serves as tooltip and accessible name; the delete button gets only a
        // tooltip.
        AutomationProperties.SetName(archiveButton, "チャットをアーカイブ");
        archiveButton.Content = new SymbolIcon
        {
            Symbol = Symbol.Archive,
            IconVariant = IconVariant.Regular,
            FontSize = 14,
            [!TemplatedControl.ForegroundProperty] = new Binding(nameof(Button.Foreground))
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Button),
                    Tree = TreeType.Visual
                }
            }
        };

        var deleteButton = new Button
        {
            Classes = { "workchat-delete-button" },
            Width = 28,
            Height = 28,
            [!Button.CommandParameterProperty] = new Binding()
        };
        deleteButton.AddHandler(Button.ClickEvent, OnDeleteWorkChatClick, handledEventsToo: false);
        ToolTip.SetTip(deleteButton, "チャット履歴を削除");
        var deleteIcon = new SymbolIcon
        {
            Symbol = Symbol.Delete,
            IconVariant = IconVariant.Regular,
            FontSize = 14
        };
        // The delete icon instead uses a fixed resource brush, so the button's foreground styles
        // do not recolour it.
        deleteIcon.Bind(TemplatedControl.ForegroundProperty, deleteIcon.GetResourceObservable("TaldevanBrushTextFaint"));
        deleteButton.Content = deleteIcon;

        grid.Children.Add(selectButton);
        grid.Children.Add(archiveButton);
        grid.Children.Add(deleteButton);
        Grid.SetColumn(selectButton, 0);
        Grid.SetColumn(archiveButton, 1);
        Grid.SetColumn(deleteButton, 2);
        row.Child = grid;
        return row;
    }
}
