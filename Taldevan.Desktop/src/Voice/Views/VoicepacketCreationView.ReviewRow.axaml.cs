/*
 * Builds one recording review row in code: a bordered card holding a label column, a details stack
 * of summary, validation and error text, and two action buttons. Plain bindings resolve against
 * the row's own DataContext, which is the item under review. The button commands and the secondary
 * button's enabled state instead reach up to the enclosing UserControl's DataContext. Each button
 * hands its row item to the shared command as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Taldevan.Desktop.Features.Voice.Views;

public partial class VoicepacketCreationView : UserControl
{
    internal static Control BuildRecordingReviewRow()
    {
        // Finds the nearest UserControl in the logical tree, so paths must start with DataContext
        // to reach the view's model rather than the row item.
        static Binding FromView(string path) => new(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
                Tree = TreeType.Logical,
            },
        };

        // Walks the visual tree to the nearest Button, so a label's text colour follows whatever
        // Foreground the button theme and its states set.
        static Binding FromButton(string path) => new(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Button),
                Tree = TreeType.Visual,
            },
        };

        // Invisible review row when nothing to review (overlay context).
        var reviewRow = new Border
        {
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
        };
        reviewRow.Classes.Add("voice-recording-review-row");
        // The negated path turns the missing class on exactly when the item has no recording.
        reviewRow.BindClass("missing", new Binding("!HasRecording"), null);
        // GetResourceObservable keeps tracking the resource key, so the brushes update when the
        // resource changes.
        reviewRow.Bind(Border.BackgroundProperty, reviewRow.GetResourceObservable("TaldevanBrushSurfaceCardBody"));
        reviewRow.Bind(Border.BorderBrushProperty, reviewRow.GetResourceObservable("TaldevanBrushBorderSubtle"));

        // Column 0 is a fixed 44-wide label slot, column 1 takes the remaining width, and columns
        // 2 and 3 size to the two buttons.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("44,*,Auto,Auto"),
            ColumnSpacing = 10,
        };
        reviewRow.Child = grid;

        var fieldLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        fieldLabel.Classes.Add("taldevan-field-label");
        fieldLabel.Bind(TextBlock.TextProperty, new Binding("Label"));
        // No column is set here, so the label lands in column 0.
        grid.Children.Add(fieldLabel);

        var details = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);

        var reviewSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
        reviewSummary.Classes.Add("taldevan-dialog-body");
        reviewSummary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        details.Children.Add(reviewSummary);

        var reviewValidation = new TextBlock();
        reviewValidation.Classes.Add("taldevan-hint");
        reviewValidation.Classes.Add("voice-recording-validation");
        // Each class is toggled by its own flag, so both are applied if both flags are true.
        reviewValidation.BindClass("pending", new Binding("IsValidationPending"), null);
        reviewValidation.BindClass("rejected", new Binding("IsValidationRejected"), null);
        reviewValidation.Bind(TextBlock.TextProperty, new Binding("ValidationText"));
        details.Children.Add(reviewValidation);

        var reviewError = new TextBlock { TextWrapping = TextWrapping.Wrap };
        reviewError.Classes.Add("taldevan-hint");
        reviewError.Classes.Add("voice-recording-validation");
        // Unlike the validation line, rejected is fixed here, and the line is hidden through
        // IsVisible when there is no error text.
        reviewError.Classes.Add("rejected");
        reviewError.Bind(Visual.IsVisibleProperty, new Binding("HasValidationErrorText"));
        reviewError.Bind(TextBlock.TextProperty, new Binding("ValidationErrorText"));
        details.Children.Add(reviewError);

        var primaryButton = new Button();
        Grid.SetColumn(primaryButton, 2);
        grid.Children.Add(primaryButton);
        primaryButton.Bind(StyledElement.ThemeProperty, primaryButton.GetResourceObservable("TaldevanDialogButton"));
        primaryButton.Classes.Add("secondary");
        primaryButton.Bind(Button.CommandProperty, FromView("DataContext.ReviewPrimaryAction"));
        // An empty binding passes the row's DataContext itself, telling the shared command which
        // item was clicked.
        primaryButton.Bind(Button.CommandParameterProperty, new Binding());
        // The primary action is allowed only when this item has a recording.
        primaryButton.Bind(InputElement.IsEnabledProperty, new Binding("HasRecording"));

        var primaryLabel = new TextBlock();
        primaryButton.Content = primaryLabel;
        primaryLabel.Classes.Add("taldevan-dialog-button-label");
        primaryLabel.Bind(TextBlock.TextProperty, new Binding("ReviewPrimaryLabel"));
        primaryLabel.Bind(TextBlock.ForegroundProperty, FromButton("Foreground"));

        var secondaryButton = new Button();
        Grid.SetColumn(secondaryButton, 3);
        grid.Children.Add(secondaryButton);
        secondaryButton.Bind(StyledElement.ThemeProperty, secondaryButton.GetResourceObservable("TaldevanDialogButton"));
        secondaryButton.Classes.Add("secondary");
        secondaryButton.Bind(Button.CommandProperty, FromView("DataContext.ReviewSecondaryAction"));
        secondaryButton.Bind(Button.CommandParameterProperty, new Binding());
        // The secondary action depends on the view model's recorder, not the item, so it is
        // disabled on every row while the recorder is not idle.
        secondaryButton.Bind(InputElement.IsEnabledProperty, FromView("DataContext.Recorder.IsIdle"));

        var secondaryLabel = new TextBlock();
        secondaryButton.Content = secondaryLabel;
        secondaryLabel.Classes.Add("taldevan-dialog-button-label");
        secondaryLabel.Bind(TextBlock.TextProperty, new Binding("ReviewSecondaryLabel"));
        secondaryLabel.Bind(TextBlock.ForegroundProperty, FromButton("Foreground"));

        // Only the Border is returned; whoever hosts it supplies the DataContext that the item
        // bindings read.
        return reviewRow;
    }
}
