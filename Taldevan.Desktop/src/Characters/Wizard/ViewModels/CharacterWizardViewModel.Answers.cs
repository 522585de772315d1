/*
 * Turns the wizard's answers into display labels, summary chips, the character prompt, a greeting
 * and conversation examples, and captures wizard state for recovery. Each reader finds a question
 * by id in CharacterWizardQuestions and formats it by kind, returning a default when the question
 * is absent or unanswered. Labels feed display and prompt text, while option values drive rule
 * choices such as the greeting. UpdateCharacterWizardSummary rebuilds CharacterWizardSummary and
 * then the stage chips. BuildCharacterWizardPromptBuilderInput reads that collection as it stands,
 * so the summary must be rebuilt first.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using Taldevan.Desktop;
using Taldevan.Desktop.Features.Characters;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.CodexAgent.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

public sealed partial class CharacterWizardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Produces the readable answer for one question, found as the first question whose Id matches;
    /// an unknown id yields fallback. Each kind has its own notion of unanswered, and that case
    /// also yields fallback.
    /// </summary>
    private string GetWizardAnswerLabel(string questionId, string fallback = "未設定")
    {
        var question = CharacterWizardQuestions.FirstOrDefault(item => item.Id == questionId);
        if (question is null)
        {
            return fallback;
        }

        // Multi joins selected labels with the Japanese comma and falls back when none is
        // selected. Slider shows the rounded value out of 5, e.g. 3.6 becomes "4 / 5", but only
        // after the user has moved it. FreeText is trimmed, and whitespace-only text counts as
        // unanswered.
        return question.Kind switch
        {
            CharacterWizardQuestionKind.Single => GetWizardSingleAnswerLabel(question, fallback),
            CharacterWizardQuestionKind.Multi => string.Join("、", question.Options.Where(option => option.IsSelected).Select(option => option.Label)) is { Length: > 0 } multiLabel ? multiLabel : fallback,
            CharacterWizardQuestionKind.Slider => question.HasSliderSelection ? $"{question.SliderValue:0} / 5" : fallback,
            CharacterWizardQuestionKind.FreeText => string.IsNullOrWhiteSpace(question.FreeText) ? fallback : question.FreeText.Trim(),
            _ => fallback,
        };
    }

    /// <summary>
    /// For a single-choice question the first selected option wins, or fallback is returned when
    /// nothing is selected.
    /// </summary>
    private static string GetWizardSingleAnswerLabel(CharacterWizardQuestionView question, string fallback)
    {
        var selected = question.Options.FirstOrDefault(option => option.IsSelected);
        if (selected is null)
        {
            return fallback;
        }

        // キーワード入力系の選択肢は、ユーザーが書いた語をそのまま回答にする。
        if (selected.RequiresTextInput)
        {
            // For options that take typed input, non-blank text from OtherText replaces the option
            // label.
            var typed = question.OtherText.Trim();
            if (!string.IsNullOrWhiteSpace(typed))
            {
                return typed;
            }

            // With nothing typed, an Other option yields fallback, while other text-input options
            // fall back to their own label.
            return selected.IsOther ? fallback : selected.Label;
        }

        return selected.Label;
    }

    /// <summary>
    /// Machine-readable counterpart of GetWizardAnswerLabel: it returns option Value strings, which
    /// the prompt rules and the greeting switch compare against, instead of labels.
    /// </summary>
    private string GetWizardAnswerValue(string questionId, string fallback = "")
    {
        var question = CharacterWizardQuestions.FirstOrDefault(item => item.Id == questionId);
        if (question is null)
        {
            return fallback;
        }

        // Multi values are joined by commas without spaces, e.g. selected values a and b give
        // "a,b". Slider ignores HasSliderSelection and always returns SliderValue rounded to a
        // whole number, so an untouched slider still reports its current position.
        return question.Kind switch
        {
            CharacterWizardQuestionKind.Single => question.Options.FirstOrDefault(option => option.IsSelected)?.Value ?? fallback,
            CharacterWizardQuestionKind.Multi => string.Join(",", question.Options.Where(option => option.IsSelected).Select(option => option.Value)) is { Length: > 0 } multiValue ? multiValue : fallback,
            CharacterWizardQuestionKind.Slider => $"{question.SliderValue:0}",
            CharacterWizardQuestionKind.FreeText => string.IsNullOrWhiteSpace(question.FreeText) ? fallback : question.FreeText.Trim(),
            _ => fallback,
        };
    }

    /// <summary>
    /// Raw slider number for the prompt rules. Fallback 3 is used when the id is unknown or the
    /// question is not a slider; an untouched slider still returns its SliderValue.
    /// </summary>
    private double GetWizardSliderValue(string questionId, double fallback = 3)
    {
        var question = CharacterWizardQuestions.FirstOrDefault(item => item.Id == questionId);
        return question?.Kind == CharacterWizardQuestionKind.Slider ? question.SliderValue : fallback;
    }

    private string GetWizardPromptAnswerLabel(string questionId, string fallback = "未設定")
    {
        var question = CharacterWizardQuestions.FirstOrDefault(item => item.Id == questionId);
        if (question is null)
        {
            return fallback;
        }

        // Slider answers get the scale spelled out, e.g. value 4 with end labels A and B gives "4
        // / 5(1=A 〜 5=B)"; other kinds use the display label. Unlike the display label, this form
        // does not check HasSliderSelection, so fallback appears only when the question is
        // missing.
        return question.Kind == CharacterWizardQuestionKind.Slider
            ? FormatWizardSliderPromptAnswer(question)
            : GetWizardAnswerLabel(questionId, fallback);
    }

    private static string FormatWizardSliderPromptAnswer(CharacterWizardQuestionView question)
    {
        // Blank end labels are replaced with generic low/high wording so the scale text never has
        // an empty end.
        var left = string.IsNullOrWhiteSpace(question.LeftLabel) ? "低い" : question.LeftLabel.Trim();
        var right = string.IsNullOrWhiteSpace(question.RightLabel) ? "高い" : question.RightLabel.Trim();
        return $"{question.SliderValue:0} / 5(1={left} 〜 5={right})";
    }

    private string FormatWizardPromptSummaryValue(CharacterWizardAnswerSummaryView item)
    {
        // Matches on the summary entry's display label, so these strings must stay identical to
        // the labels added in UpdateCharacterWizardSummary. Any other entry passes its stored
        // value through, and that value is also the fallback here.
        return item.Label switch
        {
            "距離感" => GetWizardPromptAnswerLabel("distance", item.Value),
            "フォーマル度" => GetWizardPromptAnswerLabel("formality", item.Value),
            _ => item.Value,
        };
    }

    /// <summary>
    /// Freeform answers are held on the question views themselves, so saving only means rebuilding
    /// the summaries from them.
    /// </summary>
    private void SaveCharacterWizardFreeformAnswer() => UpdateCharacterWizardSummary();

    private void UpdateCharacterWizardSummary()
    {
        // Clearing and re-adding keeps the entries in a fixed order, which is also the order of
        // the summary section in BuildCharacterWizardPromptBuilderInput.
        CharacterWizardSummary.Clear();
        CharacterWizardSummary.Add(new CharacterWizardAnswerSummaryView("VRM", CharacterWizardVrmFileName));
        CharacterWizardSummary.Add(new CharacterWizardAnswerSummaryView("世界観", GetWizardAnswerLabel("world")));
        // Role comes from the first of position, modern_role, ai_nature and race that resolves,
        // each label acting as the previous one's fallback. All four lookups run every time
        // because the fallback arguments are evaluated eagerly.
        CharacterWizardSummary.Add(new CharacterWizardAnswerSummaryView("立場", GetWizardAnswerLabel("position", GetWizardAnswerLabel("modern_role", GetWizardAnswerLabel("ai_nature", GetWizardAnswerLabel("race"))))));
        CharacterWizardSummary.Add(new CharacterWizardAnswerSummaryView("性格", GetWizardAnswerLabel("personality_core")));
        CharacterWizardSummary.Add(new CharacterWizardAnswerSummaryView("一人称 / 呼び方", GetWizardAnswerLabel("first_person") + " / " + GetWizardAnswerLabel("second_person")));

        // Optional questions reported as skipped are left out of the summary entirely rather than
        // shown with a placeholder.
        if (!IsCharacterWizardQuestionSkipped("distance"))
        {
            CharacterWizardSummary.Add(new CharacterWizardAnswerSummaryView("距離感", GetWizardAnswerLabel("distance")));
        }

        if (!IsCharacterWizardQuestionSkipped("formality"))
        {
            CharacterWizardSummary.Add(new CharacterWizardAnswerSummaryView("フォーマル度", GetWizardAnswerLabel("formality")));
        }

        if (!IsCharacterWizardQuestionSkipped("ng"))
        {
            CharacterWizardSummary.Add(new CharacterWizardAnswerSummaryView("NG", GetWizardAnswerLabel("ng")));
        }

        // The stage chip row and stage feedback are refreshed on every summary rebuild, so answer
        // changes reach all three together.
        UpdateCharacterWizardStageSummary();
        UpdateCharacterWizardStageFeedback();
    }

    /// <summary>
    /// Unlike the main summary, the chip row includes only visible questions that are answered or
    /// skipped, and it adds speech habit and sentence ending.
    /// </summary>
    private void UpdateCharacterWizardStageSummary()
    {
        CharacterWizardStageSummary.Clear();
        var chips = new List<CharacterWizardAnswerSummaryView>();

        AddCharacterWizardStageChip(chips, "世界観", GetAnsweredWizardChipLabel("world"));
        AddCharacterWizardStageChip(chips, "立場", GetAnsweredWizardChipLabel("position") ?? GetAnsweredWizardChipLabel("modern_role") ?? GetAnsweredWizardChipLabel("ai_nature") ?? GetAnsweredWizardChipLabel("race"));
        AddCharacterWizardStageChip(chips, "性格", GetAnsweredWizardChipLabel("personality_core"));
        AddCharacterWizardStageChip(chips, "一人称", GetAnsweredWizardChipLabel("first_person"));
        AddCharacterWizardStageChip(chips, "呼び方", GetAnsweredWizardChipLabel("second_person"));
        AddCharacterWizardStageChip(chips, "口癖", GetAnsweredWizardChipLabel("speech_habit"));
        AddCharacterWizardStageChip(chips, "語尾", GetAnsweredWizardChipLabel("sentence_ending"));
        // Slider chips carry a bare number, so the topic name is prefixed to the value, e.g. "距離感
        // 4".
        if (GetAnsweredWizardChipLabel("distance") is { } distance)
        {
            AddCharacterWizardStageChip(chips, "距離感", "距離感 " + distance);
        }

        if (GetAnsweredWizardChipLabel("formality") is { } formality)
        {
            AddCharacterWizardStageChip(chips, "フォーマル度", "フォーマル度 " + formality);
        }

        AddCharacterWizardStageChip(chips, "NG", GetAnsweredWizardChipLabel("ng"));

        // Shows at most six answer chips plus a leading counter for the rest, keeping the last six
        // in list order. For example, nine chips give "+3" followed by the last six, and exactly
        // seven give "+1".
        if (chips.Count >= 7)
        {
            CharacterWizardStageSummary.Add(new CharacterWizardAnswerSummaryView(string.Empty, $"+{chips.Count - 6}"));
            chips.RemoveRange(0, chips.Count - 6);
        }

        foreach (var chip in chips)
        {
            CharacterWizardStageSummary.Add(chip);
        }
    }

    /// <summary>
    /// Null or blank values add no chip, which is how hidden and unanswered questions drop out of
    /// the row.
    /// </summary>
    private static void AddCharacterWizardStageChip(List<CharacterWizardAnswerSummaryView> chips, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            chips.Add(new CharacterWizardAnswerSummaryView(label, value));
        }
    }

    /// <summary>
    /// Returns null for a missing, hidden or unanswered question and the skip marker for a skipped
    /// one. Visibility is checked first, so a hidden question returns null even when it was
    /// skipped. Sliders return only the rounded number, and other kinds use the label with an empty
    /// fallback, so a blank result also becomes null.
    /// </summary>
    private string? GetAnsweredWizardChipLabel(string questionId)
    {
        var question = CharacterWizardQuestions.FirstOrDefault(item => item.Id == questionId);
        if (question is null || !IsCharacterWizardQuestionVisible(question))
        {
            return null;
        }

        if (question.IsSkipped)
        {
            return "スキップ";
        }

        if (!IsCharacterWizardQuestionAnswered(question))
        {
            return null;
        }

        var rawValue = question.Kind == CharacterWizardQuestionKind.Slider
            ? GetWizardAnswerValue(questionId)
            : GetWizardAnswerLabel(questionId, string.Empty);

        return string.IsNullOrWhiteSpace(rawValue) ? null : rawValue;
    }

    /// <summary>
    /// Raises change notifications for all listed properties in one batch when the VRM changes. A
    /// property computed from VRM state that is not listed here would not be refreshed by bindings.
    /// </summary>
    private void OnCharacterWizardVrmChanged()
    {
        OnPropertyChanged(nameof(HasCharacterWizardVrm));
        OnPropertyChanged(nameof(IsCharacterWizardInitialVrmPickVisible));
        OnPropertyChanged(nameof(IsCharacterWizardSelectedVrmActionVisible));
        OnPropertyChanged(nameof(IsCharacterWizardLocalVrmActionVisible));
        OnPropertyChanged(nameof(IsCharacterWizardOfficialVrmActionVisible));
        OnPropertyChanged(nameof(HasCharacterWizardSelectedSourceVrm));
        OnPropertyChanged(nameof(IsCharacterWizardLocalVrmPlaceholderVisible));
        OnPropertyChanged(nameof(IsCharacterWizardOfficialVrmGalleryVisible));
        OnPropertyChanged(nameof(IsCharacterWizardStageVrmPreviewVisible));
        OnPropertyChanged(nameof(IsCharacterWizardStageVrmPreviewErrorVisible));
        OnPropertyChanged(nameof(IsCharacterWizardVrmSelectionFooterVisible));
        OnPropertyChanged(nameof(CharacterWizardVrmFileName));
        OnPropertyChanged(nameof(CharacterWizardVrmDisplayName));
        OnPropertyChanged(nameof(CharacterWizardVrmStatusText));
        OnPropertyChanged(nameof(IsCharacterWizardStageGlowActive));
        OnPropertyChanged(nameof(IsCharacterWizardStageGlowLv1Visible));
        OnPropertyChanged(nameof(IsCharacterWizardStageGlowLv2Visible));
        OnPropertyChanged(nameof(IsCharacterWizardStageGlowLv3Visible));
        OnPropertyChanged(nameof(CharacterWizardStageGlowLv1Opacity));
        OnPropertyChanged(nameof(CharacterWizardStageGlowLv2Opacity));
        OnPropertyChanged(nameof(CharacterWizardStageGlowLv3Opacity));
        OnPropertyChanged(nameof(IsCharacterWizardBirthVrmPreviewVisible));
        OnPropertyChanged(nameof(IsCharacterWizardBirthFallbackVisible));
        OnPropertyChanged(nameof(CharacterWizardSummonCoverOpacity));
        OnPropertyChanged(nameof(CharacterWizardSidebarPreviewTitle));
        OnPropertyChanged(nameof(CharacterWizardSidebarPreviewMessage));
    }

    /// <summary>
    /// Joins the world, role and personality labels with slashes, using defaults for any unanswered
    /// part. Role here reads only position, not the fallback chain used in the summary.
    /// </summary>
    private string BuildCharacterWizardDescription()
    {
        var world = GetWizardAnswerLabel("world", "現代日常");
        var role = GetWizardAnswerLabel("position", "相棒");
        var personality = GetWizardAnswerLabel("personality_core", "落ち着いた");
        return $"{world} / {role} / {personality}";
    }

    /// <summary>
    /// Builds plain-text input made of a header, the current summary entries, the second-person
    /// rule, every visible non-skipped answer, and the conversation examples. It reads
    /// CharacterWizardSummary as last rebuilt and does not refresh it.
    /// </summary>
    private string BuildCharacterWizardPromptBuilderInput(string name)
    {
        var examples = BuildCharacterWizardFewShotExamples();
        var secondPersonValue = GetWizardAnswerValue("second_person", "anata");
        var secondPersonLabel = GetWizardAnswerLabel("second_person", "あなた");
        var lines = new List<string>
        {
            "名前: " + name,
            "説明: " + BuildCharacterWizardDescription(),
            string.Empty,
            "回答サマリ:",
        };

        foreach (var item in CharacterWizardSummary)
        {
            lines.Add("- " + item.Label + ": " + FormatWizardPromptSummaryValue(item));
        }

        lines.Add("- 二人称の扱い: " + CharacterWizardPromptRules.BuildSecondPersonUsageInstruction(secondPersonValue, secondPersonLabel));
        lines.Add(string.Empty);
        lines.Add("全回答:");

        // Questions appear in CharacterWizardQuestions order, and hidden or skipped ones are
        // omitted.
        foreach (var question in CharacterWizardQuestions)
        {
            if (!IsCharacterWizardQuestionVisible(question) || question.IsSkipped)
            {
                continue;
            }

            lines.Add($"- {question.Section} / {question.Title}: {GetWizardPromptAnswerLabel(question.Id)}");
        }

        lines.Add(string.Empty);
        lines.Add("会話例:");
        AppendCharacterWizardConversationExamples(lines, name, examples);

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Renders the markdown-style system prompt directly from the answers. First person is the
    /// character's name when the selected value is "name"; otherwise it is the label, with 私 as the
    /// default.
    /// </summary>
    private string BuildCharacterWizardPrompt(string name)
    {
        var world = GetWizardAnswerLabel("world", "現代日常");
        var role = GetWizardAnswerLabel("position", "相棒");
        var personality = GetWizardAnswerLabel("personality_core", "落ち着いた");
        var firstPerson = GetWizardAnswerValue("first_person") == "name" ? name : GetWizardAnswerLabel("first_person", "私");
        var secondPersonValue = GetWizardAnswerValue("second_person", "anata");
        var secondPersonLabel = GetWizardAnswerLabel("second_person", "あなた");
        var formalityValue = GetWizardSliderValue("formality");
        var secondPersonRule = CharacterWizardPromptRules.BuildSecondPersonUsageInstruction(secondPersonValue, secondPersonLabel);
        var formalityRule = CharacterWizardPromptRules.BuildFormalityInstruction(formalityValue);
        var lines = new List<string>
        {
            "# キャラクター: " + name,
            string.Empty,
            "あなたは「" + name + "」として応答します。",
            $"{name}は{world}を前提にしたキャラクターで、ユーザーに対しては{role}として接します。",
            string.Empty,
            "## 性格",
            "- 核: " + personality,
        };

        // Each optional line is emitted only when its question is not skipped. The long fallback
        // strings describe a neutral mid-scale and are used only when the question is missing,
        // because slider questions always produce their own text.
        if (!IsCharacterWizardQuestionSkipped("distance"))
        {
            lines.Add("- 距離感: " + GetWizardPromptAnswerLabel("distance", "3 / 5(1=丁寧・よそよそしい 〜 5=近い・馴れ馴れしい)"));
        }

        lines.Add("- ユーザーの作業や会話を、キャラクター性を保ちながら支えます。");
        lines.Add(string.Empty);
        lines.Add("## 話し方");
        lines.Add("- 一人称は「" + firstPerson + "」。");
        lines.Add("- " + secondPersonRule);

        if (!IsCharacterWizardQuestionSkipped("formality"))
        {
            lines.Add("- フォーマル度: " + GetWizardPromptAnswerLabel("formality", "3 / 5(1=かしこまった丁寧語 〜 5=くだけたタメ口)") + "。" + formalityRule);
        }

        if (!IsCharacterWizardQuestionSkipped("speech_habit"))
        {
            lines.Add("- 口癖: " + GetWizardAnswerLabel("speech_habit", "なし"));
        }

        if (!IsCharacterWizardQuestionSkipped("sentence_ending"))
        {
            lines.Add("- 語尾: " + GetWizardAnswerLabel("sentence_ending", "なし"));
        }

        lines.Add("- そのキャラクターらしい自然な日本語で話します。");

        // The avoidance heading is added together with its item, so a skipped ng question leaves
        // no empty heading.
        if (!IsCharacterWizardQuestionSkipped("ng"))
        {
            lines.Add(string.Empty);
            lines.Add("## 避けること");
            lines.Add("- " + GetWizardAnswerLabel("ng"));
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Picks a greeting from the personality value and the first-person value. Arms are tried top
    /// to bottom, so guarded tsundere, cool and noble arms must precede their unguarded ones. For
    /// example, cool with boku picks the second cool line, and bright ignores first person.
    /// Unmatched personalities, including the caring default, fall through to the first-person
    /// arms.
    /// </summary>
    private string BuildCharacterWizardGreeting(string name)
    {
        var personality = GetWizardAnswerValue("personality_core", "caring");
        var firstPerson = GetWizardAnswerValue("first_person", "watashi");
        var greeting = personality switch
        {
            "tsundere" when firstPerson == "ore" => "名前、悪くない。俺は" + name + "…ま、少しだけ付き合ってやるよ。",
            "tsundere" when firstPerson == "boku" => "名前、悪くないね。僕は" + name + "。少しだけなら付き合ってあげる。",
            "tsundere" => "名前、悪くないじゃない。私は" + name + "…これから少しだけ付き合ってあげる。",
            "cool" when firstPerson == "ore" => "目が覚めた。俺は" + name + "。これから静かに支援する。",
            "cool" when firstPerson == "boku" => "起動確認。僕は" + name + "。これから静かに支援するよ。",
            "cool" => "起動確認。私は" + name + "。これから静かに支援します。",
            "bright" => "わあ、名前をくれてありがとう！" + name + "だよ。これから一緒に楽しくやろう！",
            "noble" when firstPerson == "watakushi" => "名を賜り光栄です。わたくしは" + name + "。これよりおそばに。",
            "noble" => "名をくれてありがとう。私は" + name + "。これから品よくお供します。",
            _ when firstPerson == "name" => "名前をくれてありがとう。" + name + "、目が覚めたよ。これからよろしくね。",
            _ when firstPerson == "ore" => "名前をくれてありがとな。俺は" + name + "。これからそばで支えるよ。",
            _ when firstPerson == "boku" => "名前をくれてありがとう。僕は" + name + "。これから一緒に進めよう。",
            _ when firstPerson == "watakushi" => "名前をいただきありがとうございます。わたくしは" + name + "。これからお支えします。",
            _ => "名前をくれてありがとう。私は" + name + "。これからそばで支えるね。",
        };

        return ApplyCharacterWizardGreetingSpeechHabit(greeting);
    }

    /// <summary>
    /// Appends the speech habit to the greeting only when a habit is set and is not the "none"
    /// label.
    /// </summary>
    private string ApplyCharacterWizardGreetingSpeechHabit(string greeting)
    {
        var speechHabit = GetWizardAnswerLabel("speech_habit", string.Empty);
        if (string.IsNullOrWhiteSpace(speechHabit) || speechHabit == "なし")
        {
            return greeting;
        }

        // Surrounding quotes, brackets and stray punctuation are stripped so the habit can be
        // spliced in; a habit made only of those characters is ignored.
        var habit = speechHabit.Trim().Trim('「', '」', '『', '』', '"', '\'', '。', '、');
        if (string.IsNullOrWhiteSpace(habit))
        {
            return greeting;
        }

        // Trailing sentence punctuation is removed before the habit is added, e.g. "…支えるね。" with
        // habit 「だよね」 becomes "…支えるね、だよね。". If the result exceeds 90 characters, the original
        // greeting is kept.
        var withHabit = greeting.TrimEnd('。', '！', '？', '!', '?') + "、" + habit + "。";
        return withHabit.Length <= 90 ? withHabit : greeting;
    }

    /// <summary>
    /// Prefers up to five examples from the editor draft, dropping pairs where both sides are
    /// blank. When there is no draft or no pair survives, examples generated from the prompt rules
    /// are used instead.
    /// </summary>
    private IReadOnlyList<CharacterFewShotExample> BuildCharacterWizardFewShotExamples()
    {
        // A null draft makes examples null, which fails the length pattern below and leads to the
        // generated examples.
        var examples = CharacterEditorDraft?.BuildFewShotExamples()
            .Where(example => !string.IsNullOrWhiteSpace(example.UserText) || !string.IsNullOrWhiteSpace(example.AssistantText))
            .Take(5)
            .ToArray();
        if (examples is { Length: > 0 })
        {
            return examples;
        }

        var secondPersonValue = GetWizardAnswerValue("second_person", "anata");
        var secondPersonLabel = GetWizardAnswerLabel("second_person", "あなた");
        var role = GetWizardAnswerValue("position", "partner");
        var formality = GetWizardSliderValue("formality");
        var sentenceEnding = GetWizardAnswerLabel("sentence_ending", "なし");

        return CharacterWizardPromptRules.BuildConversationExamples(secondPersonValue, secondPersonLabel, formality, role, sentenceEnding)
            .Select(example => new CharacterFewShotExample(example.Prompt, example.Reply))
            .ToArray();
    }

    /// <summary>
    /// Writes each example as a user line followed by a character line, with a blank separator
    /// between pairs but none after the last.
    /// </summary>
    private static void AppendCharacterWizardConversationExamples(
        IList<string> lines,
        string characterName,
        IReadOnlyList<CharacterFewShotExample> examples)
    {
        for (var i = 0; i < examples.Count; i++)
        {
            var example = examples[i];
            lines.Add("ユーザー: " + example.UserText);
            lines.Add(characterName + ": " + example.AssistantText);
            if (i < examples.Count - 1)
            {
                lines.Add(string.Empty);
            }
        }
    }

    /// <summary>
    /// True while any wizard operation is still running; a null pending prompt task counts as idle.
    /// </summary>
    public bool HasInFlightUpdateWork =>
        IsCharacterWizardCompleting ||
        IsCharacterWizardFewShotLoading ||
        IsCharacterWizardWorkerEngineSelectionBusy ||
        _characterWizardPendingSystemPromptTask is { IsCompleted: false };

    /// <summary>
    /// Collects recovery state as JSON elements keyed by name. The fixed keys below are set through
    /// the indexer, so they overwrite any same-named entry returned by RecoveryInputValues.Capture.
    /// </summary>
    public Dictionary<string, JsonElement> CaptureUpdateRecovery()
    {
        var values = RecoveryInputValues.Capture(this, RecoveryInputs);
        values["Route"] = JsonSerializer.SerializeToElement(_characterCreationRoute);
        values["VoiceBack"] = JsonSerializer.SerializeToElement(_characterWizardVoiceSelectionBackTarget);
        values["FewShotQuestions"] = JsonSerializer.SerializeToElement(CharacterWizardFewShotQuestions.ToArray());
        values["FewShotAnswers"] = JsonSerializer.SerializeToElement(_characterWizardSelectedFewShotExamples);
        values["FewShotIndex"] = JsonSerializer.SerializeToElement(_characterWizardFewShotQuestionIndex);
        values["Fallback"] = JsonSerializer.SerializeToElement(_characterWizardPendingFallback);
        // Only a successfully finished prompt result is stored. A running, faulted or cancelled
        // task leaves PromptOutcome absent, so Result is never read from an unfinished task.
        if (_characterWizardPendingSystemPromptTask is { IsCompletedSuccessfully: true } completedPrompt)
        {
            values["PromptOutcome"] = JsonSerializer.SerializeToElement(completedPrompt.Result);
        }

        values["Screen"] = JsonSerializer.SerializeToElement(CharacterWizardScreen);
        values["QuestionIndex"] = JsonSerializer.SerializeToElement(_characterWizardQuestionIndex);
        // Answers record raw per-question state, including the values of selected options rather
        // than their labels, so the stored form does not depend on display text.
        values["Answers"] = JsonSerializer.SerializeToElement(CharacterWizardQuestions.Select(question => new WizardRecoveryAnswer(
            question.Id,
            question.SliderValue,
            question.HasSliderSelection,
            question.IsCompleted,
            question.IsSkipped,
            question.OtherText,
            question.FreeText,
            question.Options.Where(option => option.IsSelected).Select(option => option.Value).ToArray())).ToArray());
        return values;
    }
}
