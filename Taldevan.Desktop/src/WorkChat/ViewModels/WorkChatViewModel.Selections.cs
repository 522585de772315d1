/*
 * Keeps the chat's chosen agent provider, worker model and worker effort as bindable state; the
 * MVVM toolkit generates a public property and change notification for each field.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Taldevan.Desktop.Features.CodexAgent;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using Taldevan.Desktop.Features.Voice;
using Taldevan.Desktop.Features.WorkChat.Views;
using Taldevan.Desktop;
using Taldevan.Shared.DesktopUnity;
using Taldevan;

namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public sealed partial class WorkChatViewModel : ChatImageAttachmentComposerViewModel
{
    /// <summary>
    /// Setting the provider also raises change notifications for the listed Codex permission and
    /// provider-status properties; a new property derived from the provider needs its own attribute
    /// here, or its bindings go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCodexPermissionModeApplicable))]
    [NotifyPropertyChangedFor(nameof(CanChangeCodexPermissionMode))]
    [NotifyPropertyChangedFor(nameof(CanConfirmCodexPermissionModeConfirmation))]
    [NotifyPropertyChangedFor(nameof(IsCodexFullAccessEnabled))]
    [NotifyPropertyChangedFor(nameof(CodexPermissionModeToolTip))]
    [NotifyPropertyChangedFor(nameof(IsAgentProviderStatusVisible))]
    private AgentProviderOptionView? _selectedAgentProviderOption;

    /// <summary>
    /// Unlike the provider, the model and effort selections notify only their own property.
    /// </summary>
    [ObservableProperty]
    private WorkerModelOptionView? _selectedWorkerModelOption;

    [ObservableProperty]
    private WorkerEffortOptionView? _selectedWorkerEffortOption;
}
