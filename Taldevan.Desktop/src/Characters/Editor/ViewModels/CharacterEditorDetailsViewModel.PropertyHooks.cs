/*
 * Reacts to changes of the editor tab, the petting calibration guide visibility and the grounding
 * calibration state by queuing preview updates and refreshing command availability. Every hook
 * queues the current petting calibration preview; only the tab hook also queues or clears the
 * selected expression preview.
 */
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
    partial void OnSelectedCharacterEditorTabChanged(CharacterEditorTab value)
    {
        // On the Expression tab the calibration preview is queued before the selected expression
        // preview.
        if (value == CharacterEditorTab.Expression)
        {
            QueueCurrentPettingCalibrationPreview();
            QueueSelectedExpressionPreview(true);
        }
        else
        {
            // Leaving the Expression tab clears the expression preview first, then queues the
            // calibration preview.
            QueueClearCurrentExpressionPreview();
            QueueCurrentPettingCalibrationPreview();
        }
    }

    partial void OnIsPettingCalibrationGuideVisibleChanged(bool value)
    {
        QueueCurrentPettingCalibrationPreview();
    }

    partial void OnGroundingCalibrationStateChanged(GroundingCalibrationState value)
    {
        QueueCurrentPettingCalibrationPreview();
        // Bound controls re-query CanExecute, so their enabled state follows the new calibration
        // state.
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
        // This flag is a plain property rather than a command, so raising PropertyChanged makes
        // bindings re-read it.
        OnPropertyChanged(nameof(CanDuplicateSelectedMotionSet));
        SaveMotionSetCommand.NotifyCanExecuteChanged();
    }
}
