/*
 * Restores the character wizard's in-progress state from saved JSON values keyed by name. Every
 * key is optional, and a missing key leaves the matching state as it is. Saved answers are matched
 * by Id onto the existing questions. The few-shot question list and its selections are overwritten
 * from saved data. A saved fallback prompt result becomes an already-completed prompt task with a
 * new completion token source, so the wizard can continue without generating again. The screen is
 * restored last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

public sealed partial class CharacterWizardViewModel
{
    public void RestoreUpdateRecovery(Dictionary<string, JsonElement> inputs)
    {
        RecoveryInputValues.Restore(this, inputs, RecoveryInputs);
        if (inputs.TryGetValue("Answers", out var answers))
        {
            foreach (var answer in JsonSerializer.Deserialize<WizardRecoveryAnswer[]>(answers) ?? [])
            {
                // Answers whose Id matches no current question are dropped, and each option's
                // selection is rebuilt from the saved value list, so options not in that list end
                // up cleared.
                var question = CharacterWizardQuestions.FirstOrDefault(item => item.Id == answer.Id);
                if (question is null) continue;
                question.SliderValue = answer.SliderValue; question.HasSliderSelection = answer.HasSliderSelection;
                question.IsCompleted = answer.IsCompleted; question.IsSkipped = answer.IsSkipped;
                question.OtherText = answer.OtherText; question.FreeText = answer.FreeText;
                foreach (var option in question.Options) option.IsSelected = answer.Options.Contains(option.Value);
            }
        }
        // The index is applied before the current question and summary are refreshed, so both
        // reflect the restored answers and position.
        if (inputs.TryGetValue("QuestionIndex", out var index)) _characterWizardQuestionIndex = index.GetInt32();
        SetCurrentCharacterWizardQuestion();
        UpdateCharacterWizardSummary();
        if (inputs.TryGetValue("Route", out var route)) _characterCreationRoute = JsonSerializer.Deserialize<CharacterCreationRoute>(route);
        if (inputs.TryGetValue("VoiceBack", out var voiceBack))
            _characterWizardVoiceSelectionBackTarget = JsonSerializer.Deserialize<CharacterWizardScreen>(voiceBack);
        if (inputs.TryGetValue("FewShotQuestions", out var questions))
        {
            CharacterWizardFewShotQuestions.Clear();
            foreach (var question in JsonSerializer.Deserialize<CharacterFewShotCalibrationQuestion[]>(questions) ?? [])
                CharacterWizardFewShotQuestions.Add(question);
        }
        if (inputs.TryGetValue("FewShotAnswers", out var fewShotAnswers))
        {
            var selected = JsonSerializer.Deserialize<Characters.Models.CharacterFewShotExample[]>(fewShotAnswers) ?? [];
            // Copies only as many examples as both arrays hold: 5 saved into 3 slots keeps the
            // first 3, while 2 saved leaves later slots unchanged.
            Array.Copy(selected, _characterWizardSelectedFewShotExamples, Math.Min(selected.Length, _characterWizardSelectedFewShotExamples.Length));
        }
        if (inputs.TryGetValue("FewShotIndex", out var fewShotIndex)) _characterWizardFewShotQuestionIndex = fewShotIndex.GetInt32();
        // ElementAtOrDefault gives null instead of throwing when the index is past the end of the
        // restored list.
        SelectedCharacterWizardFewShotQuestion = CharacterWizardFewShotQuestions.ElementAtOrDefault(_characterWizardFewShotQuestionIndex);
        if (inputs.TryGetValue("Fallback", out var result))
        {
            _characterWizardPendingFallback = JsonSerializer.Deserialize<CharacterPromptBuilderResult>(result);
        }
        // Also runs when a fallback was already pending without the key. In that case the saved
        // outcome is used if present, or otherwise an outcome tagged Fallback is built.
        if (_characterWizardPendingFallback is not null)
        {
            var outcomeResult = inputs.TryGetValue("PromptOutcome", out var outcome)
                ? JsonSerializer.Deserialize<CharacterWizardSystemPromptGenerationOutcome>(outcome) : null;
            _characterWizardPendingSystemPromptTask = Task.FromResult(outcomeResult ?? new(_characterWizardPendingFallback,
                CharacterCreationGenerationResult.Fallback));
            // Because the source is linked to the shutdown token, shutdown also cancels this
            // completion's token.
            var source = CancellationTokenSource.CreateLinkedTokenSource(_shutdownToken);
            _characterWizardCompletion = new(source, source.Token);
            IsCharacterWizardSystemPromptReady = true;
        }
        if (inputs.TryGetValue("Screen", out var screen)) CharacterWizardScreen = JsonSerializer.Deserialize<CharacterWizardScreen>(screen);
        _recoveredFewShotSelection = CharacterWizardScreen == CharacterWizardScreen.FewShotCalibration;
        // Raised by hand because the index and list it depends on were changed through fields.
        OnPropertyChanged(nameof(CharacterWizardFewShotProgressText));
    }
}
