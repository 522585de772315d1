/*
 * A user control that exposes a bindable list of wizard step items, with its visual layout built
 * from the accompanying markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using FluentIcons.Avalonia;
using System.Collections.Generic;

namespace Taldevan.Desktop.Features.Characters.Wizard.Views;

public partial class CharacterWizardStepIndicator : UserControl
{
    /// <summary>
    /// Registered as a styled property so markup can bind or style ItemsSource; it stays null until
    /// a list is supplied.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<CharacterWizardStepItemView>?> ItemsSourceProperty =
        AvaloniaProperty.Register<CharacterWizardStepIndicator, IReadOnlyList<CharacterWizardStepItemView>?>(nameof(ItemsSource));

    /// <summary>
    /// Forwards to the property system, so assignments raise the change notifications that bindings
    /// rely on.
    /// </summary>
    public IReadOnlyList<CharacterWizardStepItemView>? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public CharacterWizardStepIndicator()
    {
        // Builds the control's content from its markup, so it must run before that content is
        // used.
        InitializeComponent();
    }
}
