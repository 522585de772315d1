/*
 * Builds, in code, the visual tree for one voicepacket row in the character editor's details view
 * and returns its root Grid. A full-width select button holds a round selection indicator, a name
 * with an optional chip, and a hint; an edit icon button is laid over the right end of the same
 * row. Each element is opened with BeginInit, pushed onto the shared XAML context as the current
 * parent, configured, then popped and closed with EndInit, so pushes and pops must stay paired and
 * nested exactly like the tree. Bindings use three path shapes: a property on the row's own data
 * context, the Foreground of the nearest Button, and properties reached through the DataContext of
 * the nearest UserControl, cast to CharacterEditorDetailsViewModel.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.Characters.Editor.Views;

public partial class CharacterEditorDetailsView : UserControl
{
    private partial class ItemTemplates
    {
        /// <summary>
        /// Every element created here registers with and nests under this one context; the final
        /// PopParent must bring the parent stack back to where it started before the root is
        /// returned.
        /// </summary>
        public static object BuildVoicepacketRow(IServiceProvider e)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<CharacterEditorDetailsView> context = CreateContext(e);
            Grid root = new Grid();
            context.IntermediateRoot = root;
            ((ISupportInitialize)root).BeginInit();
            context.PushParent(root);
            root.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            };
            // Only a bottom margin is set, which spaces consecutive rows 6 units apart.
            root.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);

            Button selectButton = new Button();
            ((ISupportInitialize)selectButton).BeginInit();
            root.Children.Add(selectButton);
            context.PushParent(selectButton);
            // The select button spans both root columns, so the whole row is clickable while the
            // edit button later takes the Auto column on top of it.
            Grid.SetColumnSpan(selectButton, 2);
            selectButton.Theme = ProvideStaticResource(context, StyledElement.ThemeProperty, "TaldevanListItemButton") as ControlTheme;
            // The "active" class and the inner selected ring's visibility both follow the property
            // from XamlIlHelpers.ackb(), so the button style and the indicator stay in step.
            selectButton.BindClass("active", ProvideBinding(context, "class:active", new CompiledBindingExtension(InpcPath(CompiledAvaloniaXaml.XamlIlHelpers.ackb()))), null);
            // Right padding of 42 against 10 on the left leaves a band at the right edge where the
            // edit button overlaps, keeping the hint text out from under it.
            selectButton.Padding = new Thickness(10.0, 8.0, 42.0, 8.0);
            // The command comes from the view model, reached through a two-step path starting at
            // XamlIlHelpers.acjj(), not from the row item.
            selectButton.Bind(Button.CommandProperty, ProvideBinding(context, Button.CommandProperty, new CompiledBindingExtension(ViewModelPath(CompiledAvaloniaXaml.XamlIlHelpers.acjj(), CompiledAvaloniaXaml.XamlIlHelpers.ackd()))));
            // An empty compiled binding hands the row's own data context to the command as its
            // parameter, so the command knows which voicepacket was clicked.
            selectButton.Bind(Button.CommandParameterProperty, ProvideBinding(context, Button.CommandParameterProperty, new CompiledBindingExtension()));

            Grid contentGrid = new Grid();
            ((ISupportInitialize)contentGrid).BeginInit();
            selectButton.Content = contentGrid;
            context.PushParent(contentGrid);
            // Three columns: the fixed-size indicator, the name panel taking the remaining width,
            // and the hint sized to its content.
            contentGrid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            };
            contentGrid.ColumnSpacing = 8.0;
            contentGrid.MinWidth = 0.0;

            Grid indicator = new Grid();
            ((ISupportInitialize)indicator).BeginInit();
            contentGrid.Children.Add(indicator);
            context.PushParent(indicator);
            // The 16 by 16 cell holds two stacked borders; a corner radius of 8, half the side,
            // turns each one into a circle.
            indicator.Width = 16.0;
            indicator.Height = 16.0;
            indicator.VerticalAlignment = VerticalAlignment.Center;

            Border ring = new Border();
            ((ISupportInitialize)ring).BeginInit();
            indicator.Children.Add(ring);
            context.PushParent(ring);
            ring.CornerRadius = new CornerRadius(8.0, 8.0, 8.0, 8.0);
            ring.Bind(Border.BackgroundProperty, ProvideDynamicResource(context, Border.BackgroundProperty, "TaldevanBrushSurfaceControl"));
            ring.Bind(Border.BorderBrushProperty, ProvideDynamicResource(context, Border.BorderBrushProperty, "TaldevanBrushBorderControl"));
            ring.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
            context.PopParent();
            ((ISupportInitialize)ring).EndInit();

            // Added after the plain ring, so it is drawn on top of it and hides it while its
            // visibility binding is true.
            Border selectedRing = new Border();
            ((ISupportInitialize)selectedRing).BeginInit();
            indicator.Children.Add(selectedRing);
            context.PushParent(selectedRing);
            selectedRing.CornerRadius = new CornerRadius(8.0, 8.0, 8.0, 8.0);
            // A fixed brush is set directly instead of a resource lookup, so this background does
            // not change with theme resources.
            selectedRing.Background = new ImmutableSolidColorBrush(16777215u);
            selectedRing.Bind(Border.BorderBrushProperty, ProvideDynamicResource(context, Border.BorderBrushProperty, "TaldevanBrushBorderAccentHover"));
            selectedRing.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
            selectedRing.Bind(Visual.IsVisibleProperty, ProvideBinding(context, Visual.IsVisibleProperty, new CompiledBindingExtension(InpcPath(CompiledAvaloniaXaml.XamlIlHelpers.ackb()))));

            Border selectionDot = new Border();
            ((ISupportInitialize)selectionDot).BeginInit();
            selectedRing.Child = selectionDot;
            context.PushParent(selectionDot);
            selectionDot.Name = "VoicepacketSelectionDot";
            // Registering the dot in the template's name scope lets it be found by this name
            // within the row, for example by styles or lookups.
            context.AvaloniaNameScope.Register("VoicepacketSelectionDot", selectionDot);
            selectionDot.Width = 8.0;
            selectionDot.Height = 8.0;
            // An 8 by 8 border with radius 4 forms a filled circle centred inside the 16 unit
            // ring.
            selectionDot.CornerRadius = new CornerRadius(4.0, 4.0, 4.0, 4.0);
            selectionDot.Bind(Border.BackgroundProperty, ProvideDynamicResource(context, Border.BackgroundProperty, "TaldevanBrushMain"));
            selectionDot.HorizontalAlignment = HorizontalAlignment.Center;
            selectionDot.VerticalAlignment = VerticalAlignment.Center;
            context.PopParent();
            ((ISupportInitialize)selectionDot).EndInit();
            context.PopParent();
            ((ISupportInitialize)selectedRing).EndInit();
            context.PopParent();
            ((ISupportInitialize)indicator).EndInit();

            StackPanel titlePanel = new StackPanel();
            ((ISupportInitialize)titlePanel).BeginInit();
            contentGrid.Children.Add(titlePanel);
            context.PushParent(titlePanel);
            // Column 1 is the star column, so the name panel receives whatever width the indicator
            // and hint leave over.
            Grid.SetColumn(titlePanel, 1);
            titlePanel.Orientation = Orientation.Horizontal;
            titlePanel.Spacing = 6.0;
            titlePanel.MinWidth = 0.0;
            titlePanel.VerticalAlignment = VerticalAlignment.Center;

            TextBlock nameText = new TextBlock();
            ((ISupportInitialize)nameText).BeginInit();
            titlePanel.Children.Add(nameText);
            context.PushParent(nameText);
            nameText.Bind(TextBlock.TextProperty, ProvideBinding(context, TextBlock.TextProperty, new CompiledBindingExtension(InpcPath(CompiledAvaloniaXaml.XamlIlHelpers.ackf()))));
            nameText.Classes.Add("taldevan-field-label");
            // Foreground is taken from the enclosing Button rather than a fixed brush, so the name
            // follows whatever colour the button's theme or active class gives it.
            nameText.Bind(TextBlock.ForegroundProperty, ProvideBinding(context, TextBlock.ForegroundProperty, new CompiledBindingExtension(ButtonForegroundPath())));
            // When width runs short the name is cut with an ellipsis instead of wrapping.
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            nameText.VerticalAlignment = VerticalAlignment.Center;
            context.PopParent();
            ((ISupportInitialize)nameText).EndInit();

            Border officialChip = new Border();
            ((ISupportInitialize)officialChip).BeginInit();
            titlePanel.Children.Add(officialChip);
            context.PushParent(officialChip);
            officialChip.Classes.Add("motion-chip");
            officialChip.Classes.Add("accent");
            // The chip is shown only while the property from XamlIlHelpers.ackh() is true;
            // otherwise the StackPanel skips it and the name stands alone.
            officialChip.Bind(Visual.IsVisibleProperty, ProvideBinding(context, Visual.IsVisibleProperty, new CompiledBindingExtension(InpcPath(CompiledAvaloniaXaml.XamlIlHelpers.ackh()))));
            officialChip.VerticalAlignment = VerticalAlignment.Center;

            TextBlock officialText = new TextBlock();
            ((ISupportInitialize)officialText).BeginInit();
            officialChip.Child = officialText;
            context.PushParent(officialText);
            officialText.Classes.Add("taldevan-field-label");
            // The chip's label is fixed text, not bound, so it reads the same for every row.
            officialText.Text = "\u516c\u5f0f";
            officialText.Bind(TextBlock.ForegroundProperty, ProvideDynamicResource(context, TextBlock.ForegroundProperty, "TaldevanBrushTextStrong"));
            context.PopParent();
            ((ISupportInitialize)officialText).EndInit();
            context.PopParent();
            ((ISupportInitialize)officialChip).EndInit();
            context.PopParent();
            ((ISupportInitialize)titlePanel).EndInit();

            TextBlock hintText = new TextBlock();
            ((ISupportInitialize)hintText).BeginInit();
            contentGrid.Children.Add(hintText);
            context.PushParent(hintText);
            Grid.SetColumn(hintText, 2);
            // Text and visibility come from two different row properties, ackj() and ackl(), so
            // the hint can be hidden independently of its text.
            hintText.Bind(TextBlock.TextProperty, ProvideBinding(context, TextBlock.TextProperty, new CompiledBindingExtension(InpcPath(CompiledAvaloniaXaml.XamlIlHelpers.ackj()))));
            hintText.Classes.Add("taldevan-hint");
            hintText.VerticalAlignment = VerticalAlignment.Center;
            hintText.Bind(Visual.IsVisibleProperty, ProvideBinding(context, Visual.IsVisibleProperty, new CompiledBindingExtension(InpcPath(CompiledAvaloniaXaml.XamlIlHelpers.ackl()))));
            context.PopParent();
            ((ISupportInitialize)hintText).EndInit();
            context.PopParent();
            ((ISupportInitialize)contentGrid).EndInit();
            context.PopParent();
            ((ISupportInitialize)selectButton).EndInit();

            // Added to the root after the select button, so it sits above it in drawing order and
            // takes clicks in its own area.
            Button editButton = new Button();
            ((ISupportInitialize)editButton).BeginInit();
            root.Children.Add(editButton);
            context.PushParent(editButton);
            Grid.SetColumn(editButton, 1);
            editButton.Theme = ProvideStaticResource(context, StyledElement.ThemeProperty, "TaldevanIconButton") as ControlTheme;
            // Visibility follows the row property from XamlIlHelpers.ackn(); while it is false the
            // select button's right padding simply stays empty.
            editButton.Bind(Visual.IsVisibleProperty, ProvideBinding(context, Visual.IsVisibleProperty, new CompiledBindingExtension(InpcPath(CompiledAvaloniaXaml.XamlIlHelpers.ackn()))));
            // Unlike the select command, this path reads a single property from the view model.
            editButton.Bind(Button.CommandProperty, ProvideBinding(context, Button.CommandProperty, new CompiledBindingExtension(ViewModelPath(CompiledAvaloniaXaml.XamlIlHelpers.ackp()))));
            editButton.Bind(Button.CommandParameterProperty, ProvideBinding(context, Button.CommandParameterProperty, new CompiledBindingExtension()));
            editButton.VerticalAlignment = VerticalAlignment.Center;
            // The 6 unit right margin keeps the icon inside the 42 unit band reserved by the
            // select button's padding.
            editButton.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);

            SymbolIcon editIcon = new SymbolIcon();
            ((ISupportInitialize)editIcon).BeginInit();
            editButton.Content = editIcon;
            context.PushParent(editIcon);
            editIcon.Symbol = Symbol.Edit;
            editIcon.IconVariant = IconVariant.Regular;
            editIcon.FontSize = 16.0;
            // Same ancestor-Button path as the name text, but here it finds editButton, so the
            // icon follows that button's foreground.
            editIcon.Bind(TemplatedControl.ForegroundProperty, ProvideBinding(context, TemplatedControl.ForegroundProperty, new CompiledBindingExtension(ButtonForegroundPath())));
            editIcon.HorizontalAlignment = HorizontalAlignment.Center;
            editIcon.VerticalAlignment = VerticalAlignment.Center;
            context.PopParent();
            ((ISupportInitialize)editIcon).EndInit();
            context.PopParent();
            ((ISupportInitialize)editButton).EndInit();
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            // The caller receives the root as object; the row's data context is not set here and
            // is expected to come from the host.
            return root;
        }

        /// <summary>
        /// The target property is set on the context only for the duration of ProvideValue, letting
        /// the extension see what it is resolving for, then cleared so it does not leak into the
        /// next element's lookup.
        /// </summary>
        private static object ProvideStaticResource(CompiledAvaloniaXaml.XamlIlContext.Context<CharacterEditorDetailsView> context, AvaloniaProperty targetProperty, string key)
        {
            context.ProvideTargetProperty = targetProperty;
            object value = new StaticResourceExtension(key).ProvideValue((IServiceProvider)context);
            context.ProvideTargetProperty = null;
            return value;
        }

        /// <summary>
        /// Same set-resolve-clear sequence as the static case, but returns a binding, so the
        /// resource is tracked and the value updates if the resource changes.
        /// </summary>
        private static BindingBase ProvideDynamicResource(CompiledAvaloniaXaml.XamlIlContext.Context<CharacterEditorDetailsView> context, AvaloniaProperty targetProperty, string key)
        {
            context.ProvideTargetProperty = targetProperty;
            BindingBase binding = new DynamicResourceExtension(key).ProvideValue((IServiceProvider)context);
            context.ProvideTargetProperty = null;
            return binding;
        }

        /// <summary>
        /// The target is typed object because besides Avalonia properties it also receives the
        /// string "class:active" for class bindings.
        /// </summary>
        private static CompiledBinding ProvideBinding(CompiledAvaloniaXaml.XamlIlContext.Context<CharacterEditorDetailsView> context, object targetProperty, CompiledBindingExtension extension)
        {
            context.ProvideTargetProperty = targetProperty;
            CompiledBinding binding = extension.ProvideValue((IServiceProvider)context);
            context.ProvideTargetProperty = null;
            return binding;
        }

        /// <summary>
        /// Builds a one-step path on the row's data context using an INotifyPropertyChanged
        /// accessor, so the bound element updates when the item raises change notification for that
        /// property.
        /// </summary>
        private static CompiledBindingPath InpcPath(IPropertyInfo property)
        {
            return new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
        }

        /// <summary>
        /// Walks up the visual tree to the first Button (level 0) and reads its Foreground as an
        /// Avalonia property, so children track the button's current colour.
        /// </summary>
        private static CompiledBindingPath ButtonForegroundPath()
        {
            return new CompiledBindingPathBuilder()
                .VisualAncestor(typeof(Button), 0)
                .Property((IPropertyInfo)TemplatedControl.ForegroundProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .Build();
        }

        /// <summary>
        /// Starts at the nearest UserControl ancestor, reads its DataContext and casts it to the
        /// view model, then appends each given property in order; with two properties the second is
        /// read from the result of the first.
        /// </summary>
        private static CompiledBindingPath ViewModelPath(params IPropertyInfo[] properties)
        {
            CompiledBindingPathBuilder builder = new CompiledBindingPathBuilder()
                .Ancestor(typeof(UserControl), 0)
                .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<CharacterEditorDetailsViewModel>();
            foreach (IPropertyInfo property in properties)
            {
                // Every appended step uses change-notification access, so a replaced intermediate
                // value makes the binding re-resolve the rest of the chain.
                builder = builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
            }
            return builder.Build();
        }
    }
}
