/*
 * Tests the onboarding settings store and the character wizard's catalog, slider, option-conflict,
 * prompt-example and step-row rules. Each test instance gets its own temp folder named with a
 * fresh GUID, which Dispose removes recursively. Because xUnit creates one instance per test,
 * stores in different tests never share files. The store tests write state to a real file and
 * reopen it with a new store. The wizard tests call the static factories and rules, or build
 * single views and assert on their derived flags.
 */
using System.Collections.ObjectModel;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using Taldevan.Desktop.Features.Onboarding.Models;
using Taldevan.Desktop.Features.Onboarding.Services;

namespace Taldevan.Tests.Wizard;

public sealed class OnboardingAndWizardTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "wizard-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // The guard covers tests that never create the folder, such as the pure wizard tests.
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    [Fact]
    public async Task Onboarding_acknowledgement_survives_a_restart()
    {
        // The Settings subfolder does not exist yet, so the first load reads a missing file and
        // the save must succeed without the folder.
        var path = Path.Combine(_directory, "Settings", "onboarding.json");
        var store = new OnboardingSettingsStore(path);
        Assert.False((await store.LoadAsync(CancellationToken.None)).IsAcknowledgedForCurrentRevision);

        await store.SaveAsync(new OnboardingSettingsState(OnboardingSettingsState.CurrentRevision, OnboardingAcknowledgement.Skipped, DateTimeOffset.UnixEpoch), CancellationToken.None);

        // A new store instance proves the state came from disk rather than memory. No *.tmp file
        // may remain beside it afterwards.
        var loaded = await new OnboardingSettingsStore(path).LoadAsync(CancellationToken.None);
        Assert.True(loaded.IsAcknowledgedForCurrentRevision);
        Assert.Equal(OnboardingAcknowledgement.Skipped, loaded.Acknowledgement);
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*.tmp"));
    }

    [Fact]
    public async Task Onboarding_shows_again_for_a_broken_file_or_an_older_revision()
    {
        Directory.CreateDirectory(_directory);
        var broken = Path.Combine(_directory, "broken.json");
        await File.WriteAllTextAsync(broken, "{ not json");
        // Unparsable JSON counts as not acknowledged, so onboarding shows again instead of
        // failing.
        Assert.False((await new OnboardingSettingsStore(broken).LoadAsync(CancellationToken.None)).IsAcknowledgedForCurrentRevision);

        // Revision 0 is older than the current revision, so even a Completed acknowledgement does
        // not count.
        Assert.False(new OnboardingSettingsState(0, OnboardingAcknowledgement.Completed, DateTimeOffset.UnixEpoch).IsAcknowledgedForCurrentRevision);
    }

    [Fact]
    public void Wizard_catalog_builds_the_question_path_with_its_world_dependent_questions()
    {
        var start = new ObservableCollection<CharacterWizardOptionView>();
        var presets = new ObservableCollection<CharacterWizardPresetView>();
        var questions = new ObservableCollection<CharacterWizardQuestionView>();

        CharacterWizardCatalogFactory.Populate(start, presets, questions);

        Assert.Equal(["preset", "questions"], start.Select(option => option.Value));
        Assert.NotEmpty(presets);
        var race = questions.Single(question => question.Id == "race");
        // Race is asked only when world is fantasy, and its "other" option needs free-text input.
        Assert.Equal(("world", "fantasy"), (race.DependsOnQuestionId, race.DependsOnValue));
        Assert.True(race.Options.Single(option => option.Value == "other").RequiresTextInput);
        var distance = questions.Single(question => question.Id == "distance");
        // The distance scale runs from polite and distant to close and familiar in five steps,
        // with none selected before an answer.
        Assert.Equal(("丁寧・よそよそしい", "近い・馴れ馴れしい"), (distance.LeftLabel, distance.RightLabel));
        Assert.Equal(5, distance.ScaleSteps.Count);
        Assert.DoesNotContain(distance.ScaleSteps, step => step.IsSelected);
        Assert.True(questions.Single(question => question.Id == "ng").HasHelp);
        // speech_habit shows example phrases as its placeholder.
        Assert.Equal("例: 「なるほど」「了解」「ふふっ」", questions.Single(question => question.Id == "speech_habit").Placeholder);
    }

    [Fact]
    public void Wizard_slider_marks_the_rounded_step_once_answered()
    {
        var question = new CharacterWizardQuestionView("formality", "話し方", "?", CharacterWizardQuestionKind.Slider, []);

        // A value of 4.6 selects no step until HasSliderSelection is set; after that it rounds to
        // 5.
        question.SliderValue = 4.6;
        Assert.DoesNotContain(question.ScaleSteps, step => step.IsSelected);

        question.HasSliderSelection = true;
        Assert.Equal(5, question.ScaleSteps.Single(step => step.IsSelected).Value);
        question.SliderValue = 2.5;
        // A value of 2.5 gives 2, not 3, so a half rounds to the even step.
        Assert.Equal(2, question.ScaleSteps.Single(step => step.IsSelected).Value);
        Assert.True(question.IsSkippable);
    }

    [Fact]
    public void Wizard_ng_choices_report_their_contradicting_partner()
    {
        // Under ng, no_polite and no_casual contradict each other. An unrelated value, or the same
        // value under a different question id, has no conflicts.
        Assert.Equal(["no_casual"], CharacterWizardOptionRules.GetConflictingValues("ng", "no_polite"));
        Assert.Empty(CharacterWizardOptionRules.GetConflictingValues("ng", "no_emoji"));
        Assert.Empty(CharacterWizardOptionRules.GetConflictingValues("position", "no_polite"));
    }

    [Fact]
    public void Wizard_prompt_examples_follow_the_formality_and_the_chosen_address()
    {
        // Formality 1 with the name address gives polite replies that include the name, and the
        // secretary position opens the third reply. Formality 4.5 with kimi gives casual openings,
        // and the unknown position gets a partner-themed line.
        var polite = CharacterWizardPromptRules.BuildConversationExamples("name", "  ユウ ", 1, "secretary", null);
        var casual = CharacterWizardPromptRules.BuildConversationExamples("kimi", null, 4.5, "unknown", null);

        Assert.Equal(3, polite.Count);
        Assert.StartsWith("こんにちは", polite[0].Reply);
        Assert.Contains("ユウ", polite[0].Reply);
        Assert.StartsWith("秘書として", polite[2].Reply);
        Assert.StartsWith("やあ", casual[0].Reply);
        Assert.StartsWith("相棒なんだから", casual[2].Reply);
        // A blank name makes the label fall back to the generic "name or honorific" text.
        Assert.Equal("相手の名前や敬称", CharacterWizardPromptRules.ResolveSecondPersonLabel("name", " "));
    }

    [Fact]
    public void Wizard_step_row_shows_a_check_only_on_finished_inactive_steps()
    {
        // The active step shows its number even when it is done.
        var step = new CharacterWizardStepItemView(2, "性格", isActive: true, isDone: true);
        Assert.True(step.IsNumberVisible);
        Assert.False(step.IsCheckVisible);

        // Once inactive, a finished step swaps the number for a check and uses hint typography.
        step.IsActive = false;
        Assert.False(step.IsNumberVisible);
        Assert.True(step.IsCheckVisible);
        Assert.True(step.UsesHintTypography);
    }
}
