/*
 * Builds a history row for an archived conversation in code: a bordered button shows the item's
 * title and detail and hands the item to the shared selection click handler.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace Taldevan.Desktop.Features.WorkChat.Views;

public partial class WorkChatView : UserControl
{
    /// <summary>
    /// Builds one history row; every binding is relative to the row's DataContext, which is
    /// expected to be an archived conversation item exposing IsSelected, Title and Detail.
    /// </summary>
    private Control BuildArchivedConversationRow()
    {
        var row = new Border
        {
            Margin = new Thickness(18, 0, 0, 4)
        };
        row.Classes.Add("workchat-history-row");
        // The "selected" class turns on and off with the item's IsSelected, so styles keyed on
        // that class follow the selection.
        row.BindClass("selected", new Binding("IsSelected"), null);

        var button = new Button();
        row.Child = button;
        button.Classes.Add("workchat-row-button");
        // An empty Binding passes the whole DataContext, the conversation item itself, as
        // CommandParameter, so the click handler can tell which row was pressed.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Click += OnSelectWorkChatConversationClick;
        // The accessible name is fixed text, the same for every row.
        AutomationProperties.SetName(button, "アーカイブ済みチャットを開く");

        var content = new StackPanel
        {
            Spacing = 3
        };
        button.Content = content;

        var title = new TextBlock();
        content.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Classes.Add("taldevan-chat-item-label");
        title.TextTrimming = TextTrimming.CharacterEllipsis;

        var detail = new TextBlock();
        content.Children.Add(detail);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("taldevan-chat-micro");
        // Bound as a resource observable, the brush updates if TaldevanBrushTextFaint is replaced,
        // for example on a theme change.
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TaldevanBrushTextFaint"));
        detail.TextTrimming = TextTrimming.CharacterEllipsis;

        return row;
    }
}
