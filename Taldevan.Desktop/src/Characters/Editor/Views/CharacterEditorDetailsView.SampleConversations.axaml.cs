/*
 * Builds the sample-conversation editing controls in code for this view. Each exchange card is a
 * bordered four-row grid, with labels in rows 0 and 2 and text boxes in rows 1 and 3, bound
 * two-way to UserMessage and CharacterMessage on the inherited data context. Segment buttons read
 * IsSelected and Label from their own data context. They send that data context to a select
 * command found on the enclosing UserControl's view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Taldevan.Desktop.Features.Characters.Editor.Views;

public partial class CharacterEditorDetailsView : UserControl
{
    /// <summary>サンプル会話 1 組分（ユーザー発話とキャラクター応答）の入力カードを組み立てる。</summary>
    private static Control CreateSampleExchangeCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
        };
        // Resource observables keep the brushes in step when the named resources change after the
        // card is created.
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("TaldevanBrushSurfaceCardBody"));
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("TaldevanBrushBorderSubtle"));

        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            RowSpacing = 8,
        };
        card.Child = grid;

        var userLabel = new TextBlock { Text = "ユーザー" };
        userLabel.Classes.Add("taldevan-field-label");
        grid.Children.Add(userLabel);

        var userSurface = CreateChatSurface();
        Grid.SetRow(userSurface, 1);
        // AcceptsReturn is left unset here, unlike the character input, so only the character
        // reply takes line breaks typed with Enter.
        var userInput = CreateChatInput("UserMessage");
        userInput.PlaceholderText = "例: この作業、どこから手を付ければいいかな？";
        userInput.TextWrapping = TextWrapping.Wrap;
        userSurface.Child = userInput;
        grid.Children.Add(userSurface);

        var characterLabel = new TextBlock { Text = "キャラクター" };
        Grid.SetRow(characterLabel, 2);
        characterLabel.Classes.Add("taldevan-field-label");
        grid.Children.Add(characterLabel);

        var characterSurface = CreateChatSurface();
        Grid.SetRow(characterSurface, 3);
        var characterInput = CreateChatInput("CharacterMessage");
        characterInput.AcceptsReturn = true;
        characterInput.TextWrapping = TextWrapping.Wrap;
        characterInput.PlaceholderText = "例: じゃあ一緒に整理しよう。まずは目的から聞かせて。";
        characterSurface.Child = characterInput;
        grid.Children.Add(characterSurface);

        return card;
    }

    private static Border CreateChatSurface()
    {
        var surface = new Border { Padding = new Thickness(8, 0, 8, 0) };
        surface.Classes.Add("chat-surface");
        surface.Classes.Add("compact");
        return surface;
    }

    private static TextBox CreateChatInput(string path)
    {
        var input = new TextBox();
        input.Classes.Add("chat-input");
        input.Classes.Add("flush");
        // PropertyChanged pushes every keystroke to the source instead of waiting for focus to
        // leave the box.
        input.Bind(TextBox.TextProperty, new Binding(path)
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
        });
        return input;
    }

    /// <summary>セグメントボタンを横並びにするパネル。</summary>
    private static Panel CreateSegmentPanel()
    {
        var panel = new StackPanel();
        // Setting these at Template priority lets a later local value for Orientation or Spacing
        // take precedence.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    }

    /// <summary>選択中なら active クラスが付くセグメントボタンを組み立てる。</summary>
    private Control CreateSegmentButton()
    {
        var button = new Button();
        // If the resource is missing the button keeps its default theme; a resource of another
        // type yields a null theme through the as cast.
        if (this.TryFindResource("TaldevanSegmentButton", out var theme))
            button.Theme = theme as ControlTheme;

        button.BindClass("active", new Binding("IsSelected"), null);
        // The command sits on the view's view model, not on the segment's item, so the binding
        // climbs to the nearest UserControl ancestor and reads its DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SampleConversations.SelectCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        // An empty path binds the button's own data context, so the selected item itself becomes
        // the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // The label copies the Foreground of its Button ancestor in the visual tree, so the text
        // takes the colour that the button's theme and active class give.
        label.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button),
                Tree = TreeType.Visual,
            },
        });
        label.VerticalAlignment = VerticalAlignment.Center;
        button.Content = label;

        return button;
    }
}
