using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Taldevan.Desktop.Features.Characters.ExpressionEditor.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Voice.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Playback counts as pending local authoring work, so HasPendingLocalAuthoringWork is
    /// re-raised on every change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    public partial bool IsMotionPlaybackInProgress { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedCharacterVoicepacketName))]
    [NotifyPropertyChangedFor(nameof(SelectedCharacterVoicepacketDetailText))]
    public partial VoicepacketOptionView? SelectedCharacterVoicepacketOption { get; set; }

    /// <summary>
    /// NotNull tells the compiler the getter never returns null even though the setter accepts it.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    public partial string? CharacterVoicepacketStatusText { get; set; }

    /// <summary>
    /// CanEditAgenticMemory depends on this flag and IsAgenticMemorySettingsBusy, so both notify
    /// it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditAgenticMemory))]
    public partial bool IsAgenticMemoryBackendCharacter { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditAgenticMemory))]
    public partial bool IsAgenticMemorySettingsBusy { get; set; }

    [ObservableProperty]
    public partial bool IsAgenticMemoryEnabled { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? AgenticMemoryStatusText { get; set; }

    /// <summary>
    /// Unavailability drives both the purpose selector and the notice, and the message also depends
    /// on SelectedAgentProviderDisplayName, which re-raises it as well.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSelectWorkAssistantPurpose))]
    [NotifyPropertyChangedFor(nameof(IsAgentUnavailableNoticeVisible))]
    [NotifyPropertyChangedFor(nameof(WorkAssistantUnavailableMessage))]
    public partial bool IsSelectedAgentUnavailable { get; set; }

    [ObservableProperty]
    [NotNull]
    [NotifyPropertyChangedFor(nameof(WorkAssistantUnavailableMessage))]
    public partial string? SelectedAgentProviderDisplayName { get; set; }

    [ObservableProperty]
    public partial CharacterExpressionEditorItemView? SelectedCharacterExpression { get; set; }

    [ObservableProperty]
    public partial CharacterExpressionBlendShapeOptionView? SelectedExpressionBlendShape { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? ExpressionBlendShapeFilterText { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? ExpressionEditorStatusText { get; set; }

    /// <summary>
    /// Opening or closing the prompt editor changes modal state, pending work and the preview
    /// renderer's visibility and opacity, so all of these are re-notified together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSystemPromptEditorVisible))]
    [NotifyPropertyChangedFor(nameof(HasOpenLocalAuthoringModal))]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewRendererVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    public partial bool IsSystemPromptEditorOpen { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? SystemPromptEditorText { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? SystemPromptEditMessage { get; set; }

    [ObservableProperty]
    [NotNull]
    public partial string? SystemPromptAssistantDraft { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    public partial bool IsSystemPromptAssistantBusy { set; get; }

    [ObservableProperty]
    [NotNull]
    public partial string? ResponseTestMessage { get; set; }

    /// <summary>
    /// Clearing response test messages and the pending work flag both depend on the busy state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanClearResponseTestMessages))]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    public partial bool IsResponseTestBusy { get; set; }

    /// <summary>
    /// The delete confirmation counts as an open modal and as pending work while it is shown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOpenLocalAuthoringModal))]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    public partial bool IsMotionSetDeleteConfirmationVisible { get; set; }

    partial void OnSelectedCharacterEditorTabChanged(CharacterEditorTab value)
    {
        // On the Expression tab the calibration preview is queued before the selected expression
        // preview; on other tabs any expression preview is cleared first, so only the calibration
        // preview stays queued.
        if (value == CharacterEditorTab.Expression)
        {
            QueueCurrentPettingCalibrationPreview();
            QueueSelectedExpressionPreview(true);
        }
        else
        {
            QueueClearCurrentExpressionPreview();
            QueueCurrentPettingCalibrationPreview();
        }
    }

    /// <summary>
    /// Showing or hiding the petting guide changes what the calibration preview draws, so a new
    /// preview is queued.
    /// </summary>
    partial void OnIsPettingCalibrationGuideVisibleChanged(bool value)
    {
        QueueCurrentPettingCalibrationPreview();
    }

    /// <summary>
    /// A calibration state change alters which grounding, save and motion set actions may run, so
    /// every dependent command re-queries CanExecute here; a command left out would keep a stale
    /// enabled state.
    /// </summary>
    partial void OnGroundingCalibrationStateChanged(GroundingCalibrationState value)
    {
        QueueCurrentPettingCalibrationPreview();
        OpenGroundingCalibrationCommand.NotifyCanExecuteChanged();
        SetGroundingOffsetZeroCommand.NotifyCanExecuteChanged();
        ApplyGroundingCalibrationCommand.NotifyCanExecuteChanged();
        ClearGroundingCalibrationCommand.NotifyCanExecuteChanged();
        CancelGroundingCalibrationCommand.NotifyCanExecuteChanged();
        SaveCharacterEditorCommand.NotifyCanExecuteChanged();
        AddSelectedMotionLibraryItemsCommand.NotifyCanExecuteChanged();
        ApplySelectedMotionSetCommand.NotifyCanExecuteChanged();
        OpenMotionSetSaveDialogCommand.NotifyCanExecuteChanged();
        OpenSelectedMotionSetEditorCommand.NotifyCanExecuteChanged();
        OpenSelectedMotionSetMetadataEditorCommand.NotifyCanExecuteChanged();
        OpenSelectedMotionSetDuplicateCommand.NotifyCanExecuteChanged();
        // CanDuplicateSelectedMotionSet has no generated notification tied to calibration state,
        // so it is raised by hand alongside the duplicate command.
        OnPropertyChanged(nameof(CanDuplicateSelectedMotionSet));
        SaveMotionSetCommand.NotifyCanExecuteChanged();
    }
}
