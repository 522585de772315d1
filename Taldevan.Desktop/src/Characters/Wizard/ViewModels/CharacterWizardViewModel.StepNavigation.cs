/*
 * Drives the character-creation wizard's screens and their state. It exposes derived flags and
 * texts that the view binds to. It also handles picking a VRM model, either as a local file or as
 * an official or marketplace model, and keeps the draft, summary and preview in step with that
 * choice. Commands move CharacterWizardScreen through a fixed order: VRM selection, Start, then
 * Questions or Presets, then VoiceSelection, Purpose, and WorkerEngineSelection when no runtime
 * provider is confirmed, ending in final preparation. While the user steps through questions,
 * _characterWizardQuestionIndex is re-found in the visible-question list after each change,
 * because clearing answers can hide or reveal questions.
 */
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Desktop.Features.Vrm.ViewModels;
using Taldevan.Shared.BackendDesktop.Characters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

public sealed partial class CharacterWizardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Each glow opacity is exactly 1 when its matching visibility flag is set and 0 otherwise.
    /// </summary>
    public double CharacterWizardStageGlowLv1Opacity => IsCharacterWizardStageGlowLv1Visible ? 1 : 0;

    public double CharacterWizardStageGlowLv2Opacity => IsCharacterWizardStageGlowLv2Visible ? 1 : 0;

    public double CharacterWizardStageGlowLv3Opacity => IsCharacterWizardStageGlowLv3Visible ? 1 : 0;

    /// <summary>
    /// The summon cover is opaque only when motion is not reduced, the VRM preview is active and
    /// the cover flag is raised. If any one of these fails, the opacity is 0.
    /// </summary>
    public double CharacterWizardSummonCoverOpacity =>
        ReduceMotion || !IsCharacterWizardVrmPreviewActive || !_isCharacterWizardSummonCoverRaised ? 0 : 1;

    public bool IsCharacterWizardNotCompleting => !IsCharacterWizardCompleting;

    /// <summary>
    /// The name stays editable only until completion starts, generation finishes or the move to
    /// details begins. Once any of these holds, the create button also hides, because
    /// IsCharacterWizardCreateButtonVisible mirrors this flag.
    /// </summary>
    public bool CanEditCharacterWizardName =>
        !IsCharacterWizardCompleting && !IsCharacterWizardGenerated && !IsCharacterWizardTransitioningToDetails;

    /// <summary>
    /// A name counts only if it has non-whitespace text and contains none of the placeholder text
    /// that ContainsCharacterWizardNamePlaceholder checks for.
    /// </summary>
    public bool HasCharacterWizardName =>
        !string.IsNullOrWhiteSpace(CharacterWizardName) && !ContainsCharacterWizardNamePlaceholder(CharacterWizardName);

    public bool CanCreateCharacterWizard => CanEditCharacterWizardName && HasCharacterWizardName;

    public bool IsCharacterWizardCreateButtonVisible => CanEditCharacterWizardName;

    public bool IsCharacterWizardCompletionVisible => IsCharacterWizardGenerated || IsCharacterWizardTransitioningToDetails;

    /// <summary>
    /// The question card shows only while calibration is visible, nothing is loading or finishing,
    /// and a question is selected.
    /// </summary>
    public bool IsCharacterWizardFewShotQuestionVisible =>
        IsCharacterWizardFewShotCalibrationVisible
        && !IsCharacterWizardFewShotLoading
        && !IsCharacterWizardFewShotFinishing
        && SelectedCharacterWizardFewShotQuestion is not null;

    /// <summary>
    /// The counter is 1-based. With index 0 and five questions it reads question 1 of 5. With no
    /// questions it is empty rather than showing 1 of 0.
    /// </summary>
    public string CharacterWizardFewShotProgressText =>
        CharacterWizardFewShotQuestions.Count != 0
            ? $"質問 {_characterWizardFewShotQuestionIndex + 1} / {CharacterWizardFewShotQuestions.Count}"
            : string.Empty;

    /// <summary>
    /// Picks one of two messages, depending on whether the system prompt is ready.
    /// </summary>
    public string CharacterWizardFewShotGenerationStatusText =>
        !IsCharacterWizardSystemPromptReady
            ? "キャラクター設定はバックグラウンドで生成中です。"
            : "キャラクター設定の準備ができました。選択が終わるまで、この画面のまま待っています。";

    public bool HasCharacterWizardFewShotCustomReply => !string.IsNullOrWhiteSpace(CharacterWizardFewShotCustomReply);

    public bool IsCharacterWizardSystemPromptGenerating => !IsCharacterWizardSystemPromptReady;

    /// <summary>
    /// Entering details needs both a generated character and a saved birth save, and it is blocked
    /// while the transition to details is already running.
    /// </summary>
    public bool CanEnterCharacterEditorDetails =>
        IsCharacterWizardGenerated && IsCharacterWizardBirthSaveSaved && !IsCharacterWizardTransitioningToDetails;

    public bool HasCharacterWizardMultiConflictNotice => !string.IsNullOrWhiteSpace(CharacterWizardMultiConflictNotice);

    public VrmModelPickerViewModel CharacterWizardVrmModelPicker { get; }

    public bool IsCharacterWizardLocalVrmSourceSelected => SelectedCharacterWizardVrmSource == CharacterWizardVrmSource.LocalFile;

    public bool IsCharacterWizardOfficialVrmSourceSelected => SelectedCharacterWizardVrmSource == CharacterWizardVrmSource.Official;

    /// <summary>
    /// The source is a single enum value, so at most one of the local and official action areas can
    /// be visible at a time.
    /// </summary>
    public bool IsCharacterWizardLocalVrmActionVisible =>
        IsCharacterWizardSelectedVrmActionVisible && IsCharacterWizardLocalVrmSourceSelected;

    public bool IsCharacterWizardOfficialVrmActionVisible =>
        IsCharacterWizardSelectedVrmActionVisible && IsCharacterWizardOfficialVrmSourceSelected;

    public string CharacterWizardVrmDisplayName
    {
        get
        {
            // With no draft, or a draft that has neither an official model id nor a marketplace
            // VRM, the file name is shown. Otherwise the picker's selected item name is preferred,
            // and the file name is the fallback when nothing is selected.
            if (CharacterEditorDraft?.OfficialVrmModelId is null && CharacterEditorDraft?.MarketplaceVrm is null)
            {
                return CharacterWizardVrmFileName;
            }

            return CharacterWizardVrmModelPicker.SelectedItem?.Name ?? CharacterWizardVrmFileName;
        }
    }

    public IReadOnlyList<CharacterWizardStepItemView> WizardSteps { get; }

    /// <summary>
    /// Choosing a local file closes official browsing, switches the source to local and dismisses
    /// the coach before applying the path. No model id is passed, so the draft records a plain
    /// path.
    /// </summary>
    public void SetCharacterWizardVrmPath(string path)
    {
        IsCharacterWizardOfficialVrmPickerBrowsing = false;
        SelectedCharacterWizardVrmSource = CharacterWizardVrmSource.LocalFile;
        DismissOfficialVrmCoach();
        ApplyCharacterWizardVrmPath(path, null);
    }

    /// <summary>
    /// Shared by local selection and by the end of an official download. A blank path is dropped
    /// silently, and a path without the .vrm extension gets a user alert.
    /// </summary>
    private void ApplyCharacterWizardVrmPath(string path, Guid? officialVrmModelId)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The extension includes the dot and is compared case-insensitively, so "model.VRM" passes
        // and "model.vrm.zip" is rejected.
        if (!string.Equals(Path.GetExtension(path), ".vrm", StringComparison.OrdinalIgnoreCase))
        {
            RequestUserAlert("VRMファイルではありません", "拡張子が .vrm のファイルを選択してください。");
            return;
        }

        // With no draft loaded, a valid path is dropped without any message.
        CharacterEditorDraftView? draft = CharacterEditorDraft;
        if (draft is null)
        {
            return;
        }

        // Trimming before the comparison makes a re-selected path with surrounding spaces count as
        // the same file.
        path = path.Trim();
        // A different file, compared case-insensitively, resets the expression map to empty so
        // that a mapping built for the previous model is not carried over. Re-selecting the same
        // file keeps the mapping.
        if (!string.Equals(draft.VrmPath, path, StringComparison.OrdinalIgnoreCase))
        {
            draft.SetExpressionMap(CharacterExpressionMap.Empty);
        }

        if (officialVrmModelId is Guid modelId)
        {
            draft.SetOfficialVrmModel(path, modelId);
        }
        else
        {
            draft.SetVrmPath(path);
        }

        // After the draft changes, the VRM-changed handler, the summary and the preview run in
        // this order. The preview is not force-reloaded but is marked as an explicit model
        // replacement.
        OnCharacterWizardVrmChanged();
        UpdateCharacterWizardSummary();
        RefreshCharacterWizardPreview(false, RendererModelContextPublishCause.ExplicitModelReplacement);
        SetStatus(draft.VrmFileName + " をウィザードに設定しました。", NotificationType.Information);
    }

    [RelayCommand]
    private void SelectCharacterWizardLocalVrmSource()
    {
        // Returns early when local is already chosen, so repeated clicks neither dismiss the coach
        // nor reset browsing.
        if (IsCharacterWizardLocalVrmSourceSelected)
        {
            return;
        }

        DismissOfficialVrmCoach();
        IsCharacterWizardOfficialVrmPickerBrowsing = false;
        SelectedCharacterWizardVrmSource = CharacterWizardVrmSource.LocalFile;
    }

    [RelayCommand]
    private async Task SelectCharacterWizardOfficialVrmSourceAsync()
    {
        // The coach state is read before dismissal, so the click analytics fire only if the coach
        // was showing when the user clicked.
        bool wasCoachVisible = IsCharacterWizardOfficialVrmCoachVisible;
        DismissOfficialVrmCoach();
        if (wasCoachVisible)
        {
            RaiseOfficialVrmCoachAnalytics(CharacterOfficialVrmCoachAction.Clicked);
        }

        // Switching to official opens browsing and always reloads the list. The browse command, by
        // contrast, reloads only when the list is empty or failed.
        SelectedCharacterWizardVrmSource = CharacterWizardVrmSource.Official;
        IsCharacterWizardOfficialVrmPickerBrowsing = true;
        await LoadCharacterWizardOfficialVrmModelsAsync().ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task BrowseCharacterWizardOfficialVrmModelsAsync()
    {
        IsCharacterWizardOfficialVrmPickerBrowsing = true;
        // An already loaded, error-free list is reused when browsing is reopened.
        if (CharacterWizardVrmModelPicker.Items.Count == 0 || CharacterWizardVrmModelPicker.HasError)
        {
            await LoadCharacterWizardOfficialVrmModelsAsync().ConfigureAwait(false);
        }
    }

    [RelayCommand]
    private Task RetryCharacterWizardOfficialVrmModelsAsync()
    {
        // Retry reloads unconditionally, whatever state the picker is in.
        return LoadCharacterWizardOfficialVrmModelsAsync();
    }

    [RelayCommand]
    private async Task SelectCharacterWizardOfficialVrmModelAsync(VrmModelPickerItemView item)
    {
        // Picks made while a download is running are ignored, which keeps a second download from
        // starting alongside the first.
        if (item is null || CharacterWizardVrmModelPicker.IsDownloading)
        {
            return;
        }

        DismissOfficialVrmCoach();
        CharacterWizardVrmModelPicker.Select(item);
        // Marketplace items are stored on the draft as references and are not downloaded. When the
        // marketplace UI is disabled, the item remains selected in the picker (Select ran above)
        // but nothing else changes.
        MarketplaceCharacterAssetReferenceDto? marketplaceReference = item.MarketplaceReference;
        if (marketplaceReference is not null)
        {
            if (!_marketplaceUiEnabled)
            {
                return;
            }

            CharacterEditorDraftView? draft = CharacterEditorDraft;
            if (draft is not null)
            {
                // Unlike a path change, a marketplace pick always clears the expression map, even
                // if the same item is chosen again.
                draft.SetExpressionMap(CharacterExpressionMap.Empty);
                draft.SetMarketplaceVrm(marketplaceReference);
            }

            IsCharacterWizardOfficialVrmPickerBrowsing = false;
            OnCharacterWizardVrmChanged();
            UpdateCharacterWizardSummary();
            // The display name is computed from the draft and the picker, so it is notified by
            // hand once both have changed.
            OnPropertyChanged(nameof(CharacterWizardVrmDisplayName));
            SetStatus(item.Name + " をウィザードに設定しました。", NotificationType.Success);
            return;
        }

        // Without a model cache, a non-marketplace pick only changes the picker's selection.
        if (_officialVrmModelCache is null)
        {
            return;
        }

        // Marks the picker as downloading at 0 before any awaited work starts.
        CharacterWizardVrmModelPicker.SetDownloadState(true, 0d, "公式モデルをダウンロードしています…");
        // A cancellation, such as one through _shutdownToken, ends the method without a status
        // message.
        try
        {
            // The session may be null, in which case a null access token goes to the cache. The
            // cache also gets the item id, the expected size in bytes and the shutdown token.
            var session = await _voicepacketAuth.GetValidSessionAsync(_shutdownToken).ConfigureAwait(false);
            string path = await _officialVrmModelCache
                .GetOrDownloadAsync(session?.AccessToken, item.Id, item.SizeBytes, _shutdownToken)
                .ConfigureAwait(false);
            // The awaits above use ConfigureAwait(false), so the picker and draft updates are sent
            // back through DispatchAsync. Browsing closes only after the path has been applied.
            await DispatchAsync(() =>
            {
                CharacterWizardVrmModelPicker.SetDownloadState(false, 100d, "ダウンロード完了");
                ApplyCharacterWizardVrmPath(path, item.Id);
                IsCharacterWizardOfficialVrmPickerBrowsing = false;
                OnPropertyChanged(nameof(CharacterWizardVrmDisplayName));
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Other failures reset the download state and show the exception message on the
            // picker, and SetStatus then reports the same message as an error.
            await DispatchAsync(() =>
            {
                CharacterWizardVrmModelPicker.SetDownloadState(false, 0d, ex.Message);
            }).ConfigureAwait(false);
            SetStatus("公式VRMモデルの設定に失敗しました: " + ex.Message, NotificationType.Error);
        }
    }

    [RelayCommand]
    private void ContinueFromCharacterWizardVrmSelection()
    {
        // The wizard cannot leave VRM selection without a source VRM. The user gets an alert and
        // stays on this screen.
        if (!HasCharacterWizardSelectedSourceVrm)
        {
            RequestUserAlert("VRMが必要です", "キャラクター作成を始めるには、最初にVRMファイルを選択してください。");
            return;
        }

        CharacterWizardScreen = CharacterWizardScreen.Start;
    }

    [RelayCommand]
    private void SelectConversationOnlyPurpose()
    {
        // The purpose is stored only when a draft exists, but final preparation starts either way.
        if (CharacterEditorDraft is not null)
        {
            CharacterEditorDraft.Purpose = CharacterPurpose.ConversationOnly;
        }

        StartCharacterWizardFinalPreparation();
    }

    [RelayCommand]
    private void SelectWorkAssistantPurpose()
    {
        if (CharacterEditorDraft is not null)
        {
            CharacterEditorDraft.Purpose = CharacterPurpose.WorkAssistant;
        }

        // With a confirmed runtime provider, engine selection is skipped. Otherwise the engine
        // screen comes first, and SelectCharacterWizardWorkerEngineAsync starts final preparation
        // after confirming a provider.
        if (_agent.IsRuntimeProviderConfirmed)
        {
            StartCharacterWizardFinalPreparation();
            return;
        }

        CharacterWizardScreen = CharacterWizardScreen.WorkerEngineSelection;
    }

    [RelayCommand]
    private void StartCharacterWizardQuestions()
    {
        // The questions route starts from a clean slate. Answers are cleared, the name is emptied
        // in both the wizard and the draft, and the index goes back to 0. Back from the voice
        // screen will later return here.
        SetCharacterCreationRoute(CharacterCreationRoute.Questions);
        ClearCharacterWizardAnswers();
        CharacterWizardName = string.Empty;
        CharacterEditorDraftView? draft = CharacterEditorDraft;
        if (draft is not null)
        {
            draft.DisplayName = string.Empty;
        }

        _characterWizardVoiceSelectionBackTarget = CharacterWizardScreen.Questions;
        CharacterWizardScreen = CharacterWizardScreen.Questions;
        _characterWizardQuestionIndex = 0;
        SetCurrentCharacterWizardQuestion();
        UpdateCharacterWizardSummary();
    }

    public void RefreshCharacterWizardPreview(
        bool forceReload = false,
        RendererModelContextPublishCause publishCause = RendererModelContextPublishCause.ContinueCurrent)
    {
        // The preview is refreshed only on screens that show it.
        // StartCharacterWizardPreviewCoreIfReadyAsync is called without await, so this method
        // returns without waiting for it to finish.
        if (ShouldShowCharacterWizardVrmPreview(CharacterWizardScreen))
        {
            StartCharacterWizardPreviewCoreIfReadyAsync(forceReload, publishCause);
        }
    }

    [RelayCommand]
    private void ShowCharacterWizardPresets()
    {
        // Only the route and screen change here. Answers stay as they are until a preset is
        // chosen.
        SetCharacterCreationRoute(CharacterCreationRoute.Preset);
        CharacterWizardScreen = CharacterWizardScreen.Presets;
    }

    [RelayCommand]
    private void BackToCharacterWizardStart()
    {
        CharacterWizardScreen = CharacterWizardScreen.Start;
    }

    [RelayCommand]
    private void BackToCharacterWizardVrmSelection()
    {
        CharacterWizardScreen = CharacterWizardScreen.VrmSelection;
    }

    [RelayCommand]
    private async Task RequestStopCharacterWizardAsync()
    {
        // This only asks the authoring coordinator to cancel. The wizard's own cleanup happens in
        // NotifyCharacterWizardCancellationConfirmed.
        await _authoringCoordinator.CancelAuthoringAsync().ConfigureAwait(false);
    }

    internal void NotifyCharacterWizardCancellationConfirmed()
    {
        // Cancels completion, then card image generation, and raises the canceled event last.
        CancelCharacterWizardCompletion();
        CancelCharacterCardImageGeneration();
        RaiseCharacterCreationCanceled();
    }

    [RelayCommand]
    private void SelectCharacterWizardPreset(CharacterWizardPresetView preset)
    {
        if (preset is null)
        {
            return;
        }

        // Existing answers are cleared before the five preset answer keys are filled from label
        // and value pairs. The description is built only after all of them are applied, because
        // BuildCharacterWizardDescription reads them.
        SetCharacterCreationRoute(CharacterCreationRoute.Preset);
        ClearCharacterWizardAnswers();
        ApplyCharacterWizardAnswer("world", preset.WorldLabel, preset.WorldValue);
        ApplyCharacterWizardAnswer("position", preset.PositionLabel, preset.PositionValue);
        ApplyCharacterWizardAnswer("personality_core", preset.PersonalityLabel, preset.PersonalityValue);
        ApplyCharacterWizardAnswer("first_person", preset.FirstPersonLabel, preset.FirstPersonValue);
        ApplyCharacterWizardAnswer("second_person", preset.SecondPersonLabel, preset.SecondPersonValue);
        CharacterWizardName = preset.Name;
        CharacterEditorDraftView? draft = CharacterEditorDraft;
        if (draft is not null)
        {
            draft.DisplayName = preset.Name;
            draft.Description = BuildCharacterWizardDescription();
        }

        _characterWizardQuestionIndex = 0;
        SetCurrentCharacterWizardQuestion();
        UpdateCharacterWizardSummary();
        // Presets skip the questions and go straight to voice selection. The back target is set to
        // Presets so that Back returns to the preset list.
        _characterWizardVoiceSelectionBackTarget = CharacterWizardScreen.Presets;
        CharacterWizardScreen = CharacterWizardScreen.VoiceSelection;
    }

    [RelayCommand]
    private void SelectCharacterWizardOption(CharacterWizardOptionView option)
    {
        CharacterWizardQuestionView? question = SelectedCharacterWizardQuestion;
        if (question is null || option is null)
        {
            return;
        }

        // A multi-choice click toggles the option. A newly selected option runs conflict
        // resolution, and a deselection clears any conflict notice.
        if (question.Kind == CharacterWizardQuestionKind.Multi)
        {
            option.IsSelected = !option.IsSelected;
            if (option.IsSelected)
            {
                ResolveCharacterWizardMultiChoiceConflicts(question, option);
            }
            else
            {
                CharacterWizardMultiConflictNotice = string.Empty;
            }
        }
        else
        {
            // For single choice, exactly the clicked instance is selected, matched by reference
            // rather than by value.
            foreach (CharacterWizardOptionView candidate in question.Options)
            {
                candidate.IsSelected = ReferenceEquals(candidate, option);
            }
        }

        // Any pick clears the skipped flag. Answers to questions that the new choice hides are
        // then cleared before the summary updates.
        question.IsSkipped = false;
        ClearHiddenCharacterWizardAnswers();
        UpdateCharacterWizardSummary();
        // A single choice that needs no text input advances on its own. Multi-choice answers and
        // text-input options wait for an explicit Next.
        if (question.Kind == CharacterWizardQuestionKind.Single && !option.RequiresTextInput)
        {
            NextCharacterWizardStep();
        }
    }

    /// <summary>
    /// Example: selecting A, whose conflict list holds B and C, while B is selected deselects B,
    /// and the notice names A and B. If no conflicting option was selected, the notice is cleared.
    /// </summary>
    private void ResolveCharacterWizardMultiChoiceConflicts(CharacterWizardQuestionView question, CharacterWizardOptionView selected)
    {
        IReadOnlyCollection<string> conflictingValues = CharacterWizardOptionRules.GetConflictingValues(question.Id, selected.Value);
        if (conflictingValues.Count == 0)
        {
            CharacterWizardMultiConflictNotice = string.Empty;
            return;
        }

        List<string> clearedLabels = new();
        foreach (CharacterWizardOptionView option in question.Options)
        {
            // The option just chosen is never cleared, even if its own value appears in its
            // conflict list.
            if (!ReferenceEquals(option, selected) && option.IsSelected && conflictingValues.Contains(option.Value))
            {
                option.IsSelected = false;
                clearedLabels.Add(option.Label);
            }
        }

        CharacterWizardMultiConflictNotice = clearedLabels.Count == 0
            ? string.Empty
            : $"「{selected.Label}」とは同時に選べないため「{string.Join("、", clearedLabels)}」を解除しました。";
    }

    [RelayCommand]
    private void SelectCharacterWizardScaleStep(CharacterWizardScaleStepView step)
    {
        CharacterWizardQuestionView? question = SelectedCharacterWizardQuestion;
        // Only slider questions take a scale step. The value is stored, the step is marked as
        // chosen, the skipped flag is cleared, and the wizard advances at once.
        if (question is null || step is null || question.Kind != CharacterWizardQuestionKind.Slider)
        {
            return;
        }

        question.SliderValue = step.Value;
        question.HasSliderSelection = true;
        question.IsSkipped = false;
        UpdateCharacterWizardSummary();
        NextCharacterWizardStep();
    }

    [RelayCommand]
    private void SkipCharacterWizardStep()
    {
        CharacterWizardQuestionView? question = SelectedCharacterWizardQuestion;
        // Skip is ignored for questions that are not skippable.
        if (question is null || !question.IsSkippable)
        {
            return;
        }

        // The answer is cleared before the question is marked skipped, so a skipped question
        // carries no stale answer.
        ClearCharacterWizardQuestionAnswer(question);
        question.IsSkipped = true;
        NextCharacterWizardStep();
    }

    [RelayCommand]
    private void PreviousCharacterWizardStep()
    {
        IReadOnlyList<CharacterWizardQuestionView> visibleQuestions = GetVisibleCharacterWizardQuestions();
        if (visibleQuestions.Count == 0)
        {
            return;
        }

        CharacterWizardQuestionView? current = SelectedCharacterWizardQuestion;
        // The position is the current question's place in the visible list, or the stored index
        // when no question is selected. A selected question that is not visible gives -1 and is
        // treated as the first question.
        int currentIndex = current is null
            ? _characterWizardQuestionIndex
            : Array.IndexOf(visibleQuestions.ToArray(), current);
        // Going back from the first question resets every answer and returns to the Start screen.
        if (currentIndex <= 0)
        {
            ClearCharacterWizardAnswers();
            _characterWizardQuestionIndex = 0;
            UpdateCharacterWizardSummary();
            CharacterWizardScreen = CharacterWizardScreen.Start;
            return;
        }

        int previousIndex = Math.Max(0, currentIndex - 1);
        CharacterWizardQuestionView previous = visibleQuestions[previousIndex];
        // Answers from the previous question onward are cleared, so the user re-answers it.
        // Answers to questions now hidden are cleared too.
        ClearCharacterWizardAnswersFrom(visibleQuestions, previousIndex);
        ClearHiddenCharacterWizardAnswers();
        // The visible list is re-read because clearing answers can change which questions are
        // visible. The previous question is found again in the new list, with 0 used if it is
        // gone. Example: visible [Q1,Q2,Q3] while on Q3 leads back to Q2 at index 1.
        IReadOnlyList<CharacterWizardQuestionView> refreshedQuestions = GetVisibleCharacterWizardQuestions();
        _characterWizardQuestionIndex = Math.Max(0, Array.IndexOf(refreshedQuestions.ToArray(), previous));
        SetCurrentCharacterWizardQuestion();
        UpdateCharacterWizardSummary();
    }

    [RelayCommand]
    private void NextCharacterWizardStep()
    {
        // The freeform answer is saved first, so the answered check below sees any typed text.
        SaveCharacterWizardFreeformAnswer();
        CharacterWizardQuestionView? answered = SelectedCharacterWizardQuestion;
        if (answered is not null)
        {
            // A question is marked completed even when it has no answer. Only an answered question
            // loses its skipped flag.
            if (IsCharacterWizardQuestionAnswered(answered))
            {
                answered.IsSkipped = false;
            }

            answered.IsCompleted = true;
        }

        // Hidden answers are cleared before the visible list is read, so the list reflects the
        // current answers.
        ClearHiddenCharacterWizardAnswers();
        IReadOnlyList<CharacterWizardQuestionView> visibleQuestions = GetVisibleCharacterWizardQuestions();
        if (visibleQuestions.Count == 0)
        {
            return;
        }

        CharacterWizardQuestionView? current = SelectedCharacterWizardQuestion;
        // As in PreviousCharacterWizardStep, a selected question that is not visible gives -1,
        // which moves to index 0. Example: with four visible questions, index 2 moves to 3, and
        // index 3 leaves the questions.
        int currentIndex = current is null
            ? _characterWizardQuestionIndex
            : Array.IndexOf(visibleQuestions.ToArray(), current);
        if (currentIndex < visibleQuestions.Count - 1)
        {
            _characterWizardQuestionIndex = currentIndex + 1;
            SetCurrentCharacterWizardQuestion();
            return;
        }

        // After the last question, the wizard name is taken from the draft's display name when
        // that is non-empty. Otherwise it stays as it was.
        string? displayName = CharacterEditorDraft?.DisplayName;
        CharacterWizardName = !string.IsNullOrEmpty(displayName) ? displayName : CharacterWizardName;
        _characterWizardVoiceSelectionBackTarget = CharacterWizardScreen.Questions;
        CharacterWizardScreen = CharacterWizardScreen.VoiceSelection;
    }

    [RelayCommand]
    private void BackToCharacterWizardPurpose()
    {
        // Any completion in progress is cancelled before returning to Purpose.
        CancelCharacterWizardCompletion();
        CharacterWizardScreen = CharacterWizardScreen.Purpose;
    }

    [RelayCommand]
    private void BackFromCharacterWizardPurpose()
    {
        CharacterWizardScreen = CharacterWizardScreen.VoiceSelection;
    }

    [RelayCommand]
    private void BackFromCharacterWizardWorkerEngineSelection()
    {
        CharacterWizardScreen = CharacterWizardScreen.Purpose;
    }

    [RelayCommand]
    private void BackFromCharacterWizardVoiceSelection()
    {
        // Back from voice depends on the route that led here. The preset route clears the preset's
        // answers and returns to the preset list.
        if (_characterWizardVoiceSelectionBackTarget == CharacterWizardScreen.Presets)
        {
            ClearCharacterWizardAnswers();
            UpdateCharacterWizardSummary();
            CharacterWizardScreen = CharacterWizardScreen.Presets;
            return;
        }

        // On the questions route, the answer to the last visible question is cleared and that
        // question becomes current again. With no visible questions, only the screen changes.
        IReadOnlyList<CharacterWizardQuestionView> visibleQuestions = GetVisibleCharacterWizardQuestions();
        if (visibleQuestions.Count > 0)
        {
            CharacterWizardQuestionView lastQuestion = visibleQuestions[visibleQuestions.Count - 1];
            ClearCharacterWizardQuestionAnswer(lastQuestion);
            ClearHiddenCharacterWizardAnswers();
            IReadOnlyList<CharacterWizardQuestionView> refreshedQuestions = GetVisibleCharacterWizardQuestions();
            _characterWizardQuestionIndex = Math.Max(0, Array.IndexOf(refreshedQuestions.ToArray(), lastQuestion));
            SetCurrentCharacterWizardQuestion();
            UpdateCharacterWizardSummary();
        }

        CharacterWizardScreen = CharacterWizardScreen.Questions;
    }

    [RelayCommand]
    private void SelectCharacterWizardVoicepacketItem(VoicepacketPickerItemView item)
    {
        if (item is null)
        {
            return;
        }

        // The picker's own command does the selecting, and only when its CanExecute allows it.
        if (CharacterWizardVoicepacketPicker.SelectItemCommand.CanExecute(item))
        {
            CharacterWizardVoicepacketPicker.SelectItemCommand.Execute(item);
        }

        // Notified by name even when the picker refused the item.
        OnPropertyChanged("IsCharacterWizardVoicepacketSelected");
    }

    [RelayCommand]
    private void SkipCharacterWizardVoiceSelection()
    {
        // Skipping clears the voicepacket on the draft, if any, and moves on to Purpose.
        CharacterEditorDraft?.SetVoicepacketId(null);
        CharacterWizardScreen = CharacterWizardScreen.Purpose;
    }

    [RelayCommand]
    private void ConfirmCharacterWizardVoiceSelection()
    {
        // Without a selected voicepacket id, confirming does nothing.
        if (CharacterWizardVoicepacketPicker.SelectedVoicepacketId is not Guid voicepacketId)
        {
            return;
        }

        MarketplaceCharacterVoiceReferenceDto? marketplaceVoice = CharacterWizardVoicepacketPicker.SelectedMarketplaceVoice;
        // Marketplace voices need the marketplace UI. When it is disabled, the wizard advances
        // only if the draft already holds an equal marketplace voice, and otherwise it stays put.
        // A non-marketplace pick stores just the id.
        if (marketplaceVoice is not null)
        {
            if (!_marketplaceUiEnabled)
            {
                if (Equals(CharacterEditorDraft?.MarketplaceVoice, marketplaceVoice))
                {
                    CharacterWizardScreen = CharacterWizardScreen.Purpose;
                }

                return;
            }

            CharacterEditorDraft?.SetMarketplaceVoice(marketplaceVoice);
        }
        else
        {
            CharacterEditorDraft?.SetVoicepacketId(voicepacketId);
        }

        CharacterWizardScreen = CharacterWizardScreen.Purpose;
    }

    [RelayCommand]
    private async Task SelectCharacterWizardWorkerEngineAsync(object selection)
    {
        // The selection may be an option view, a legacy provider enum or a string. Any other value
        // gives an empty id, and the method returns without changing anything.
        string providerId = selection switch
        {
            CharacterWizardWorkerProviderOptionView option => option.ProviderId,
            AgentProviderKind kind => WorkerAgentProviderIds.FromLegacy(kind),
            string text => WorkerAgentProviderIds.Normalize(text),
            _ => string.Empty,
        };
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return;
        }

        // The error is cleared and the busy flag is set before any await. The finally block resets
        // the busy flag on every path out of the try block.
        CharacterWizardWorkerEngineSelectionErrorMessage = string.Empty;
        IsCharacterWizardWorkerEngineSelectionBusy = true;
        // A cancellation that comes from shutdown is swallowed without a message.
        try
        {
            // The agent user session is ensured before the provider is confirmed. A false result
            // from the confirmation means the provider could not be changed, and the warning below
            // is shown.
            await _ensureAgentUserSessionAsync(_shutdownToken);
            if (await _agent.ConfirmRuntimeProviderAsync(providerId, _shutdownToken))
            {
                // The chip properties are notified by name before final preparation starts.
                OnPropertyChanged("IsCharacterWizardRuntimeProviderChipVisible");
                OnPropertyChanged("CharacterWizardRuntimeProviderChipText");
                StartCharacterWizardFinalPreparation();
                return;
            }

            CharacterWizardWorkerEngineSelectionErrorMessage = "WorkerAIが作業中のため変更できません。作業が完了してから、もう一度選んでください。";
            SetStatus("WorkerAIが作業中のため変更できません。作業が完了してから、もう一度選んでください。", NotificationType.Warning);
        }
        catch (OperationCanceledException) when (_shutdownToken.IsCancellationRequested)
        {
        }
        catch (OperationCanceledException)
        {
            // A cancellation that does not come from shutdown is reported to the user as an ended
            // login.
            CharacterWizardWorkerEngineSelectionErrorMessage = "ログインが終了したため選択できませんでした。再ログインしてから、もう一度選んでください。";
            SetStatus("ログインが終了したため選択できませんでした。再ログインしてから、もう一度選んでください。", NotificationType.Warning);
        }
        catch (InvalidOperationException) when (
            _agent.UserSessionState is UserSessionState.Stopped or UserSessionState.Stopping)
        {
            // An InvalidOperationException is handled here only while the session is stopped or
            // stopping. Otherwise it falls through to the general handler below.
            CharacterWizardWorkerEngineSelectionErrorMessage = "WorkerAIを開始できませんでした。もう一度選んでください。解消しない場合は再ログインしてください。";
            SetStatus("WorkerAIを開始できませんでした。もう一度選んでください。解消しない場合は再ログインしてください。", NotificationType.Warning);
        }
        catch (Exception exc)
        {
            // The view's error text stays generic, while the status message carries the exception
            // message.
            CharacterWizardWorkerEngineSelectionErrorMessage = "WorkerAIの準備中に問題が発生しました。もう一度選んでください。解消しない場合はアプリを再起動してください。";
            SetStatus("WorkerAIを選択できませんでした: " + exc.Message, NotificationType.Error);
        }
        finally
        {
            IsCharacterWizardWorkerEngineSelectionBusy = false;
        }
    }
}
