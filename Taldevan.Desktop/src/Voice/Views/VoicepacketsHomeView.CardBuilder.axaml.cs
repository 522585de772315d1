/*
 * Builds the complete visual tree of one voicepacket card in code and returns it. The card's
 * display bindings read from its DataContext, while its command bindings reach the DataContext of
 * the nearest UserControl ancestor. Build uses the supplied IServiceProvider twice: to find the
 * hosting VoicepacketsHomeView so tap and key handlers can be attached, and to resolve control
 * themes the way a StaticResource lookup would. The layout is a three-row grid. Rows 1 and 2 each
 * hold two alternative children, and their visibility bindings decide which one shows.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.Voice.Views;

public partial class VoicepacketsHomeView
{
    private partial class VoicepacketCardBuilder
    {
        /// <summary>
        /// Each call creates a new, independent tree and caches nothing. All item-specific content
        /// reaches the controls later, through bindings against the card's DataContext.
        /// </summary>
        public static object Build(IServiceProvider provider)
        {
            // Root is set only when the provider offers an IRootObjectProvider whose RootObject is
            // a VoicepacketsHomeView. In every other case it stays null, and the card is built
            // without tap or key handlers.
            var root = (provider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as VoicepacketsHomeView;

            var card = new Border();
            card.Classes.Add("taldevan-panel");
            card.Classes.Add("voice-card");
            // BindClass keeps the style class on the card while the bound value is true. Styles
            // can then key off the failed state and the active-session state.
            card.BindClass("failed", new Binding("IsBadge"), null);
            card.BindClass("recording-session", new Binding("IsActiveSession"), null);
            // Focusable follows IsActiveSession, so a card can take keyboard focus itself only
            // while its session is active.
            card.Bind(InputElement.FocusableProperty, new Binding("IsActiveSession"));
            if (root != null)
            {
                // Because the handlers listen on both the Direct and Bubble routes, taps and key
                // presses raised on child controls such as the buttons also reach the root view's
                // handlers.
                card.AddHandler(InputElement.TappedEvent, root.OnVoicepacketCardTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                card.AddHandler(InputElement.KeyDownEvent, root.OnVoicepacketCardKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            }
            card.Bind(AutomationProperties.NameProperty, new Binding("Title"));

            // The rows are header (Auto), body (*) and bottom (Auto). Body and bottom are each
            // shared by two mutually alternative children.
            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                RowSpacing = 8,
            };
            card.Child = layout;

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 11,
                VerticalAlignment = VerticalAlignment.Top,
            };
            layout.Children.Add(header);

            // FindTheme yields null when the resource is not a ControlTheme, and the button then
            // falls back to its default theme.
            var playButton = new Button { Theme = FindTheme(provider, "TaldevanIconButton") };
            playButton.Classes.Add("play");
            playButton.Bind(Visual.IsVisibleProperty, new Binding("NeedsGeneratedAudioPreparation"));
            // The command comes from the home view's DataContext, not the card's. The empty-path
            // parameter binding passes the card's own DataContext, the item, as the command
            // argument.
            playButton.Bind(Button.CommandProperty, HomeCommandBinding("PlayCommand"));
            playButton.Bind(Button.CommandParameterProperty, new Binding());
            playButton.Bind(ToolTip.TipProperty, new Binding("PlayLongLabel"));
            playButton.Bind(AutomationProperties.NameProperty, new Binding("PlayLongLabel"));
            var playIcon = CreateIcon(Symbol.Play);
            // The icon's Foreground follows the enclosing Button's Foreground, so it changes
            // colour with the button theme's states.
            playIcon.Bind(TemplatedControl.ForegroundProperty, ButtonForegroundBinding());
            playButton.Content = playIcon;
            header.Children.Add(playButton);

            // None of these surfaces, nor the play button, calls SetColumn, so all four share
            // column 0. Their visibility flags choose which one appears, and if several are true
            // they overlap in that cell.
            header.Children.Add(CreateIconSurface("CanNotPlay", Symbol.HeadphonesSoundWave, "TaldevanBrushTextSoft"));
            header.Children.Add(CreateIconSurface("IsBadge", Symbol.ErrorCircle, "TaldevanBrushDanger"));
            header.Children.Add(CreateIconSurface("IsActiveSession", Symbol.MicRecord, "TaldevanBrushMain"));

            // With wrapping, MaxLines 2 and character ellipsis, a long title fills two lines and
            // the remainder is cut off with an ellipsis.
            var title = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 2,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(title, 1);
            title.Classes.Add("taldevan-card-title");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            header.Children.Add(title);

            var deleteButton = new Button { Theme = FindTheme(provider, "TaldevanIconButton") };
            Grid.SetColumn(deleteButton, 2);
            deleteButton.Bind(Visual.IsVisibleProperty, new Binding("HasDeleteAction"));
            deleteButton.Bind(ToolTip.TipProperty, new Binding("DeleteToolTip"));
            deleteButton.Bind(AutomationProperties.NameProperty, new Binding("DeleteToolTip"));
            deleteButton.Bind(Button.CommandProperty, HomeCommandBinding("DeleteCommand"));
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());
            var deleteIcon = CreateIcon(Symbol.Delete);
            // GetResourceObservable follows the resource, so the brush updates whenever the
            // TaldevanBrushDanger resource changes.
            deleteIcon.Bind(TemplatedControl.ForegroundProperty, deleteIcon.GetResourceObservable("TaldevanBrushDanger"));
            deleteButton.Content = deleteIcon;
            header.Children.Add(deleteButton);

            // The error text and the session panel both occupy row 1. They are shown by IsBadge
            // and IsActiveSession respectively.
            var errorText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 3,
                VerticalAlignment = VerticalAlignment.Top,
            };
            Grid.SetRow(errorText, 1);
            errorText.Classes.Add("taldevan-card-description");
            errorText.Bind(TextBlock.ForegroundProperty, errorText.GetResourceObservable("TaldevanBrushDanger"));
            errorText.Bind(TextBlock.TextProperty, new Binding("LastError"));
            errorText.Bind(ToolTip.TipProperty, new Binding("LastError"));
            errorText.Bind(Visual.IsVisibleProperty, new Binding("IsBadge"));
            layout.Children.Add(errorText);

            var sessionPanel = new StackPanel { Spacing = 4 };
            Grid.SetRow(sessionPanel, 1);
            sessionPanel.Bind(Visual.IsVisibleProperty, new Binding("IsActiveSession"));
            layout.Children.Add(sessionPanel);

            // The session label shows LastError, the same property bound by the error text and the
            // footer meta. What the text means therefore depends on the card's state.
            var sessionLabel = new TextBlock();
            sessionLabel.Classes.Add("taldevan-field-label");
            sessionLabel.Bind(TextBlock.TextProperty, new Binding("LastError"));
            sessionPanel.Children.Add(sessionLabel);

            // This description is fixed text rather than a binding, so it reads the same on every
            // active-session card.
            var sessionDescription = new TextBlock
            {
                Text = "収録途中のボイスです。カードを選択すると続きから収録できます。",
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
            };
            sessionDescription.Classes.Add("taldevan-card-description");
            sessionPanel.Children.Add(sessionDescription);

            var sessionHint = new TextBlock
            {
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            sessionHint.Classes.Add("taldevan-hint");
            sessionHint.Bind(TextBlock.TextProperty, new Binding("PlayShortLabel"));
            sessionPanel.Children.Add(sessionHint);

            // The columns hold the official chip, the hint and the meta text, and the meta text
            // takes the remaining width with trimming. MinHeight 28 keeps the row from collapsing
            // when its children are hidden.
            var footer = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
                ColumnSpacing = 8,
                MinHeight = 28,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetRow(footer, 2);
            footer.Bind(Visual.IsVisibleProperty, new Binding("HasFooter"));
            layout.Children.Add(footer);

            var officialLabel = new TextBlock { Text = "公式" };
            officialLabel.Classes.Add("taldevan-field-label");
            officialLabel.Bind(TextBlock.ForegroundProperty, officialLabel.GetResourceObservable("TaldevanBrushTextStrong"));
            var officialChip = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Child = officialLabel,
            };
            officialChip.Classes.Add("voice-chip");
            officialChip.Bind(Visual.IsVisibleProperty, new Binding("IsOfficial"));
            footer.Children.Add(officialChip);

            var footerHint = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(footerHint, 1);
            footerHint.Classes.Add("taldevan-hint");
            footerHint.Bind(TextBlock.TextProperty, new Binding("PlayShortLabel"));
            // The "!" prefix negates IsBadge, so the hint is hidden on failed cards, where the
            // failed actions take over row 2.
            footerHint.Bind(Visual.IsVisibleProperty, new Binding("!IsBadge"));
            footer.Children.Add(footerHint);

            var footerMeta = new TextBlock
            {
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(footerMeta, 2);
            footerMeta.Classes.Add("taldevan-card-description");
            footerMeta.Bind(TextBlock.TextProperty, new Binding("LastError"));
            footerMeta.Bind(Visual.IsVisibleProperty, new Binding("HasCardMeta"));
            footer.Children.Add(footerMeta);

            // The failed-actions grid shares row 2 with the footer. If HasFooter and IsBadge are
            // both true, the two overlap in that row.
            var failedActions = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8,
            };
            Grid.SetRow(failedActions, 2);
            failedActions.Bind(Visual.IsVisibleProperty, new Binding("IsBadge"));
            layout.Children.Add(failedActions);

            // MinWidth = 0 overrides any minimum width from the dialog theme, letting the button
            // shrink to its label within the star column.
            var retryButton = new Button { Theme = FindTheme(provider, "TaldevanDialogButton"), MinWidth = 0 };
            Grid.SetColumn(retryButton, 0);
            retryButton.Classes.Add("primary");
            retryButton.Bind(Visual.IsVisibleProperty, new Binding("CanRetryGeneration"));
            // The accessible name is set as constant text because it does not vary by item, unlike
            // the play and delete names, which are bound.
            AutomationProperties.SetName(retryButton, "ボイス作成を再試行");
            retryButton.Bind(Button.CommandProperty, HomeCommandBinding("RetryGenerationCommand"));
            retryButton.Bind(Button.CommandParameterProperty, new Binding());
            retryButton.Content = CreateDialogButtonLabel("再試行");
            failedActions.Children.Add(retryButton);

            var dismissButton = new Button { Theme = FindTheme(provider, "TaldevanDialogButton"), MinWidth = 0 };
            Grid.SetColumn(dismissButton, 1);
            dismissButton.Classes.Add("secondary");
            AutomationProperties.SetName(dismissButton, "失敗したボイス作成を非表示");
            dismissButton.Bind(Button.CommandProperty, HomeCommandBinding("DismissFailedGenerationCommand"));
            dismissButton.Bind(Button.CommandParameterProperty, new Binding());
            dismissButton.Content = CreateDialogButtonLabel("非表示");
            failedActions.Children.Add(dismissButton);

            return card;
        }

        /// <summary>
        /// StaticResourceExtension.ProvideValue resolves the key through the provider's XAML
        /// context, as a {StaticResource} in markup would. The "as" cast turns any resource that is
        /// not a ControlTheme into null.
        /// </summary>
        private static ControlTheme? FindTheme(IServiceProvider provider, string key)
            => new StaticResourceExtension(key).ProvideValue(provider) as ControlTheme;

        /// <summary>
        /// This helper gives every card icon the same defaults: regular variant, size 16, centred
        /// in both directions.
        /// </summary>
        private static SymbolIcon CreateIcon(Symbol symbol) => new()
        {
            Symbol = symbol,
            IconVariant = IconVariant.Regular,
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        /// <summary>
        /// visibilityPath is a binding path into the item, and brushKey is a resource key that is
        /// tracked live for the icon's Foreground.
        /// </summary>
        private static Border CreateIconSurface(string visibilityPath, Symbol symbol, string brushKey)
        {
            var icon = CreateIcon(symbol);
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable(brushKey));
            var surface = new Border { Child = icon };
            surface.Classes.Add("voice-icon-surface");
            surface.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            return surface;
        }

        private static TextBlock CreateDialogButtonLabel(string text)
        {
            // The label's Foreground follows the enclosing button, so primary and secondary
            // styling reach the text as well.
            var label = new TextBlock { Text = text };
            label.Classes.Add("taldevan-dialog-button-label");
            label.Bind(TextBlock.ForegroundProperty, ButtonForegroundBinding());
            return label;
        }

        /// <summary>
        /// For example, "PlayCommand" becomes the path "DataContext.PlayCommand". It is evaluated
        /// on the first UserControl found by walking up the logical tree from the bound control.
        /// </summary>
        private static Binding HomeCommandBinding(string command) => new("DataContext." + command)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
                Tree = TreeType.Logical,
            },
        };

        /// <summary>
        /// This resolves only for elements placed inside a Button, since it searches the visual
        /// tree for the nearest Button ancestor and reads that button's Foreground.
        /// </summary>
        private static Binding ButtonForegroundBinding() => new("Foreground")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button),
                Tree = TreeType.Visual,
            },
        };
    }
}
