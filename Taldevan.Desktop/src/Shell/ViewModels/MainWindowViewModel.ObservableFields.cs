/*
 * Holds main window view state as private fields that the CommunityToolkit MVVM source generator
 * turns into public properties raising change notifications.
 */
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
    /// Changing this flag or the overlay flag also raises a change notification for
    /// IsActiveChatSurfaceVisible, so bindings on that value re-evaluate instead of going stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActiveChatSurfaceVisible))]
    private bool isWorkAssistantCharacter;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActiveChatSurfaceVisible))]
    private bool isChatOverlayVisible;

    /// <summary>
    /// The generated CameraDistance and CameraTargetHeight properties start at these values until
    /// something assigns them.
    /// </summary>
    [ObservableProperty]
    private double cameraDistance = 1.33;

    [ObservableProperty]
    private double cameraTargetHeight = 1.04;
}
