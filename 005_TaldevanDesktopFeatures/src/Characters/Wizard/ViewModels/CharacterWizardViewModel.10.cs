using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

/// <summary>
/// キャラクター生成ウィザード（旧典型カード起動）の読み物本文 ViewModel。
/// </summary>
public sealed partial class CharacterWizardViewModel : ObservableObject, IDisposable
{
    /// <summary>Figma 626:7638 のハート + Lv バッジ（観察専用）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageGlowLv1Visible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageGlowLv2Visible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageGlowLv3Visible))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardStageGlowLv1Opacity))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardStageGlowLv2Opacity))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardStageGlowLv3Opacity))]
    public partial int CharacterWizardStageGlowLevel { get; set; }

    /// <summary>
    /// Setting this flag raises change notifications for every preview visibility, placeholder and
    /// naming-fallback property listed here and for the summon cover opacity, so those dependent
    /// getters must read this flag to stay in sync.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStagePreviewPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardLocalVrmPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardSidebarVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardSidebarPreviewPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingFallbackVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingFallbackScrimVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardSummonCoverOpacity))]
    public partial bool IsCharacterWizardVrmPreviewActive { get; set; }

    /// <summary>
    /// A failed load notifies a wider set than the active flag, including the sidebar title and
    /// message and the birth preview and fallback, so any new property that reads this flag needs
    /// its own notify attribute here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageVrmPreviewErrorVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStagePreviewPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardLocalVrmPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardSidebarVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardSidebarPreviewPlaceholderVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardSidebarPreviewTitle))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardSidebarPreviewMessage))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingFallbackVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingFallbackScrimVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthVrmPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthFallbackVisible))]
    public partial bool IsCharacterWizardVrmPreviewFailed { get; set; }

    [ObservableProperty]
    public partial CharacterWizardQuestionView? SelectedCharacterWizardQuestion { get; set; }

    [ObservableProperty]
    public partial double CharacterWizardProgress { get; set; }

    /// <summary>
    /// NotNull tells the compiler the getter returns non-null after being set, but the field itself
    /// is still nullable and callers that read it before any assignment can still get null.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? CharacterWizardProgressText { get; set; }

    /// <summary>自由入力タブ上部に出す多候補 LLM 観察メモ（Figma `626:7920`）。</summary>
    [ObservableProperty]
    [NotNull]
    [NotifyPropertyChangedFor(nameof(HasCharacterWizardMultiConflictNotice))]
    public partial string? CharacterWizardMultiConflictNotice { get; set; }

    [ObservableProperty]
    public partial int CharacterWizardCompletedQuestionCount { get; set; }

    [ObservableProperty]
    public partial int CharacterWizardQuestionTotal { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? CharacterWizardHeatProgressText { get; set; }

    /// <summary>誕生由来のキャラクター名（住名前タブ・45-215 用）。</summary>
    [ObservableProperty]
    [NotNull]
    [NotifyPropertyChangedFor(nameof(HasCharacterWizardName))]
    [NotifyPropertyChangedFor(nameof(CanCreateCharacterWizard))]
    [NotifyCanExecuteChangedFor(nameof(CompleteCharacterWizardCommand))]
    public partial string? CharacterWizardName { get; set; }

    /// <summary>
    /// Changes re-evaluate CanUseCharacterWizardBirthExit, so that exit availability depends on a
    /// saved character id being present.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    [NotifyPropertyChangedFor(nameof(CanUseCharacterWizardBirthExit))]
    public partial string? CharacterWizardBirthSavedCharacterId { get; set; }

    /// <summary>
    /// The save state drives status text, the retry and stop buttons, the birth title and the exit,
    /// replay and editor-entry gates together, so each of those must be derived from this value to
    /// update when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CharacterWizardBirthSaveStatusText))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthSaveSaving))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthSaveSaved))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthSaveFailed))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthSaveRetryVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterWizardStopButtonVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterWizardBirthTitle))]
    [NotifyPropertyChangedFor(nameof(CanUseCharacterWizardBirthExit))]
    [NotifyPropertyChangedFor(nameof(CanReplayCharacterWizardBirthGreeting))]
    [NotifyPropertyChangedFor(nameof(CanEnterCharacterEditorDetails))]
    public partial CharacterWizardBirthSaveState CharacterWizardBirthSaveState { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? CharacterWizardBirthSaveErrorMessage { get; set; }

    /// <summary>
    /// Only the replay gate is re-notified when the greeting changes, so replay availability
    /// follows both this value and the save state.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    [NotifyPropertyChangedFor(nameof(CanReplayCharacterWizardBirthGreeting))]
    public partial string? CharacterWizardBirthGreeting { get; set; }

}
