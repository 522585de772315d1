/*
 * Checks a Velopack feed for a newer desktop package, downloads it, stages it, and later applies
 * it with a restart, publishing status to listeners along the way. Settings come from
 * UpdateSettingsStore and load on first use. The feed location comes from
 * DaldalixUpdateFeedResolver, using environment variables or assembly metadata, the channel and
 * the runtime identifier. A single-permit semaphore keeps a check/download and an apply from
 * overlapping, and a separate lock guards the fields that CreateSnapshot reads. State changes end
 * in PublishSnapshot, which hands listeners a snapshot that also folds in the current version and
 * policy from DesktopUpdateContext.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Updates.Models;
using Taldevan.Shared.BackendDesktop.Updates;
using Velopack;

namespace Taldevan.Desktop.Features.Updates.Services;

/// <summary>
/// Velopack を利用して Daldalix Desktop の更新確認、ダウンロード、適用を行う。
/// ファイル置換中のプロセス終了を防ぐため、
/// バックグラウンドのダウンロード処理中は適用を受け付けない。
/// </summary>
public sealed class DaldalixDesktopUpdateService : IDisposable, IAsyncDisposable
{
    private readonly UpdateSettingsStore _settingsStore;
    private readonly string? _runtimeIdentifier;
    /// <summary>
    /// Single permit shared by check/download and apply. Both take it with a zero timeout, so a
    /// second caller never waits: a check returns quietly and an apply throws.
    /// </summary>
    private readonly SemaphoreSlim _downloadGate = new(1, 1);
    /// <summary>
    /// Guards the settings and status fields below so CreateSnapshot reads them as one set. Events
    /// are raised only after the lock is released.
    /// </summary>
    private readonly object _gate = new();
    private UpdateSettingsState _settings = UpdateSettingsState.Default;
    /// <summary>
    /// Set by LoadSettingsAsync; EnsureLoadedAsync reads it so settings come from disk only until
    /// the first load has completed.
    /// </summary>
    private bool _isLoaded;
    private bool _isChecking;
    private bool _isUpdateReady;
    private DateTimeOffset? _lastCheckedAt;
    private DateTimeOffset? _lastPolicyCheckedAt;
    private string? _policyError;
    private string _message = "アップデート設定を読み込んでいません。";
    private DaldalixUpdateStatusLevel _level;
    private string? _availableVersion;
    private long? _downloadSizeBytes;
    private DaldalixUpdateTransferState _transferState;
    /// <summary>
    /// _manager, _pendingUpdate and _pendingUpdateSourceUrl are set together when a download is
    /// staged and cleared together when the channel changes.
    /// </summary>
    private UpdateManager? _manager;
    private UpdateInfo? _pendingUpdate;
    private string? _pendingUpdateSourceUrl;
    private DesktopUpdateMonitor? _monitor;

    public DaldalixDesktopUpdateService()
        : this(new UpdateSettingsStore(), null, null)
    {
    }

    public DesktopUpdateContext Context { get; }

    /// <summary>
    /// Created on first access; Dispose and DisposeAsync dispose it only if it was ever created.
    /// </summary>
    public DesktopUpdateMonitor Monitor => _monitor ??= new DesktopUpdateMonitor(this);

    public DaldalixDesktopUpdateService(
        UpdateSettingsStore settingsStore,
        string? runtimeIdentifier = null,
        DesktopUpdateContext? context = null)
    {
        _settingsStore = settingsStore;
        // Without an injected context, one is built from the backend address in the
        // environment-based auth options. Subscribing to Changed republishes the snapshot whenever
        // the context raises it.
        Context = context ?? DesktopUpdateContext.For(TaldevanAuthOptions.LoadFromEnvironment().BackendBaseUri);
        Context.Changed += PublishSnapshot;
        _runtimeIdentifier = runtimeIdentifier;
    }

    public event Action<string>? StatusChanged;

    public event Action<bool>? UpdateReadyChanged;

    public event Action<DaldalixUpdateStatusSnapshot>? SnapshotChanged;

    /// <summary>
    /// Built fresh under the lock on every read, so it reflects the latest fields and context
    /// values.
    /// </summary>
    public DaldalixUpdateStatusSnapshot CurrentSnapshot => CreateSnapshot();

    public async Task LoadSettingsAsync(CancellationToken cancellationToken)
    {
        var loadedSettings = await _settingsStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            _settings = loadedSettings.Normalize();
            _isLoaded = true;
            // The status message reflects whether automatic checking is on in the loaded settings.
            _message = _settings.AutoCheckEnabled
                ? "通常アップデートの自動取得は有効です。"
                : "通常アップデートの自動取得はオフです。";
            _level = DaldalixUpdateStatusLevel.Information;
        }

        PublishSnapshot();
    }

    public async Task SetChannelAsync(string channel, CancellationToken cancellationToken)
    {
        await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
        // Example: " STABLE " becomes "stable", and the comparison below uses that normalized
        // value, so only a real difference from the stored channel counts as a change.
        var normalized = DaldalixUpdateChannels.Normalize(channel);
        var changed = false;
        lock (_gate)
        {
            // A staged package and its manager belong to the old channel's feed, so they are
            // dropped along with the ready flag and the offered version and size.
            if (_settings.Channel != normalized)
            {
                _settings = _settings with { Channel = normalized };
                _pendingUpdate = null;
                _pendingUpdateSourceUrl = null;
                _manager = null;
                _isUpdateReady = false;
                _availableVersion = null;
                _downloadSizeBytes = null;
                _message = $"更新チャンネルを {normalized} に変更しました。";
                _level = DaldalixUpdateStatusLevel.Information;
                changed = true;
            }
        }

        // Nothing is saved and no event is raised when the value is unchanged.
        if (!changed)
        {
            return;
        }

        // Saving runs after the lock is released because the store call is asynchronous. Listeners
        // are then told the update is no longer ready.
        await _settingsStore.SaveAsync(_settings, cancellationToken).ConfigureAwait(false);
        UpdateReadyChanged?.Invoke(false);
        StatusChanged?.Invoke(_message);
        PublishSnapshot();
    }

    public async Task SetAutoCheckEnabledAsync(bool isEnabled, CancellationToken cancellationToken)
    {
        await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);
        var changed = false;
        lock (_gate)
        {
            // Only the flag and message change here; any staged package stays ready.
            if (_settings.AutoCheckEnabled != isEnabled)
            {
                _settings = _settings with { AutoCheckEnabled = isEnabled };
                _message = isEnabled ? "通常アップデートの自動取得をオンにしました。" : "通常アップデートの自動取得をオフにしました。";
                _level = DaldalixUpdateStatusLevel.Information;
                changed = true;
            }
        }

        if (!changed)
        {
            return;
        }

        await _settingsStore.SaveAsync(_settings, cancellationToken).ConfigureAwait(false);
        StatusChanged?.Invoke(_message);
        PublishSnapshot();
    }

    public async Task CheckAndDownloadAsync(CancellationToken cancellationToken)
    {
        // Zero timeout: if another check or an apply holds the gate, this call returns at once
        // without checking.
        if (!await _downloadGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            // Revision seen before the pass, or -1 when there is no policy. Example: revision 3
            // here, revision 4 after the pass, the update now required and nothing staged, so one
            // more pass runs against the new policy.
            var policyRevision = Context.Policy?.Revision ?? -1;
            await CheckAndDownloadCoreAsync(cancellationToken).ConfigureAwait(false);
            if (Context.IsRequired && Context.Policy!.Revision > policyRevision && !CurrentSnapshot.IsUpdateReady)
            {
                await CheckAndDownloadCoreAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Released in finally so a failed or cancelled check never leaves apply blocked.
            _downloadGate.Release();
        }
    }

    private async Task CheckAndDownloadCoreAsync(CancellationToken cancellationToken)
    {
        await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);

        // The feed is resolved from the current settings on every pass.
        var resolution = ResolveFeed();
        // Builds without a configured feed only report that automatic updates are unavailable; the
        // transfer state and ready flag are left as they were.
        if (!resolution.IsConfigured || string.IsNullOrWhiteSpace(resolution.Url))
        {
            lock (_gate)
            {
                _message = "この実行形式では自動更新を利用できません。ダウンロードページから更新してください。";
                _level = DaldalixUpdateStatusLevel.Information;
            }

            PublishSnapshot();
            return;
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Checking is published before the network call so listeners can show progress; the
            // finally block clears it on every path.
            SetChecking(true);
            _transferState = DaldalixUpdateTransferState.Checking;
            PublishStatus("更新を確認しています。", DaldalixUpdateStatusLevel.Information);

            var manager = CreateManager(resolution);
            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Recorded as soon as the feed answers, whether or not a package was found.
            SetLastCheckedAt(DateTimeOffset.Now);
            if (update == null)
            {
                // A package staged by an earlier pass stays ready, and the current status message
                // is kept.
                if (_isUpdateReady)
                {
                    _transferState = DaldalixUpdateTransferState.Ready;
                    return;
                }

                _transferState = DaldalixUpdateTransferState.Idle;
                // When the context requires an update, finding nothing is raised as a warning
                // rather than reported as normal news.
                PublishStatus(Context.IsRequired ? "更新パッケージを確認できません。再試行するか、ダウンロードページから更新してください。" : "利用可能なアップデートはありません。", Context.IsRequired ? DaldalixUpdateStatusLevel.Warning : DaldalixUpdateStatusLevel.Information);
                return;
            }

            var target = update.TargetFullRelease;
            var targetVersion = target.Version?.ToString();
            // Rejects a target whose version does not parse, is not newer than the running
            // version, or is still flagged by the policy as needing an update. Example: running
            // 1.4.0 and the feed offers 1.4.0, so Compare returns 0 and the state becomes Failed.
            if (!SemanticVersionComparer.IsValid(targetVersion)
                || SemanticVersionComparer.Compare(targetVersion!, Context.CurrentVersion) <= 0
                || Context.Policy?.RequiresUpdate(targetVersion) == true)
            {
                _transferState = DaldalixUpdateTransferState.Failed;
                PublishStatus("最低対応バージョンを満たす新しいパッケージがありません。配布状況を再確認してください。", DaldalixUpdateStatusLevel.Warning);
                return;
            }

            // The same version is already staged, so the download is skipped.
            if (_isUpdateReady && _availableVersion == targetVersion)
            {
                _transferState = DaldalixUpdateTransferState.Ready;
                return;
            }

            _transferState = DaldalixUpdateTransferState.Downloading;
            // Version and size are published before the download starts so the snapshot shows what
            // is being fetched.
            SetAvailableUpdate(targetVersion, target.Size);
            PublishStatus(
                FormatDownloadStatus("アップデートをダウンロードしています。", target.Version?.ToString(), target.Size),
                DaldalixUpdateStatusLevel.Information);
            // Each progress callback replaces the status text with the percentage appended to the
            // downloading message, followed by the same version and size suffix.
            await manager.DownloadUpdatesAsync(
                update,
                progress => PublishStatus(
                    FormatDownloadStatus($"アップデートをダウンロードしています。{progress}%", target.Version?.ToString(), target.Size),
                    DaldalixUpdateStatusLevel.Information),
                cancellationToken).ConfigureAwait(false);

            // Staging runs under the lock so the channel comparison and the four staged fields
            // change together.
            lock (_gate)
            {
                // A package fetched for a channel that has since been changed is not staged.
                if (_settings.Channel != resolution.Channel)
                {
                    _transferState = DaldalixUpdateTransferState.Idle;
                    return;
                }

                _manager = manager;
                _pendingUpdate = update;
                _pendingUpdateSourceUrl = resolution.Url;
                _isUpdateReady = true;
                // The policy may have changed during the download. A package it now rejects is
                // still staged but marked Failed, and CreateSnapshot then reports it as not ready.
                _transferState = CanApplyVersion(targetVersion)
                    ? DaldalixUpdateTransferState.Ready
                    : DaldalixUpdateTransferState.Failed;
            }

            // On rejection the status asks for a recheck and UpdateReadyChanged is not raised.
            if (!CanApplyVersion(targetVersion))
            {
                PublishStatus("最低対応バージョンが変更されました。新しい更新パッケージを再確認します。", DaldalixUpdateStatusLevel.Warning);
                return;
            }

            UpdateReadyChanged?.Invoke(true);
            // The journal entry is written only while a diagnostics run is active.
            if (Diagnostics.Services.DiagnosticsBootstrap.Journal.CurrentRunId is not null)
            {
                Diagnostics.Services.DiagnosticsBootstrap.Journal.WriteMessage(
                    "update_download_ready",
                    "information",
                    source: "desktop_update_download",
                    message: $"version={targetVersion}");
            }

            PublishStatus(
                FormatDownloadStatus("アップデートをダウンロード済みです。再起動して適用できます。", target.Version?.ToString(), target.Size),
                DaldalixUpdateStatusLevel.Success);
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps Ready when a package was staged earlier, so a cancelled recheck
            // does not hide it.
            _transferState = _isUpdateReady ? DaldalixUpdateTransferState.Ready : DaldalixUpdateTransferState.Idle;
            PublishStatus("更新確認を中断しました。", DaldalixUpdateStatusLevel.Warning);
        }
        catch (Exception exception)
        {
            // Any other failure is recorded as a handled exception and its message shown as an
            // error.
            _transferState = DaldalixUpdateTransferState.Failed;
            Diagnostics.Services.DiagnosticsBootstrap.CaptureHandledException("desktop_update_download", exception);
            PublishStatus($"更新確認に失敗しました: {exception.Message}", DaldalixUpdateStatusLevel.Error);
        }
        finally
        {
            SetChecking(false);
        }
    }

    public async Task ApplyPendingUpdateAndRestartAsync(CancellationToken cancellationToken)
    {
        // Unlike a check, an apply that finds the gate taken throws, so a restart never begins
        // while a download still holds the gate.
        if (!await _downloadGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException("更新ファイルの取得が完了してから再起動してください。");
        }

        try
        {
            await ApplyPendingUpdateCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _downloadGate.Release();
        }
    }

    private async Task ApplyPendingUpdateCoreAsync(CancellationToken cancellationToken)
    {
        await EnsureLoadedAsync(cancellationToken).ConfigureAwait(false);

        UpdateManager? manager;
        UpdateInfo? update;
        // Manager and package are copied under the lock so the rest of the method works on one
        // consistent pair.
        lock (_gate)
        {
            manager = _manager;
            update = _pendingUpdate;
        }

        // A stored source URL without a manager leads to a fresh manager for the currently
        // resolved feed.
        if (manager is null && !string.IsNullOrWhiteSpace(_pendingUpdateSourceUrl))
        {
            manager = CreateManager(ResolveFeed());
        }

        // With nothing staged, listeners are told the update is not ready.
        if (manager is null || update is null)
        {
            PublishStatus("適用できるダウンロード済みアップデートはありません。", DaldalixUpdateStatusLevel.Warning);
            UpdateReadyChanged?.Invoke(false);
            return;
        }

        var restartStarted = false;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var targetVersion = update.TargetFullRelease.Version?.ToString();
            // The policy is checked again at apply time. A rejection throws and ends in the
            // general catch below as an error.
            if (!CanApplyVersion(targetVersion))
            {
                throw new InvalidOperationException("ダウンロード済みの更新が最低対応バージョン未満です。再度更新を確認してください。");
            }

            PublishStatus("アップデートを適用して再起動します。", DaldalixUpdateStatusLevel.Information);
            // Marked before the call so diagnostics treat the coming process exit as expected;
            // restartStarted lets the catch blocks undo the mark.
            Diagnostics.Services.DiagnosticsBootstrap.MarkExpectedExit("update_restart");
            restartStarted = true;
            // The lines after this call run only if it returns instead of ending the process. They
            // clear the expected-exit mark and report that the restart did not start, keeping the
            // package ready.
            manager.ApplyUpdatesAndRestart(update);
            Diagnostics.Services.DiagnosticsBootstrap.MarkReady();
            restartStarted = false;
            PublishStatus("アップデート再起動を開始できませんでした。もう一度お試しください。", DaldalixUpdateStatusLevel.Warning);
            UpdateReadyChanged?.Invoke(true);
        }
        catch (OperationCanceledException)
        {
            // The expected-exit mark is undone only if it was set.
            if (restartStarted)
            {
                Diagnostics.Services.DiagnosticsBootstrap.MarkReady();
            }

            PublishStatus("アップデート適用を中断しました。", DaldalixUpdateStatusLevel.Warning);
            // The staged package is untouched, so listeners still see it as ready.
            UpdateReadyChanged?.Invoke(true);
        }
        catch (Exception exception)
        {
            if (restartStarted)
            {
                Diagnostics.Services.DiagnosticsBootstrap.MarkReady();
            }

            Diagnostics.Services.DiagnosticsBootstrap.CaptureHandledException("desktop_update_apply", exception);
            PublishStatus($"アップデート適用に失敗しました: {exception.Message}", DaldalixUpdateStatusLevel.Error);
            UpdateReadyChanged?.Invoke(true);
        }
    }

    private UpdateManager CreateManager(DaldalixUpdateFeedResolution resolution)
    {
        // Pins the manager to the resolved channel and turns off version downgrades.
        var options = new UpdateOptions
        {
            ExplicitChannel = resolution.Channel,
            AllowVersionDowngrade = false
        };
        return new UpdateManager(resolution.Url, options);
    }

    private async Task EnsureLoadedAsync(CancellationToken cancellationToken)
    {
        // Loads settings only until the first load has completed.
        if (_isLoaded)
        {
            return;
        }

        await LoadSettingsAsync(cancellationToken).ConfigureAwait(false);
    }

    private DaldalixUpdateFeedResolution ResolveFeed()
        => DaldalixUpdateFeedResolver.Resolve(_settings.Channel, _runtimeIdentifier);

    private void SetChecking(bool isChecking)
    {
        lock (_gate)
        {
            _isChecking = isChecking;
        }

        PublishSnapshot();
    }

    private void SetLastCheckedAt(DateTimeOffset value)
    {
        lock (_gate)
        {
            _lastCheckedAt = value;
        }

        PublishSnapshot();
    }

    private void SetAvailableUpdate(string? version, long? size)
    {
        lock (_gate)
        {
            _availableVersion = version;
            _downloadSizeBytes = size;
        }

        PublishSnapshot();
    }

    /// <summary>
    /// Status text and level change together under the lock. StatusChanged receives the text and
    /// SnapshotChanged the full snapshot, both after the lock is released.
    /// </summary>
    private void PublishStatus(string message, DaldalixUpdateStatusLevel level)
    {
        lock (_gate)
        {
            _message = message;
            _level = level;
        }

        StatusChanged?.Invoke(message);
        PublishSnapshot();
    }

    /// <summary>
    /// The setters above all end here; handlers run synchronously on the thread that changed the
    /// state.
    /// </summary>
    private void PublishSnapshot()
        => SnapshotChanged?.Invoke(CreateSnapshot());

    private DaldalixUpdateStatusSnapshot CreateSnapshot()
    {
        lock (_gate)
        {
            // Ready is reported only while the staged package, if any, still passes
            // CanApplyVersion, so a policy change hides a stale package without clearing
            // _isUpdateReady.
            return new DaldalixUpdateStatusSnapshot(
                _settings,
                ResolveFeed(),
                _isChecking,
                _isUpdateReady && (_pendingUpdate is null || CanApplyVersion(_pendingUpdate.TargetFullRelease.Version?.ToString())),
                _lastCheckedAt,
                _message,
                _level,
                _availableVersion,
                _downloadSizeBytes,
                Context.CurrentVersion,
                Context.Policy?.MinimumSupportedVersion,
                Context.IsRequired,
                _lastPolicyCheckedAt,
                _policyError,
                Context.Policy?.Message,
                _transferState,
                Context.IsRestricted);
        }
    }

    /// <summary>
    /// All three must hold: the version parses, it is newer than the running version, and the
    /// policy does not flag it. Example: running 2.0.0 with no policy, 2.1.0 gives true, 1.9.0
    /// gives false and null gives false.
    /// </summary>
    public bool CanApplyVersion(string? version)
        => SemanticVersionComparer.IsValid(version)
            && SemanticVersionComparer.Compare(version!, Context.CurrentVersion) > 0
            && Context.Policy?.RequiresUpdate(version) != true;

    public void SetPolicyCheckResult(DateTimeOffset? checkedAt, string? error)
    {
        lock (_gate)
        {
            // A null time keeps the previous check time, while the error is always replaced, so
            // passing a null error clears an earlier one.
            if (checkedAt is not null)
            {
                _lastPolicyCheckedAt = checkedAt;
            }

            _policyError = error;
        }

        PublishSnapshot();
    }

    public void Dispose()
    {
        // Unsubscribing stops the context from calling back into this service after disposal.
        Context.Changed -= PublishSnapshot;
        _monitor?.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        Context.Changed -= PublishSnapshot;
        if (_monitor is not null)
        {
            await _monitor.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static string FormatDownloadStatus(string message, string? version, long? size)
    {
        // Example: version "1.5.0" and 1_572_864 bytes give "<message> v1.5.0 / 1.5 MB". A blank
        // version and a zero or null size leave the message unchanged.
        var details = new[]
        {
            string.IsNullOrWhiteSpace(version) ? null : $"v{version}",
            size is > 0 ? FormatSize(size.Value) : null
        };
        var suffix = string.Join(" / ", details.Where(part => !string.IsNullOrWhiteSpace(part)));
        return string.IsNullOrWhiteSpace(suffix) ? message : $"{message} {suffix}";
    }

    /// <summary>
    /// Binary megabytes with at most one decimal: 5_242_880 gives "5 MB" and 1_572_864 gives "1.5
    /// MB".
    /// </summary>
    private static string FormatSize(long bytes)
        => $"{bytes / 1_048_576.0:0.#} MB";
}

/// <summary>
/// Chooses the feed location in a fixed order. An explicit base URL comes first. Next is a direct
/// URL whose trailing channel and runtime segments can be stripped back to a base. Last is the
/// direct URL as given.
/// </summary>
public static class DaldalixUpdateFeedResolver
{
    public static DaldalixUpdateFeedResolution Resolve(string channel, string? runtimeIdentifier = null)
    {
        var normalizedChannel = DaldalixUpdateChannels.Normalize(channel);
        // A supplied identifier is only trimmed; otherwise it is derived from the running OS and
        // architecture.
        var resolvedRuntimeIdentifier = string.IsNullOrWhiteSpace(runtimeIdentifier)
            ? ResolveRuntimeIdentifier()
            : runtimeIdentifier.Trim();
        var baseUrl = ResolveBaseUrl();
        // A base URL always wins and gets the channel and runtime appended.
        if (!string.IsNullOrWhiteSpace(baseUrl))
        {
            return new DaldalixUpdateFeedResolution(
                BuildChannelUrl(baseUrl, normalizedChannel, resolvedRuntimeIdentifier),
                normalizedChannel,
                resolvedRuntimeIdentifier,
                true,
                true,
                "base-url");
        }

        var directUrl = ResolveDirectUrl();
        if (string.IsNullOrWhiteSpace(directUrl))
        {
            // No base and no direct URL gives a disabled resolution with a null URL, which
            // CheckAndDownloadCoreAsync treats as unavailable.
            return new DaldalixUpdateFeedResolution(null, normalizedChannel, resolvedRuntimeIdentifier, false, false, "disabled");
        }

        // Example: a direct URL ending in "feeds/stable/win-x64/" with runtime win-x64 reduces to
        // the base "feeds" and is rebuilt for the selected channel.
        if (TryDeriveBaseUrl(directUrl, resolvedRuntimeIdentifier, out var derivedBaseUrl))
        {
            return new DaldalixUpdateFeedResolution(
                BuildChannelUrl(derivedBaseUrl, normalizedChannel, resolvedRuntimeIdentifier),
                normalizedChannel,
                resolvedRuntimeIdentifier,
                true,
                true,
                "derived-url");
        }

        // A direct URL that does not end in a known channel and this runtime is used unchanged,
        // with the last flag false instead of true.
        return new DaldalixUpdateFeedResolution(
            directUrl.Trim(),
            normalizedChannel,
            resolvedRuntimeIdentifier,
            true,
            false,
            "fixed-url");
    }

    public static string BuildChannelUrl(string baseUrl, string channel, string runtimeIdentifier)
    {
        // Example: base "feeds/", channel " Stable" and runtime "win-x64" give
        // "feeds/stable/win-x64/".
        var normalizedBase = baseUrl.TrimEnd('/', '\\');
        var normalizedChannel = DaldalixUpdateChannels.Normalize(channel);
        var normalizedRid = runtimeIdentifier.Trim().Trim('/', '\\');
        return $"{normalizedBase}/{normalizedChannel}/{normalizedRid}/";
    }

    public static bool TryDeriveBaseUrl(string updateUrl, string runtimeIdentifier, out string baseUrl)
    {
        // Starts empty so callers never see null when the method returns false.
        baseUrl = string.Empty;
        if (string.IsNullOrWhiteSpace(updateUrl) || string.IsNullOrWhiteSpace(runtimeIdentifier))
        {
            return false;
        }

        // Trailing separators are removed first so the last segment is the runtime identifier.
        var trimmed = updateUrl.Trim().TrimEnd('/', '\\');
        // Absolute URIs keep their scheme, host and port; only the path is cut, and any query or
        // fragment is dropped.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (!TryRemoveChannelAndRid(segments, runtimeIdentifier, out var rootSegments))
            {
                return false;
            }

            var builder = new UriBuilder(uri)
            {
                Path = rootSegments.Length == 0 ? string.Empty : string.Join('/', rootSegments),
                Query = string.Empty,
                Fragment = string.Empty
            };
            // Example: a path of just "/stable/win-x64" leaves the bare host root, which still
            // counts as success.
            baseUrl = builder.Uri.ToString().TrimEnd('/');
            return true;
        }

        // Anything that is not an absolute URI is treated as a path split on either slash.
        var localSegments = trimmed.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        if (!TryRemoveChannelAndRid(localSegments, runtimeIdentifier, out var localRootSegments))
        {
            return false;
        }

        baseUrl = string.Join('/', localRootSegments);
        // A local path with nothing before the channel segment fails, unlike the URI branch.
        return !string.IsNullOrWhiteSpace(baseUrl);
    }

    public static string ResolveRuntimeIdentifier()
    {
        // macOS and Windows map only to arm64 or x64; other platforms use the runtime's own
        // identifier.
        if (OperatingSystem.IsMacOS())
        {
            return RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? "osx-arm64"
                : "osx-x64";
        }

        if (OperatingSystem.IsWindows())
        {
            return RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? "win-arm64"
                : "win-x64";
        }

        return RuntimeInformation.RuntimeIdentifier;
    }

    private static bool TryRemoveChannelAndRid(
        string[] segments,
        string runtimeIdentifier,
        out string[] rootSegments)
    {
        rootSegments = [];
        // At least a channel segment and a runtime segment are required.
        if (segments.Length < 2)
        {
            return false;
        }

        var ridSegment = segments[^1];
        var channelSegment = segments[^2];
        // Both comparisons ignore case, and the channel must be one of the names in All, which
        // holds only stable.
        if (string.Equals(ridSegment, runtimeIdentifier, StringComparison.OrdinalIgnoreCase)
            && DaldalixUpdateChannels.All.Contains(channelSegment, StringComparer.OrdinalIgnoreCase))
        {
            rootSegments = segments.Take(segments.Length - 2).ToArray();
            return true;
        }

        return false;
    }

    private static string? ResolveBaseUrl()
    {
        // The environment variable overrides the assembly metadata value.
        var environment = Environment.GetEnvironmentVariable("DALDALIX_DESKTOP_UPDATE_BASE_URL");
        if (!string.IsNullOrWhiteSpace(environment))
        {
            return environment.Trim();
        }

        var attribute = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(item => string.Equals(
                item.Key,
                "DaldalixDesktopUpdateBaseUrl",
                StringComparison.Ordinal));

        // Null when neither source has a value; a blank metadata value returns an empty string,
        // which Resolve treats as absent.
        return attribute?.Value?.Trim();
    }

    private static string? ResolveDirectUrl()
    {
        // The first non-blank source wins, each trimmed: two environment variables first, then two
        // assembly metadata keys.
        var environment = Environment.GetEnvironmentVariable("DALDALIX_DESKTOP_UPDATE_URL");
        if (!string.IsNullOrWhiteSpace(environment))
        {
            return environment.Trim();
        }

        var legacyEnvironment = Environment.GetEnvironmentVariable("TALDEVAN_UPDATE_URL");
        if (!string.IsNullOrWhiteSpace(legacyEnvironment))
        {
            return legacyEnvironment.Trim();
        }

        var attribute = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(item => string.Equals(
                item.Key,
                "DaldalixDesktopUpdateUrl",
                StringComparison.Ordinal))?.Value?.Trim();
        if (!string.IsNullOrWhiteSpace(attribute))
        {
            return attribute;
        }

        // This last fallback may return null or empty; Resolve checks for both.
        return Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(item => string.Equals(
                item.Key,
                "TaldevanUpdateUrl",
                StringComparison.Ordinal))?.Value?.Trim();
    }
}
