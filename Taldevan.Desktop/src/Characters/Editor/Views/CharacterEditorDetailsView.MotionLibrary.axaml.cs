/*
 * Builds one row of the motion library list in code, as an item template. The row is a themed
 * Button whose command comes from the enclosing view's CharacterEditorDetailsViewModel, with the
 * row item itself as the parameter. The button holds a five-column grid: a two-way check box, the
 * trimmed name, an accent chip, a subtle chip, and a label with a hint. Row values come from
 * compiled bindings on the item, and chip and label colours come from dynamic resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Styling;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Editor.Views;

public partial class CharacterEditorDetailsView : UserControl
{
    private partial class ItemTemplates
    {
        public static object BuildMotionLibraryRow(IServiceProvider? e)
        {
            // Every ProvideValue call below takes this context, so it is created before any
            // extension is resolved.
            var context = CreateContext(e);

            var button = new Button();
            // Resolving the resource can give either a binding or a ready value, so the two cases
            // are handled apart.
            object theme = new StaticResourceExtension("TaldevanListItemButton").ProvideValue(context);
            if (theme is BindingBase themeBinding)
            {
                button.Bind(StyledElement.ThemeProperty, themeBinding);
            }
            else
            {
                // The "as" cast leaves Theme null when the value is not a ControlTheme, and the
                // button then falls back to its default theme.
                button.Theme = theme as ControlTheme;
            }

            // Adds or removes the "active" style class as the bound item value changes. The last
            // argument passes no anchor.
            button.BindClass(
                "active",
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.accu(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()).ProvideValue(context),
                null);
            // The 6-unit bottom margin spaces out stacked rows.
            button.Margin = new Thickness(0, 0, 0, 6);
            // The row's DataContext is the list item, so the command is read from the DataContext
            // of the nearest UserControl ancestor, cast to the view model type.
            button.Bind(
                Button.CommandProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(UserControl), 0)
                    .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<CharacterEditorDetailsViewModel>()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.accw(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()).ProvideValue(context));
            // A compiled binding with no path gives the DataContext itself, so the command
            // receives the clicked row item.
            button.Bind(Button.CommandParameterProperty, new CompiledBindingExtension().ProvideValue(context));

            // Only column 1 is star-sized, so the name takes whatever width is left. The four
            // 8-unit gaps between the five columns use 32 units.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
                ColumnSpacing = 8
            };
            button.Content = grid;

            var checkBox = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            // TwoWay lets ticking the box write back to the item, not only show its value.
            checkBox.Bind(
                ToggleButton.IsCheckedProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.accz(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build())
                {
                    Mode = BindingMode.TwoWay
                }.ProvideValue(context));
            grid.Children.Add(checkBox);

            // CharacterEllipsis cuts a long name with an ellipsis once the star column runs short.
            var nameText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nameText, 1);
            nameText.Bind(
                TextBlock.TextProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.acdb(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()).ProvideValue(context));
            // This colour is found through the visual tree, so it follows the Foreground of the
            // row's Button once the row is attached.
            nameText.Bind(
                TextBlock.ForegroundProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .VisualAncestor(typeof(Button), 0)
                    .Property((IPropertyInfo)TemplatedControl.ForegroundProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .Build()).ProvideValue(context));
            grid.Children.Add(nameText);

            var accentChip = new Border
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            // The "motion-chip" class is shared by both chips, while "accent" and "subtle" tell
            // them apart for styling.
            Grid.SetColumn(accentChip, 2);
            accentChip.Classes.Add("motion-chip");
            accentChip.Classes.Add("accent");
            var accentText = new TextBlock();
            accentText.Classes.Add("taldevan-field-label");
            accentText.Bind(
                TextBlock.TextProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.acdd(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()).ProvideValue(context));
            // A dynamic resource is looked up again if the resource changes, unlike the static
            // lookup used for the theme.
            accentText.Bind(
                TextBlock.ForegroundProperty,
                new DynamicResourceExtension("TaldevanBrushTextStrong").ProvideValue(context));
            accentChip.Child = accentText;
            grid.Children.Add(accentChip);

            var subtleChip = new Border
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(subtleChip, 3);
            subtleChip.Classes.Add("motion-chip");
            subtleChip.Classes.Add("subtle");
            var subtleText = new TextBlock();
            subtleText.Classes.Add("taldevan-field-label");
            subtleText.Bind(
                TextBlock.TextProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.acdf(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()).ProvideValue(context));
            // The subtle chip's text uses the soft brush, while the accent chip's text uses the
            // strong brush.
            subtleText.Bind(
                TextBlock.ForegroundProperty,
                new DynamicResourceExtension("TaldevanBrushTextSoft").ProvideValue(context));
            subtleChip.Child = subtleText;
            grid.Children.Add(subtleChip);

            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The label and hint share the last Auto column, placed side by side with 8-unit
            // spacing.
            Grid.SetColumn(stackPanel, 4);

            var labelText = new TextBlock();
            labelText.Classes.Add("taldevan-field-label");
            labelText.Bind(
                TextBlock.TextProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.acdh(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()).ProvideValue(context));
            labelText.Bind(
                TextBlock.ForegroundProperty,
                new DynamicResourceExtension("TaldevanBrushMain").ProvideValue(context));
            stackPanel.Children.Add(labelText);

            var hintText = new TextBlock();
            hintText.Classes.Add("taldevan-hint");
            hintText.Bind(
                TextBlock.TextProperty,
                new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.acdj(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build()).ProvideValue(context));
            stackPanel.Children.Add(hintText);

            grid.Children.Add(stackPanel);

            // The button is the root of the row. Everything built above hangs from it through
            // Content.
            return button;
        }
    }
}
