/*
 * Builds in code the shared templates for the dialogs view: an item panel with 8-pixel gaps, a
 * bordered section title, and a chat bubble for previewing a system prompt. Each template ignores
 * its arguments and creates new controls for every item, taking colours from theme resources and
 * text from data-context bindings.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Taldevan.Desktop.Controls;

namespace Taldevan.Desktop.Features.Shell.Views;

[RequiresUnreferencedCode("AVLN3001")]
public partial class MainWindowDialogsView : UserControl
{
    /// <summary>
    /// A factory is used so each items control gets its own StackPanel, since one control instance
    /// cannot have two parents.
    /// </summary>
    internal static readonly FuncTemplate<Panel> HorizontalItemsPanel = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8
    });

    internal static readonly FuncDataTemplate<object> SectionTitleTemplate = new((_, _) =>
    {
        var border = new Border
        {
            MinWidth = 58,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1)
        };
        // Resource observables keep the brushes following theme changes, where a one-time lookup
        // would keep the brush found at creation.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("TaldevanBrushSurfaceControl"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("TaldevanBrushBorderControl"));

        var title = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        title.Classes.Add("taldevan-section-title");
        // Bindings use string paths against an untyped object context, so Label, IsAssistant,
        // Speaker and Text are resolved by reflection at runtime.
        title.Bind(TextBlock.TextProperty, new Binding("Label"));
        border.Child = title;

        return border;
    });

    public static readonly FuncDataTemplate<object> SystemPromptPreviewMessageTemplate = new((_, _) =>
    {
        var bubble = new ChatBubble
        {
            Margin = new Thickness(0, 0, 0, 10)
        };
        bubble.Classes.Add("system-prompt-preview-message");
        // These bindings complement each other: when IsAssistant is true the bubble gets
        // "assistant", and when it is false it gets "user", so exactly one styling class applies.
        bubble.BindClass("assistant", new Binding("IsAssistant"), null);
        bubble.BindClass("user", new Binding("!IsAssistant"), null);

        var panel = new StackPanel
        {
            Spacing = 4
        };
        bubble.Content = panel;

        var roleLabel = new TextBlock();
        panel.Children.Add(roleLabel);
        roleLabel.Bind(TextBlock.TextProperty, new Binding("Speaker"));
        roleLabel.Classes.Add("taldevan-chat-item-label");
        roleLabel.Bind(TextBlock.ForegroundProperty, roleLabel.GetResourceObservable("TaldevanBrushTextSoft"));

        // The body is selectable so message text can be copied, and wrapping keeps long prompts
        // within the bubble's width.
        var body = new SelectableTextBlock();
        panel.Children.Add(body);
        body.Bind(TextBlock.TextProperty, new Binding("Text"));
        body.Classes.Add("chat-selectable-text");
        body.Classes.Add("taldevan-chat-body");
        body.TextWrapping = TextWrapping.Wrap;

        return bubble;
    });
}
