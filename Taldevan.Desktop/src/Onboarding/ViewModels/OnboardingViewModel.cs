/*
 * Runs a seven-step first-run guide that lets the user pick a worker AI provider, checks that its
 * command-line tool is present, and applies the choice. Show, replay and close requests come in
 * through public calls and relay commands. Provider probes, confirm and disable calls, and
 * provider snapshot events feed one shared set of detection fields. Steps that change state take a
 * single-slot gate and run their UI updates through the dispatcher. Closing saves an
 * acknowledgement so the guide is not shown again on later launches, except when it was opened as
 * a replay.
 */
using System.Collections.ObjectModel;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Onboarding.Models;
using Taldevan.Desktop.Features.Onboarding.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentIcons.Common;

namespace Taldevan.Desktop.Features.Onboarding.ViewModels;

public partial class OnboardingViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Slide order is the step order: CurrentStepIndex indexes this array directly, and the Steps
    /// list built in the constructor has one entry per slide at the same position, so the two must
    /// be changed together.
    /// </summary>
    private static readonly OnboardingSlideView[] Slides =
    [
        new(
            OnboardingStep.Welcome,
            "STEP 1 / 7",
            "Tataraへようこそ",
            "Tataraは、自分のAIキャラクターを作り、一緒に過ごせるプラットフォームです。",
            Symbol.Heart),
        new(
            OnboardingStep.WorkerAiChoice,
            "STEP 2 / 7",
            "一緒に作業するAIを選ぶ",
            "Codex、GitHub Copilot、OpenCodeのいずれか1つと連携すると、キャラクターと話しながら作業できます。",
            Symbol.BrainCircuit),
        new(
            OnboardingStep.WorkerAiSetup,
            "STEP 3 / 7",
            "WorkerAIの接続を確認",
            "選んだWorkerAIだけを検出します。見つからない場合は、インストールとログインを済ませて再検出してください。",
            Symbol.ArrowClockwise),
        new(
            OnboardingStep.CreateCharacter,
            "STEP 4 / 7",
            "自分のAIキャラクターを作ろう",
            "質問に答えるウィザードで簡単に作れます。Tatara公式モデルのほか、外部ツールで用意したVRMも利用できます。",
            Symbol.Person),
        new(
            OnboardingStep.EditCharacter,
            "STEP 5 / 7",
            "もっと自分らしく編集",
            "プロフィール、見た目、モーション、会話スタイルは、作成後もいつでも細かく調整できます。",
            Symbol.Edit),
        new(
            OnboardingStep.CreateVoice,
            "STEP 6 / 7",
            "キャラクターの声を作ろう",
            "ボイスを作成してキャラクターへ設定すると、会話をそのキャラクターらしい声で楽しめます。",
            Symbol.Mic),
        new(
            OnboardingStep.Community,
            "STEP 7 / 7",
            "みんなとTataraを育てよう",
            "フォーラムで機能要望を届けたり、ユーザー同士で知見やキャラクターを見せ合えます。",
            Symbol.Chat)
    ];

    private readonly IOnboardingWorkerAiService _workerAi;
    private readonly OnboardingSettingsStore _settingsStore;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly ISystemBrowserLauncher _browserLauncher;
    /// <summary>
    /// Given a provider id, returns whether that provider's executable can be found and where. The
    /// constructor lets a caller inject this probe; otherwise it falls back to the worker AI
    /// service's own probe.
    /// </summary>
    private readonly Func<string, AgentAvailabilityProbe> _availabilityProbe;
    private readonly Uri _frontendBaseUri;
    /// <summary>
    /// Used for every long-running call in this class, including ReplayAsync, instead of a per-call
    /// token, so only application shutdown cancels apply and save work.
    /// </summary>
    private readonly CancellationToken _shutdownToken;
    /// <summary>
    /// A one-slot gate taken with a zero timeout. A second apply or close started while one is
    /// running is dropped at once rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Holds the most recent provider snapshot even while the guide is closed, so a later detection
    /// can apply it without waiting for a new event.
    /// </summary>
    private AgentSnapshot? _latestAgentSnapshot;
    /// <summary>
    /// When true, closing the guide does not save an acknowledgement, so a user-started replay
    /// leaves the stored state unchanged.
    /// </summary>
    private bool _isManualReplay;
    /// <summary>
    /// Set after the selected provider has been confirmed or disabled, so moving back and forward
    /// past the setup step does not apply the same choice twice. Open and every selection change
    /// reset it.
    /// </summary>
    private bool _integrationApplied;
    /// <summary>
    /// Stored as an int so Dispose can use Interlocked.Exchange and ShowIfPendingAsync can use
    /// Volatile.Read on it.
    /// </summary>
    private int _disposed;

    [ObservableProperty]
    private bool _isOpen;

    /// <summary>
    /// Every property derived from the current slide is listed here, so one index change refreshes
    /// all step flags and the next-button label together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentSlide))]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyPropertyChangedFor(nameof(IsLastStep))]
    [NotifyPropertyChangedFor(nameof(IsWelcomeStep))]
    [NotifyPropertyChangedFor(nameof(IsWorkerAiChoiceStep))]
    [NotifyPropertyChangedFor(nameof(IsWorkerAiSetupStep))]
    [NotifyPropertyChangedFor(nameof(IsCreateCharacterStep))]
    [NotifyPropertyChangedFor(nameof(IsEditCharacterStep))]
    [NotifyPropertyChangedFor(nameof(IsCreateVoiceStep))]
    [NotifyPropertyChangedFor(nameof(IsCommunityStep))]
    [NotifyPropertyChangedFor(nameof(NextButtonText))]
    private int _currentStepIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCodexSelected))]
    [NotifyPropertyChangedFor(nameof(IsCopilotSelected))]
    [NotifyPropertyChangedFor(nameof(IsOpenCodeSelected))]
    [NotifyPropertyChangedFor(nameof(IsNoIntegrationSelected))]
    [NotifyPropertyChangedFor(nameof(IsProviderSelected))]
    [NotifyPropertyChangedFor(nameof(ProviderName))]
    [NotifyPropertyChangedFor(nameof(InstallCommand))]
    [NotifyPropertyChangedFor(nameof(IsChocolateySetupGuideVisible))]
    [NotifyPropertyChangedFor(nameof(LoginCommand))]
    [NotifyPropertyChangedFor(nameof(NextButtonText))]
    private OnboardingIntegrationChoice _selectedIntegration;

    /// <summary>
    /// Drives the status icon and every IsDetection flag. Checking counts as busy, and both
    /// Detected and Ready count as ready.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDetectionBusy))]
    [NotifyPropertyChangedFor(nameof(IsDetectionChecking))]
    [NotifyPropertyChangedFor(nameof(IsDetectionMissing))]
    [NotifyPropertyChangedFor(nameof(IsDetectionReady))]
    [NotifyPropertyChangedFor(nameof(IsDetectionError))]
    [NotifyPropertyChangedFor(nameof(IsIntegrationDisabled))]
    [NotifyPropertyChangedFor(nameof(IsDetectionNeutral))]
    [NotifyPropertyChangedFor(nameof(DetectionStatusSymbol))]
    private OnboardingDetectionState _detectionState;

    [ObservableProperty]
    private string _detectionTitle = "まだ確認していません";

    [ObservableProperty]
    private string _detectionMessage = "この画面を開くと、選んだWorkerAIをTataraが確認します。";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDetectionBusy))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string _noticeText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProviderChangeBlocked))]
    private bool _isCharacterDisplayActive;

    public OnboardingViewModel(
        IOnboardingWorkerAiService workerAi,
        OnboardingSettingsStore settingsStore,
        IUiDispatcher uiDispatcher,
        Uri frontendBaseUri,
        CancellationToken shutdownToken,
        ISystemBrowserLauncher? browserLauncher = null,
        Func<string, AgentAvailabilityProbe>? availabilityProbe = null)
    {
        _workerAi = workerAi ?? throw new ArgumentNullException(nameof(workerAi));
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
        _frontendBaseUri = frontendBaseUri ?? throw new ArgumentNullException(nameof(frontendBaseUri));
        _shutdownToken = shutdownToken;
        _browserLauncher = browserLauncher ?? new SystemBrowserLauncher();
        // Binds the service's method as the default probe, so tests can replace detection without
        // replacing the whole service.
        _availabilityProbe = availabilityProbe ?? _workerAi.ProbeAvailability;
        Steps = new ObservableCollection<OnboardingStepItemView>(
        [
            new(1, "ようこそ"),
            new(2, "WorkerAI"),
            new(3, "接続確認"),
            new(4, "キャラ作成"),
            new(5, "編集"),
            new(6, "ボイス"),
            new(7, "フォーラム")
        ]);
        // Sets the first item active before the first index change, because the change handler
        // does not run for the initial value of zero.
        UpdateStepItems();
        // Dispose removes this handler; without that the service would keep this view model alive
        // through the event.
        _workerAi.SnapshotChanged += OnAgentSnapshotChanged;
    }

    public event Action? CreateCharacterRequested;
    public event Action? Closed;

    public ObservableCollection<OnboardingStepItemView> Steps { get; }
    /// <summary>
    /// Throws if the index ever leaves 0 to 6. Back and NextAsync stop at the ends to keep it in
    /// range.
    /// </summary>
    public OnboardingSlideView CurrentSlide => Slides[CurrentStepIndex];
    public bool CanGoBack => CurrentStepIndex > 0;
    public bool IsLastStep => CurrentSlide.Step == OnboardingStep.Community;
    public bool IsWelcomeStep => CurrentSlide.Step == OnboardingStep.Welcome;
    public bool IsWorkerAiChoiceStep => CurrentSlide.Step == OnboardingStep.WorkerAiChoice;
    public bool IsWorkerAiSetupStep => CurrentSlide.Step == OnboardingStep.WorkerAiSetup;
    public bool IsCreateCharacterStep => CurrentSlide.Step == OnboardingStep.CreateCharacter;
    public bool IsEditCharacterStep => CurrentSlide.Step == OnboardingStep.EditCharacter;
    public bool IsCreateVoiceStep => CurrentSlide.Step == OnboardingStep.CreateVoice;
    public bool IsCommunityStep => CurrentSlide.Step == OnboardingStep.Community;
    public bool IsCodexSelected => SelectedIntegration == OnboardingIntegrationChoice.Codex;
    public bool IsCopilotSelected => SelectedIntegration == OnboardingIntegrationChoice.Copilot;
    public bool IsOpenCodeSelected => SelectedIntegration == OnboardingIntegrationChoice.OpenCode;
    public bool IsNoIntegrationSelected => SelectedIntegration == OnboardingIntegrationChoice.None;
    public bool IsProviderSelected => !IsNoIntegrationSelected;
    /// <summary>
    /// Also reports busy while an apply or close holds IsBusy, even when the detection state is not
    /// Checking.
    /// </summary>
    public bool IsDetectionBusy => DetectionState == OnboardingDetectionState.Checking || IsBusy;
    public bool IsDetectionChecking => DetectionState == OnboardingDetectionState.Checking;
    public bool IsDetectionMissing => DetectionState == OnboardingDetectionState.Missing;

    public bool IsDetectionReady =>
        DetectionState is OnboardingDetectionState.Detected or OnboardingDetectionState.Ready;
    public bool IsDetectionError => DetectionState == OnboardingDetectionState.Error;
    public bool IsIntegrationDisabled => DetectionState == OnboardingDetectionState.Disabled;
    public bool IsDetectionNeutral => DetectionState is OnboardingDetectionState.NotChecked or OnboardingDetectionState.Disabled;

    public Symbol DetectionStatusSymbol => DetectionState switch
    {
        OnboardingDetectionState.Checking => Symbol.ArrowClockwise,
        OnboardingDetectionState.Missing => Symbol.Warning,
        OnboardingDetectionState.Detected or OnboardingDetectionState.Ready => Symbol.CheckmarkCircle,
        OnboardingDetectionState.Error => Symbol.ErrorCircle,
        OnboardingDetectionState.Disabled => Symbol.Dismiss,
        _ => Symbol.Question
    };

    public bool HasNotice => !string.IsNullOrWhiteSpace(NoticeText);
    public bool IsProviderChangeBlocked => IsCharacterDisplayActive;
    public string ProviderName => SelectedIntegration switch
    {
        OnboardingIntegrationChoice.Copilot => "GitHub Copilot CLI",
        OnboardingIntegrationChoice.OpenCode => "OpenCode CLI",
        OnboardingIntegrationChoice.None => "WorkerAI",
        _ => "Codex CLI"
    };
    /// <summary>
    /// Every platform that is neither Windows nor macOS is shown as Linux.
    /// </summary>
    public string OperatingSystemName => OperatingSystem.IsWindows() ? "Windows" :
        OperatingSystem.IsMacOS() ? "macOS" : "Linux";
    public string InstallCommand =>
        ResolveInstallCommand(SelectedIntegration, OperatingSystem.IsWindows(), OperatingSystem.IsMacOS());
    public bool IsChocolateySetupGuideVisible =>
        RequiresChocolateySetupGuide(SelectedIntegration, OperatingSystem.IsWindows());
    /// <summary>
    /// The default arm covers Codex. Its text is an instruction shown to the user, not a runnable
    /// command.
    /// </summary>
    public string LoginCommand => SelectedIntegration switch
    {
        OnboardingIntegrationChoice.Copilot => "copilot login",
        OnboardingIntegrationChoice.OpenCode => "opencode auth login",
        OnboardingIntegrationChoice.None => string.Empty,
        _ => "codex  →  Sign in with ChatGPT"
    };
    /// <summary>
    /// The label depends on both the step and the selection. For example, on the choice step with
    /// nothing selected it offers to continue without a link, and every step after setup shows a
    /// plain next label.
    /// </summary>
    public string NextButtonText =>
        CurrentSlide.Step switch
        {
            OnboardingStep.WorkerAiChoice => SelectedIntegration switch
            {
                OnboardingIntegrationChoice.Codex => "Codex CLIで続ける",
                OnboardingIntegrationChoice.Copilot => "GitHub Copilot CLIで続ける",
                OnboardingIntegrationChoice.OpenCode => "OpenCode CLIで続ける",
                _ => "連携せずに続ける"
            },
            OnboardingStep.WorkerAiSetup => IsNoIntegrationSelected ? "連携せずに次へ" : "連携して次へ",
            _ => "次へ"
        };

    public void SetCharacterDisplayActive(bool isActive)
    {
        // Any value change also re-evaluates IsProviderChangeBlocked. While it is true,
        // ApplySelectedIntegrationAsync refuses to switch providers.
        IsCharacterDisplayActive = isActive;
    }

    /// <summary>
    /// Returns without showing anything after Dispose, or when the stored settings are already
    /// acknowledged for the current revision. Otherwise it opens the guide on the UI thread as a
    /// first run, not a replay.
    /// </summary>
    public async Task ShowIfPendingAsync(CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // ConfigureAwait(false) can resume off the UI thread, so Open is dispatched rather than
        // called directly.
        var settings = await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (settings.IsAcknowledgedForCurrentRevision)
        {
            return;
        }

        await _uiDispatcher.DispatchAsync(() => Open(settings, isManualReplay: false)).ConfigureAwait(false);
    }

    /// <summary>
    /// Hides the guide and clears busy without saving an acknowledgement or raising Closed, so it
    /// shows again on the next launch if it was still pending.
    /// </summary>
    public void CloseForSessionStop()
    {
        IsOpen = false;
        IsBusy = false;
    }

    [RelayCommand]
    private async Task ReplayAsync()
    {
        // Loads the stored state only so Open can choose the starting selection. Because this is a
        // manual replay, closing will not save anything.
        var settings = await _settingsStore.LoadAsync(_shutdownToken).ConfigureAwait(false);
        await _uiDispatcher.DispatchAsync(() => Open(settings, isManualReplay: true)).ConfigureAwait(false);
    }

    [RelayCommand]
    private void SelectCodex() => SelectedIntegration = OnboardingIntegrationChoice.Codex;

    [RelayCommand]
    private void SelectCopilot() => SelectedIntegration = OnboardingIntegrationChoice.Copilot;

    [RelayCommand]
    private void SelectOpenCode() => SelectedIntegration = OnboardingIntegrationChoice.OpenCode;

    [RelayCommand]
    private void SelectNoIntegration() => SelectedIntegration = OnboardingIntegrationChoice.None;

    [RelayCommand]
    private void Back()
    {
        // Blocks going back while an apply or close is running, so the step cannot change under
        // it.
        if (CurrentStepIndex <= 0 || IsBusy)
        {
            return;
        }

        CurrentStepIndex--;
    }

    [RelayCommand]
    private async Task NextAsync()
    {
        if (IsBusy || IsLastStep)
        {
            return;
        }

        // Leaving the setup step first applies the selection. If that fails or is skipped because
        // another operation holds the gate, the index stays on setup and the error shows there.
        if (IsWorkerAiSetupStep && !await ApplySelectedIntegrationAsync().ConfigureAwait(false))
        {
            return;
        }

        // The await above may have left the UI thread, so the index change, and the detection it
        // can trigger, is marshalled back.
        await _uiDispatcher.DispatchAsync(() => CurrentStepIndex++).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs synchronously on the calling thread. The probe result sets Detected or Missing, and any
    /// exception thrown by the probe becomes the Error state.
    /// </summary>
    [RelayCommand]
    private void RefreshDetection()
    {
        NoticeText = string.Empty;
        // Checked before ToProviderId is called, because that method throws when no provider is
        // selected.
        if (IsNoIntegrationSelected)
        {
            DetectionState = OnboardingDetectionState.Disabled;
            DetectionTitle = "WorkerAIとは連携しません";
            DetectionMessage = "キャラクターとの通常会話、編集、ボイスなど、Tataraの基本機能はそのまま利用できます。";
            return;
        }

        DetectionState = OnboardingDetectionState.Checking;
        DetectionTitle = ProviderName + "を確認中";
        DetectionMessage = "このコンピューターの実行ファイルを探しています。";

        try
        {
            var probe = _availabilityProbe(ToProviderId(SelectedIntegration));
            if (probe.IsAvailable)
            {
                DetectionState = OnboardingDetectionState.Detected;
                DetectionTitle = ProviderName + "を検出できました";
                DetectionMessage = string.IsNullOrWhiteSpace(probe.ResolvedPath)
                    ? "Tataraから連携設定を進められます。"
                    : "検出先: " + probe.ResolvedPath;
                // A detected executable can be refined by the last snapshot for the same provider,
                // for example to Ready when the agent is already connected.
                ApplyLatestAgentSnapshot();
            }
            else
            {
                DetectionState = OnboardingDetectionState.Missing;
                DetectionTitle = ProviderName + "を検出できませんでした";
                DetectionMessage = OperatingSystemName + "向けの手順でインストールとログインを行い、Tataraへ戻って再検出してください。";
            }
        }
        catch (Exception exception)
        {
            DetectionState = OnboardingDetectionState.Error;
            DetectionTitle = "検出中にエラーが発生しました";
            DetectionMessage = exception.Message;
        }
    }

    /// <summary>
    /// Skip, finish and create-character share one close path. They differ only in the stored
    /// acknowledgement and whether CreateCharacterRequested is raised after Closed.
    /// </summary>
    [RelayCommand]
    private Task SkipAsync() => CloseAsync(OnboardingAcknowledgement.Skipped, createCharacter: false);

    [RelayCommand]
    private Task FinishAsync() => CloseAsync(OnboardingAcknowledgement.Completed, createCharacter: false);

    [RelayCommand]
    private Task CreateCharacterAsync() => CloseAsync(OnboardingAcknowledgement.Completed, createCharacter: true);

    [RelayCommand]
    private void OpenProviderGuide()
    {
        if (IsNoIntegrationSelected)
        {
            return;
        }

        // Only reachable with a provider selected. The default arm serves Codex.
        var uri = SelectedIntegration switch
        {
            OnboardingIntegrationChoice.Copilot => new Uri("https://docs.github.com/en/copilot/how-tos/copilot-cli/set-up-copilot-cli/install-copilot-cli"),
            OnboardingIntegrationChoice.OpenCode => new Uri("https://opencode.ai/docs/"),
            _ => new Uri("https://github.com/openai/codex#quickstart")
        };
        OpenExternal(uri);
    }

    [RelayCommand]
    private void OpenChocolateySetupGuide() =>
        OpenExternal(new Uri("https://chocolatey.org/install"));

    [RelayCommand]
    private void OpenVroidStudio() => OpenExternal(new Uri("https://vroid.com/studio"));

    /// <summary>
    /// The relative path is resolved against the configured frontend base. Whether it replaces the
    /// last path segment of the base depends on that base ending in a slash.
    /// </summary>
    [RelayCommand]
    private void OpenForum() => OpenExternal(new Uri(_frontendBaseUri, "forum"));

    /// <summary>
    /// Resets per-session state before showing the guide. It must run on the UI thread because it
    /// sets bound properties.
    /// </summary>
    private void Open(OnboardingSettingsState settings, bool isManualReplay)
    {
        _isManualReplay = isManualReplay;
        // Reset here and not only in the selection handler, because assigning the same selection
        // again raises no change callback.
        _integrationApplied = false;
        // When no provider has been confirmed, the selection starts at Codex on a first run and at
        // None when already acknowledged. When one has been confirmed, it starts from the current
        // provider id, with null or an unknown id mapping to None.
        SelectedIntegration = !_workerAi.IsProviderConfirmed
            ? settings.IsAcknowledgedForCurrentRevision
                ? OnboardingIntegrationChoice.None
                : OnboardingIntegrationChoice.Codex
            : _workerAi.CurrentProviderId == null
                ? OnboardingIntegrationChoice.None
                : ToChoice(_workerAi.CurrentProviderId);
        // If the index is already zero no change callback runs, so the step items are not
        // refreshed here.
        CurrentStepIndex = 0;
        NoticeText = string.Empty;
        IsOpen = true;
    }

    /// <summary>
    /// Returns true when the selection is already applied or was just applied. It returns false
    /// when the change is blocked, another operation holds the gate, the service refuses, or an
    /// error or shutdown occurs; NextAsync then stays on the setup step.
    /// </summary>
    private async Task<bool> ApplySelectedIntegrationAsync()
    {
        if (_integrationApplied)
        {
            return true;
        }

        if (IsProviderChangeBlocked)
        {
            await _uiDispatcher.DispatchAsync(() =>
            {
                DetectionState = OnboardingDetectionState.Error;
                DetectionTitle = "連携設定を変更できませんでした";
                DetectionMessage = "キャラクター呼び出し中はWorkerAI Providerを変更できません。キャラクターを戻してから、もう一度お試しください。";
            }).ConfigureAwait(false);
            return false;
        }

        // A zero timeout means a concurrent apply or close makes this return false at once. A
        // canceled shutdown token can throw before the try, so no busy state is left set.
        if (!await _operationGate.WaitAsync(0, _shutdownToken).ConfigureAwait(false))
        {
            return false;
        }

        try
        {
            await _uiDispatcher.DispatchAsync(() =>
            {
                IsBusy = true;
                NoticeText = string.Empty;
                DetectionState = OnboardingDetectionState.Checking;
                DetectionTitle = IsNoIntegrationSelected ? "連携を無効化中" : ProviderName + "と連携中";
                DetectionMessage = "Tataraの設定へ反映しています。";
            }).ConfigureAwait(false);

            // The service result reports whether the change was accepted. A false result is shown
            // as a retry-later error rather than thrown.
            var applied = IsNoIntegrationSelected
                ? await _workerAi.DisableAsync(_shutdownToken).ConfigureAwait(false)
                : await _workerAi.ConfirmAsync(ToProviderId(SelectedIntegration), _shutdownToken).ConfigureAwait(false);
            if (!applied)
            {
                await _uiDispatcher.DispatchAsync(() =>
                {
                    DetectionState = OnboardingDetectionState.Error;
                    DetectionTitle = "連携設定を変更できませんでした";
                    DetectionMessage = "AIの応答や作業が完了してから、もう一度お試しください。";
                }).ConfigureAwait(false);
                return false;
            }

            // Set before the UI refresh below, so a failure while detecting afterwards does not
            // cause the provider to be confirmed again.
            _integrationApplied = true;
            await _uiDispatcher.DispatchAsync(() =>
            {
                if (IsNoIntegrationSelected)
                {
                    DetectionState = OnboardingDetectionState.Disabled;
                    DetectionTitle = "WorkerAIとは連携しません";
                    DetectionMessage = "設定を保存しました。あとから設定またはこのガイドで変更できます。";
                    return;
                }

                // After a successful confirm, detection is re-run. A Detected result is upgraded
                // to Ready, then the last snapshot may override it, for example to Missing if the
                // provider reports it is unavailable.
                RefreshDetection();
                if (DetectionState == OnboardingDetectionState.Detected)
                {
                    DetectionState = OnboardingDetectionState.Ready;
                    DetectionTitle = ProviderName + "の連携設定が完了しました";
                    DetectionMessage = "Tataraから利用できるよう設定しました。接続できない場合はCLIへログインして再検出してください。";
                    ApplyLatestAgentSnapshot();
                }
            }).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (_shutdownToken.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception)
        {
            await _uiDispatcher.DispatchAsync(() =>
            {
                DetectionState = OnboardingDetectionState.Error;
                DetectionTitle = "連携中にエラーが発生しました";
                DetectionMessage = exception.Message;
            }).ConfigureAwait(false);
            return false;
        }
        finally
        {
            // Busy is cleared on every path that took the gate before the gate is released, so the
            // UI never stays locked after a failure.
            await _uiDispatcher.DispatchAsync(() =>
            {
                IsBusy = false;
            }).ConfigureAwait(false);
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Saves the acknowledgement unless the guide is a manual replay, then closes on the UI thread.
    /// A failed save leaves the guide open with a notice so the user can retry.
    /// </summary>
    private async Task CloseAsync(OnboardingAcknowledgement acknowledgement, bool createCharacter)
    {
        // Same non-blocking gate as apply, so pressing close while an apply runs, or twice
        // quickly, is ignored.
        if (!await _operationGate.WaitAsync(0, _shutdownToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            await _uiDispatcher.DispatchAsync(() => IsBusy = true).ConfigureAwait(false);
            if (!_isManualReplay)
            {
                // Saved with the current UTC time. Later, ShowIfPendingAsync reads it back through
                // the store's acknowledgement check.
                var state = new OnboardingSettingsState(
                    1,
                    acknowledgement,
                    DateTimeOffset.UtcNow);
                await _settingsStore.SaveAsync(state, _shutdownToken).ConfigureAwait(false);
            }

            await _uiDispatcher.DispatchAsync(() =>
            {
                IsBusy = false;
                IsOpen = false;
                // Closed fires before CreateCharacterRequested, so handlers of the second event
                // see the guide already closed.
                Closed?.Invoke();
                if (createCharacter)
                {
                    CreateCharacterRequested?.Invoke();
                }
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdownToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            await _uiDispatcher.DispatchAsync(() =>
            {
                IsBusy = false;
                NoticeText = "ガイドの状態を保存できませんでした: " + exception.Message;
            }).ConfigureAwait(false);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Always records the snapshot, but only pushes it to the UI while the guide is open. A closed
    /// guide picks it up at its next detection.
    /// </summary>
    private void OnAgentSnapshotChanged(AgentSnapshot snapshot)
    {
        _latestAgentSnapshot = snapshot;
        if (!IsOpen)
        {
            return;
        }

        _uiDispatcher.Dispatch(ApplyLatestAgentSnapshot);
    }

    private void ApplyLatestAgentSnapshot()
    {
        var snapshot = _latestAgentSnapshot;
        // Snapshots for a different provider, after normalising the id and comparing ordinally,
        // are ignored, as is any snapshot when no provider is selected.
        if (snapshot is null
            || IsNoIntegrationSelected
            || !string.Equals(
                WorkerAgentProviderIds.Normalize(snapshot.ProviderId),
                ToProviderId(SelectedIntegration),
                StringComparison.Ordinal))
        {
            return;
        }

        // Checks run in priority order: connected means Ready, an unavailable provider means
        // Missing, and a missing login keeps Detected with a login hint. Any other auth status
        // with a disconnected agent leaves the current state unchanged.
        if (snapshot.AgentConnected)
        {
            DetectionState = OnboardingDetectionState.Ready;
            DetectionTitle = ProviderName + "をTataraから利用できます";
            DetectionMessage = snapshot.AuthStatus == "authenticated"
                ? "CLIの接続とログイン状態を確認できました。"
                : "CLIへ接続できました。必要に応じてCLI側のログイン状態を確認してください。";
            return;
        }

        if (!snapshot.ProviderAvailable)
        {
            DetectionState = OnboardingDetectionState.Missing;
            DetectionTitle = ProviderName + "へ接続できませんでした";
            // Prefers the provider's own message and falls back to a generic install-and-login
            // hint when that message is null.
            DetectionMessage = snapshot.ProviderUnavailableMessage ??
                               "インストールとログインを確認して、もう一度お試しください。";
            return;
        }

        if (snapshot.AuthStatus == "missing")
        {
            DetectionState = OnboardingDetectionState.Detected;
            DetectionTitle = ProviderName + "へのログインが必要です";
            // For Codex, LoginCommand is an instruction rather than a shell command, so the
            // message quotes that instruction as it is.
            DetectionMessage = "ターミナルで「" + LoginCommand + "」を実行してから再検出してください。";
        }
    }

    /// <summary>
    /// Marks exactly one item active and every earlier item completed. For example, index 2 makes
    /// items 0 and 1 completed and item 2 active.
    /// </summary>
    private void UpdateStepItems()
    {
        for (var index = 0; index < Steps.Count; index++)
        {
            Steps[index].IsActive = index == CurrentStepIndex;
            Steps[index].IsCompleted = index < CurrentStepIndex;
        }
    }

    partial void OnCurrentStepIndexChanged(int value)
    {
        UpdateStepItems();
        NoticeText = string.Empty;
        // Entering the setup step always re-runs detection, whether moving forward or back, so the
        // status reflects the current machine.
        if (Slides[value].Step == OnboardingStep.WorkerAiSetup)
        {
            RefreshDetection();
        }
    }

    partial void OnSelectedIntegrationChanged(OnboardingIntegrationChoice value)
    {
        // Any change of provider drops the applied flag, so the new choice is confirmed again on
        // leaving the setup step.
        _integrationApplied = false;
        // None goes straight to Disabled because nothing needs probing; any provider resets to
        // NotChecked until the setup step runs detection.
        DetectionState = value == OnboardingIntegrationChoice.None
            ? OnboardingDetectionState.Disabled
            : OnboardingDetectionState.NotChecked;
        DetectionTitle = value == OnboardingIntegrationChoice.None
            ? "WorkerAIとは連携しません"
            : "まだ確認していません";
        DetectionMessage = value == OnboardingIntegrationChoice.None
            ? "Tataraの基本機能は、WorkerAIと連携しなくても利用できます。"
            : "次のステップで、このコンピューターにあるCLIを確認します。";
        NoticeText = string.Empty;
    }

    /// <summary>
    /// A launcher failure is shown as a notice rather than thrown, and a successful launch clears
    /// any earlier notice.
    /// </summary>
    private void OpenExternal(Uri uri)
    {
        try
        {
            _browserLauncher.Open(uri);
            NoticeText = string.Empty;
        }
        catch (Exception exception)
        {
            NoticeText = "ブラウザを開けませんでした: " + exception.Message;
        }
    }

    /// <summary>
    /// Internal and static, with the platform passed in, so the choice table can be tested without
    /// the real operating system. The arms are tried in order: for example, Copilot on macOS skips
    /// the Windows arm and matches the macOS one. Codex and OpenCode have no macOS arm and share
    /// the non-Windows command. None yields an empty string.
    /// </summary>
    internal static string ResolveInstallCommand(
        OnboardingIntegrationChoice choice,
        bool isWindows,
        bool isMacOS)
    {
        return choice switch
        {
            OnboardingIntegrationChoice.Codex when isWindows =>
                "powershell -ExecutionPolicy ByPass -c \"irm https://chatgpt.com/codex/install.ps1 | iex\"",
            OnboardingIntegrationChoice.Codex =>
                "curl -fsSL https://chatgpt.com/codex/install.sh | sh",
            OnboardingIntegrationChoice.Copilot when isWindows =>
                "winget install GitHub.Copilot",
            OnboardingIntegrationChoice.Copilot when isMacOS =>
                "brew install --cask copilot-cli",
            OnboardingIntegrationChoice.Copilot =>
                "curl -fsSL https://gh.io/copilot-install | bash",
            OnboardingIntegrationChoice.OpenCode when isWindows =>
                "choco install opencode",
            OnboardingIntegrationChoice.OpenCode =>
                "curl -fsSL https://opencode.ai/install | bash",
            _ => string.Empty
        };
    }

    /// <summary>
    /// True only for OpenCode on Windows, the one case whose install command uses that package
    /// manager.
    /// </summary>
    internal static bool RequiresChocolateySetupGuide(
        OnboardingIntegrationChoice choice,
        bool isWindows)
    {
        return choice is OnboardingIntegrationChoice.OpenCode && isWindows;
    }

    /// <summary>
    /// Throws for None, so each caller checks IsNoIntegrationSelected first or runs only with a
    /// provider selected.
    /// </summary>
    private static string ToProviderId(OnboardingIntegrationChoice choice)
    {
        return choice switch
        {
            OnboardingIntegrationChoice.Codex => "openai-codex",
            OnboardingIntegrationChoice.Copilot => "github-copilot",
            OnboardingIntegrationChoice.OpenCode => "opencode",
            _ => throw new InvalidOperationException("連携しない選択肢にはProvider IDがありません。")
        };
    }

    /// <summary>
    /// Blank or unrecognised ids map to None rather than failing, so an unknown stored provider
    /// opens the guide with no integration selected.
    /// </summary>
    private static OnboardingIntegrationChoice ToChoice(string providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return OnboardingIntegrationChoice.None;
        }

        return WorkerAgentProviderIds.Normalize(providerId) switch
        {
            "openai-codex" => OnboardingIntegrationChoice.Codex,
            "github-copilot" => OnboardingIntegrationChoice.Copilot,
            "opencode" => OnboardingIntegrationChoice.OpenCode,
            _ => OnboardingIntegrationChoice.None
        };
    }

    /// <summary>
    /// Safe to call more than once: the exchange lets only the first call unsubscribe, and later
    /// calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _workerAi.SnapshotChanged -= OnAgentSnapshotChanged;
    }
}
