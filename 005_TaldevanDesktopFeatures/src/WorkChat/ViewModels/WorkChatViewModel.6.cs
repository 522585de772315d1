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
using Taldevan.Desktop.Features.CodexAgent.Views;
using Taldevan.Desktop.Features.PersonalKnowledge.ViewModels;
using Taldevan.Desktop.Features.Voice;
using Taldevan.Desktop.Features.TaskHistory.ViewModels;
using Taldevan.Desktop.Features.WorkChat.Views;
using Taldevan.Desktop.Localization;
using Taldevan.Desktop.Rendering;
using Taldevan.Desktop.Voice;
using Taldevan.Desktop;
using Taldevan.LocalService.Rendering;
using Taldevan.Shared.BackendDesktop.PersonalKnowledge;
using Taldevan.Shared.BackendDesktop.WorkChat;
using Taldevan.Shared.DesktopUnity;
using Taldevan.WorkerCore;
using Taldevan.WorkerCore.WorkerRunner;
using Taldevan;
using Taldevan.WorkerTool;

namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public sealed partial class WorkChatViewModel : ChatImageAttachmentComposerViewModel
{
    /// <summary>
    /// The selected provider drives the permission-mode flags, full-access state, tooltip and
    /// provider status visibility, so all of them are re-raised whenever it changes.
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
    /// While the character display is active the provider switch and related status and detail
    /// visibility are recalculated, so binding to these derived properties stays in step with this
    /// flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSwitchAgentProvider))]
    [NotifyPropertyChangedFor(nameof(IsAgentProviderSwitchBlocked))]
    [NotifyPropertyChangedFor(nameof(IsAgentProviderStatusVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerAiDetailVisible))]
    [NotifyPropertyChangedFor(nameof(AgentProviderSwitchToolTip))]
    private bool _isCharacterDisplayActive;

    /// <summary>
    /// Availability gates model switching, selection and catalog refresh; the refresh command's
    /// CanExecute is re-queried here so the button enables or disables without a separate
    /// notification.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelectedAgentUnavailable))]
    [NotifyPropertyChangedFor(nameof(IsAgentProviderStatusVisible))]
    [NotifyPropertyChangedFor(nameof(CanSwitchWorkerModel))]
    [NotifyPropertyChangedFor(nameof(CanSelectWorkerModel))]
    [NotifyPropertyChangedFor(nameof(CanRefreshWorkerModelCatalog))]
    [NotifyPropertyChangedFor(nameof(WorkerModelSwitchToolTip))]
    [NotifyPropertyChangedFor(nameof(WorkerModelCatalogRefreshToolTip))]
    [NotifyCanExecuteChangedFor(nameof(RefreshWorkerModelCatalogCommand))]
    private bool _selectedAgentProviderAvailable;

    [ObservableProperty]
    private string _selectedAgentUnavailableMessage;

    [ObservableProperty]
    private bool _canRunWorker;

    /// <summary>
    /// Visibility feeds the error and warning flags together with severity, so toggling it alone is
    /// enough to update both badges and the configuration message.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWorkerConfigurationMessageVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerAiDetailVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerRuntimeWarningError))]
    [NotifyPropertyChangedFor(nameof(IsWorkerRuntimeWarningWarning))]
    private bool _isWorkerRuntimeWarningVisible;

    [ObservableProperty]
    private string _workerRuntimeWarningMessage;

    /// <summary>
    /// Severity picks between the error and warning styles and the shown symbol; changing it while
    /// hidden still notifies, keeping the flags correct when the warning reappears.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWorkerRuntimeWarningError))]
    [NotifyPropertyChangedFor(nameof(IsWorkerRuntimeWarningWarning))]
    [NotifyPropertyChangedFor(nameof(WorkerRuntimeWarningSymbol))]
    private WorkerRuntimeNoticeSeverity _workerRuntimeWarningSeverity;

    [ObservableProperty]
    private bool _isRetryingAgentAvailability;

    [ObservableProperty]
    private string _draftMessage;

    [ObservableProperty]
    private string _workChatProjectName;

    [ObservableProperty]
    private string _workChatWorkspacePath;

    [ObservableProperty]
    private string _workerTitle;

    [ObservableProperty]
    private string _workerStatus;

    [ObservableProperty]
    private string _workerDetailText;

    [ObservableProperty]
    private string _workerModelLabel;

    [ObservableProperty]
    private WorkerModelOptionView? _selectedWorkerModelOption;

    [ObservableProperty]
    private WorkerEffortOptionView? _selectedWorkerEffortOption;

    /// <summary>
    /// Catalog availability controls the model selector, effort and fast-mode visibility as well as
    /// the refresh command, so a failed catalog load hides those controls rather than showing empty
    /// choices.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWorkerModelCatalogUnavailable))]
    [NotifyPropertyChangedFor(nameof(CanSelectWorkerModel))]
    [NotifyPropertyChangedFor(nameof(IsWorkerModelSelectorVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerConfigurationMessageVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerEffortVisible))]
    [NotifyPropertyChangedFor(nameof(IsWorkerFastModeVisible))]
    [NotifyPropertyChangedFor(nameof(CanRefreshWorkerModelCatalog))]
    [NotifyPropertyChangedFor(nameof(WorkerModelCatalogRefreshToolTip))]
    [NotifyCanExecuteChangedFor(nameof(RefreshWorkerModelCatalogCommand))]
    private bool _isWorkerModelCatalogAvailable;

    [ObservableProperty]
    private bool _isWorkerFastMode;
}
