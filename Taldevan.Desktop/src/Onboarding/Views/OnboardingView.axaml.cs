/*
 * Makes the four integration radio buttons a wrap-around arrow-key group, where each arrow press
 * moves focus to the previous or next choice and runs that choice's command, so moving also
 * selects.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Taldevan.Desktop.Features.Onboarding.Views;

public partial class OnboardingView : UserControl
{
    public OnboardingView()
    {
        InitializeComponent();
        RegisterChoiceKeyboardNavigation(CodexChoiceRadio);
        RegisterChoiceKeyboardNavigation(CopilotChoiceRadio);
        RegisterChoiceKeyboardNavigation(OpenCodeChoiceRadio);
        RegisterChoiceKeyboardNavigation(NoIntegrationChoiceRadio);
    }

    private void RegisterChoiceKeyboardNavigation(RadioButton choice)
    {
        // Tunnel routing runs this before the button's own key handling, and handledEventsToo
        // keeps it running even if an ancestor already marked the key handled.
        choice.AddHandler(InputElement.KeyDownEvent, OnChoiceKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private void OnChoiceKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not RadioButton current || e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down))
        {
            return;
        }

        var choices = new[] { CodexChoiceRadio, CopilotChoiceRadio, OpenCodeChoiceRadio, NoIntegrationChoiceRadio };
        var index = Array.IndexOf(choices, current);
        if (index < 0)
        {
            return;
        }

        var direction = e.Key is Key.Left or Key.Up ? -1 : 1;
        // Adding Length before the modulo keeps the index non-negative: Left on the first choice
        // gives (0 - 1 + 4) % 4 = 3, the last choice.
        var next = choices[(index + direction + choices.Length) % choices.Length];
        next.Focus(NavigationMethod.Directional);
        if (next.Command?.CanExecute(next.CommandParameter) == true)
        {
            next.Command.Execute(next.CommandParameter);
        }

        // Marking the key handled stops later handlers that skip handled events from also acting
        // on this arrow.
        e.Handled = true;
    }
}
