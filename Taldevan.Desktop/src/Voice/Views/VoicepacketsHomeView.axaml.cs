/*
 * Builds the voice list screen entirely in code: card styles go into the control's own Styles,
 * then a two-row grid is assembled with a toolbar header and a scrollable wrap of cards under an
 * empty-state overlay. Every interactive part is bound by path string to the DataContext, so the
 * view model supplies all state and commands and the view only wires bindings. Cards come from
 * data templates picked by item type. Small static helpers create icons, styles and bindings, and
 * look up themes from application resources. The name scope is attached and completed only after
 * the filter button has been registered in it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;
using SkiaSharp;

namespace Taldevan.Desktop.Features.Voice.Views;

public partial class VoicepacketsHomeView : UserControl
{
    /// <summary>
    /// Multiplies every side by the same factor, so Thickness(14) with a scale of 1.5 gives 21 on
    /// each side.
    /// </summary>
    private static Thickness ScaleThickness(Thickness value, double scale) =>
        new(
            value.Left * scale,
            value.Top * scale,
            value.Right * scale,
            value.Bottom * scale);

    /// <summary>
    /// Creates styles first and then the control tree, and assigns the tree to Content. The name
    /// scope is attached to this control and completed only once all registrations are done.
    /// </summary>
    private void InitializeLayout()
    {
        // Controls built in code get no automatic name registration, so named controls are added
        // here by hand. In the shown code only the filter button is registered.
        var nameScope = new NameScope();

        // Base card is 234 by 128 with 14 padding. The 14 margin sits only on the right and
        // bottom, so wrapped cards get gaps between them without an offset at the top-left edge.
        Styles.Add(CreateStyle(
            x => x.OfType<Border>().Class("voice-card"),
            new Setter(WidthProperty, 234d),
            new Setter(HeightProperty, 128d),
            new Setter(Decorator.PaddingProperty, new Thickness(14)),
            new Setter(MarginProperty, new Thickness(0, 0, 14, 14))));
        // Added after the base card style, so its 188 height overrides 128 for cards that also
        // carry the "failed" class.
        Styles.Add(CreateStyle(
            x => x.OfType<Border>().Class("voice-card").Class("failed"),
            new Setter(HeightProperty, 188d)));
        // Recording-session cards are also 188 tall and show a hand cursor to mark them as
        // clickable.
        Styles.Add(CreateStyle(
            x => x.OfType<Border>().Class("voice-card").Class("recording-session"),
            new Setter(HeightProperty, 188d),
            new Setter(CursorProperty, new Cursor(StandardCursorType.Hand))));
        // Pseudo-classes are matched through Class with a leading colon. The border brush is a
        // dynamic resource, so it follows theme changes while the pointer is over the card.
        Styles.Add(CreateStyle(
            x => x.OfType<Border>().Class("voice-card").Class("recording-session").Class(":pointerover"),
            new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("TaldevanBrushBorderStrong"))));
        // Added after the pointer-over style, so when a card is both hovered and keyboard-focused,
        // the focus accent border wins.
        Styles.Add(CreateStyle(
            x => x.OfType<Border>().Class("voice-card").Class("recording-session").Class(":focus-visible"),
            new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("TaldevanBrushBorderAccentHover"))));
        // A corner radius of 20 on a 40 by 40 box turns the icon surface into a circle.
        Styles.Add(CreateStyle(
            x => x.OfType<Border>().Class("voice-icon-surface"),
            new Setter(WidthProperty, 40d),
            new Setter(HeightProperty, 40d),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(20)),
            new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TaldevanBrushSurfaceControl")),
            new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("TaldevanBrushBorderControl")),
            new Setter(Border.BorderThicknessProperty, new Thickness(1))));
        // A radius of 999 exceeds half of any realistic chip height, so the chip always renders as
        // a pill.
        Styles.Add(CreateStyle(
            x => x.OfType<Border>().Class("voice-chip"),
            new Setter(Border.BackgroundProperty, new DynamicResourceExtension("TaldevanBrushHoverAccentTint")),
            new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("TaldevanBrushBorderAccentHover")),
            new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
            new Setter(Decorator.PaddingProperty, new Thickness(9, 4, 9, 4))));

        // Row 0 sizes to the header; row 1 takes all remaining height for the card area.
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 14
        };

        var header = new StackPanel { Spacing = 0 };
        root.Children.Add(header);

        // Columns hold the segment group, the search box, filter, refresh and create. Only the
        // search column is star-sized, so it absorbs leftover width, and an Auto column whose
        // button is hidden collapses to zero.
        var toolbar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            ColumnSpacing = 12
        };
        header.Children.Add(toolbar);

        var segments = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Each segment gets the path of its "selected" flag, the path of its command and its label
        // text.
        segments.Children.Add(CreateSegmentButton("IsMineSelected", "ShowMineVoicepacketsCommand", "自分のボイス"));
        segments.Children.Add(CreateSegmentButton("IsDefaultSelected", "ShowDefaultVoicepacketsCommand", "デフォルト"));
        var segmentGroup = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = segments
        };
        segmentGroup.Classes.Add("taldevan-segment-group");
        toolbar.Children.Add(segmentGroup);

        var searchIcon = CreateIcon(Symbol.Search, 16);
        BindResource(searchIcon, TemplatedControl.ForegroundProperty, "TaldevanBrushTextFaint");
        var searchBox = new TextBox
        {
            Theme = FindTheme("TaldevanSearchBox"),
            PlaceholderText = "ボイスを検索",
            InnerLeftContent = searchIcon
        };
        Grid.SetColumn(searchBox, 1);
        // PropertyChanged pushes every keystroke into SearchText instead of waiting for focus to
        // leave the box.
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchText")
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        toolbar.Children.Add(searchBox);

        var filterMenu = new StackPanel { Spacing = 2 };
        filterMenu.Children.Add(CreateFilterMenuButton("IsCreatedFilterSelected", "SelectCreatedFilterCommand", "作成結果"));
        filterMenu.Children.Add(CreateFilterMenuButton("IsRecordingSessionFilterSelected", "SelectRecordingSessionFilterCommand", "収録途中"));

        var filterIcon = CreateIcon(Symbol.Filter, 16);
        BindToButtonForeground(filterIcon, TemplatedControl.ForegroundProperty);
        // The flyout opens below the button with its left edge shifted 10 left and 6 down. It
        // shows the created and recording-session filter items.
        var filterButton = new Button
        {
            Name = "VoicepacketMineFilterButton",
            Theme = FindTheme("TaldevanIconButton"),
            Flyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                VerticalOffset = 6,
                HorizontalOffset = -10,
                FlyoutPresenterTheme = FindTheme("TaldevanMenuFlyout"),
                Content = filterMenu
            },
            Content = filterIcon
        };
        // Registered by its Name so the button can be looked up through this view's name scope.
        nameScope.Register(filterButton.Name, filterButton);
        Grid.SetColumn(filterButton, 2);
        // Adds the "active" class while IsMineFilterActive is true, so the theme can mark an
        // applied filter. Visibility is tied to IsMineSelected, so the filter appears only on the
        // "mine" segment.
        filterButton.BindClass("active", new Binding("IsMineFilterActive"), null!);
        filterButton.Bind(IsVisibleProperty, new Binding("IsMineSelected"));
        filterButton.Bind(ToolTip.TipProperty, new Binding("MineFilterToolTip"));
        toolbar.Children.Add(filterButton);

        var refreshIcon = CreateIcon(Symbol.ArrowClockwise, 16);
        BindToButtonForeground(refreshIcon, TemplatedControl.ForegroundProperty);
        refreshIcon.HorizontalAlignment = HorizontalAlignment.Center;
        refreshIcon.VerticalAlignment = VerticalAlignment.Center;
        var refreshButton = new Button
        {
            Theme = FindTheme("TaldevanIconButton"),
            Content = refreshIcon
        };
        Grid.SetColumn(refreshButton, 3);
        refreshButton.Bind(Button.CommandProperty, new Binding("RefreshCommand"));
        // The button shows only an icon, so the tooltip and the automation name carry its fixed
        // label.
        ToolTip.SetTip(refreshButton, "ボイス一覧を更新");
        AutomationProperties.SetName(refreshButton, "ボイス一覧を更新");
        toolbar.Children.Add(refreshButton);

        var createIcon = CreateIcon(Symbol.Add, 16);
        BindToButtonForeground(createIcon, TemplatedControl.ForegroundProperty);
        createIcon.VerticalAlignment = VerticalAlignment.Center;
        var createLabel = new TextBlock { Text = "ボイスを作成" };
        createLabel.Classes.Add("taldevan-card-action-label");
        BindToButtonForeground(createLabel, TextBlock.ForegroundProperty);
        var createContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        createContent.Children.Add(createIcon);
        createContent.Children.Add(createLabel);
        var createButton = new Button
        {
            Theme = FindTheme("TaldevanPillButton"),
            Content = createContent
        };
        Grid.SetColumn(createButton, 4);
        createButton.Classes.Add("filled");
        // Hidden whenever CanCreateVoicepacket is false; its Auto column then takes no width.
        createButton.Bind(IsVisibleProperty, new Binding("CanCreateVoicepacket"));
        createButton.Bind(Button.CommandProperty, new Binding("CreateVoicepacketCommand"));
        toolbar.Children.Add(createButton);

        // The 10 top margin separates the error line from the toolbar. The line is shown only
        // while HasErrorMessage is true.
        var errorText = new TextBlock { Margin = new Thickness(0, 10, 0, 0) };
        errorText.Classes.Add("taldevan-hint");
        BindResource(errorText, TextBlock.ForegroundProperty, "TaldevanBrushDanger");
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        errorText.Bind(IsVisibleProperty, new Binding("HasErrorMessage"));
        header.Children.Add(errorText);

        // The scroller and the empty state share this single cell. The empty state is added later,
        // so it draws on top of the list.
        var body = new Grid();
        Grid.SetRow(body, 1);
        root.Children.Add(body);

        // ItemsSource comes from VoicepacketCards. Each item is matched by type:
        // VoicepacketCardView items go to CreateVoicepacketCard and AddVoicepacketGridCardView
        // items to CreateAddVoicepacketCard.
        var cards = new ItemsControl
        {
            ClipToBounds = false,
            ItemsPanel = WrapItemsPanel
        };
        cards.Bind(ItemsControl.ItemsSourceProperty, new Binding("VoicepacketCards"));
        cards.DataTemplates.Add(new FuncDataTemplate<VoicepacketCardView>((card, _) => CreateVoicepacketCard(card)));
        cards.DataTemplates.Add(new FuncDataTemplate<AddVoicepacketGridCardView>((card, _) => CreateAddVoicepacketCard(card)));
        // Disabling horizontal scrolling gives the items panel a finite width, so cards wrap into
        // rows and only vertical scrolling appears.
        body.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = cards
        });

        var emptyIcon = CreateIcon(Symbol.Mic, 16);
        BindResource(emptyIcon, TemplatedControl.ForegroundProperty, "TaldevanBrushTextSoft");
        emptyIcon.HorizontalAlignment = HorizontalAlignment.Center;
        emptyIcon.VerticalAlignment = VerticalAlignment.Center;
        var emptyIconSurface = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = emptyIcon
        };
        BindResource(emptyIconSurface, Border.BackgroundProperty, "TaldevanBrushHoverQuiet");
        var emptyTitle = new TextBlock
        {
            Text = "デフォルトのボイスはまだありません",
            TextAlignment = TextAlignment.Center
        };
        emptyTitle.Classes.Add("taldevan-dialog-title");
        var emptyContent = new StackPanel
        {
            Spacing = 12,
            Width = 320,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        emptyContent.Children.Add(emptyIconSurface);
        emptyContent.Children.Add(emptyTitle);
        var emptyState = new Grid();
        // Shown only while IsDefaultEmptyStateVisible is true. Its fixed title refers to default
        // voices.
        emptyState.Bind(IsVisibleProperty, new Binding("IsDefaultEmptyStateVisible"));
        emptyState.Children.Add(emptyContent);
        body.Children.Add(emptyState);

        Content = root;
        // The scope is attached to this control and completed only after the filter button's
        // Register call, so nothing is registered after completion.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds a voice card with the same builder the card template uses, with this view as the
    /// root so taps and keys reach its handlers.
    /// </summary>
    private Control CreateVoicepacketCard(VoicepacketCardView card) =>
        (Control)VoicepacketCardBuilder.Build(new RootObjectServiceProvider(this));

    /// <summary>
    /// Builds the trailing "create" tile. The button stretches across the whole card, so any click
    /// inside the tile hits it.
    /// </summary>
    private Control CreateAddVoicepacketCard(AddVoicepacketGridCardView card)
    {
        var icon = CreateIcon(Symbol.Add, 16);
        BindToButtonForeground(icon, TemplatedControl.ForegroundProperty);
        var label = new TextBlock { Text = "ボイスを作成" };
        label.Classes.Add("taldevan-card-action-label");
        BindToButtonForeground(label, TextBlock.ForegroundProperty);
        var content = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(icon);
        content.Children.Add(label);
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = content
        };
        // The item's own DataContext is the AddVoicepacketGridCardView, so the command is read
        // from the DataContext of the nearest UserControl ancestor. That ancestor is this view
        // unless another UserControl lies between them.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenVoicepacketCreateCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        AutomationProperties.SetName(button, "ボイスを作成");
        // The "voice-card" class gives this tile the same 234 by 128 size and margins as the other
        // cards, so it lines up in the wrap.
        var surface = new Border { Child = button };
        surface.Classes.Add("taldevan-panel");
        surface.Classes.Add("voice-card");
        return surface;
    }

    /// <summary>
    /// Minimal service provider passed to the card builder. It reports the same object as both root
    /// and intermediate root.
    /// </summary>
    private sealed class RootObjectServiceProvider(object root) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => root;

        public object IntermediateRootObject => root;

        /// <summary>
        /// Only a request for IRootObjectProvider gets an answer, which is this object; every other
        /// service type yields null.
        /// </summary>
        public object? GetService(Type serviceType) =>
            serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    /// <summary>
    /// The label's foreground follows the button, so colour changes from the segment theme and its
    /// "active" state reach the text.
    /// </summary>
    private Button CreateSegmentButton(string activePath, string commandPath, string text)
    {
        var label = new TextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindToButtonForeground(label, TextBlock.ForegroundProperty);

        var button = new Button
        {
            Theme = FindTheme("TaldevanSegmentButton"),
            Content = label
        };
        button.BindClass("active", new Binding(activePath), null!);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// The first column is fixed at 18 wide, so labels stay aligned whether or not the checkmark is
    /// visible. Both the checkmark and the "checked" class follow checkedPath.
    /// </summary>
    private Button CreateFilterMenuButton(string checkedPath, string commandPath, string text)
    {
        var checkIcon = CreateIcon(Symbol.Checkmark, 14);
        checkIcon.Bind(IsVisibleProperty, new Binding(checkedPath));
        BindToButtonForeground(checkIcon, TemplatedControl.ForegroundProperty);

        var label = new TextBlock { Text = text };
        Grid.SetColumn(label, 1);
        label.Classes.Add("taldevan-menu-label");
        BindToButtonForeground(label, TextBlock.ForegroundProperty);

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("18,*"),
            ColumnSpacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(checkIcon);
        content.Children.Add(label);

        var button = new Button
        {
            Theme = FindTheme("TaldevanMenuItem"),
            Content = content
        };
        button.BindClass("checked", new Binding(checkedPath), null!);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        // The Click handler runs the bound command itself and marks the click handled, so the
        // button does not run it a second time; it then closes the flyout.
        button.Click += OnVoicepacketMineFilterMenuItemClick;
        return button;
    }

    /// <summary>
    /// The icon size is set through FontSize, and the Regular variant is always used.
    /// </summary>
    private static SymbolIcon CreateIcon(Symbol symbol, double fontSize) =>
        new()
        {
            Symbol = symbol,
            IconVariant = IconVariant.Regular,
            FontSize = fontSize
        };

    /// <summary>
    /// Setters are added in the order given. When two setters target the same property, the one
    /// that takes effect follows Avalonia's setter precedence, not just position in the list.
    /// </summary>
    private static Style CreateStyle(Func<Selector?, Selector> selector, params SetterBase[] setters)
    {
        var style = new Style(selector);
        foreach (var setter in setters)
            style.Setters.Add(setter);
        return style;
    }

    /// <summary>
    /// Binds to the Foreground of the nearest Button in the visual tree, so it resolves only once
    /// the target is attached inside a button. From then on it tracks the button's state-driven
    /// colour changes.
    /// </summary>
    private static void BindToButtonForeground(AvaloniaObject target, AvaloniaProperty property) =>
        target.Bind(property, new Binding(nameof(TemplatedControl.Foreground))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button),
                Tree = TreeType.Visual
            }
        });

    /// <summary>
    /// The resource observable resolves the key from the control's position in the tree. It updates
    /// when the control is attached or when the resource changes, for example on a theme switch.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));

    /// <summary>
    /// Looks only in application resources. It returns null when there is no running Application,
    /// the key is missing, or the value is not a ControlTheme, so the control then gets no explicit
    /// Theme.
    /// </summary>
    private static ControlTheme? FindTheme(string key) =>
        Application.Current is { } application && application.TryFindResource(key, out var value)
            ? value as ControlTheme
            : null;
}
