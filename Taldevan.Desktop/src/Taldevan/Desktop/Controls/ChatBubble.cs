/*
 * Defines a content control that carries four styleable appearance values for a chat bubble:
 * background brush, border brush, border thickness and corner radius. They are registered as
 * styled properties, so styles and templates can set or bind them, but the control itself runs no
 * logic on them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Taldevan.Desktop.Controls;

public sealed class ChatBubble : ContentControl
{
    /// <summary>
    /// No default is given, so the background starts as null until a style or caller assigns a
    /// brush.
    /// </summary>
    public static readonly StyledProperty<IBrush?> BubbleBackgroundProperty =
        AvaloniaProperty.Register<ChatBubble, IBrush?>(nameof(BubbleBackground));

    public static readonly StyledProperty<IBrush?> BubbleBorderBrushProperty =
        AvaloniaProperty.Register<ChatBubble, IBrush?>(nameof(BubbleBorderBrush));

    /// <summary>
    /// With no default registered, thickness and corner radius both start as their struct defaults,
    /// meaning zero on every side and corner.
    /// </summary>
    public static readonly StyledProperty<Thickness> BubbleBorderThicknessProperty =
        AvaloniaProperty.Register<ChatBubble, Thickness>(nameof(BubbleBorderThickness));

    public static readonly StyledProperty<CornerRadius> BubbleCornerRadiusProperty =
        AvaloniaProperty.Register<ChatBubble, CornerRadius>(nameof(BubbleCornerRadius));

    public IBrush? BubbleBackground
    {
        get { return GetValue(BubbleBackgroundProperty); }
        set { SetValue(BubbleBackgroundProperty, value); }
    }

    public IBrush? BubbleBorderBrush
    {
        get { return GetValue(BubbleBorderBrushProperty); }
        set { SetValue(BubbleBorderBrushProperty, value); }
    }

    public Thickness BubbleBorderThickness
    {
        get { return GetValue(BubbleBorderThicknessProperty); }
        set { SetValue(BubbleBorderThicknessProperty, value); }
    }

    public CornerRadius BubbleCornerRadius
    {
        get { return GetValue(BubbleCornerRadiusProperty); }
        set { SetValue(BubbleCornerRadiusProperty, value); }
    }
}
