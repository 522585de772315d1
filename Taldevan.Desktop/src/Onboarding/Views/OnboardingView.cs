/*
 * Builds in code one onboarding step row: a bordered grid holding a fixed-size number badge and a
 * title, with text and state classes bound to the row's data context.
 */
#nullable disable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace Taldevan.Desktop.Features.Onboarding.Views {
    public partial class OnboardingView : UserControl
    {
        private static Control BuildStepRow()
        {
            var row = new Border();
            row.Classes.Add("onboarding-step-row");
            // The "active" and "completed" style classes switch on and off with the bound IsActive
            // and IsCompleted values.
            row.BindClass("active", new Binding("IsActive"), null);
            row.BindClass("completed", new Binding("IsCompleted"), null);
            row.Margin = new Thickness(0d, 0d, 0d, 4d);

            var grid = new Grid();
            row.Child = grid;
            // Columns are the 28-pixel badge, a 12-pixel gap, then the title taking the remaining
            // width.
            grid.ColumnDefinitions = new ColumnDefinitions("28,12,*");

            var numberBadge = new Border();
            grid.Children.Add(numberBadge);
            numberBadge.Classes.Add("onboarding-step-number");
            // These 28-pixel sizes match the first column's width, so the badge fills it.
            numberBadge.Width = 28d;
            numberBadge.Height = 28d;

            var numberText = new TextBlock();
            numberBadge.Child = numberText;
            numberText.Classes.Add("taldevan-hint");
            numberText.Bind(TextBlock.TextProperty, new Binding("Number"));
            numberText.HorizontalAlignment = HorizontalAlignment.Center;
            numberText.VerticalAlignment = VerticalAlignment.Center;

            var titleText = new TextBlock();
            grid.Children.Add(titleText);
            // Column 2 skips the spacer column; the badge stays in the default column 0.
            Grid.SetColumn(titleText, 2);
            titleText.Classes.Add("taldevan-field-label");
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.VerticalAlignment = VerticalAlignment.Center;

            return row;
        }
    }
}
