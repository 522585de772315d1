/*
 * Builds in code the controls that show a wizard question's choices: a full-width option button
 * with a check box and a wrapped label, and a five-column panel of scale buttons. Each button
 * reads its item's IsSelected to toggle an "active" style class. A click sends the item itself to
 * a command on the DataContext of the nearest UserControl ancestor. The builders take no arguments
 * and get their data only through bindings, so each returned control must sit where its
 * DataContext is an item with IsSelected plus Label or Value.
 */
#nullable enable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.Characters.Wizard.Views
{
    public partial class CharacterWizardView : UserControl
    {
        private const string MainContentBrushKey = "TaldevanBrushMainContent";
        private const Symbol OptionCheckSymbol = Symbol.Checkmark;

        /// <summary>
        /// The command comes from the enclosing UserControl's view model, because each button's own
        /// DataContext is the item rather than the view model.
        /// </summary>
        private static Binding CreateViewModelBinding(string propertyName)
        {
            return new Binding("DataContext." + propertyName)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                    Tree = TreeType.Logical
                }
            };
        }

        private static Button BuildOptionButton()
        {
            var button = new Button();
            button.Classes.Add("wizard-option");
            // The active class tracks IsSelected, so styles written for the active class show
            // which option is chosen.
            button.BindClass("active", new Binding("IsSelected"), null!);
            button.Margin = new Thickness(0, 0, 0, 8);
            button.Bind(Button.CommandProperty, CreateViewModelBinding("SelectCharacterWizardOptionCommand"));
            // An empty binding passes the whole item as the parameter, which tells the shared
            // command which option was clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());

            // The first column is a fixed 18 units for the check box, and the label takes all
            // remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("18,*"),
                ColumnSpacing = 12
            };
            button.Content = grid;

            var checkBox = new Border();
            grid.Children.Add(checkBox);
            checkBox.Classes.Add("wizard-checkbox");
            checkBox.BindClass("active", new Binding("IsSelected"), null!);
            checkBox.VerticalAlignment = VerticalAlignment.Center;

            var icon = new SymbolIcon();
            checkBox.Child = icon;
            icon.Symbol = OptionCheckSymbol;
            icon.IconVariant = IconVariant.Regular;
            icon.FontSize = 14;
            // Binding to the resource observable rather than reading the brush once keeps the icon
            // colour in step if the resource changes.
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable(MainContentBrushKey));
            // Only the checkmark hides when the item is not selected; the bordered box stays
            // visible as an empty check box.
            icon.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;

            var label = new TextBlock();
            grid.Children.Add(label);
            Grid.SetColumn(label, 1);
            label.Classes.Add("taldevan-field-label");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.TextWrapping = TextWrapping.Wrap;
            label.HorizontalAlignment = HorizontalAlignment.Left;

            return button;
        }

        private static UniformGrid BuildScalePanel()
        {
            // Columns are equal width, so with more than five steps the extra ones wrap onto a new
            // row.
            return new UniformGrid { Columns = 5 };
        }

        private static Button BuildScaleButton()
        {
            var button = new Button();
            button.Classes.Add("wizard-scale");
            button.BindClass("active", new Binding("IsSelected"), null!);
            button.Margin = new Thickness(4, 0, 4, 0);
            button.Bind(Button.CommandProperty, CreateViewModelBinding("SelectCharacterWizardScaleStepCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding());

            var label = new TextBlock();
            button.Content = label;
            label.Classes.Add("taldevan-field-label");
            label.Bind(TextBlock.TextProperty, new Binding("Value"));
            // The text takes the button's Foreground from the visual tree, so its colour follows
            // the button's style states, including active.
            label.Bind(TextBlock.ForegroundProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Button),
                    Tree = TreeType.Visual
                }
            });
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;

            return button;
        }
    }
}
