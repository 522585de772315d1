/*
 * Holds one wizard question and the user's answer state. The constructor copies the given options
 * into an observable collection. For slider questions it also builds five scale steps, valued 1 to
 * 5. The slider is stored as a double plus a flag that says whether the user has chosen a value.
 * Whenever either of these changes, the generated change hooks recompute which scale step is
 * marked selected. Flags derived from Kind tell the view which input to show and whether the
 * question may auto-advance or be skipped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using Taldevan.Desktop;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

/// <summary>
/// ウィザードの 1 問分のビュー。
/// </summary>
public sealed partial class CharacterWizardQuestionView : ObservableObject
{
    public CharacterWizardQuestionView(
        string id,
        string section,
        string title,
        CharacterWizardQuestionKind kind,
        IEnumerable<CharacterWizardOptionView> options,
        string help = "",
        string placeholder = "",
        string leftLabel = "",
        string rightLabel = "",
        string? dependsOnQuestionId = null,
        string? dependsOnValue = null)
    {
        Id = id;
        Section = section;
        Title = title;
        Kind = kind;
        Help = help;
        Placeholder = placeholder;
        LeftLabel = leftLabel;
        RightLabel = rightLabel;
        DependsOnQuestionId = dependsOnQuestionId;
        DependsOnValue = dependsOnValue;

        // The sequence is enumerated once here. Options holds whatever it yielded at construction.
        foreach (var option in options)
        {
            Options.Add(option);
        }

        // Only slider questions get scale steps. For every other kind, ScaleSteps stays empty.
        if (Kind is CharacterWizardQuestionKind.Slider)
        {
            for (var scaleValue = 1; scaleValue <= 5; scaleValue++)
            {
                ScaleSteps.Add(new CharacterWizardScaleStepView(scaleValue));
            }

            // HasSliderSelection is still false at this point, so this leaves all five steps
            // unselected.
            SyncScaleSteps();
        }
    }

    public string Id { get; }

    public string Section { get; }

    public string Title { get; }

    public string Help { get; }

    public string Placeholder { get; }

    public string LeftLabel { get; }

    public string RightLabel { get; }

    public string? DependsOnQuestionId { get; }

    public string? DependsOnValue { get; }

    public CharacterWizardQuestionKind Kind { get; }

    public bool IsSingleChoice => Kind is CharacterWizardQuestionKind.Single;

    public bool IsMultiChoice => Kind is CharacterWizardQuestionKind.Multi;

    public bool IsSlider => Kind is CharacterWizardQuestionKind.Slider;

    /// <summary>
    /// Single-choice and slider answers can move on as soon as one value is picked. Multi-choice
    /// and free-text questions cannot.
    /// </summary>
    public bool IsAutoAdvanceChoice => Kind is CharacterWizardQuestionKind.Single or CharacterWizardQuestionKind.Slider;

    public bool IsFreeText => Kind is CharacterWizardQuestionKind.FreeText;

    /// <summary>
    /// Single-choice questions are left out of this list, so they are the one shown kind that
    /// cannot be skipped.
    /// </summary>
    public bool IsSkippable => Kind is CharacterWizardQuestionKind.Multi or CharacterWizardQuestionKind.Slider or CharacterWizardQuestionKind.FreeText;

    public bool HasHelp => !string.IsNullOrWhiteSpace(Help);

    public ObservableCollection<CharacterWizardOptionView> Options { get; } = [];

    public ObservableCollection<CharacterWizardScaleStepView> ScaleSteps { get; } = [];

    /// <summary>
    /// The default of 3 is the middle of the 1–5 scale. It does not count as an answer until
    /// HasSliderSelection becomes true.
    /// </summary>
    [ObservableProperty]
    private double _sliderValue = 3d;

    [ObservableProperty]
    private bool _hasSliderSelection;

    [ObservableProperty]
    private bool _isCompleted;

    [ObservableProperty]
    private bool _isSkipped;

    [ObservableProperty]
    private string _otherText = string.Empty;

    [ObservableProperty]
    private string _freeText = string.Empty;

    private void SyncScaleSteps()
    {
        // Example: 3.6 rounds to 4, so step 4 is selected. 0.2 rounds to 0, which is clamped to 1.
        // Math.Round rounds halves to even by default, so 2.5 gives 2.
        var selectedValue = Math.Clamp((int)Math.Round(SliderValue), 1, 5);
        foreach (var step in ScaleSteps)
        {
            // While HasSliderSelection is false, every step is cleared even though SliderValue
            // still holds a number.
            step.IsSelected = HasSliderSelection && step.Value == selectedValue;
        }
    }

    /// <summary>
    /// The selected step depends on the slider value, so every value change resyncs the steps.
    /// </summary>
    partial void OnSliderValueChanged(double value)
    {
        SyncScaleSteps();
    }

    /// <summary>
    /// Setting or clearing the selection flag must also resync, or the steps would keep a stale
    /// highlight.
    /// </summary>
    partial void OnHasSliderSelectionChanged(bool value)
    {
        SyncScaleSteps();
    }
}
