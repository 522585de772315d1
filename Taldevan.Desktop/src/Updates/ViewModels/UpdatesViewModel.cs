/*
 * Connects the desktop update service to the update screen and notice. The constructor subscribes
 * to the service's ready and snapshot events and applies the current snapshot. Every event is
 * marshalled through the UI dispatcher and mapped into bindable flags and texts. Commands either
 * call the service or run delegates that the host assigns after construction. The restart path
 * depends on those delegates being set. When the user changes auto-check or channel, the change is
 * saved back to the service, except while a snapshot is being applied. Dispose removes both event
 * subscriptions.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Updates.Models;
using Taldevan.Desktop.Features.Updates.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Updates.ViewModels;

public sealed partial class UpdatesViewModel : ObservableObject, IDisposable
{
    private readonly DaldalixDesktopUpdateService _updates;
    private readonly IShellNavigator _navigator;
    private readonly IAuthoringInterruptionGuard _interruptionGuard;
    private readonly IUiDispatcher _dispatcher;
    private readonly IUserNotificationService _notifications;
    /// <summary>
    /// Keys of updates already announced through NotifyBackground, compared ordinally. Keys are
    /// never removed, so each required minimum version or ready version is announced at most once
    /// for this instance's lifetime.
    /// </summary>
    private readonly HashSet<string> _notifiedUpdates = new(StringComparer.Ordinal);
    private readonly CancellationToken _shutdownToken;
    /// <summary>
    /// True only while ApplyUpdateSnapshot writes settings-backed properties, so their change
    /// handlers don't save the service's own values back to it.
    /// </summary>
    private bool _suppressUpdateSettingsChanges;
    /// <summary>
    /// The two debug flags are plain fields, so SetDebugUpdateNoticeState raises the
    /// IsUpdateNoticeVisible change itself.
    /// </summary>
    private bool _isDebugToolsVisible;
    private bool _isDebugUpdateNoticeVisible;

    /// <summary>
    /// CanStartNewOperations reads the service context, not this field, so this notification only
    /// prompts bindings to read the context again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateNoticeVisible), nameof(CanStartNewOperations))]
    private bool _isUpdateRequired;

    /// <summary>
    /// Set from outside this class. Its change handler refreshes the required-update subtext and
    /// CanRestart.
    /// </summary>
    [ObservableProperty] private bool _isWorkBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateNoticeVisible))]
    private bool _hasRecoveryDraft;

    [ObservableProperty] private bool _isRecoverySaveFailed;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUpdateNoticeVisible))]
    private bool _isUpdateReady;

    [ObservableProperty] private bool _isUpdateBusy;
    /// <summary>
    /// Placeholder texts shown until the first snapshot is applied through the dispatcher.
    /// </summary>
    [ObservableProperty] private string _currentVersionText = "";
    [ObservableProperty] private string _minimumVersionText = "未設定";
    [ObservableProperty] private string _availableVersionText = "なし";
    [ObservableProperty] private string _updateDetailText = "";
    [ObservableProperty] private string _recoveryStatus = "";
    [ObservableProperty] private string _updateNoticeTitle = "アップデートがあります";
    [ObservableProperty] private string _updateNoticeSubtext = "確認済み";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdateError))]
    private string _updateErrorMessage = "";

    /// <summary>
    /// The initializer writes the field directly, so no settings save is triggered at construction.
    /// </summary>
    [ObservableProperty] private bool _isUpdateAutoCheckEnabled = true;
    [ObservableProperty] private string _updateChannelText = "stable";
    [ObservableProperty] private string _updateChannelDescription = "安定版リリースを受け取ります。";
    [ObservableProperty] private UpdateChannelOptionView? _selectedUpdateChannelOption;
    [ObservableProperty] private string _updateLastCheckedText = "未確認";
    [ObservableProperty] private string _updateSettingsStatusText = "AutoUpdate 設定を読み込んでいます。";

    /// <summary>
    /// Built once from a fixed list. ApplyUpdateSnapshot only updates the IsSelected flag of each
    /// option.
    /// </summary>
    public ObservableCollection<UpdateChannelOptionView> UpdateChannelOptions { get; } = new(CreateUpdateChannelOptions());

    public UpdatesViewModel(
        DaldalixDesktopUpdateService updates,
        IShellNavigator navigator,
        IAuthoringInterruptionGuard interruptionGuard,
        IUiDispatcher dispatcher,
        IUserNotificationService notifications,
        CancellationToken shutdownToken)
    {
        _updates = updates;
        _navigator = navigator;
        _interruptionGuard = interruptionGuard;
        _dispatcher = dispatcher;
        _notifications = notifications;
        _shutdownToken = shutdownToken;
        // Subscribing before reading CurrentSnapshot means a change raised in between still
        // arrives through the event. The initial snapshot is queued through the dispatcher like
        // event-driven snapshots.
        _updates.UpdateReadyChanged += ApplyUpdateReady;
        _updates.SnapshotChanged += ApplyUpdateSnapshot;
        ApplyUpdateSnapshot(_updates.CurrentSnapshot);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the debug notice shows only when both debug flags are
    /// true.
    /// </summary>
    public bool IsUpdateNoticeVisible =>
        IsUpdateRequired ||
        HasRecoveryDraft ||
        IsUpdateReady ||
        _isDebugToolsVisible && _isDebugUpdateNoticeVisible;

    /// <summary>
    /// Assigned by the host. A null SaveDraftAsync, RestoreDraftAsync, DiscardDraftAsync or
    /// ShowWorkerAsync makes its command a no-op, while a null PrepareRestartAsync selects the
    /// confirm-only restart path.
    /// </summary>
    public Func<Task<bool>>? PrepareRestartAsync { get; set; }
    public Func<Task>? RestoreDraftAsync { get; set; }
    public Func<Task>? SaveDraftAsync { get; set; }
    public Func<Task>? ShowWorkerAsync { get; set; }
    public Func<Task>? DiscardDraftAsync { get; set; }
    public Func<Task>? ResumeAfterRestartFailureAsync { get; set; }
    public Action<string, string>? NotifyBackground { get; set; }
    /// <summary>
    /// Read live from the service context and raise no change events of their own, so
    /// ApplyUpdateSnapshot raises them explicitly.
    /// </summary>
    public bool CanStartNewOperations => !_updates.Context.IsRestricted;
    public bool IsPreparingRestart => _updates.Context.IsPreparingRestart;
    /// <summary>
    /// For example, with an update ready, no work running and no check in progress, restart is
    /// still blocked while the context reports a restart being prepared.
    /// </summary>
    public bool CanRestart => IsUpdateReady && !IsWorkBusy && !IsUpdateBusy && !IsPreparingRestart;
    public bool HasUpdateError => UpdateErrorMessage.Length > 0;

    [RelayCommand]
    private Task SaveRecoveryAsync() => SaveDraftAsync?.Invoke() ?? Task.CompletedTask;

    [RelayCommand]
    private Task ShowWorkerStatusAsync() => ShowWorkerAsync?.Invoke() ?? Task.CompletedTask;

    [RelayCommand]
    private Task RestoreRecoveryAsync() => RestoreDraftAsync?.Invoke() ?? Task.CompletedTask;

    [RelayCommand]
    private Task DiscardRecoveryAsync() => DiscardDraftAsync?.Invoke() ?? Task.CompletedTask;

    [RelayCommand]
    private Task OpenUpdateSettingsAsync() => _navigator.OpenUpdateSettingsAsync();

    [RelayCommand]
    private void OpenDownloadPage()
    {
        // Prefers the frontend base URI. A policy URL that fails to combine with the base, or that
        // has a scheme other than http or https, falls back to /download on that base.
        var auth = TaldevanAuthOptions.LoadFromEnvironment();
        var baseUri = auth.FrontendBaseUri ?? auth.BackendBaseUri;
        var uri = Uri.TryCreate(baseUri, _updates.Context.Policy?.DownloadPageUrl, out var parsed) &&
                  parsed.Scheme is "https" or "http"
                ? parsed
                : new Uri(baseUri, "/download");

        try
        {
            // UseShellExecute makes the operating system open the URL with its default handler
            // instead of starting it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch (Exception error)
        {
            // Failures are shown as a status message, so the command does not throw.
            _notifications.SetStatus(
                $"ダウンロードページを開けませんでした: {error.Message}",
                NotificationType.Error);
        }
    }

    /// <summary>
    /// Changes the subtext only for a required update, making it depend on whether work is running.
    /// Called after each snapshot and whenever IsWorkBusy changes.
    /// </summary>
    private void UpdateRequiredMessage()
    {
        if (IsUpdateRequired)
        {
            UpdateNoticeSubtext = IsWorkBusy
                ? "実行中の作業が完了すると更新できます。"
                : "新しいチャットや作業を始めるには更新してください。";
        }
    }

    public void SetDebugUpdateNoticeState(bool isDebugToolsVisible, bool isDebugUpdateNoticeVisible)
    {
        // Returns early when nothing changed, to avoid a redundant visibility notification.
        if (_isDebugToolsVisible == isDebugToolsVisible &&
            _isDebugUpdateNoticeVisible == isDebugUpdateNoticeVisible)
        {
            return;
        }

        _isDebugToolsVisible = isDebugToolsVisible;
        _isDebugUpdateNoticeVisible = isDebugUpdateNoticeVisible;
        OnPropertyChanged(nameof(IsUpdateNoticeVisible));
    }

    public void ApplyUpdateReady(bool isReady)
    {
        // The service may raise this event off the UI thread, so the property is set through the
        // dispatcher.
        _dispatcher.Dispatch(() => IsUpdateReady = isReady);
    }

    [RelayCommand]
    private async Task SelectUpdateChannelAsync(UpdateChannelOptionView option)
    {
        // A null option or the channel already shown is ignored, so no save runs for it.
        if (option is null || option.Channel == UpdateChannelText)
        {
            return;
        }

        try
        {
            // The new channel is not set locally; it reaches the view in the next snapshot. A
            // cancellation at shutdown is swallowed silently.
            await _updates.SetChannelAsync(option.Channel, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            _notifications.SetStatus(
                $"更新チャンネルの保存に失敗しました: {error.Message}",
                NotificationType.Error);
        }
    }

    [RelayCommand]
    public async Task CheckForUpdatesAsync()
    {
        // Passes manual: true. The outcome reaches the view through SnapshotChanged, not through a
        // return value.
        await _updates.Monitor.CheckNowAsync(manual: true, _shutdownToken).ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task ApplyUpdateAsync()
    {
        // Checked again here because the flags can change between the button being enabled and the
        // command running.
        if (!CanRestart)
        {
            return;
        }

        try
        {
            // Without a host preparation delegate, the user only confirms the interruption. With
            // one, policy is checked before and after the draft is prepared, then flushed.
            if (PrepareRestartAsync is null)
            {
                if (!await _interruptionGuard
                        .ConfirmInterruptionAsync(AuthoringInterruptionKind.UpdateRestart)
                        .ConfigureAwait(false))
                {
                    return;
                }
            }
            else
            {
                // Checked first so that nothing is prepared when the minimum version cannot be
                // read. The thrown message goes to the catch below.
                if (!await _updates.Monitor.CheckPolicyAsync(_shutdownToken).ConfigureAwait(false))
                {
                    throw new InvalidOperationException(
                        "最低対応バージョンを確認できません。接続を確認して再試行してください。");
                }

                // False means the host declined. Returning still runs the finally block, which
                // clears the preparing flag and resumes the session.
                if (!await PrepareRestartAsync().ConfigureAwait(false))
                {
                    return;
                }

                // A second check just before restarting, because policy can change while the draft
                // is being saved.
                if (!await _updates.Monitor.CheckPolicyAsync(_shutdownToken).ConfigureAwait(false))
                {
                    throw new InvalidOperationException(
                        "再起動直前の更新確認に失敗しました。編集内容は一時保存済みです。");
                }

                await _updates.Monitor.FlushPolicyAsync(_shutdownToken).ConfigureAwait(false);
            }

            // Dispatched because, after ConfigureAwait(false), this code may no longer run on the
            // UI thread. Applying uses CancellationToken.None so shutdown cannot cut it off
            // midway.
            _dispatcher.Dispatch(() => IsUpdateReady = false);
            await _updates.ApplyPendingUpdateAndRestartAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            _notifications.SetStatus(
                $"更新の準備を完了できませんでした: {error.Message}",
                NotificationType.Error);
        }
        finally
        {
            // Runs on every exit from the try block, including user cancellation, so the context
            // is never left in the preparing state and the host session is resumed.
            _updates.Context.SetPreparingRestart(false);
            if (ResumeAfterRestartFailureAsync is not null)
            {
                try
                {
                    await ResumeAfterRestartFailureAsync().ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    _notifications.SetStatus(
                        $"更新中止後のセッションを再開できませんでした: {error.Message}",
                        NotificationType.Error);
                }
            }
        }
    }

    [RelayCommand]
    private Task ShowSettingsTopAsync() => _navigator.ShowSettingsTopAsync();

    /// <summary>
    /// Called without being awaited from the change handler. Every exception is caught here, so the
    /// discarded task never faults.
    /// </summary>
    private async Task SetUpdateAutoCheckEnabledAsync(bool isEnabled)
    {
        try
        {
            await _updates.SetAutoCheckEnabledAsync(isEnabled, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            _notifications.SetStatus(
                $"AutoUpdate 設定の保存に失敗しました: {error.Message}",
                NotificationType.Error);
        }
    }

    private void ApplyUpdateSnapshot(DaldalixUpdateStatusSnapshot snapshot)
    {
        _dispatcher.Dispatch(() =>
        {
            // The flag is set before any setter runs, because setting IsUpdateAutoCheckEnabled and
            // SelectedUpdateChannelOption would otherwise save settings.
            _suppressUpdateSettingsChanges = true;
            try
            {
                IsUpdateRequired = snapshot.IsUpdateRequired;
                OnPropertyChanged(nameof(CanStartNewOperations));
                OnPropertyChanged(nameof(IsPreparingRestart));
                OnPropertyChanged(nameof(CanRestart));
                IsUpdateReady = snapshot.IsUpdateReady;
                CurrentVersionText = snapshot.CurrentVersion;
                // A policy that has not been read gets a different placeholder from a policy that
                // sets no minimum.
                MinimumVersionText = _updates.Context.Policy is null
                    ? "未確認"
                    : snapshot.MinimumSupportedVersion ?? "未設定";
                AvailableVersionText = snapshot.AvailableVersion ?? "なし";
                // Joins the non-blank parts with newlines. A reason "A", a null error and a
                // message "B" give "A\nB".
                UpdateDetailText = string.Join(
                    '\n',
                    new[] { snapshot.RequiredReason, snapshot.PolicyError, snapshot.Message }
                        .Where(value => !string.IsNullOrWhiteSpace(value)));
                // A required update takes precedence over a ready one. A minimum of 2.0 gives
                // "required:2.0", and later snapshots with that same minimum do not announce it
                // again.
                var notificationKey = IsUpdateRequired
                    ? $"required:{snapshot.MinimumSupportedVersion}"
                    : IsUpdateReady ? $"ready:{snapshot.AvailableVersion}" : null;
                if (notificationKey is not null && _notifiedUpdates.Add(notificationKey))
                {
                    NotifyBackground?.Invoke(
                        IsUpdateRequired ? "Daldalix Desktop の更新が必要です" : "Daldalix Desktop のアップデートがあります",
                        IsUpdateRequired ? "新しいチャットや作業を始めるには更新してください。" : "再起動して更新できます。");
                }
                IsUpdateBusy = snapshot.IsChecking;
                IsUpdateAutoCheckEnabled = snapshot.Settings.AutoCheckEnabled;
                UpdateChannelText = snapshot.Settings.Channel;
                var selectedOption = UpdateChannelOptions.FirstOrDefault(
                    option => option.Channel == snapshot.Settings.Channel);
                // A channel missing from the options list falls back to its display name plus a
                // suffix.
                UpdateChannelDescription = selectedOption?.Description ?? DaldalixUpdateChannels.ToDisplayName(snapshot.Settings.Channel) + "チャンネル";
                SelectedUpdateChannelOption = selectedOption;
                // The policy check time is preferred over the update check time. It is shown in
                // local time with a fixed invariant format.
                UpdateLastCheckedText = (snapshot.LastPolicyCheckedAt ?? snapshot.LastCheckedAt) is { } checkedAt
                    ? checkedAt.ToLocalTime().ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                    : "未確認";
                UpdateSettingsStatusText = snapshot.Message;
                // These writes come after IsUpdateReady was set above, so they replace the texts
                // that OnIsUpdateReadyChanged wrote during this same pass.
                UpdateNoticeTitle = ResolveUpdateNoticeTitle(snapshot);
                // A failed policy read, a failed check or apply, or a required update with no
                // package ready is an error the user can retry or solve from the download page.
                UpdateErrorMessage = snapshot.PolicyError
                    ?? (snapshot.Level == DaldalixUpdateStatusLevel.Error
                        || snapshot.TransferState == DaldalixUpdateTransferState.Failed
                        || snapshot.IsUpdateRequired && !snapshot.IsUpdateReady && !snapshot.IsChecking
                            ? snapshot.Message
                            : "");
                // UpdateRequiredMessage runs next and overrides this subtext for required updates.
                UpdateNoticeSubtext = snapshot.IsUpdateReady
                    ? "再起動して更新"
                    : string.IsNullOrWhiteSpace(snapshot.Message)
                        ? "確認済み"
                        : snapshot.Message;
                UpdateRequiredMessage();

                foreach (var option in UpdateChannelOptions)
                {
                    option.IsSelected = option.Channel == snapshot.Settings.Channel;
                }
            }
            finally
            {
                // Reset in finally so that a throwing setter cannot leave settings saves disabled.
                _suppressUpdateSettingsChanges = false;
            }
        });
    }

    /// <summary>
    /// Priority order: required, ready, checking, then the status level, with a generic title for
    /// any other level.
    /// </summary>
    private static string ResolveUpdateNoticeTitle(DaldalixUpdateStatusSnapshot snapshot)
    {
        if (snapshot.IsUpdateRequired)
        {
            return "更新が必要です";
        }

        if (snapshot.IsUpdateReady)
        {
            return "アップデートがあります";
        }

        if (snapshot.IsChecking)
        {
            return "アップデートを確認中";
        }

        return snapshot.Level switch
        {
            DaldalixUpdateStatusLevel.Error => "アップデート確認に失敗しました",
            DaldalixUpdateStatusLevel.Warning => "アップデート情報",
            DaldalixUpdateStatusLevel.Success => "アップデート確認完了",
            _ => "アップデート"
        };
    }

    /// <summary>
    /// Only one channel option exists, so changes of selection from the UI cannot pick another
    /// channel.
    /// </summary>
    private static IReadOnlyCollection<UpdateChannelOptionView> CreateUpdateChannelOptions() =>
    [
        new UpdateChannelOptionView(
            "stable",
            "stable",
            "安定版リリースを受け取ります。")
    ];

    /// <summary>
    /// Unsubscribing stops the service from calling into this instance after disposal.
    /// </summary>
    public void Dispose()
    {
        _updates.UpdateReadyChanged -= ApplyUpdateReady;
        _updates.SnapshotChanged -= ApplyUpdateSnapshot;
    }

    partial void OnIsWorkBusyChanged(bool value)
    {
        UpdateRequiredMessage();
        OnPropertyChanged(nameof(CanRestart));
    }

    /// <summary>
    /// When readiness turns true outside a snapshot, for example through ApplyUpdateReady, the
    /// notice switches to the restart texts right away.
    /// </summary>
    partial void OnIsUpdateReadyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRestart));
        if (!value)
        {
            return;
        }

        UpdateNoticeTitle = "アップデートがあります";
        UpdateNoticeSubtext = "再起動して更新";
    }

    partial void OnIsUpdateBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanRestart));
    }

    /// <summary>
    /// A UI toggle saves the new value, while values written from a snapshot are skipped.
    /// </summary>
    partial void OnIsUpdateAutoCheckEnabledChanged(bool value)
    {
        if (_suppressUpdateSettingsChanges)
        {
            return;
        }

        _ = SetUpdateAutoCheckEnabledAsync(value);
    }

    partial void OnSelectedUpdateChannelOptionChanged(UpdateChannelOptionView? value)
    {
        // A save starts only for a selection made by the user that differs from the current
        // channel.
        if (_suppressUpdateSettingsChanges || value is null || value.Channel == UpdateChannelText)
        {
            return;
        }

        _ = SelectUpdateChannelAsync(value);
    }
}
