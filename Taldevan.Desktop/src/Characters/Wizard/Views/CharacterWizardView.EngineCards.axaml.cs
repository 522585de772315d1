/*
 * Builds in code the selectable worker engine cards for the character wizard and a container panel
 * for them. Each card's DataContext is one provider option, which drives its text, badge styling,
 * enabled state and help visibility. The click command comes from the enclosing UserControl's
 * DataContext instead, so a click reports the option back to the wizard.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.Characters.Wizard.Views;

public partial class CharacterWizardView : UserControl
{
    /// <summary>
    /// Builds one worker engine card; every binding is relative to the card's DataContext, a
    /// provider option exposing DisplayName, Description, BadgeText, InstallationHelp, IsAvailable
    /// and IsUnavailable.
    /// </summary>
    private static Button BuildSectionCard()
    {
        var card = new Button();
        card.Classes.Add("wizard-card");
        // A card is clickable only while its provider is available.
        card.Bind(InputElement.IsEnabledProperty, new Binding("IsAvailable"));
        // The card's own DataContext is the option, not the wizard view model, so the command is
        // looked up on the DataContext of the nearest UserControl ancestor.
        card.Bind(Button.CommandProperty, new Binding("DataContext.SelectCharacterWizardWorkerEngineCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // A path-less Binding resolves to the DataContext itself, so the command receives the
        // clicked option object as its parameter.
        card.Bind(Button.CommandParameterProperty, new Binding());

        // Column 0 is fixed at 32 units for the icon; column 1 takes all remaining width for the
        // text body.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("32,*"),
            ColumnSpacing = 12
        };
        card.Content = layout;

        var icon = new SymbolIcon
        {
            Symbol = Symbol.Bot,
            IconVariant = IconVariant.Regular,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Top
        };
        // Binding to the resource observable rather than assigning the brush once lets the icon
        // follow later changes to that resource.
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TaldevanBrushMain"));
        layout.Children.Add(icon);

        var body = new StackPanel { Spacing = 7 };
        Grid.SetColumn(body, 1);
        layout.Children.Add(body);

        // The title column stretches and the Auto column sizes to the chip, keeping the badge
        // flush right beside the title.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        body.Children.Add(header);

        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        title.Classes.Add("taldevan-section-title");
        title.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        header.Children.Add(title);

        var saveChip = new Border { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(saveChip, 1);
        saveChip.Classes.Add("wizard-save-chip");
        // Each class is present only while its flag is true, so styles keyed on "saved" and
        // "failed" can colour the badge by availability.
        saveChip.BindClass("saved", new Binding("IsAvailable"), null);
        saveChip.BindClass("failed", new Binding("IsUnavailable"), null);
        header.Children.Add(saveChip);

        var saveLabel = new TextBlock();
        saveLabel.Classes.Add("taldevan-dialog-button-label");
        saveLabel.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        saveChip.Child = saveLabel;

        // Wrapping keeps long descriptions within the stretched body column instead of widening
        // the card.
        var summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        summary.Classes.Add("taldevan-hint");
        summary.Bind(TextBlock.TextProperty, new Binding("Description"));
        body.Children.Add(summary);

        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        error.Classes.Add("taldevan-hint");
        error.Bind(TextBlock.TextProperty, new Binding("InstallationHelp"));
        error.Bind(TextBlock.ForegroundProperty, error.GetResourceObservable("TaldevanBrushDanger"));
        // The installation help takes up space only while the provider is unavailable.
        error.Bind(Visual.IsVisibleProperty, new Binding("IsUnavailable"));
        body.Children.Add(error);

        return card;
    }

    /// <summary>
    /// Children flow left to right and wrap onto new rows, with each row centred horizontally.
    /// </summary>
    private static WrapPanel BuildSectionPanel()
    {
        return new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }
}
