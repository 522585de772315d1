/*
 * Backs the voice list page: it keeps the server's voicepacket and job lists and the locally
 * stored recording sessions. It filters them by scope, view filter and search text, then copies
 * the result into two bound collections with minimal edits. The refresh, preview, delete, retry,
 * dismiss and resume commands each set a shared busy flag through the dispatcher, call the client
 * or the session store, and pass the new lists back through SyncVoicepacketCards. A background
 * loop fetches the job list every five seconds while the page is visible, the user is signed in
 * and at least one job is active, and it reports jobs that leave the active state. The owned
 * creation view model shares the session store and reads the current jobs through a callback. It
 * raises events that push created voicepackets, submitted jobs and session changes back here.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoicepacketsHomeViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Wait between job-list fetches. The loop waits this long before each fetch, so the first
    /// fetch comes five seconds after polling starts.
    /// </summary>
    private static readonly TimeSpan VoicepacketJobPollingInterval = TimeSpan.FromSeconds(5);

    private readonly DesktopVoicepacketClient _voicepacketClient;
    private readonly IVoicepacketAuthService _auth;
    private readonly IUiDispatcher _dispatcher;
    private readonly IUserNotificationService _notifications;
    private readonly IDesktopSpeechPlaybackService _voicePreviewPlaybackService;
    private readonly CancellationToken _shutdownToken;
    /// <summary>
    /// Delay used by the polling loop. It is Task.Delay unless the caller injects one, so the wait
    /// can be replaced without real time passing.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delayAsync;
    /// <summary>
    /// Shared with the creation view model, so sessions saved there and sessions deleted here are
    /// in the same store.
    /// </summary>
    private readonly VoiceRecordingSessionStore _recordingSessionStore;
    /// <summary>
    /// Voice, job and recording-session cards currently shown. ApplyIncrementalSync edits this in
    /// place, so existing card instances keep their place instead of being rebuilt.
    /// </summary>
    private readonly ObservableCollection<VoicepacketCardView> _voicepacketCards = new();
    /// <summary>
    /// Holds the same cards as above, plus the one add-voice card at the end in the Mine scope. The
    /// item type is object because the collection holds two card types.
    /// </summary>
    private readonly ObservableCollection<object> _voicepacketGridItems = new();
    private readonly AddVoicepacketGridCardView _addVoicepacketGridCard = new();
    /// <summary>
    /// Failed job IDs the user chose to hide. They exist only locally, are cleared on sign-out, and
    /// are read by GetVisibleJobs.
    /// </summary>
    private readonly HashSet<Guid> _dismissedFailedJobIds = new();
    /// <summary>
    /// The polling loop's token source and task. EnsureVoicepacketJobPolling sets both together,
    /// and StopVoicepacketJobPolling or the loop itself clears both together.
    /// </summary>
    private CancellationTokenSource? _jobPollingCts;
    private Task? _jobPollingTask;
    private Guid? _authenticatedUserId;
    /// <summary>
    /// Last lists applied to the cards. Every card rebuild filters these in memory rather than
    /// fetching again.
    /// </summary>
    private IReadOnlyList<DesktopVoicepacket> _currentVoicepackets = Array.Empty<DesktopVoicepacket>();
    private IReadOnlyList<DesktopVoicepacketJob> _currentJobs = Array.Empty<DesktopVoicepacketJob>();
    private IReadOnlyList<VoiceRecordingSessionSummary> _recordingSessions = Array.Empty<VoiceRecordingSessionSummary>();
    private bool _isVisible;
    /// <summary>
    /// Dispose flag kept as an int so Interlocked.Exchange can flip it from 0 to 1 exactly once.
    /// </summary>
    private int _isDisposed;
    /// <summary>
    /// Counts from the last rebuild. They feed ShouldShowDefaultVoicepacketEmpty, which is computed
    /// rather than stored.
    /// </summary>
    private int _visibleVoicepacketCount;
    private int _visibleJobCount;

    /// <summary>ボイス一覧を初期化し、作成用 ViewModel の通知を結線する。</summary>
    public VoicepacketsHomeViewModel(
        DesktopVoicepacketClient voicepacketClient,
        IVoicepacketAuthService auth,
        IUiDispatcher dispatcher,
        IUserNotificationService notifications,
        IDesktopSpeechPlaybackService voicePreviewPlaybackService,
        CancellationToken shutdownToken,
        Func<TimeSpan, CancellationToken, Task>? delayAsync = null,
        IDesktopVoiceCaptureService? voiceCaptureService = null,
        IDesktopAudioDeviceService? audioDeviceService = null,
        IDesktopSpeechPlaybackService? speechPlaybackService = null,
        MicrophoneCaptureCoordinator? microphoneCaptureCoordinator = null,
        Func<string>? voiceRecordingAvailability = null,
        VoiceRecordingSessionStore? recordingSessionStore = null,
        Func<string>? selectedMicrophoneDeviceIdProvider = null,
        VoiceSourceAcknowledgementSettingsStore? voiceSourceAcknowledgementSettingsStore = null)
    {
        _voicepacketClient = voicepacketClient;
        _auth = auth;
        _dispatcher = dispatcher;
        _notifications = notifications;
        _voicePreviewPlaybackService = voicePreviewPlaybackService;
        _shutdownToken = shutdownToken;
        _delayAsync = delayAsync ?? Task.Delay;
        _recordingSessionStore = recordingSessionStore ?? new VoiceRecordingSessionStore();
        // When no coordinator is passed, a new one is created; this class only hands it on to the
        // creation view model.
        var coordinator = microphoneCaptureCoordinator ?? new MicrophoneCaptureCoordinator();
        // The jobs callback reads _currentJobs each time it is called, so the creation view model
        // sees the latest list set here. Speech playback falls back to the preview service when
        // none is given.
        Creation = new VoicepacketCreationViewModel(
            voicepacketClient,
            auth,
            dispatcher,
            notifications,
            speechPlaybackService ?? voicePreviewPlaybackService,
            shutdownToken,
            () => _currentJobs,
            delayAsync,
            voiceCaptureService,
            audioDeviceService,
            coordinator,
            voiceRecordingAvailability,
            _recordingSessionStore,
            selectedMicrophoneDeviceIdProvider,
            voiceSourceAcknowledgementSettingsStore);
        // These three handlers are removed again in BeginDispose.
        Creation.VoicepacketsCreated += OnVoicepacketsCreated;
        Creation.JobsSubmitted += OnVoicepacketJobsSubmitted;
        Creation.RecordingSessionsChanged += OnRecordingSessionsChanged;
        IsAuthenticated = auth.IsAuthenticated;
        _authenticatedUserId = auth.CurrentUserId;
        // At construction, the store is bound to a user only when signed in.
        if (IsAuthenticated)
        {
            _recordingSessionStore.SetCurrentUser(_authenticatedUserId);
        }

        // The creation view model gets the same auth state after the store has its user.
        Creation.SetAuthState(IsAuthenticated, _authenticatedUserId);
        // The read-only wrappers must exist before the rebuild below. With empty lists and the
        // Default scope, that first rebuild leaves both collections empty and the counts at zero.
        VoicepacketCards = new ReadOnlyObservableCollection<VoicepacketCardView>(_voicepacketCards);
        VoicepacketGridItems = new ReadOnlyObservableCollection<object>(_voicepacketGridItems);
        ApplyVisibleVoicepacketCards();
    }

    /// <summary>
    /// Raised with the full voicepacket list after a refresh, a delete, a creation, or a job fetch
    /// that saw a job succeed.
    /// </summary>
    public event Action<IReadOnlyList<DesktopVoicepacket>>? VoicepacketsChanged;

    public ReadOnlyObservableCollection<VoicepacketCardView> VoicepacketCards { get; }

    /// <summary>
    /// 現在スコープのカードグリッド表示項目。
    /// ジョブ進捗カード、各ボイスカードを並べ、「自分のボイス」では末尾にボイス作成カードを置く。
    /// </summary>
    public ReadOnlyObservableCollection<object> VoicepacketGridItems { get; }

    /// <summary>
    /// Owned by this view model: it is created in the constructor and disposed together with it.
    /// </summary>
    public VoicepacketCreationViewModel Creation { get; }

    /// <summary>ボイス一覧ページのボイス作成ボタンで使うコマンド。</summary>
    public IAsyncRelayCommand OpenVoicepacketCreateCommand => Creation.OpenVoicepacketCreateCommand;

    /// <summary>
    /// Mirrors the auth state passed to SetAuthState. It is checked by the delete, retry and resume
    /// commands and by EnsureVoicepacketJobPolling.
    /// </summary>
    [ObservableProperty]
    private bool _isAuthenticated;

    /// <summary>
    /// One busy flag shared by every command. It is set and cleared through the dispatcher, and
    /// while it is true the polling loop skips its fetch.
    /// </summary>
    [ObservableProperty]
    private bool _isVoicepacketBusy;

    [ObservableProperty]
    private bool _isVoicepacketDeleteConfirmOpen;

    /// <summary>
    /// Card chosen for deletion. The dialog texts and the delete command's enabled state follow it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVoicepacketDeleteTarget))]
    [NotifyPropertyChangedFor(nameof(VoicepacketDeleteTargetName))]
    [NotifyPropertyChangedFor(nameof(IsRecordingSessionDeleteTarget))]
    [NotifyPropertyChangedFor(nameof(VoicepacketDeleteDialogTitle))]
    [NotifyPropertyChangedFor(nameof(VoicepacketDeleteDialogMessage))]
    [NotifyPropertyChangedFor(nameof(VoicepacketDeleteImpactMessage))]
    [NotifyCanExecuteChangedFor(nameof(DeleteVoicepacketCommand))]
    private VoicepacketCardView? _voicepacketDeleteTarget;

    [ObservableProperty]
    private string _voicepacketDeleteErrorMessage = string.Empty;

    [ObservableProperty]
    private string _voicepacketListErrorText = string.Empty;

    /// <summary>
    /// Starts at Default. Any change rebuilds the cards through OnScopeChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMineScope))]
    [NotifyPropertyChangedFor(nameof(IsDefaultScope))]
    [NotifyPropertyChangedFor(nameof(ShouldShowCreateCard))]
    [NotifyPropertyChangedFor(nameof(ShouldShowDefaultVoicepacketEmpty))]
    private VoicepacketCatalogScope _scope = VoicepacketCatalogScope.Default;

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Matters only in the Mine scope. Results shows jobs and voicepackets; RecordingInProgress
    /// shows failed jobs and saved recording sessions.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVoicepacketMineFilterActive))]
    [NotifyPropertyChangedFor(nameof(IsVoicepacketResultsFilterSelected))]
    [NotifyPropertyChangedFor(nameof(IsVoicepacketRecordingInProgressFilterSelected))]
    [NotifyPropertyChangedFor(nameof(VoicepacketMineFilterToolTip))]
    private VoicepacketMineViewFilter _voicepacketMineViewFilter = VoicepacketMineViewFilter.Results;

    public bool IsMineScope => Scope == VoicepacketCatalogScope.Mine;

    public bool IsDefaultScope => Scope == VoicepacketCatalogScope.Default;

    public bool ShouldShowCreateCard => IsMineScope;

    /// <summary>
    /// True for the same filter value as IsVoicepacketRecordingInProgressFilterSelected, and both
    /// are raised together when the filter changes.
    /// </summary>
    public bool IsVoicepacketMineFilterActive
        => VoicepacketMineViewFilter == VoicepacketMineViewFilter.RecordingInProgress;

    public bool IsVoicepacketResultsFilterSelected
        => VoicepacketMineViewFilter == VoicepacketMineViewFilter.Results;

    public bool IsVoicepacketRecordingInProgressFilterSelected
        => VoicepacketMineViewFilter == VoicepacketMineViewFilter.RecordingInProgress;

    public string VoicepacketMineFilterToolTip
        => VoicepacketMineViewFilter == VoicepacketMineViewFilter.RecordingInProgress
            ? "表示：収録途中"
            : "表示：作成結果";

    /// <summary>
    /// Empty-state flag for the default catalog. Its counts come from the last rebuild, so
    /// UpdateVisibleCardCounts raises it rather than the property attributes.
    /// </summary>
    public bool ShouldShowDefaultVoicepacketEmpty
        => IsDefaultScope && _visibleVoicepacketCount == 0 && _visibleJobCount == 0;

    public bool HasVoicepacketDeleteTarget => VoicepacketDeleteTarget is not null;

    public string VoicepacketDeleteTargetName => VoicepacketDeleteTarget?.Name ?? string.Empty;

    public bool IsRecordingSessionDeleteTarget => VoicepacketDeleteTarget?.IsRecordingSessionCard == true;

    /// <summary>
    /// The dialog texts depend on whether the target is a local recording session or a server
    /// voice.
    /// </summary>
    public string VoicepacketDeleteDialogTitle
        => IsRecordingSessionDeleteTarget
            ? "収録途中のボイスを削除"
            : "ボイスを削除";

    public string VoicepacketDeleteDialogMessage
        => IsRecordingSessionDeleteTarget
            ? "この保存データ、録音ファイル、関連する一時ファイルを端末から削除します。この操作は元に戻せません。"
            : "このボイスを削除します。";

    public string VoicepacketDeleteImpactMessage
        => IsRecordingSessionDeleteTarget
            ? "削除後は収録を再開できません。"
            : "削除後は試聴やTTSで使用できません。";

    public bool HasVoicepacketDeleteError => !string.IsNullOrWhiteSpace(VoicepacketDeleteErrorMessage);

    public bool HasVoicepacketListError => !string.IsNullOrWhiteSpace(VoicepacketListErrorText);

    /// <summary>
    /// A change in busy affects every command's enabled state, so all of them are queried again.
    /// </summary>
    partial void OnIsVoicepacketBusyChanged(bool value)
    {
        NotifyVoicepacketCommandsCanExecuteChanged();
    }

    partial void OnVoicepacketDeleteErrorMessageChanged(string value)
    {
        OnPropertyChanged(nameof(HasVoicepacketDeleteError));
    }

    partial void OnVoicepacketListErrorTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasVoicepacketListError));
    }

    /// <summary>
    /// Also rebuilds the cards for the new scope, which adds or removes the add-voice card.
    /// </summary>
    partial void OnScopeChanged(VoicepacketCatalogScope value)
    {
        OnPropertyChanged(nameof(IsMineScope));
        OnPropertyChanged(nameof(IsDefaultScope));
        OnPropertyChanged(nameof(ShouldShowCreateCard));
        ApplyVisibleVoicepacketCards();
    }

    /// <summary>
    /// Search is applied again on every change of the text; MatchesSearch does the trimming.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        ApplyVisibleVoicepacketCards();
    }

    partial void OnVoicepacketMineViewFilterChanged(VoicepacketMineViewFilter value)
    {
        ApplyVisibleVoicepacketCards();
    }

    /// <summary>認証状態に応じて一覧・削除・ジョブ確認の実行可否を切り替える。</summary>
    public void SetAuthState(bool isAuthenticated, Guid? userId)
    {
        IsAuthenticated = isAuthenticated;
        Creation.SetAuthState(isAuthenticated, userId);
        _authenticatedUserId = userId;
        // On sign-out, polling stops and all per-user state is dropped: jobs, hidden failed job
        // IDs and recording sessions. The voicepacket list is kept and filtered again with the new
        // user ID.
        if (!isAuthenticated)
        {
            StopVoicepacketJobPolling();
            _currentJobs = Array.Empty<DesktopVoicepacketJob>();
            _dismissedFailedJobIds.Clear();
            _recordingSessions = Array.Empty<VoiceRecordingSessionSummary>();
        }

        // The rebuild runs in both cases, because scope classification and card ownership both
        // read _authenticatedUserId.
        ApplyVisibleVoicepacketCards();
        NotifyVoicepacketCommandsCanExecuteChanged();
    }

    /// <summary>
    /// Lists every command whose CanExecute reads the busy or auth state. A new command of that
    /// kind must be added here, or its button will not update.
    /// </summary>
    private void NotifyVoicepacketCommandsCanExecuteChanged()
    {
        RefreshVoicepacketsCommand.NotifyCanExecuteChanged();
        PreviewVoicepacketCommand.NotifyCanExecuteChanged();
        OpenVoicepacketDeleteCommand.NotifyCanExecuteChanged();
        CancelVoicepacketDeleteCommand.NotifyCanExecuteChanged();
        DeleteVoicepacketCommand.NotifyCanExecuteChanged();
        DismissFailedVoicepacketJobCommand.NotifyCanExecuteChanged();
        RetryFailedVoicepacketJobCommand.NotifyCanExecuteChanged();
        ResumeRecordingSessionCommand.NotifyCanExecuteChanged();
    }

    /// <summary>ShellView の選択ページとVM表示状態を同期する。</summary>
    public void SetVisible(bool isVisible)
    {
        _isVisible = isVisible;
        // Hiding always stops polling. Showing restarts it only if EnsureVoicepacketJobPolling
        // finds an active job, and reloads recording sessions without waiting for the result.
        if (!isVisible)
        {
            StopVoicepacketJobPolling();
            return;
        }

        EnsureVoicepacketJobPolling();
        _ = RefreshRecordingSessionsSafelyAsync();
    }

    /// <summary>API からボイス一覧とジョブ一覧を取得して反映する。</summary>
    [RelayCommand(CanExecute = nameof(CanRefreshVoicepackets))]
    public async Task RefreshVoicepacketsAsync()
    {
        // The busy check and the busy set run in one dispatched action, so two refreshes started
        // together cannot both pass. The local flag carries that decision out of the lambda.
        var shouldRefresh = false;
        await _dispatcher.DispatchAsync(() =>
        {
            if (IsVoicepacketBusy)
            {
                return;
            }

            IsVoicepacketBusy = true;
            VoicepacketListErrorText = string.Empty;
            shouldRefresh = true;
        }).ConfigureAwait(false);

        if (!shouldRefresh)
        {
            return;
        }

        try
        {
            // A null session does not stop the refresh. TTS kinds and voicepackets are requested
            // with a null token, while jobs are fetched only when a session exists and are
            // otherwise empty.
            var session = await _auth.GetValidSessionAsync(_shutdownToken).ConfigureAwait(false);
            var ttsKinds = await _voicepacketClient.ListTtsKindsAsync(session?.AccessToken, _shutdownToken)
                .ConfigureAwait(false);
            var voicepackets = await _voicepacketClient.ListAsync(session?.AccessToken, _shutdownToken)
                .ConfigureAwait(false);
            var jobs = session is null
                ? Array.Empty<DesktopVoicepacketJob>()
                : await _voicepacketClient.ListJobsAsync(session.AccessToken, _shutdownToken)
                    .ConfigureAwait(false);
            // Recording sessions reload first, and that call rebuilds the cards once on its own.
            // The sync below rebuilds again with the new server lists.
            await RefreshRecordingSessionsAsync(_shutdownToken).ConfigureAwait(false);
            await _dispatcher.DispatchAsync(() =>
            {
                Creation.ApplyAvailableTtsKinds(ttsKinds);
                SyncVoicepacketCards(voicepackets, jobs);
                VoicepacketListErrorText = string.Empty;
                VoicepacketsChanged?.Invoke(voicepackets);
            }).ConfigureAwait(false);
            // Runs after the sync because it checks _currentJobs for active jobs.
            EnsureVoicepacketJobPolling();
            _notifications.SetStatus("ボイス一覧を更新しました。", NotificationType.Success);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other failure leaves the previous lists on screen and shows both an inline error
            // and a status message. Cancellation shows neither, but the finally block still clears
            // busy.
            await _dispatcher.DispatchAsync(() =>
            {
                VoicepacketListErrorText = "ボイス一覧の取得に失敗しました。";
            }).ConfigureAwait(false);
            _notifications.SetStatus("ボイス一覧の取得に失敗しました: " + ex.Message, NotificationType.Error);
        }
        finally
        {
            await _dispatcher.DispatchAsync(() => IsVoicepacketBusy = false).ConfigureAwait(false);
        }
    }

    private bool CanRefreshVoicepackets() => !IsVoicepacketBusy;

    [RelayCommand(CanExecute = nameof(CanPreviewVoicepacket))]
    private async Task PreviewVoicepacketAsync(VoicepacketCardView? voicepacket)
    {
        if (voicepacket is null)
        {
            return;
        }

        // The session is fetched before busy is set. A null session still goes ahead, with a null
        // token.
        var session = await _auth.GetValidSessionAsync(_shutdownToken).ConfigureAwait(false);
        await _dispatcher.DispatchAsync(() =>
        {
            IsVoicepacketBusy = true;
            voicepacket.StatusText = "試聴中";
        }).ConfigureAwait(false);

        try
        {
            var wavBytes = await _voicepacketClient.GetSampleAudioAsync(
                    session?.AccessToken,
                    voicepacket.Id,
                    _shutdownToken)
                .ConfigureAwait(false);
            // The sample is normalized before playback, keeping its internal silences.
            wavBytes = SpeechPlaybackCoordinator.NormalizeWavForPlayback(
                wavBytes,
                cutLongInternalSilence: false);

            // PlayAsync is awaited before busy is cleared, so the command stays busy for as long
            // as that call takes.
            await _voicePreviewPlaybackService.PlayAsync(
                    wavBytes,
                    SpeechPlaybackCoordinator.SegmentContinuationTiming,
                    _shutdownToken)
                .ConfigureAwait(false);
            await _dispatcher.DispatchAsync(() => voicepacket.StatusText = string.Empty).ConfigureAwait(false);
            _notifications.SetStatus(voicepacket.Name + " を試聴しました。", NotificationType.Success);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await _dispatcher.DispatchAsync(() => voicepacket.StatusText = "エラー").ConfigureAwait(false);
            _notifications.SetStatus("ボイス試聴に失敗しました: " + ex.Message, NotificationType.Error);
        }
        finally
        {
            await _dispatcher.DispatchAsync(() => IsVoicepacketBusy = false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only voice cards that allow preview qualify; job and recording-session cards never do.
    /// </summary>
    private bool CanPreviewVoicepacket(VoicepacketCardView? voicepacket)
    {
        return !IsVoicepacketBusy && voicepacket is { IsVoiceCard: true, CanPreview: true };
    }

    [RelayCommand(CanExecute = nameof(CanOpenVoicepacketDelete))]
    private void OpenVoicepacketDelete(VoicepacketCardView? voicepacket)
    {
        if (voicepacket is null)
        {
            return;
        }

        VoicepacketDeleteTarget = voicepacket;
        VoicepacketDeleteErrorMessage = string.Empty;
        IsVoicepacketDeleteConfirmOpen = true;
    }

    private bool CanOpenVoicepacketDelete(VoicepacketCardView? voicepacket)
    {
        if (!IsAuthenticated || IsVoicepacketBusy)
        {
            return false;
        }

        // Recording-session cards skip the ownership check, so any of them can be deleted once the
        // user is signed in and nothing is busy.
        if (voicepacket?.IsRecordingSessionCard == true)
        {
            return true;
        }

        // A voice card must be non-official, carry a user ID, and match the signed-in user. A null
        // signed-in ID fails the comparison.
        return voicepacket is { IsVoiceCard: true, IsOfficial: false, UserId: { } voicepacketUserId } &&
            _authenticatedUserId == voicepacketUserId;
    }

    [RelayCommand(CanExecute = nameof(CanCancelVoicepacketDelete))]
    private void CancelVoicepacketDelete()
    {
        IsVoicepacketDeleteConfirmOpen = false;
        VoicepacketDeleteTarget = null;
        VoicepacketDeleteErrorMessage = string.Empty;
    }

    private bool CanCancelVoicepacketDelete() => !IsVoicepacketBusy;

    [RelayCommand(CanExecute = nameof(CanDeleteVoicepacket))]
    private async Task DeleteVoicepacketAsync()
    {
        var target = VoicepacketDeleteTarget;
        if (target is null)
        {
            return;
        }
        // Recording sessions are deleted from the local store and need no session. A server
        // deletion returns silently when no session is available, before busy is set.
        var session = target.IsRecordingSessionCard
            ? null
            : await _auth.GetValidSessionAsync(_shutdownToken).ConfigureAwait(false);
        if (!target.IsRecordingSessionCard && session is null)
        {
            return;
        }

        await _dispatcher.DispatchAsync(() =>
        {
            IsVoicepacketBusy = true;
            VoicepacketDeleteErrorMessage = string.Empty;
            target.StatusText = "削除中";
        }).ConfigureAwait(false);

        try
        {
            if (target.IsRecordingSessionCard)
            {
                // The session list reloads right after the store delete, so the removed card
                // disappears in that rebuild.
                await _recordingSessionStore.DeleteAsync(target.Id, _shutdownToken).ConfigureAwait(false);
                await RefreshRecordingSessionsAsync(_shutdownToken).ConfigureAwait(false);
            }
            else
            {
                await _voicepacketClient.DeleteAsync(session!.AccessToken, target.Id, _shutdownToken)
                    .ConfigureAwait(false);
            }

            // Only a server delete fetches the voicepacket list again; a session delete reuses the
            // current list. Jobs pass through unchanged in both cases.
            var voicepackets = target.IsRecordingSessionCard
                ? _currentVoicepackets
                : await _voicepacketClient.ListAsync(session!.AccessToken, _shutdownToken).ConfigureAwait(false);
            await _dispatcher.DispatchAsync(() =>
            {
                SyncVoicepacketCards(voicepackets, _currentJobs);
                // The dialog closes only on success. On failure it stays open on the same target
                // and shows the error message.
                IsVoicepacketDeleteConfirmOpen = false;
                VoicepacketDeleteTarget = null;
                VoicepacketsChanged?.Invoke(voicepackets);
            }).ConfigureAwait(false);
            _notifications.SetStatus(target.Name + " を削除しました。", NotificationType.Success);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await _dispatcher.DispatchAsync(() =>
            {
                target.StatusText = "エラー";
                VoicepacketDeleteErrorMessage = ex.Message;
            }).ConfigureAwait(false);
            _notifications.SetStatus("ボイス削除に失敗しました: " + ex.Message, NotificationType.Error);
        }
        finally
        {
            await _dispatcher.DispatchAsync(() => IsVoicepacketBusy = false).ConfigureAwait(false);
        }
    }

    private bool CanDeleteVoicepacket() => IsAuthenticated && !IsVoicepacketBusy && VoicepacketDeleteTarget is not null;

    [RelayCommand(CanExecute = nameof(CanDismissFailedVoicepacketJob))]
    private void DismissFailedVoicepacketJob(VoicepacketCardView? job)
    {
        if (job is not { IsFailedJob: true })
        {
            return;
        }

        // Hiding is local only: the ID goes into the hidden set and the job is filtered out on the
        // next rebuild. Nothing is sent to the server.
        _dismissedFailedJobIds.Add(job.Id);
        ApplyVisibleVoicepacketCards();
    }

    private bool CanDismissFailedVoicepacketJob(VoicepacketCardView? job) =>
        !IsVoicepacketBusy && job?.IsFailedJob == true;

    [RelayCommand(CanExecute = nameof(CanRetryFailedVoicepacketJob))]
    private async Task RetryFailedVoicepacketJobAsync(VoicepacketCardView? job)
    {
        if (job is null)
        {
            return;
        }

        // With no session the command ends silently, before busy is set.
        var session = await _auth.GetValidSessionAsync(_shutdownToken).ConfigureAwait(false);
        if (session is null)
        {
            return;
        }

        await _dispatcher.DispatchAsync(() =>
        {
            IsVoicepacketBusy = true;
            job.StatusText = "再試行を受け付けています…";
        }).ConfigureAwait(false);

        try
        {
            var retryJob = await _voicepacketClient.RetryJobAsync(session.AccessToken, job.Id, _shutdownToken)
                .ConfigureAwait(false);
            IReadOnlyList<DesktopVoicepacketJob> jobs;
            // If reloading jobs fails, the list is built locally: the returned retry job first,
            // then the current jobs minus any with its ID. For example, current [J1 failed, J2
            // active] with retry job R gives [R, J1, J2]. GetVisibleJobs later hides J1 if R names
            // J1 as its RetryOfJobId.
            try
            {
                jobs = await _voicepacketClient.ListJobsAsync(session.AccessToken, _shutdownToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                jobs = new[] { retryJob }
                    .Concat(_currentJobs.Where(item => item.Id != retryJob.Id))
                    .ToArray();
            }

            await _dispatcher.DispatchAsync(() =>
            {
                SyncVoicepacketCards(_currentVoicepackets, jobs);
            }).ConfigureAwait(false);
            // Polling starts again so the new job is tracked.
            EnsureVoicepacketJobPolling();
            _notifications.SetStatus(retryJob.Name + " の作成を再試行しました。", NotificationType.Success);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await _dispatcher.DispatchAsync(() =>
            {
                job.StatusText = "再試行できませんでした: " + ex.Message;
            }).ConfigureAwait(false);
            _notifications.SetStatus("ボイス作成の再試行に失敗しました: " + ex.Message, NotificationType.Error);
        }
        finally
        {
            await _dispatcher.DispatchAsync(() => IsVoicepacketBusy = false).ConfigureAwait(false);
        }
    }

    private bool CanRetryFailedVoicepacketJob(VoicepacketCardView? job) =>
        IsAuthenticated && !IsVoicepacketBusy && job?.CanRetry == true;

    [RelayCommand(CanExecute = nameof(CanResumeRecordingSession))]
    private async Task ResumeRecordingSessionAsync(VoicepacketCardView? card)
    {
        if (card is not { IsRecordingSessionCard: true })
        {
            return;
        }

        // The saved session list reloads when a recording started or when the creation dialog is
        // not open. If opening failed while the dialog stays open, the list is left as it is.
        var started = await Creation.OpenSavedRecordingAsync(card.Id).ConfigureAwait(false);
        if (started || !Creation.IsVoicepacketCreateOpen)
        {
            await RefreshRecordingSessionsAsync(_shutdownToken).ConfigureAwait(false);
        }
    }

    private bool CanResumeRecordingSession(VoicepacketCardView? card) =>
        IsAuthenticated && !IsVoicepacketBusy && card?.IsRecordingSessionCard == true;

    [RelayCommand]
    private void SelectMineScope()
    {
        if (IsMineScope)
        {
            return;
        }

        Scope = VoicepacketCatalogScope.Mine;
    }

    [RelayCommand]
    private void SelectDefaultScope()
    {
        if (IsDefaultScope)
        {
            return;
        }

        Scope = VoicepacketCatalogScope.Default;
    }

    [RelayCommand]
    private void SetVoicepacketResultsFilter()
    {
        VoicepacketMineViewFilter = VoicepacketMineViewFilter.Results;
    }

    [RelayCommand]
    private void SetVoicepacketRecordingInProgressFilter()
    {
        VoicepacketMineViewFilter = VoicepacketMineViewFilter.RecordingInProgress;
    }

    /// <summary>
    /// ボイス一覧とジョブ一覧を保持し、表示中のカードへ反映する。
    /// </summary>
    private void SyncVoicepacketCards(
        IReadOnlyList<DesktopVoicepacket> voicepackets,
        IReadOnlyList<DesktopVoicepacketJob>? jobs = null,
        Guid? pinnedId = null)
    {
        // The voicepacket list is always replaced. A null jobs argument keeps the previous job
        // list.
        _currentVoicepackets = voicepackets;
        if (jobs is not null)
        {
            _currentJobs = jobs;
        }

        // pinnedId affects only this rebuild; the next rebuild without it goes back to plain time
        // order.
        ApplyVisibleVoicepacketCards(pinnedId);
    }

    private void ApplyVisibleVoicepacketCards(Guid? pinnedId = null)
    {
        var desired = new List<VoicepacketCardView>();
        // In the Mine scope's in-progress view, only failed visible jobs are shown, newest first.
        // Saved recording sessions follow, sorted newest first by their card timestamp, and
        // voicepackets are left out.
        if (IsMineScope && VoicepacketMineViewFilter == VoicepacketMineViewFilter.RecordingInProgress)
        {
            desired.AddRange(GetVisibleJobs(_currentJobs)
                .Where(job => DesktopVoicepacketJobStatuses.IsFailed(job.Status))
                .Where(MatchesSearch)
                .Select(VoicepacketCardView.FromJob));
            desired.AddRange(_recordingSessions
                .Where(MatchesSearch)
                .Select(VoicepacketCardView.FromRecordingSession)
                .OrderByDescending(item => item.SortTimestamp));
            ApplyVisibleVoicepacketCardCollections(desired);
            return;
        }

        // Otherwise, visible jobs of every active or failed kind come first in either scope,
        // followed by the voicepackets of the selected scope.
        desired.AddRange(GetVisibleJobs(_currentJobs).Where(MatchesSearch).Select(VoicepacketCardView.FromJob));
        var visibleVoicepackets = _currentVoicepackets
            .Where(IsVisibleInSelectedScope)
            .Where(MatchesSearch)
            .Select(item => VoicepacketCardView.FromVoicepacket(item, _authenticatedUserId))
            .ToList();
        // Sorting a bool in descending order puts true first, so the pinned voicepacket leads and
        // the rest follow newest first. For example, cards A (pinned, oldest), B and a newer C
        // give A, C, B.
        desired.AddRange(visibleVoicepackets
            .OrderByDescending(item => pinnedId.HasValue && item.Id == pinnedId.Value)
            .ThenByDescending(item => item.SortTimestamp));

        ApplyVisibleVoicepacketCardCollections(desired);
    }

    /// <summary>
    /// 現在スコープの可視カードから ObservableCollection を最小変更で同期する。
    /// 「自分のボイス」では末尾にボイス作成カードを追加する。
    /// </summary>
    private void ApplyVisibleVoicepacketCardCollections(IReadOnlyList<VoicepacketCardView> desired)
    {
        ApplyIncrementalSync(_voicepacketCards, desired);

        // The grid copies the card collection as just synced, so both collections hold the same
        // card instances in the same order.
        var gridDesired = new List<object>(_voicepacketCards.Cast<object>());
        if (IsMineScope)
        {
            gridDesired.Add(_addVoicepacketGridCard);
        }

        ApplyIncrementalSync(_voicepacketGridItems, gridDesired);
        UpdateVisibleCardCounts(desired);
    }

    /// <summary>
    /// 再試行済みの元ジョブと非表示にした失敗ジョブを除き、生成中・失敗ジョブを新しい順に返す。
    /// </summary>
    private IReadOnlyList<DesktopVoicepacketJob> GetVisibleJobs(IReadOnlyList<DesktopVoicepacketJob> jobs)
    {
        // A job named as RetryOfJobId by any other job is dropped in favour of its retry. For
        // example, J1 failed and J2 active with RetryOfJobId J1 yields only J2. A succeeded J3 is
        // also dropped, because it is neither active nor failed.
        var retriedJobIds = jobs
            .Where(job => job.RetryOfJobId.HasValue)
            .Select(job => job.RetryOfJobId!.Value)
            .ToHashSet();
        return jobs
            .Where(job => !retriedJobIds.Contains(job.Id))
            .Where(job =>
                DesktopVoicepacketJobStatuses.IsActive(job.Status) ||
                (DesktopVoicepacketJobStatuses.IsFailed(job.Status) && !_dismissedFailedJobIds.Contains(job.Id)))
            .OrderByDescending(item => item.CreatedAt)
            .ToArray();
    }

    /// <summary>
    /// タブ選択中のカタログに属するボイスだけを返す。
    /// </summary>
    private bool IsVisibleInSelectedScope(DesktopVoicepacket voicepacket)
    {
        // The classifier result is compared with IsDefaultScope, so the Mine tab shows every
        // voicepacket the classifier does not mark as default for the current user ID.
        return VoicepacketCatalogClassifier.IsDefaultVoicepacket(voicepacket, _authenticatedUserId) == IsDefaultScope;
    }

    /// <summary>
    /// Whitespace-only search text matches everything; otherwise the trimmed text must appear in
    /// the name, ignoring case. The three overloads apply this same rule to voicepackets, sessions
    /// and jobs.
    /// </summary>
    private bool MatchesSearch(DesktopVoicepacket voicepacket)
    {
        var query = string.IsNullOrWhiteSpace(SearchText) ? string.Empty : SearchText.Trim();
        return string.IsNullOrWhiteSpace(query) ||
            voicepacket.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private bool MatchesSearch(VoiceRecordingSessionSummary session)
    {
        var query = string.IsNullOrWhiteSpace(SearchText) ? string.Empty : SearchText.Trim();
        return string.IsNullOrWhiteSpace(query) ||
            session.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private bool MatchesSearch(DesktopVoicepacketJob job)
    {
        var query = string.IsNullOrWhiteSpace(SearchText) ? string.Empty : SearchText.Trim();
        return string.IsNullOrWhiteSpace(query) ||
            job.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    private async Task RefreshRecordingSessionsAsync(CancellationToken cancellationToken)
    {
        // The user ID is captured before any await, so the result can be thrown away if the user
        // changes while loading.
        var requestedUserId = _authenticatedUserId;
        // When signed out or without a user ID, the session list is emptied and the cards rebuilt
        // through the dispatcher.
        if (!IsAuthenticated || !requestedUserId.HasValue)
        {
            await _dispatcher.DispatchAsync(() =>
            {
                _recordingSessions = Array.Empty<VoiceRecordingSessionSummary>();
                ApplyVisibleVoicepacketCards();
            }).ConfigureAwait(false);
            return;
        }

        var activeSessionId = Creation.ActiveRecordingSessionId;
        // Housekeeping runs only while no recording is active in the creation view model. It
        // deletes empty sessions older than the retention window and recovers interrupted edits; a
        // failure only produces a warning, and loading continues.
        if (!activeSessionId.HasValue)
        {
            try
            {
                await _recordingSessionStore.DeleteExpiredEmptySessionsAsync(
                        DateTimeOffset.UtcNow - VoiceRecordingViewModel.EmptySessionRetention,
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                await _recordingSessionStore.RecoverInterruptedEditsAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _notifications.SetStatus("古い収録データを整理できませんでした: " + ex.Message, NotificationType.Warning);
            }
        }

        // The active session ID is passed to the load as well. Errors from loading reach the
        // caller.
        var summaries = await _recordingSessionStore
            .LoadSummariesAsync(activeSessionId, cancellationToken)
            .ConfigureAwait(false);
        await _dispatcher.DispatchAsync(() =>
        {
            // Results are thrown away if the user signed out or switched during the load.
            if (!IsAuthenticated || _authenticatedUserId != requestedUserId)
            {
                return;
            }

            _recordingSessions = summaries;
            ApplyVisibleVoicepacketCards();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// 外部操作から現在認証ユーザーのジョブ一覧だけを即時再取得する。
    /// </summary>
    public Task RefreshVoicepacketJobsAsync()
    {
        // Uses the shutdown token rather than a polling token, so StopVoicepacketJobPolling does
        // not cancel it.
        return RefreshVoicepacketJobsAsync(_shutdownToken);
    }

    /// <summary>
    /// ジョブ一覧を再取得し、生成中から外れたジョブをステータス通知へ反映する。
    /// </summary>
    private async Task RefreshVoicepacketJobsAsync(CancellationToken cancellationToken)
    {
        // Without a session, jobs are cleared, the cards rebuilt and polling stopped. When this
        // runs inside the loop, stopping cancels the loop's own source.
        var session = await _auth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false);
        if (session is null)
        {
            await _dispatcher.DispatchAsync(() =>
            {
                _currentJobs = Array.Empty<DesktopVoicepacketJob>();
                SyncVoicepacketCards(_currentVoicepackets, _currentJobs);
            }).ConfigureAwait(false);
            StopVoicepacketJobPolling();
            return;
        }

        // The IDs that were active before the fetch are recorded first, so only status changes are
        // reported. For example, if J1 was active and J2 already failed, and afterwards J1
        // succeeded and J2 is still failed, only J1 is announced.
        var activeBefore = _currentJobs
            .Where(job => DesktopVoicepacketJobStatuses.IsActive(job.Status))
            .Select(job => job.Id)
            .ToHashSet();
        var jobs = await _voicepacketClient.ListJobsAsync(session.AccessToken, cancellationToken)
            .ConfigureAwait(false);
        var succeededJobs = jobs
            .Where(job => activeBefore.Contains(job.Id) && DesktopVoicepacketJobStatuses.IsSucceeded(job.Status))
            .ToArray();
        var failedJobs = jobs
            .Where(job => activeBefore.Contains(job.Id) && DesktopVoicepacketJobStatuses.IsFailed(job.Status))
            .ToArray();
        IReadOnlyList<DesktopVoicepacket>? voicepackets = null;
        // The voicepacket list is fetched again only when at least one job just succeeded;
        // otherwise the current list is reused.
        if (succeededJobs.Length > 0)
        {
            voicepackets = await _voicepacketClient.ListAsync(session.AccessToken, cancellationToken)
                .ConfigureAwait(false);
        }

        await _dispatcher.DispatchAsync(() =>
        {
            if (voicepackets is not null)
            {
                SyncVoicepacketCards(voicepackets, jobs);
                VoicepacketsChanged?.Invoke(voicepackets);
            }
            else
            {
                SyncVoicepacketCards(_currentVoicepackets, jobs);
            }
        }).ConfigureAwait(false);

        // Notifications go out after the cards are updated, one status message per changed job.
        foreach (var job in succeededJobs)
        {
            _notifications.SetStatus(job.Name + " の作成が完了しました。", NotificationType.Success);
        }

        foreach (var job in failedJobs)
        {
            // The failure text uses ErrorMessage first, then ErrorSummary, then a fixed
            // placeholder when both are blank.
            var message = !string.IsNullOrWhiteSpace(job.ErrorMessage)
                ? job.ErrorMessage
                : string.IsNullOrWhiteSpace(job.ErrorSummary)
                    ? "詳細不明"
                    : job.ErrorSummary;
            _notifications.SetStatus(job.Name + " の作成に失敗しました: " + message, NotificationType.Error);
        }

        // Runs at the end so that still-active or new jobs keep polling going. Inside the loop it
        // returns early, because the loop's own task is not yet completed.
        EnsureVoicepacketJobPolling();
    }

    /// <summary>
    /// 生成中のジョブがある間だけ、UIへ表示している認証ユーザーのジョブ一覧を5秒ごとに再取得する。
    /// </summary>
    private void EnsureVoicepacketJobPolling()
    {
        // All three must hold: the page is visible, the user is signed in, and _currentJobs has at
        // least one active job.
        if (!_isVisible || !IsAuthenticated || !HasActiveVoicepacketJobs(_currentJobs))
        {
            return;
        }

        // At most one loop runs at a time; a loop that is still running is left alone.
        if (_jobPollingTask is { IsCompleted: false })
        {
            return;
        }

        // Linked to the shutdown token, so application shutdown also ends the loop. The loop
        // itself disposes this source.
        var pollingCts = CancellationTokenSource.CreateLinkedTokenSource(_shutdownToken);
        _jobPollingCts = pollingCts;
        // Task.Run keeps the loop off the calling thread.
        _jobPollingTask = Task.Run(() => RunVoicepacketJobPollingAsync(pollingCts));
    }

    private async Task RunVoicepacketJobPollingAsync(CancellationTokenSource pollingCts)
    {
        try
        {
            while (!pollingCts.IsCancellationRequested)
            {
                // The delay comes first, then a cancellation check, so a stop during the wait ends
                // the loop without fetching.
                await _delayAsync(VoicepacketJobPollingInterval, pollingCts.Token).ConfigureAwait(false);
                if (pollingCts.IsCancellationRequested)
                {
                    break;
                }

                // 手動更新などの処理中と重ならないようにする。
                if (IsVoicepacketBusy)
                {
                    // A skipped round waits another full interval before trying again.
                    continue;
                }

                await RefreshVoicepacketJobsAsync(pollingCts.Token).ConfigureAwait(false);
                // The loop ends on its own once no job is active; a later
                // EnsureVoicepacketJobPolling call starts a new one.
                if (!HasActiveVoicepacketJobs(_currentJobs))
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Any other error ends the loop after one status message. Polling resumes only when
            // EnsureVoicepacketJobPolling is called again.
            _notifications.SetStatus("ボイス作成ジョブの確認に失敗しました: " + ex.Message, NotificationType.Error);
        }
        finally
        {
            // The fields are cleared only if they still belong to this loop, because
            // StopVoicepacketJobPolling or a newer loop may already have replaced them.
            if (ReferenceEquals(_jobPollingCts, pollingCts))
            {
                _jobPollingCts = null;
                _jobPollingTask = null;
            }

            pollingCts.Dispose();
        }
    }

    private void StopVoicepacketJobPolling()
    {
        // The fields are cleared before Cancel, so EnsureVoicepacketJobPolling can start a new
        // loop at once. The old loop disposes its own source in its finally block.
        var pollingCts = _jobPollingCts;
        _jobPollingCts = null;
        _jobPollingTask = null;
        pollingCts?.Cancel();
    }

    /// <summary>
    /// An empty list gives false.
    /// </summary>
    private static bool HasActiveVoicepacketJobs(IReadOnlyList<DesktopVoicepacketJob> jobs)
    {
        return jobs.Any(job => DesktopVoicepacketJobStatuses.IsActive(job.Status));
    }

    /// <summary>
    /// 作成済みボイスを受け取り、一覧先頭へ即時表示してからサーバー一覧を反映する。
    /// </summary>
    private void OnVoicepacketsCreated(
        IReadOnlyList<DesktopVoicepacket> voicepackets,
        Guid? pinnedVoicepacketId)
    {
        // Each of these three assignments rebuilds the cards through its change callback when the
        // value actually changes. The sync afterwards is the rebuild that pins the new voicepacket
        // first.
        Scope = VoicepacketCatalogScope.Mine;
        VoicepacketMineViewFilter = VoicepacketMineViewFilter.Results;
        SearchText = string.Empty;
        SyncVoicepacketCards(voicepackets, _currentJobs, pinnedVoicepacketId);
        VoicepacketsChanged?.Invoke(voicepackets);
    }

    /// <summary>
    /// 作成ジョブ送信後にジョブカードを先頭へ反映する。
    /// </summary>
    private void OnVoicepacketJobsSubmitted(IReadOnlyList<DesktopVoicepacketJob> jobs)
    {
        // The submitted list replaces the jobs entirely. Jobs are placed before voicepackets, so
        // the new jobs lead the grid.
        SyncVoicepacketCards(_currentVoicepackets, jobs);
        EnsureVoicepacketJobPolling();
    }

    private void OnRecordingSessionsChanged()
    {
        _ = RefreshRecordingSessionsSafelyAsync();
    }

    /// <summary>
    /// Wraps the session reload for calls that are not awaited, turning failures into a warning
    /// status; cancellation stays silent.
    /// </summary>
    private async Task RefreshRecordingSessionsSafelyAsync()
    {
        try
        {
            await RefreshRecordingSessionsAsync(_shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _notifications.SetStatus(
                "収録途中のボイス一覧を更新できませんでした: " + ex.Message,
                NotificationType.Warning);
        }
    }

    private static void NotifyCommandsCanExecuteChanged(Action action)
    {
        action();
    }

    /// <summary>
    /// 表示中のボイス・ジョブ件数を記録し、件数が変わったときだけ空状態表示を更新する。
    /// </summary>
    private void UpdateVisibleCardCounts(IReadOnlyList<VoicepacketCardView> visibleCards)
    {
        // Recording-session cards count as voice cards here. For example, one failed job and two
        // sessions give a voice count of 2 and a job count of 1.
        var voicepacketCount = visibleCards.Count(card => card.IsVoiceCard || card.IsRecordingSessionCard);
        var jobCount = visibleCards.Count(card => card.IsJobCard);
        var changed = _visibleVoicepacketCount != voicepacketCount || _visibleJobCount != jobCount;
        _visibleVoicepacketCount = voicepacketCount;
        _visibleJobCount = jobCount;
        if (changed)
        {
            OnPropertyChanged(nameof(ShouldShowDefaultVoicepacketEmpty));
        }
    }

    /// <summary>
    /// スコープ切替時の再構築を避けるため、削除・移動・置換の最小差分だけを適用する。
    /// </summary>
    private static void ApplyIncrementalSync<T>(ObservableCollection<T> target, IReadOnlyList<T> desired)
    {
        // The first pass removes every item not in desired, walking backwards so the remaining
        // indexes stay valid.
        for (var index = target.Count - 1; index >= 0; index--)
        {
            if (IndexOf(desired, target[index]) < 0)
            {
                target.RemoveAt(index);
            }
        }

        // The second pass walks desired in order, keeping items that already match and otherwise
        // moving or inserting. For example, target [A,B,C] with desired [C,A,D]: B is removed
        // giving [A,C], C moves to index 0 giving [C,A], A already matches, and D is inserted
        // giving [C,A,D].
        for (var index = 0; index < desired.Count; index++)
        {
            var item = desired[index];
            // Equality uses the type's default comparer, so cards match by the Equals that
            // VoicepacketCardView provides.
            if (index < target.Count && EqualityComparer<T>.Default.Equals(target[index], item))
            {
                continue;
            }

            var currentIndex = IndexOf(target, item);
            if (currentIndex >= 0)
            {
                target.RemoveAt(currentIndex);
            }

            target.Insert(index, item);
        }
    }

    /// <summary>
    /// Linear search with the default comparer that returns -1 when the item is absent. This makes
    /// each sync pass quadratic in the list length.
    /// </summary>
    private static int IndexOf<T>(IReadOnlyList<T> items, T item)
    {
        for (var index = 0; index < items.Count; index++)
        {
            if (EqualityComparer<T>.Default.Equals(items[index], item))
            {
                return index;
            }
        }

        return -1;
    }

    public void Dispose()
    {
        // Only the first dispose call, sync or async, goes further. This path stops polling
        // without waiting for the loop to finish.
        if (!BeginDispose().ShouldDispose)
        {
            return;
        }

        Creation.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        // BeginDispose captures the polling task before it clears the field. The loop catches its
        // own exceptions, so awaiting it here waits for its finally block without throwing.
        var (shouldDispose, jobPollingTask) = BeginDispose();
        if (!shouldDispose)
        {
            return;
        }

        if (jobPollingTask is not null)
        {
            await jobPollingTask.ConfigureAwait(false);
        }

        await Creation.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// 二重破棄を防ぎ、ジョブ通知とジョブポーリングを停止する。
    /// </summary>
    private (bool ShouldDispose, Task? JobPollingTask) BeginDispose()
    {
        // Interlocked.Exchange makes the check and the set one atomic step, so concurrent Dispose
        // and DisposeAsync calls go ahead only once.
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
        {
            return (false, null);
        }

        // Read before StopVoicepacketJobPolling, which sets the field to null.
        var jobPollingTask = _jobPollingTask;
        StopVoicepacketJobPolling();
        // Unsubscribing stops the creation view model's events from reaching this view model once
        // disposal has begun.
        Creation.VoicepacketsCreated -= OnVoicepacketsCreated;
        Creation.JobsSubmitted -= OnVoicepacketJobsSubmitted;
        Creation.RecordingSessionsChanged -= OnRecordingSessionsChanged;
        return (true, jobPollingTask);
    }
}
