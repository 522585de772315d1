using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IShellNavigator, IUserNotificationService, IVoicepacketAuthService, ICharacterPreviewHost, ICharacterStageService, ICharacterAuthoringCoordinator, IAuthoringInterruptionGuard, IAsyncDisposable
{
    /// <summary>
    /// Observable fields: the toolkit generates a public property of the same name, capitalized,
    /// that raises change notifications; bind to that property, not to the field.
    /// </summary>
    [ObservableProperty]
    private bool isDebugToolsVisible;

    [ObservableProperty]
    private bool isDebugUpdateNoticeVisible;

    [ObservableProperty]
    private string agentStatusText;

    /// <summary>
    /// IsActiveChatSurfaceVisible is computed from this value, so bindings to it are also notified
    /// when this changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActiveChatSurfaceVisible))]
    private bool isWorkAssistantCharacter;

    /// <summary>
    /// Starts in the idle status text so the voice label is never empty before the first status
    /// update.
    /// </summary>
    [ObservableProperty]
    private string voiceStatusText = "待機中";

    [ObservableProperty]
    private double voiceInputLevel;

    [ObservableProperty]
    private double voiceInputMeterValue;

    /// <summary>
    /// Kept as display text beside the numeric level so the view needs no converter; it starts at
    /// "0%" to match a zero level.
    /// </summary>
    [ObservableProperty]
    private string voiceInputLevelText = "0%";

    [ObservableProperty]
    private bool isVoiceListening;

    [ObservableProperty]
    private bool isVoiceCaptureBusy;

    [ObservableProperty]
    private bool isVoiceSpeaking;

    [ObservableProperty]
    private bool isVoiceInterruptAvailable;

    [ObservableProperty]
    private bool isCharacterResponding;

    [ObservableProperty]
    private bool isWorkRunning;

    /// <summary>
    /// Also drives IsActiveChatSurfaceVisible, alongside IsWorkAssistantCharacter.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActiveChatSurfaceVisible))]
    private bool isChatOverlayVisible;

    [ObservableProperty]
    private bool isCharacterDisplayActive;

    [ObservableProperty]
    private string? activeCharacterId;

    [ObservableProperty]
    private string micButtonText;

    [ObservableProperty]
    private bool canSkipConversationHistory;

    [ObservableProperty]
    private double windowX;

    [ObservableProperty]
    private double windowY;

    [ObservableProperty]
    private double windowWidth;

    [ObservableProperty]
    private double windowHeight;

    [ObservableProperty]
    private double characterDisplayScale = DefaultCharacterDisplayScale;

    [ObservableProperty]
    private bool characterFollowsActiveDesktop;

    /// <summary>
    /// Grounding is on by default.
    /// </summary>
    [ObservableProperty]
    private bool autoGroundingEnabled = true;

    [ObservableProperty]
    private string windowInteractionText;

    [ObservableProperty]
    private bool isMoveWindowArmed;

    /// <summary>
    /// Default camera framing and lighting values used until something else assigns them.
    /// </summary>
    [ObservableProperty]
    private double cameraDistance = 1.33;

    [ObservableProperty]
    private double cameraTargetHeight = 1.04;

    [ObservableProperty]
    private string lightingPresetId;

    [ObservableProperty]
    private double lightingBrightness = 1.0;

    [ObservableProperty]
    private double lightingKeyAzimuthDegrees = 26;
}
