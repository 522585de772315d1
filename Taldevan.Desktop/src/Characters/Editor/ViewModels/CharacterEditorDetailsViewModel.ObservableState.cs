/*
 * Holds the editor's observable state and the property-change hooks that keep it in step with the
 * draft, the settings store and the renderer preview. The grounding calibration offset exists both
 * as a number and as editable text, and the two handlers for it feed each other. Re-entry flags
 * stop one handler from rewriting the field the user is editing. Suppression flags let code set
 * properties without firing their hooks. The offset is sent to the renderer only while a
 * calibration is active and its issuance token is still current, and the status text changes only
 * when the renderer accepts the value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Characters.ExpressionEditor.ViewModels;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Desktop.Features.Vrm;
using Taldevan.Desktop.Features.Vrm.ViewModels;
using System.Threading.Channels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels
{
    public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
    {
        partial void OnGroundingCalibrationWorkingOffsetMetersChanged(double value)
        {
            // Set while the offset is being assigned internally, so the change does not run this
            // handler again.
            if (_suppressGroundingCalibrationWorkingOffsetChange)
            {
                return;
            }

            // If the runtime resolution changes the value, the resolved value is written back
            // through SetGroundingCalibrationWorkingOffsetWithoutLiveUpdate. Text is not resynced
            // when the change came from typing, so the user's text is not overwritten mid-edit.
            double workingValue = MotionGroundingOffset.ResolveRuntime(value);
            if (!value.Equals(workingValue))
            {
                SetGroundingCalibrationWorkingOffsetWithoutLiveUpdate(workingValue);
            }
            else if (!_groundingCalibrationWorkingOffsetChangeFromText)
            {
                SynchronizeGroundingCalibrationWorkingOffsetText(workingValue);
            }

            RendererPreviewCalibrationIssuanceToken previewIssuance;
            string playbackId;
            // Reads the calibration state, token and playback id together under the preview gate
            // so they form a consistent snapshot. The renderer queue call runs after the lock is
            // released.
            lock (_previewLifecycleGate)
            {
                // Leaves early when calibration is not active or there is no operation token. It
                // also leaves when the playback id is empty or the renderer reports the token as
                // no longer current, so an ended preview gets no update.
                if (GroundingCalibrationState != GroundingCalibrationState.Active
                    || _groundingCalibrationOperation?.IssuanceToken is not { } token
                    || string.IsNullOrEmpty(_groundingCalibrationOperation.PlaybackId)
                    || !_renderer.IsCurrentPreviewCalibrationIssuance(token))
                {
                    return;
                }

                previewIssuance = token;
                playbackId = _groundingCalibrationOperation.PlaybackId!;
            }

            if (_renderer.QueuePreviewCalibrationGroundingOffset(
                previewIssuance,
                playbackId,
                workingValue))
            {
                // The status changes only when the renderer accepted the queued offset. For
                // example, 0.05 shows as "+0.05", -0.1 as "-0.10" and 0 as "0.00".
                GroundingCalibrationStatusText =
                    $"現在の調整値: {workingValue:+0.00;-0.00;0.00} m";
            }
        }

        partial void OnGroundingCalibrationWorkingOffsetTextChanged(string value)
        {
            if (_suppressGroundingCalibrationWorkingOffsetTextChange)
            {
                return;
            }

            // Parses with the current culture, so the decimal separator follows the user's locale.
            // Text that does not parse, is NaN or infinity, or makes NormalizeStored return null
            // marks the field invalid and leaves the numeric offset unchanged.
            if (!double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out double parsed)
                || !double.IsFinite(parsed)
                || MotionGroundingOffset.NormalizeStored(parsed) is not { } normalized)
            {
                IsGroundingCalibrationWorkingOffsetValid = false;
                return;
            }

            IsGroundingCalibrationWorkingOffsetValid = true;
            // Marks the numeric change as coming from text so the value handler does not rewrite
            // the field. The finally block clears the mark even if the assignment throws.
            _groundingCalibrationWorkingOffsetChangeFromText = true;
            try
            {
                GroundingCalibrationWorkingOffsetMeters = normalized;
            }
            finally
            {
                _groundingCalibrationWorkingOffsetChangeFromText = false;
            }

            // When normalization altered the typed number, the text is replaced with the
            // normalized form so the field shows the value actually in use.
            if (!parsed.Equals(normalized))
            {
                SynchronizeGroundingCalibrationWorkingOffsetText(normalized);
            }
        }

        [ObservableProperty]
        private Bitmap? characterCardImage;

        [ObservableProperty]
        private string characterCardImageError = string.Empty;

        [ObservableProperty]
        private Bitmap? previewCharacterCardImage;

        partial void OnSelectedCharacterVoicepacketOptionChanged(VoicepacketOptionView? value)
        {
            if (_suppressCharacterVoicepacketOptionUpdates)
            {
                return;
            }

            // Passes the option's id, or null when the selection is cleared. Nothing is written
            // when no draft is loaded.
            CharacterEditorDraft?.SetVoicepacketId(value?.Id);
        }

        partial void OnIsAgenticMemoryEnabledChanged(bool value)
        {
            if (_suppressAgenticMemorySettingUpdates)
            {
                return;
            }

            // Starts the save without awaiting it, so the property setter returns at once.
            _ = SaveAgenticMemoryEnabledAsync(value);
        }

        [ObservableProperty]
        private string agenticMemorySaveStatusText = string.Empty;

        public ObservableCollection<MotionLibraryMotionItemView> CharacterMotionLibraryItems { get; } = new();
        public ObservableCollection<CharacterExpressionEditorItemView> CharacterExpressions { get; } = new();

        partial void OnSelectedCharacterExpressionChanged(CharacterExpressionEditorItemView? value)
        {
            // Refreshes the selection flags and blend-shape bound states before queuing the
            // preview, so the preview reflects the new selection. The preview is requested
            // immediately rather than delayed.
            SyncSelectedCharacterExpressionFlags();
            SyncExpressionBlendShapeBoundStates();
            QueueSelectedExpressionPreview(immediate: true);
        }

        [ObservableProperty]
        private string expressionBindingSaveStatusText = string.Empty;

        partial void OnExpressionBlendShapeFilterTextChanged(string value)
            => RefreshFilteredCharacterBlendShapeOptions();

        [ObservableProperty]
        private string selectedCharacterMotionSetName = string.Empty;

        [ObservableProperty]
        private bool isCharacterMotionLibraryPickerVisible;

        [ObservableProperty]
        private bool isCharacterMotionLibraryLoading;

        [ObservableProperty]
        private string characterMotionLibraryStatusText = string.Empty;

        [ObservableProperty]
        private CharacterMotionGroupView? characterMotionLibraryTargetGroup;

        [ObservableProperty]
        private MotionLibraryMotionItemView? selectedCharacterMotionLibraryItem;

        [ObservableProperty]
        private string characterMotionLibrarySearchText = string.Empty;

        [ObservableProperty]
        private bool isCharacterMotionSetDialogVisible;

        [ObservableProperty]
        private bool isCharacterMotionSetDialogLoading;

        [ObservableProperty]
        private string motionSetDialogStatusText = string.Empty;

        [ObservableProperty]
        private string characterMotionSetSearchText = string.Empty;

        [ObservableProperty]
        private string characterIntegrationSaveStatusText = string.Empty;

        [ObservableProperty]
        private string characterVoicepacketSaveStatusText = string.Empty;

        /// <summary>
        /// Busy changes re-raise HasPendingLocalAuthoringWork so bindings to it update.
        /// </summary>
        partial void OnIsSystemPromptAssistantBusyChanged(bool value)
            => OnPropertyChanged(nameof(HasPendingLocalAuthoringWork));

        [ObservableProperty]
        private bool isAiContextRecentLetterDraftActive;

        partial void OnIsResponseTestBusyChanged(bool value)
        {
            // The clear command's availability depends on this busy flag, so it is re-evaluated
            // alongside the pending-work notification.
            ClearResponseTestMessagesCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(HasPendingLocalAuthoringWork));
        }

        [ObservableProperty]
        private bool hasPreparedResponse;

        [ObservableProperty]
        private string preparedResponseTestApiKey = string.Empty;

        /// <summary>
        /// Default user text for the response test.
        /// </summary>
        [ObservableProperty]
        private string preparedResponseTestUserText = "そばにいてほしいな。";

        [ObservableProperty]
        private bool isDeletingCharacter;

        partial void OnIsMotionSetDeleteConfirmationVisibleChanged(bool value)
        {
            // Both delete commands depend on whether the confirmation is visible, so their
            // can-execute state is refreshed on every change.
            RequestMotionSetDeleteCommand.NotifyCanExecuteChanged();
            ConfirmMotionSetDeleteCommand.NotifyCanExecuteChanged();
        }
    }
}
