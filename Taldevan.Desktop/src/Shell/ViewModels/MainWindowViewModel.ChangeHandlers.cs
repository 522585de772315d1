/*
 * Reacts to property changes on the main window view model by passing them on. Appearance and
 * motion settings go to child view models and are saved under a version counter. Computed
 * diagnostics and settings-screen flags are raised again, and voice meter, chat overlay and
 * character display state are forwarded to their feature view models. Window position and size
 * changes refresh display values and raise overlay placement notifications unless suppression
 * flags are set. Width changes also keep the height in step.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Shell.Models;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveMarkdown.Avalonia;
using Microsoft.Win32;
using FluentIcons.Avalonia;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public partial class MainWindowViewModel : ObservableObject,
    IShellNavigator,
    IUserNotificationService,
    IVoicepacketAuthService,
    ICharacterPreviewHost,
    ICharacterStageService,
    ICharacterAuthoringCoordinator,
    IAuthoringInterruptionGuard,
    IAsyncDisposable
{
    /// <summary>
    /// Upload consent feeds both the analytics toggle's editability and the status text, so a
    /// change here raises change notifications for both.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProductAnalyticsSettingEnabled))]
    [NotifyPropertyChangedFor(nameof(DiagnosticsExternalDeliveryStatusText))]
    private bool _isDiagnosticsUploadEnabled;

    /// <summary>
    /// A save in progress locks the analytics toggle, so only that computed flag needs raising.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProductAnalyticsSettingEnabled))]
    private bool _isDiagnosticsSettingsSaving;

    /// <summary>
    /// A non-null value means the deletion confirmation is open, and the character dialog blur also
    /// depends on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDiagnosticsDataDeletionConfirmationOpen))]
    [NotifyPropertyChangedFor(nameof(IsCharacterDialogBlurActive))]
    private DiagnosticsDataDeletionConfirmationView? _activeDiagnosticsDataDeletionConfirmation;

    /// <summary>
    /// The analytics toggle can be changed only while upload consent is on and no save is running.
    /// </summary>
    public bool IsProductAnalyticsSettingEnabled => IsDiagnosticsUploadEnabled && !IsDiagnosticsSettingsSaving;

    /// <summary>
    /// Only upload consent and analytics together select the first text. Upload alone selects the
    /// diagnostics-only text. With upload off, the no-sending text shows even if analytics is true.
    /// </summary>
    public string DiagnosticsExternalDeliveryStatusText => (IsDiagnosticsUploadEnabled, IsProductAnalyticsEnabled) switch
    {
        (true, true) => "診断データと利用状況データを送信します。",
        (true, false) => "診断データのみ送信します。",
        _ => "外部への送信は行いません。"
    };

    public bool IsDiagnosticsDataDeletionConfirmationOpen => ActiveDiagnosticsDataDeletionConfirmation is not null;

    /// <summary>
    /// The success and error flags exclude each other: both need non-empty text, and the IsError
    /// flag picks which one shows, so null or empty text hides both.
    /// </summary>
    public bool IsQueuedTelemetryClearFeedbackSuccessVisible =>
        !string.IsNullOrEmpty(QueuedTelemetryClearFeedbackText) && !QueuedTelemetryClearFeedbackIsError;

    public bool IsQueuedTelemetryClearFeedbackErrorVisible =>
        !string.IsNullOrEmpty(QueuedTelemetryClearFeedbackText) && QueuedTelemetryClearFeedbackIsError;

    public bool IsLocalDiagnosticRecordsClearFeedbackSuccessVisible =>
        !string.IsNullOrEmpty(LocalDiagnosticRecordsClearFeedbackText) && !LocalDiagnosticRecordsClearFeedbackIsError;

    public bool IsLocalDiagnosticRecordsClearFeedbackErrorVisible =>
        !string.IsNullOrEmpty(LocalDiagnosticRecordsClearFeedbackText) && LocalDiagnosticRecordsClearFeedbackIsError;

    partial void OnSelectedAppThemeModeOptionChanged(AppThemeModeOptionView value)
    {
        // Returns early while appearance changes are suppressed, for a null option, or when the
        // mode already matches the current one, so the same theme is not applied again.
        if (_suppressAppearanceSettingsChanges || value is null || value.Mode == _appThemeMode)
        {
            return;
        }

        SelectAppThemeMode(value);
    }

    partial void OnReduceMotionChanged(bool value)
    {
        // The child view models get the value before the suppression check, so they follow it even
        // when saving is skipped.
        CharacterWizard.ReduceMotion = value;
        CharactersHome.ReduceMotion = value;
        if (value)
        {
            // Turning reduced motion on clears the wizard's entering-layer flag; turning it off
            // leaves that flag as it is.
            IsCharacterWizardLayerEntering = false;
        }

        if (_suppressAppearanceSettingsChanges)
        {
            return;
        }

        AppAppearanceSettingsState settings = CreateCurrentAppearanceSettings();
        // Each save gets the next number from an atomic increment, so a later toggle passes a
        // higher version than an earlier one; two quick toggles from n give n+1 then n+2.
        int saveVersion = Interlocked.Increment(ref _appearanceSettingsSaveVersion);
        SaveAppearanceSettingsAsync(settings, saveVersion, "演出設定を保存しました。");
    }

    partial void OnSelectedSettingsScreenChanged(SettingsScreenKind value)
    {
        // These flags are computed from the selected screen, so each must be raised again whenever
        // it changes.
        OnPropertyChanged(nameof(IsSettingsTopScreen));
        OnPropertyChanged(nameof(IsVadSettingsScreen));
        OnPropertyChanged(nameof(IsUpdateSettingsScreen));
        OnPropertyChanged(nameof(IsDiagnosticsSettingsScreen));
        OnPropertyChanged(nameof(IsGenericHomeHeaderVisible));
    }

    partial void OnIsAuthoringInterruptionToastVisibleChanged(bool value)
    {
        // The toast and the dialog both feed the same obscuration update, so either one changing
        // refreshes it.
        UpdateAuthoringUiObscuration();
    }

    partial void OnActiveAuthoringInterruptionDialogChanged(CharacterEditorDialogView value)
    {
        UpdateAuthoringUiObscuration();
    }

    partial void OnIsAuthenticatedChanged(bool value)
    {
        // Losing authentication closes the account menu. Gaining it leaves the menu closed until
        // it is opened.
        if (!value)
        {
            IsAccountMenuOpen = false;
        }
    }

    partial void OnIsDebugToolsVisibleChanged(bool value)
    {
        // The update service gets both debug flags together, so each handler sends its new value
        // with the other property's current value.
        Updates.SetDebugUpdateNoticeState(value, IsDebugUpdateNoticeVisible);
    }

    partial void OnIsDebugUpdateNoticeVisibleChanged(bool value)
    {
        Updates.SetDebugUpdateNoticeState(IsDebugToolsVisible, value);
    }

    partial void OnVoiceInputLevelChanged(double value)
    {
        // The meter text also depends on the listening and interrupt state, which is why those
        // handlers refresh it too.
        VoiceInputMeterValue = NormalizeInputLevelForMeter(value);
        UpdateVoiceInputMeterText();
    }

    partial void OnIsVoiceListeningChanged(bool value)
    {
        UpdateMicButtonState();
        UpdateVoiceInputMeterText();
    }

    partial void OnIsVoiceInterruptAvailableChanged(bool value)
    {
        UpdateMicButtonState();
        UpdateVoiceInputMeterText();
    }

    partial void OnIsChatOverlayVisibleChanged(bool value)
    {
        // Copying the event to a local keeps the null check and the invoke on the same delegate.
        var handler = ChatOverlayVisibilityChanged;
        if (handler is null)
        {
            return;
        }

        // When an override request is set, it replaces the default request built from the new
        // visibility.
        handler.Invoke(_chatOverlayPresentationOverride
            ?? ChatWindowPresentationRequest.FromOrigin(value, CharacterControlInvocationOrigin.Default));
    }

    partial void OnIsCharacterDisplayActiveChanged(bool value)
    {
        if (!value)
        {
            // Hiding the character display invalidates pending chat presentation requests; showing
            // it does not.
            _chatPresentationRequests.Invalidate();
        }

        WorkChat.SetCharacterDisplayActive(value);
        Onboarding.SetCharacterDisplayActive(value);
        Voicepackets.Creation.RefreshVoiceRecordingAvailability();
    }

    partial void OnWindowXChanged(double value)
    {
        OnDisplayValueChanged();
        if (!_suppressOverlayPlacementUpdates)
        {
            RaiseOverlayPlacementChanged(SettleOrigin.ExternalProgrammaticMove, true);
        }
    }

    partial void OnWindowYChanged(double value)
    {
        OnDisplayValueChanged();
        if (!_suppressOverlayPlacementUpdates)
        {
            RaiseOverlayPlacementChanged(SettleOrigin.ExternalProgrammaticMove, true);
        }
    }

    partial void OnWindowWidthChanged(double value)
    {
        // Width drives height: unless display or aspect updates are suppressed, the height is
        // recomputed from the new width, which runs the height handler in turn.
        if (!_suppressDisplayUpdates && !_suppressWindowAspectUpdates)
        {
            SyncWindowHeightFromWidth(value);
        }

        OnPropertyChanged(nameof(WindowSizeText));
        OnDisplayValueChanged();
        if (!_suppressOverlayPlacementUpdates)
        {
            RaiseOverlayPlacementChanged(SettleOrigin.ExternalProgrammaticMove, true);
        }
    }

    partial void OnWindowHeightChanged(double value)
    {
        OnPropertyChanged(nameof(WindowSizeText));
        // With aspect updates suppressed, only the size text is raised; unlike the width handler,
        // display values and overlay placement are skipped.
        if (_suppressWindowAspectUpdates)
        {
            return;
        }

        OnDisplayValueChanged();
        if (!_suppressOverlayPlacementUpdates)
        {
            RaiseOverlayPlacementChanged(SettleOrigin.ExternalProgrammaticMove, true);
        }
    }

    partial void OnCharacterFollowsActiveDesktopChanged(bool value)
    {
        if (!_suppressDisplayUpdates)
        {
            // Settings are persisted only when display updates are not suppressed, but the
            // behavior-changed event is raised either way.
            SchedulePersistAndQueueDisplaySettings();
        }

        CharacterWindowBehaviorChanged?.Invoke();
    }
}
