/*
 * Private helper types the main window view model keeps as state: a one-shot capture lease for
 * renderer drag sessions, a record tying a drag session to its endpoint stamp and lease, a
 * convergence request tagged with a lifecycle version, and an authoring interruption request
 * carrying its dialog and two completion sources.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using Avalonia;
using Avalonia.LogicalTree;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Updates.Models;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;
using Taldevan.Desktop.Features.Shell.Models;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IShellNavigator,
    IUserNotificationService,
    Features.Voice.Services.IVoicepacketAuthService,
    Features.Characters.Editor.Services.ICharacterPreviewHost,
    Features.Characters.Library.Services.ICharacterStageService,
    ICharacterAuthoringCoordinator,
    IAuthoringInterruptionGuard,
    IAsyncDisposable
{

    private sealed class RendererDomCaptureLease : IPhysicalDragCaptureLease
    {
        public bool IsCaptureActive { get; private set; } = true;

        /// <summary>
        /// Returns true only on the first call, then false on every later call, so exactly one
        /// caller sees itself as the one that released capture; nothing sets the lease active
        /// again.
        /// </summary>
        public bool TryReleaseCapture()
        {
            var wasActive = IsCaptureActive;
            IsCaptureActive = false;
            return wasActive;
        }
    }

    /// <summary>
    /// Record equality compares the session id, the endpoint stamp and the lease together.
    /// </summary>
    private sealed record RendererDomDragBinding(
        long RendererDragSessionId,
        RendererEndpointLifecycleStamp Endpoint,
        RendererDomCaptureLease CaptureLease);

    /// <summary>
    /// Two pending entries are equal only when both the request and the lifecycle version match.
    /// </summary>
    private sealed record PendingDesktopStableConvergence(
        StableConvergenceRequest Request,
        long DesktopLifecycleVersion);

    private sealed class AuthoringInterruptionRequest
    {
        public AuthoringInterruptionRequest(AuthoringInterruptionKind kind)
        {
            Kind = kind;
            // RunContinuationsAsynchronously keeps awaiting code from running inline inside the
            // call that sets either source's result.
            DialogCompletion = new TaskCompletionSource<CharacterEditorDialogResult>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public AuthoringInterruptionKind Kind { get; }

        /// <summary>
        /// Null until assigned; the only settable member.
        /// </summary>
        public CharacterEditorDialogView? Dialog { get; set; }

        public TaskCompletionSource<CharacterEditorDialogResult> DialogCompletion { get; }

        public TaskCompletionSource<bool> Completion { get; }
    }
}
