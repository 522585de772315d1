/*
 * Holds one of three things in its Root span. The content is placed there directly when there is
 * no openable URI. With an openable URI it goes inside a single reused button that wraps a
 * Markdown text block. Any other control, such as an image view, is placed in its own inline
 * container. Clicking the button raises LiveMarkdown's LinkClickEvent carrying the stored URI, so
 * opening the link is left to whatever handles that routed event. Both Show methods clear the
 * previous content first, so the same inline is never attached to two parents.
 */
using System;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;

namespace Taldevan.Desktop.Features.WorkChat.Markdown;

internal sealed partial class WorkerMarkdownLinkPresenter
{
    private readonly LiveMarkdown.Avalonia.MarkdownTextBlock _textBlock;
    private readonly InlineUIContainer _buttonContainer;
    private readonly WorkerMarkdownLinkButton _button;
    private Uri? _openableUri;

    internal WorkerMarkdownLinkPresenter()
    {
        _textBlock = new LiveMarkdown.Avalonia.MarkdownTextBlock();
        _button = new WorkerMarkdownLinkButton();
        Root = new Span();
        _textBlock.Classes.Add("worker-markdown-link-text");
        // Only the button takes focus, so each link is a single keyboard stop.
        _textBlock.Focusable = false;
        _button.Classes.Add("worker-markdown-link");
        _button.Content = _textBlock;
        _button.Focusable = true;
        _button.Click += OnButtonClick;
        _buttonContainer = new InlineUIContainer(_button);
    }

    internal Span Root { get; }

    internal void ShowText(Inline content, string text, Uri? openableUri)
    {
        DetachCurrentContent();
        _openableUri = openableUri;
        if (openableUri is null)
        {
            Root.Inlines.Add(content);
            return;
        }

        _textBlock.Inlines.Add(content);
        Root.Inlines.Add(_buttonContainer);
        // The accessible name is built from the link text, while the tooltip is built from the
        // resolved URI.
        AutomationProperties.SetName(_button, $"リンクを開く: {text}");
        ToolTip.SetTip(_button, $"リンクを開く: {openableUri}");
    }

    internal void ShowControl(Control control)
    {
        // Returns early when this exact control is already the only child, which avoids wrapping
        // it in a new container on every update.
        if (Root.Inlines.Count == 1 &&
            Root.Inlines[0] is InlineUIContainer { Child: Control current } &&
            ReferenceEquals(current, control))
        {
            return;
        }

        DetachCurrentContent();
        // With no URI stored, a click that arrives after switching to a control does nothing.
        _openableUri = null;
        Root.Inlines.Add(new InlineUIContainer(control));
    }

    private void DetachCurrentContent()
    {
        Root.Inlines.Clear();
        // The null-conditional guards against a text block whose Inlines collection is null.
        _textBlock.Inlines?.Clear();
    }

    private void OnButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_openableUri is null)
        {
            return;
        }

        _button.RaiseEvent(
            new LiveMarkdown.Avalonia.LinkClickedEventArgs(
                LiveMarkdown.Avalonia.MarkdownTextBlock.LinkClickEvent,
                _button,
                _openableUri));
    }
}
