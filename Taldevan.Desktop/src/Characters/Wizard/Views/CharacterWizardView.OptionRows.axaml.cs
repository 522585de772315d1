/*
 * Builds one option row of the character wizard as a control tree, plus a stack panel with 12
 * spacing, and returns each as an untyped object. A row is a two-column Grid. An option button
 * spans both columns and shows a label, a hint and a small dot. An add button sits in the right
 * column and overlaps the option button's right end. Text, visibility and the "active" class bind
 * to the row's own DataContext, while both commands come from the CharacterWizardViewModel on the
 * nearest UserControl ancestor, with the row item passed as the parameter. One context object is
 * threaded through every step: elements are pushed on it while being configured, and its
 * ProvideTargetProperty is set around each markup extension call.
 */
namespace Taldevan.Desktop.Features.Characters.Wizard.Views
{
  using System;

  public partial class CharacterWizardView : global::Avalonia.Controls.UserControl
  {
    private partial class OptionRowTemplates
    {
      /// <summary>
      /// Returns a new, independent tree on each call, with the root Grid as the result. For each
      /// element, the code first adds it to its parent's Children or Content, then sets its
      /// properties and bindings between BeginInit and EndInit. A child's EndInit comes before its
      /// parent's, and the root's comes last.
      /// </summary>
      public static object? BuildOptionRow(IServiceProvider? e)
      {
        // The context built from e is the service provider handed to every ProvideValue call
        // below. Bindings and resource lookups therefore all see the same context state.
        var context = CreateContext(e);
        context.IntermediateRoot = new global::Avalonia.Controls.Grid();
        var root = context.IntermediateRoot;
        ((global::System.ComponentModel.ISupportInitialize)root).BeginInit();
        var rootGrid = (global::Avalonia.Controls.Grid)root;
        // Every PushParent in this method has a matching PopParent at the same nesting depth, nine
        // of each. The context's parent chain therefore leads from the element being configured up
        // to the root. Adding a nested element means adding both calls in the same order.
        context.PushParent(rootGrid);
        {
          // rootPanel, rootLayout and rootColumnsOwner are the same Grid as root under other
          // names. A value set through any of them lands on the one control.
          var rootPanel = root;
          var rootLayout = rootGrid;
          var rootColumnsOwner = rootGrid;
          // Column 0 is star-sized and takes whatever width column 1 does not use, and column 1 is
          // sized to its content. For example, in a 300-wide row where the right-column content
          // measures 40, column 0 gets 260.
          var rootColumns = new global::Avalonia.Controls.ColumnDefinitions();
          ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)rootColumns).Capacity = 2;
          ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)rootColumns).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1.0, global::Avalonia.Controls.GridUnitType.Star)));
          ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)rootColumns).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
          // The definitions are assigned only after both columns are added, so the grid receives
          // the complete two-column set at once.
          rootColumnsOwner.ColumnDefinitions = rootColumns;
          ((global::Avalonia.Layout.Layoutable)rootLayout).Margin = new global::Avalonia.Thickness(0.0, 0.0, 0.0, 8.0);
          // The option button is added first and the action button second. Later Panel children
          // render above earlier ones, so where they overlap the action button is drawn on top and
          // receives the pointer.
          var rootChildren = ((global::Avalonia.Controls.Panel)rootLayout).Children;
          var optionButtonNew = new global::Avalonia.Controls.Button();
          var optionButton = optionButtonNew;
          ((global::System.ComponentModel.ISupportInitialize)optionButtonNew).BeginInit();
          ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)rootChildren).Add((global::Avalonia.Controls.Control)optionButtonNew);
          var optionButtonInit = optionButton;
          var currentButton = optionButtonInit;
          context.PushParent(currentButton);
          {
            // Spanning both columns keeps the option button the full row width, whatever column 1
            // measures. The action button placed in column 1 therefore overlays its right end. The
            // padding set just below is 48 on the right against 14 on the left, which leaves that
            // end free of the label and the dot.
            global::Avalonia.Controls.Grid.SetColumnSpan((global::Avalonia.Controls.Control)currentButton, 2);
            var optionTarget = currentButton;
            ((global::Avalonia.StyledElement)optionTarget).Classes.Add("wizard-option");
            var activeClassTarget = optionTarget;
            // The path reads the property from XamlIlHelpers.ackb() on the row's DataContext,
            // through an INotifyPropertyChanged accessor, so it updates when the item raises
            // PropertyChanged. BindClass adds the "active" class while the value is true and
            // removes it while it is false. The marker dot's IsVisible binds to the same path, so
            // the class and the dot switch together.
            var activeBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.ackb(), new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor?>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            var activeContext = context;
            // A style class is not an AvaloniaProperty, so the target is named by this string. As
            // after every ProvideValue in this method, it is cleared to null right afterwards so
            // it cannot carry over to the next extension.
            context.ProvideTargetProperty = "class:active";
            var activeValue = activeBinding.ProvideValue(activeContext!);
            context.ProvideTargetProperty = null;
            var activeSource = activeValue;
            global::Avalonia.StyledElementExtensions.BindClass((global::Avalonia.StyledElement)activeClassTarget!, "active", activeSource!, null);
            ((global::Avalonia.Controls.Primitives.TemplatedControl)optionTarget).Padding = new global::Avalonia.Thickness(14.0, 10.0, 48.0, 10.0);
            var commandTarget = optionTarget;
            // The row's DataContext is the item, so the command is reached through the nearest
            // logical UserControl ancestor. The path takes that control's DataContext, casts it to
            // CharacterWizardViewModel and reads the property from acya(). If the row is not under
            // such a UserControl, or the DataContext is another type, the path does not resolve
            // and the button gets no command.
            var commandBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.UserControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)(global::Avalonia.StyledProperty<object?>)global::Avalonia.StyledElement.DataContextProperty, new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor?>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).TypeCast<Taldevan.Desktop.Features.Characters.Wizard.ViewModels.CharacterWizardViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.acya(), new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor?>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            var commandContext = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
            var commandValue = commandBinding.ProvideValue(commandContext!);
            context.ProvideTargetProperty = null;
            var commandSource = commandValue;
            ((global::Avalonia.AvaloniaObject)commandTarget).Bind(global::Avalonia.Controls.Button.CommandProperty, commandSource!);
            var parameterTarget = optionTarget;
            // A binding with no path yields the DataContext itself. The command parameter is
            // therefore the row item, which tells the view-model command which option was clicked.
            // The action button uses the same pattern.
            var parameterBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
            var parameterContext = context;
            context.ProvideTargetProperty = (global::Avalonia.StyledProperty<object?>)global::Avalonia.Controls.Button.CommandParameterProperty;
            var parameterValue = parameterBinding.ProvideValue(parameterContext!);
            context.ProvideTargetProperty = null;
            var parameterSource = parameterValue;
            global::CompiledAvaloniaXaml.XamlDynamicSetters.agcx(parameterTarget!, parameterSource!);
            var contentTarget = optionTarget;
            var contentGridNew = new global::Avalonia.Controls.Grid();
            var contentGrid = contentGridNew;
            ((global::System.ComponentModel.ISupportInitialize)contentGridNew).BeginInit();
            ((global::Avalonia.Controls.ContentControl)contentTarget).Content = contentGridNew;
            var contentGridInit = contentGrid;
            context.PushParent(contentGridInit);
            {
              var contentPanel = contentGridInit;
              var contentSpacingOwner = contentGridInit;
              var contentColumnsOwner = contentGridInit;
              // Text goes in the star column 0, since it has no SetColumn. The dot goes in the
              // auto column 1, with 10 between them. For example, a 300-wide button loses 14 + 48
              // = 62 to padding, leaving 238. With the 8-wide dot and 10 spacing, the text column
              // gets 238 - 8 - 10 = 220.
              var contentColumns = new global::Avalonia.Controls.ColumnDefinitions();
              ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)contentColumns).Capacity = 2;
              ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)contentColumns).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1.0, global::Avalonia.Controls.GridUnitType.Star)));
              ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)contentColumns).Add(new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
              contentColumnsOwner.ColumnDefinitions = contentColumns;
              contentSpacingOwner.ColumnSpacing = 10.0;
              var contentChildren = ((global::Avalonia.Controls.Panel)contentPanel).Children;
              var textStackNew = new global::Avalonia.Controls.StackPanel();
              var textStack = textStackNew;
              ((global::System.ComponentModel.ISupportInitialize)textStackNew).BeginInit();
              ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)contentChildren).Add((global::Avalonia.Controls.Control)textStackNew);
              var textStackInit = textStack;
              var currentStack = textStackInit;
              context.PushParent(currentStack);
              {
                // Label and hint stack 3 apart. The stack is centred vertically in the content
                // grid, so it lines up with the centred dot when the label wraps onto several
                // lines.
                currentStack.Spacing = 3.0;
                ((global::Avalonia.Layout.Layoutable)currentStack).MinWidth = 0.0;
                ((global::Avalonia.Layout.Layoutable)currentStack).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                var stackPanel = currentStack;
                var stackAlias = currentStack;
                var stackChildren = ((global::Avalonia.Controls.Panel)currentStack).Children;
                var labelTextNew = new global::Avalonia.Controls.TextBlock();
                var labelText = labelTextNew;
                ((global::System.ComponentModel.ISupportInitialize)labelTextNew).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)stackChildren).Add((global::Avalonia.Controls.Control)labelTextNew);
                var currentText = labelText;
                var labelTarget = currentText;
                context.PushParent(labelTarget);
                {
                  var labelElement = labelTarget;
                  ((global::Avalonia.StyledElement)labelElement).Classes.Add("taldevan-field-label");
                  var labelBindTarget = labelElement;
                  var labelTextProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                  // Label text reads the property from ackf() on the row item and updates through
                  // PropertyChanged.
                  var labelTextBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.ackf(), new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor?>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                  var labelTextContext = context;
                  context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                  var labelTextValue = labelTextBinding.ProvideValue(labelTextContext!);
                  context.ProvideTargetProperty = null;
                  var labelTextSource = labelTextValue;
                  ((global::Avalonia.AvaloniaObject)labelBindTarget).Bind(labelTextProperty, labelTextSource!);
                  // Wrapping happens within the star column's width, so a long label makes the row
                  // taller instead of pushing the dot or running under the action button.
                  labelElement.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                  var labelForegroundProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                  // The brush comes from the nearest Button in the visual tree, which is the
                  // option button. The label therefore follows whatever Foreground that button's
                  // styles give it, for example under the active class. It resolves only once the
                  // label is in the button's visual tree. Being bound at local priority, it takes
                  // precedence over a Foreground setter in a taldevan-field-label style.
                  var labelForegroundBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().VisualAncestor(typeof(global::Avalonia.Controls.Button), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor?>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).Build());
                  var labelForegroundContext = context;
                  context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
                  var labelForegroundValue = labelForegroundBinding.ProvideValue(labelForegroundContext!);
                  context.ProvideTargetProperty = null;
                  var labelForegroundSource = labelForegroundValue;
                  ((global::Avalonia.AvaloniaObject)labelBindTarget).Bind(labelForegroundProperty, labelForegroundSource!);
                }
                // The label is popped before its EndInit, and the stack is still the current
                // parent, so the hint is added to the same stack next.
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)currentText).EndInit();
                // hintChildren is the same collection as stackChildren, because stackPanel is
                // another name for the current stack.
                var hintChildren = ((global::Avalonia.Controls.Panel)stackPanel).Children;
                var hintTextNew = new global::Avalonia.Controls.TextBlock();
                var hintText = hintTextNew;
                ((global::System.ComponentModel.ISupportInitialize)hintTextNew).BeginInit();
                ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)hintChildren).Add((global::Avalonia.Controls.Control)hintTextNew);
                var hintTextInit = hintText;
                // currentText is reused for the hint. It is the same object as hintTextNew, which
                // is what receives EndInit after the pop.
                currentText = hintTextInit;
                context.PushParent(currentText);
                {
                  var hintElement = currentText;
                  ((global::Avalonia.StyledElement)hintElement).Classes.Add("taldevan-hint");
                  var hintBindTarget = hintElement;
                  var hintTextProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                  // Hint text reads the property from ackj() on the row item.
                  var hintTextBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.ackj(), new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor?>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                  var hintTextContext = context;
                  context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
                  var hintTextValue = hintTextBinding.ProvideValue(hintTextContext!);
                  context.ProvideTargetProperty = null;
                  var hintTextSource = hintTextValue;
                  ((global::Avalonia.AvaloniaObject)hintBindTarget).Bind(hintTextProperty, hintTextSource!);
                  var hintVisibleProperty = global::Avalonia.Visual.IsVisibleProperty;
                  // Visibility reads a separate property from ackl(). When it is false the hint is
                  // hidden and only the label remains in the stack.
                  var hintVisibleBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.ackl(), new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor?>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                  var hintVisibleContext = context;
                  context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                  var hintVisibleValue = hintVisibleBinding.ProvideValue(hintVisibleContext!);
                  context.ProvideTargetProperty = null;
                  var hintVisibleSource = hintVisibleValue;
                  ((global::Avalonia.AvaloniaObject)hintBindTarget).Bind(hintVisibleProperty, hintVisibleSource!);
                }
                context.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)hintTextNew).EndInit();
              }
              context.PopParent();
              ((global::System.ComponentModel.ISupportInitialize)textStackNew).EndInit();
              var markerChildren = ((global::Avalonia.Controls.Panel)contentPanel).Children;
              // The dot is a Border drawn in the content grid's auto column, to the right of the
              // text.
              var markerNew = new global::Avalonia.Controls.Border();
              var marker = markerNew;
              ((global::System.ComponentModel.ISupportInitialize)markerNew).BeginInit();
              ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)markerChildren).Add((global::Avalonia.Controls.Control)markerNew);
              var markerInit = marker;
              var currentMarker = markerInit;
              context.PushParent(currentMarker);
              {
                // Column 1 is auto-sized, so the dot's 8 width plus the 10 column spacing is what
                // it takes from the text column while visible.
                global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)currentMarker, 1);
                currentMarker.Width = 8.0;
                currentMarker.Height = 8.0;
                // A radius of 4 on every corner is half of the 8 by 8 size, so the Border draws as
                // a circle.
                currentMarker.CornerRadius = new global::Avalonia.CornerRadius(4.0, 4.0, 4.0, 4.0);
                var markerLayout = currentMarker;
                var markerBindTarget = currentMarker;
                var markerBackgroundProperty = global::Avalonia.Controls.Border.BackgroundProperty;
                // This is a DynamicResource, so the dot recolors when "TaldevanBrushMain" is
                // replaced at runtime, for example on a theme switch. A missing key leaves the
                // background unset.
                var markerBackgroundResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object)"TaldevanBrushMain");
                var markerBackgroundContext = context;
                context.ProvideTargetProperty = global::Avalonia.Controls.Border.BackgroundProperty;
                var markerBackgroundValue = (global::Avalonia.Data.BindingBase)markerBackgroundResource.ProvideValue(markerBackgroundContext!);
                context.ProvideTargetProperty = null;
                var markerBackgroundSource = markerBackgroundValue;
                ((global::Avalonia.AvaloniaObject)markerBindTarget).Bind(markerBackgroundProperty, markerBackgroundSource!);
                ((global::Avalonia.Layout.Layoutable)markerLayout).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                var markerVisibleProperty = global::Avalonia.Visual.IsVisibleProperty;
                // This is the same ackb() path as the "active" class binding, so the dot shows
                // exactly while the row is marked active. A hidden control measures as zero, so
                // the auto column then shrinks to no width.
                var markerVisibleBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.ackb(), new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor?>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                var markerVisibleContext = context;
                context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                var markerVisibleValue = markerVisibleBinding.ProvideValue(markerVisibleContext!);
                context.ProvideTargetProperty = null;
                var markerVisibleSource = markerVisibleValue;
                ((global::Avalonia.AvaloniaObject)markerBindTarget).Bind(markerVisibleProperty, markerVisibleSource!);
              }
              context.PopParent();
              ((global::System.ComponentModel.ISupportInitialize)markerInit).EndInit();
            }
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)contentGrid).EndInit();
          }
          // Popping here returns the root grid to being the current parent before the second
          // button is built.
          context.PopParent();
          ((global::System.ComponentModel.ISupportInitialize)optionButton).EndInit();
          // actionChildren is root's Children again, so the action button becomes the row's second
          // child and renders above the option button.
          var actionChildren = ((global::Avalonia.Controls.Panel)rootPanel).Children;
          var actionButtonNew = new global::Avalonia.Controls.Button();
          var actionButton = actionButtonNew;
          ((global::System.ComponentModel.ISupportInitialize)actionButtonNew).BeginInit();
          ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)actionChildren).Add((global::Avalonia.Controls.Control)actionButtonNew);
          var actionButtonInit = actionButton;
          currentButton = actionButtonInit;
          context.PushParent(currentButton);
          {
            // Placed alone in column 1, the action button's measured width sets that column's
            // width. Column 0 shrinks by the same amount, but the option button spans both
            // columns, so its own width does not change.
            global::Avalonia.Controls.Grid.SetColumn((global::Avalonia.Controls.Control)currentButton, 1);
            var actionTarget = currentButton;
            var themeTarget = currentButton;
            // StaticResource resolves "TaldevanIconButton" once at build time. A later change to
            // the resource does not reach buttons that are already built.
            var themeResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension((object)"TaldevanIconButton");
            var themeContext = context;
            // The resource is applied to ThemeProperty, replacing the control theme the button
            // would otherwise get.
            context.ProvideTargetProperty = global::Avalonia.StyledElement.ThemeProperty;
            var themeValue = (object?)themeResource.ProvideValue(themeContext!);
            context.ProvideTargetProperty = null;
            var themeSource = themeValue;
            global::CompiledAvaloniaXaml.XamlDynamicSetters.agcv(themeTarget!, themeSource!);
            var actionVisibleTarget = actionTarget;
            var actionVisibleProperty = global::Avalonia.Visual.IsVisibleProperty;
            // Visibility reads the property from ackn() on the row item. When it is false the
            // button measures as zero, column 1 collapses and the option button's 48 right padding
            // is left empty.
            var actionVisibleBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.ackn(), new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor?>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            var actionVisibleContext = context;
            context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            var actionVisibleValue = actionVisibleBinding.ProvideValue(actionVisibleContext!);
            context.ProvideTargetProperty = null;
            var actionVisibleSource = actionVisibleValue;
            ((global::Avalonia.AvaloniaObject)actionVisibleTarget).Bind(actionVisibleProperty, actionVisibleSource!);
            var actionCommandTarget = actionTarget;
            var actionCommandProperty = global::Avalonia.Controls.Button.CommandProperty;
            // Same route as the option command: nearest logical UserControl, its DataContext cast
            // to CharacterWizardViewModel, then the property from acyc(). It resolves only under a
            // matching UserControl.
            var actionCommandBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Ancestor(typeof(global::Avalonia.Controls.UserControl), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)(global::Avalonia.StyledProperty<object?>)global::Avalonia.StyledElement.DataContextProperty, new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor?>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).TypeCast<Taldevan.Desktop.Features.Characters.Wizard.ViewModels.CharacterWizardViewModel>().Property(CompiledAvaloniaXaml.XamlIlHelpers.acyc(), new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor?>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            var actionCommandContext = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
            var actionCommandValue = actionCommandBinding.ProvideValue(actionCommandContext!);
            context.ProvideTargetProperty = null;
            var actionCommandSource = actionCommandValue;
            ((global::Avalonia.AvaloniaObject)actionCommandTarget).Bind(actionCommandProperty, actionCommandSource!);
            var actionParameterTarget = actionTarget;
            // The empty path makes the row item the parameter here as well, so both commands
            // receive the same item.
            var actionParameterBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension();
            var actionParameterContext = context;
            context.ProvideTargetProperty = (global::Avalonia.StyledProperty<object?>)global::Avalonia.Controls.Button.CommandParameterProperty;
            var actionParameterValue = actionParameterBinding.ProvideValue(actionParameterContext!);
            context.ProvideTargetProperty = null;
            var actionParameterSource = actionParameterValue;
            global::CompiledAvaloniaXaml.XamlDynamicSetters.agcx(actionParameterTarget!, actionParameterSource!);
            ((global::Avalonia.Layout.Layoutable)actionTarget).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            ((global::Avalonia.Layout.Layoutable)actionTarget).Margin = new global::Avalonia.Thickness(0.0, 0.0, 8.0, 0.0);
            // The button is centred vertically over the option button and held 8 in from the right
            // edge by its margin. Of the option button's 48 right padding, 8 goes to that margin,
            // so a button up to 40 wide stays clear of the option's content.
            var actionContentTarget = actionTarget;
            var iconNew = new global::FluentIcons.Avalonia.SymbolIcon();
            var icon = iconNew;
            ((global::System.ComponentModel.ISupportInitialize)iconNew).BeginInit();
            ((global::Avalonia.Controls.ContentControl)actionContentTarget).Content = iconNew;
            var iconInit = icon;
            var currentIcon = iconInit;
            context.PushParent(currentIcon);
            {
              // A fixed Add symbol in the Regular variant at size 16. It does not change with the
              // row's data.
              currentIcon.Symbol = global::FluentIcons.Common.Symbol.Add;
              ((global::FluentIcons.Avalonia.Internals.GenericIcon)currentIcon).IconVariant = global::FluentIcons.Common.IconVariant.Regular;
              ((global::FluentIcons.Avalonia.Internals.GenericIcon)currentIcon).FontSize = 16.0;
              var iconLayout = currentIcon;
              var iconBindTarget = currentIcon;
              var iconForegroundProperty = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
              // The icon's brush comes from the nearest Button in the visual tree, which here is
              // the action button, so the icon recolours with that button's Foreground.
              var iconForegroundBinding = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().VisualAncestor(typeof(global::Avalonia.Controls.Button), 0).Property((global::Avalonia.Data.Core.IPropertyInfo)global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, new global::System.Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor?>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).Build());
              var iconForegroundContext = context;
              context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty;
              var iconForegroundValue = iconForegroundBinding.ProvideValue(iconForegroundContext!);
              context.ProvideTargetProperty = null;
              var iconForegroundSource = iconForegroundValue;
              ((global::Avalonia.AvaloniaObject)iconBindTarget).Bind(iconForegroundProperty, iconForegroundSource!);
              ((global::Avalonia.Layout.Layoutable)iconLayout).HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
              ((global::Avalonia.Layout.Layoutable)iconLayout).VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            }
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)iconNew).EndInit();
          }
          context.PopParent();
          ((global::System.ComponentModel.ISupportInitialize)actionButtonNew).EndInit();
        }
        // This final pop balances the first push, just before the root's EndInit and the return.
        context.PopParent();
        ((global::System.ComponentModel.ISupportInitialize)root).EndInit();
        // The root Grid is returned as object.
        return root;
      }

      /// <summary>
      /// Builds only an empty StackPanel. No children or bindings are added here, and each call
      /// returns a new panel.
      /// </summary>
      public static object? BuildOptionRowsPanel(IServiceProvider? e)
      {
        var context = CreateContext(e);
        context.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
        // Spacing is set at Template priority rather than as a local value, so a value set locally
        // on the panel later takes precedence. If rows from BuildOptionRow are stacked in it, each
        // gap is the 12 spacing plus the row's 8 bottom margin, 20 in all.
        var root = context.IntermediateRoot;
        ((global::System.ComponentModel.ISupportInitialize)root).BeginInit();
        ((global::Avalonia.AvaloniaObject)root).SetValue(global::Avalonia.Controls.StackPanel.SpacingProperty, 12.0, global::Avalonia.Data.BindingPriority.Template);
        ((global::System.ComponentModel.ISupportInitialize)root).EndInit();
        return root;
      }
    }
  }
}
