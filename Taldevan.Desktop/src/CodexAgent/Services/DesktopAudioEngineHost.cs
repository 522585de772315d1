/*
 * Keeps one MiniAudio engine alive on a dedicated thread and keeps its playback and capture
 * devices in line with the user's routing preferences. Nearly every public call is sent through
 * _engineThread.Invoke and then runs under _gate, so engine calls and the route state fields are
 * only used on that thread. Reconciliation refreshes the device list into snapshots and builds a
 * plan from the preference and any explicit playback override. It then either switches devices on
 * the current engine or rebuilds the engine as Mixed when capture is required. Applied identities,
 * inventory signatures and health flags record the last confirmed switch, so a repeat reconcile
 * skips the OS call unless something changed or failed. On failure the code tries to put back the
 * previous engine or device before it rethrows.
 */
using System.Text;
using Taldevan.Desktop.Features.CodexAgent.Models;
using SoundFlow.Abstracts;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Enums;
using SoundFlow.Exceptions;
using SoundFlow.Structs;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// MiniAudioEngine のライフサイクル（作成・Disposeおよび全面再初期化）を所有する。
/// エンジンではなくデバイスの切替は_engine上で直接行い、再初期化は明示操作時のみ行う。
/// 全エンジン操作はこのインスタンスが所有する単一のMTA専用スレッドへ同期的にディスパッチする。
/// </summary>
public sealed class DesktopAudioEngineHost : IDesktopAudioOperationHost, IDisposable, IDesktopAudioEngineRoutingHost
{
    /// <summary>
    /// Fixed format for every engine built here: MiniAudioEngineDevices.Create gets 16 kHz, one
    /// channel and 32-bit float samples.
    /// </summary>
    public const int SampleRate = 16000;
    public const int Channels = 1;
    /// <summary>
    /// Read only once, in the constructor, and only when no preferredPlaybackDeviceName argument is
    /// passed. Its trimmed value becomes both the explicit override and the first preference.
    /// </summary>
    public const string PlaybackDeviceNameEnvironmentVariable = "TALDEVAN_AUDIO_PLAYBACK_DEVICE_NAME";

    /// <summary>
    /// Owns all engine calls. It is disposed last, both in Dispose and when the constructor fails.
    /// </summary>
    private readonly DesktopAudioEngineThread _engineThread;
    /// <summary>
    /// Set once at construction and never changed. CreateRoutingPlan uses it as the process
    /// override only when the preference allows it.
    /// </summary>
    private readonly string? _explicitPlaybackDeviceName;
    /// <summary>
    /// Trimmed name of the device to restore on rebuild. With a null ordinal it is matched by exact
    /// name first and then by substring.
    /// </summary>
    private string? _preferredPlaybackDeviceName;
    /// <summary>
    /// Zero-based position among devices sharing the same name, compared case-insensitively. Null
    /// means no position is pinned.
    /// </summary>
    private int? _preferredPlaybackDeviceNameOrdinal;

    // すべてのエンジン操作はこのスレッドへディスパッチし、_gateで直列化する。
    private MiniAudioEngine? _engine;
    /// <summary>
    /// Capability of the live engine, or of the engine to rebuild when _engine is null, because
    /// TryInitializeEngine records it even when it fails.
    /// </summary>
    private Capability _capability;
    /// <summary>
    /// Identity of the playback device last switched to or confirmed. It is reset to null on each
    /// (re)initialization, so the next reconcile always switches, since null never equals a desired
    /// identity.
    /// </summary>
    private AudioEngineRouteIdentity? _appliedPlaybackRouteIdentity;
    private AudioEngineRouteIdentity? _appliedCaptureRouteIdentity;
    /// <summary>
    /// Signature of the whole playback list at the last confirmed switch. A different signature
    /// (count, names, order or default flag) forces a switch even when the identity is unchanged.
    /// </summary>
    private AudioEngineDeviceInventorySignature? _appliedPlaybackInventorySignature;
    private AudioEngineDeviceInventorySignature? _appliedCaptureInventorySignature;
    /// <summary>
    /// Set only inside DisposeEngineOnEngineThread under _gate. Locked members check it and throw
    /// ObjectDisposedException.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Interlocked guard that lets Dispose run its body once, whichever thread calls it.
    /// </summary>
    private int _disposeStarted;
    private readonly object _gate = new();
    // 失敗後はfalseとし、同一識別子であってもOSの再要求を省略しない。
    private bool _playbackDeviceHealthy = true;
    /// <summary>
    /// Capture counterpart of _playbackDeviceHealthy. It is cleared on failures and by forced
    /// reconciles that do not need capture.
    /// </summary>
    private bool _captureDeviceHealthy = true;

    /// <summary>
    /// A non-null argument wins over the environment variable. The first engine is built
    /// synchronously on the engine thread, and InitializeEngine falls back to the default device if
    /// the named one cannot be used.
    /// </summary>
    public DesktopAudioEngineHost(
        Capability initialCapability = Capability.Playback,
        string? preferredPlaybackDeviceName = null)
    {
        var initialPreferredPlaybackDeviceName = NormalizePreferredPlaybackDeviceName(
            preferredPlaybackDeviceName ?? Environment.GetEnvironmentVariable(PlaybackDeviceNameEnvironmentVariable));
        _explicitPlaybackDeviceName = initialPreferredPlaybackDeviceName;
        _preferredPlaybackDeviceName = initialPreferredPlaybackDeviceName;
        _capability = initialCapability;
        _engineThread = new DesktopAudioEngineThread();
        try
        {
            // A null ordinal means the initial name is matched exactly first and then by
            // substring.
            _engineThread.Invoke(() => InitializeEngine(
                initialCapability,
                _preferredPlaybackDeviceName,
                null));
        }
        catch
        {
            // Without this the thread would outlive a host that was never returned to the caller.
            _engineThread.Dispose();
            throw;
        }
    }

    // 初期化時の環境変数またはコンストラクタ引数で上書きされた再生デバイス名。未指定時はnull。
    public string? ExplicitPlaybackDeviceName
    {
        get
        {
            // Reading under _gate orders this read against DisposeEngineOnEngineThread, so a
            // disposed host always throws instead of returning stale data.
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return _explicitPlaybackDeviceName;
            }
        }
    }

    /// <summary>
    /// Refreshes the OS device list on every call and returns a copied array. If the engine was
    /// lost, GetRequiredEngine first tries to rebuild it.
    /// </summary>
    public IReadOnlyList<DeviceInfo> GetCaptureDevices()
    {
        return _engineThread.Invoke(() =>
        {
            lock (_gate)
            {
                var engine = (AudioEngine)GetRequiredEngine();
                engine.UpdateDevicesInfo();
                // ToArray copies the list, so a later refresh does not change what the caller
                // holds.
                return engine.CaptureDevices.ToArray();
            }
        });
    }

    /// <summary>
    /// Same as GetCaptureDevices, but for the playback list.
    /// </summary>
    public IReadOnlyList<DeviceInfo> GetPlaybackDevices()
    {
        return _engineThread.Invoke(() =>
        {
            lock (_gate)
            {
                var engine = (AudioEngine)GetRequiredEngine();
                engine.UpdateDevicesInfo();
                return engine.PlaybackDevices.ToArray();
            }
        });
    }

    /// <summary>
    /// Runs arbitrary work on the engine thread and blocks until it finishes. No _gate lock and no
    /// disposal check are taken here.
    /// </summary>
    internal void InvokeOnEngineThread(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _engineThread.Invoke(action);
    }

    internal T InvokeOnEngineThread<T>(Func<T> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return _engineThread.Invoke(action);
    }

    /// <summary>
    /// Forwards to the thread's TryEnqueue and returns its result. There is no lock and no disposal
    /// check.
    /// </summary>
    internal bool TryEnqueueOnEngineThread(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        return _engineThread.TryEnqueue(action);
    }

    void IDesktopAudioEngineRoutingHost.InvokeOnEngineThread(Action action)
    {
        InvokeOnEngineThread(action);
    }

    /// <summary>
    /// Takes a fresh, snapshotted view of both device lists under the lock. GetRequiredEngine
    /// performs the disposal check.
    /// </summary>
    AudioEngineDeviceInventory IDesktopAudioEngineRoutingHost.GetDeviceInventory()
    {
        return _engineThread.Invoke(() =>
        {
            lock (_gate)
            {
                return GetDeviceInventory(GetRequiredEngine());
            }
        });
    }

    AudioEngineRoutingResult IDesktopAudioEngineRoutingHost.ReconcileRouting(AudioEngineRoutingRequest request)
    {
        // Argument checks run on the calling thread, so a bad request fails before any thread hop.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Preference);
        return _engineThread.Invoke(() =>
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return ReconcileRoutingCore(request);
            }
        });
    }

    public SoundFlow.Abstracts.Devices.AudioCaptureDevice GetCaptureDevice()
    {
        return _engineThread.Invoke(() =>
        {
            lock (_gate)
            {
                // The engine returns null here when its capability has no capture side, for
                // example a Playback-only engine. That null becomes an InvalidOperationException.
                return GetRequiredEngine().GetCaptureDevice()
                    ?? throw new InvalidOperationException("The audio engine has no capture device; Mixed capability is required.");
            }
        });
    }

    public SoundFlow.Abstracts.Devices.AudioPlaybackDevice GetPlaybackDevice()
    {
        return _engineThread.Invoke(() =>
        {
            lock (_gate)
            {
                return GetRequiredEngine().GetPlaybackDevice()
                    ?? throw new InvalidOperationException("The audio engine has no playback device.");
            }
        });
    }

    /// <summary>
    /// deviceId must be a selector made by CreateStableDeviceSelector. A blank id does nothing, and
    /// any other format resolves to -1 and throws "not found".
    /// </summary>
    public void SetCaptureDevice(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        _engineThread.Invoke(() =>
        {
            lock (_gate)
            {
                var engine = GetRequiredEngine();
                engine.UpdateDevicesInfo();
                var captureDevices = engine.CaptureDevices;
                // The ordinal picks the nth device with that name, compared case-insensitively.
                // For example, ordinal 1 chooses the second of two devices named "Mic".
                var deviceIndex = TryParseStableDeviceSelector(deviceId, out var selectedDeviceName, out var nameOrdinal)
                    ? FindDeviceIndexByNameOrdinal(captureDevices, selectedDeviceName, nameOrdinal)
                    : -1;

                if (deviceIndex < 0)
                {
                    throw new InvalidOperationException($"録音デバイス '{deviceId}' が見つかりません。");
                }

                try
                {
                    engine.SwitchDevice(captureDevices[deviceIndex], DeviceType.Capture);
                    // The recorded state lets the next reconcile skip a switch to this same
                    // device.
                    var captureSnapshots = CreateDeviceSnapshots(captureDevices);
                    // First always finds a match: the device matched a non-blank name, and
                    // CreateDeviceSnapshots skips only blank names.
                    var appliedCaptureDevice = captureSnapshots.First(snapshot => snapshot.DeviceIndex == deviceIndex);
                    _appliedCaptureRouteIdentity = CreateRouteIdentity(appliedCaptureDevice);
                    _appliedCaptureInventorySignature = CreateDeviceInventorySignature(captureSnapshots);
                    _captureDeviceHealthy = true;
                }
                catch
                {
                    // Marking the device unhealthy makes the next reconcile switch again, even
                    // when the identity is the same.
                    _captureDeviceHealthy = false;
                    throw;
                }
            }
        });
    }

    // 次回の(再)初期化・フォールバック復元に使う優先設定名。
    // SetPreferredPlaybackDeviceが切替失敗で優先設定だけを変えることがあるため、
    // 再生中のデバイス名は PlaybackDevices[PlaybackDeviceIndex] を参照する。
    public string? PreferredPlaybackDeviceName
    {
        get
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return _preferredPlaybackDeviceName;
            }
        }
    }

    public int? PreferredPlaybackDeviceNameOrdinal
    {
        get
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return _preferredPlaybackDeviceNameOrdinal;
            }
        }
    }

    /// <summary>
    /// Does nothing when the engine is already Mixed and alive. Otherwise it rebuilds the engine
    /// and keeps the playback preference, and a null engine is rebuilt the same way.
    /// </summary>
    public void EnsureMixedCapability()
    {
        _engineThread.Invoke(() =>
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_capability == Capability.Mixed && _engine is not null)
                {
                    return;
                }

                ReplaceEngine(Capability.Mixed);
            }
        });
    }

    /// <summary>
    /// Mirror of EnsureMixedCapability: rebuilds as Playback only when the capability differs or
    /// the engine is gone.
    /// </summary>
    public void EnsurePlaybackCapability()
    {
        _engineThread.Invoke(() =>
        {
            lock (_gate)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_capability == Capability.Playback && _engine is not null)
                {
                    return;
                }

                ReplaceEngine(Capability.Playback);
            }
        });
    }

    /// <summary>
    /// Argument checks run on the calling thread. A null ordinal matches by exact name and then by
    /// substring; a value picks the nth device with that name. On success the stored preference
    /// becomes the chosen device's real name and ordinal.
    /// </summary>
    public void SetPreferredPlaybackDevice(string? deviceName, int? deviceNameOrdinal = null)
    {
        var normalizedDeviceName = NormalizePreferredPlaybackDeviceName(deviceName)
            ?? throw new ArgumentException("再生デバイス名を指定してください。", nameof(deviceName));
        // The pattern is false for null, so only a negative value is rejected.
        if (deviceNameOrdinal is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(deviceNameOrdinal));
        }

        _engineThread.Invoke(() =>
        {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var engine = GetRequiredEngine();

            // A Record-only engine has no playback device to switch, so the preference is only
            // stored for the next initialization.
            if (!UsesPlaybackDevice(_capability))
            {
                _preferredPlaybackDeviceName = normalizedDeviceName;
                _preferredPlaybackDeviceNameOrdinal = deviceNameOrdinal;
                _playbackDeviceHealthy = true;
                return;
            }

            engine.UpdateDevicesInfo();
            var playbackDevices = engine.PlaybackDevices;
            // Example: with names "Speakers" and "USB Speakers", a request for "speakers" hits
            // index 0 in the exact pass, while "USB" falls to the substring pass and hits index 1.
            var deviceIndex = deviceNameOrdinal is null
                ? FindPreferredPlaybackDeviceIndex(
                    playbackDevices.Select(device => device.Name ?? string.Empty).ToArray(),
                    normalizedDeviceName)
                : FindDeviceIndexByNameOrdinal(playbackDevices, normalizedDeviceName, deviceNameOrdinal.Value);
            if (deviceIndex < 0)
            {
                throw new InvalidOperationException($"再生デバイス '{normalizedDeviceName}' が見つかりません。");
            }

            var target = playbackDevices[deviceIndex];
            try
            {
                SwitchPlaybackDevice(engine, target);
                // Storing the resolved name turns a partial request such as "USB" into the full
                // device name. GetDeviceNameOrdinal then pins the device among duplicates.
                _preferredPlaybackDeviceName = NormalizePreferredPlaybackDeviceName(target.Name) ?? normalizedDeviceName;
                _preferredPlaybackDeviceNameOrdinal = GetDeviceNameOrdinal(playbackDevices, deviceIndex);
                var playbackSnapshots = CreateDeviceSnapshots(playbackDevices);
                // First always finds a match, because the chosen device has a non-blank name and
                // snapshots skip only blank ones.
                var appliedPlaybackDevice = playbackSnapshots.First(snapshot => snapshot.DeviceIndex == deviceIndex);
                _appliedPlaybackRouteIdentity = CreateRouteIdentity(appliedPlaybackDevice);
                _appliedPlaybackInventorySignature = CreateDeviceInventorySignature(playbackSnapshots);
                _playbackDeviceHealthy = true;
            }
            catch
            {
                // When SwitchPlaybackDevice itself threw, the _preferredPlaybackDeviceName fields
                // still hold the previous preference, so the recovery below targets the old
                // device.
                _playbackDeviceHealthy = false;
                if (_capability == Capability.Playback)
                {
                    // 再生専用エンジンでは現在のデバイスへ戻せないため、保持している優先設定で再生エンジンを再作成する。
                    TryRecoverPlaybackEngine(_preferredPlaybackDeviceName, _preferredPlaybackDeviceNameOrdinal);
                }
                else
                {
                    // Mixed and Loopback engines keep running, so the code only tries to switch
                    // back to the previous device. The original exception is rethrown either way.
                    TryRestorePlaybackDeviceOnCurrentEngine(engine, _preferredPlaybackDeviceName, _preferredPlaybackDeviceNameOrdinal);
                }
                throw;
            }
        }
        });
    }

    /// <summary>
    /// Plans against the current inventory first. A rebuild to Mixed happens only when capture is
    /// required, the engine is not already Mixed, and both routes can be resolved. Otherwise the
    /// current engine applies whatever its capability allows.
    /// </summary>
    private AudioEngineRoutingResult ReconcileRoutingCore(AudioEngineRoutingRequest request)
    {
        var engine = GetRequiredEngine();
        var firstInventory = GetDeviceInventory(engine);
        var firstPlan = CreateRoutingPlan(
            firstInventory,
            request.Preference,
            _explicitPlaybackDeviceName);

        if (request.RequireCaptureDevice &&
            _capability != Capability.Mixed &&
            firstPlan.CaptureRoute is not null &&
            firstPlan.PlaybackRoute is not null)
        {
            return RebuildAsMixedAndApplyRouting(request.Preference);
        }

        return ApplyRoutingOnCurrentEngine(
            engine,
            firstInventory,
            firstPlan,
            request.RequireCaptureDevice,
            request.ForceDeviceRoutes);
    }

    /// <summary>
    /// Disposes the engine and re-creates it as Mixed, then applies both routes in a single
    /// SwitchDevices call. On failure it rebuilds the previous capability with the previous
    /// playback preference.
    /// </summary>
    private AudioEngineRoutingResult RebuildAsMixedAndApplyRouting(
        AudioDeviceRoutingPreference preference)
    {
        var previousCapability = _capability;
        var previousPlaybackDeviceName = _preferredPlaybackDeviceName;
        var previousPlaybackDeviceNameOrdinal = _preferredPlaybackDeviceNameOrdinal;
        AudioEngineDeviceInventory? failedInventory = null;
        AudioEngineRoutingPlan? failedPlan = null;
        try
        {
            DisposeCurrentEngine();
            // A null preference lets construction start on the default devices, so a stale name
            // cannot block the rebuild. The planned playback route is applied afterwards.
            InitializeEngine(Capability.Mixed, null, null);
            var engine = GetRequiredEngine();
            var inventory = GetDeviceInventory(engine);
            // Saved before the checks so the catch block can report what was planned.
            failedInventory = inventory;
            var plan = CreateRoutingPlan(inventory, preference, _explicitPlaybackDeviceName);
            failedPlan = plan;
            if (plan.CaptureRoute is null || plan.PlaybackRoute is null)
            {
                throw new InvalidOperationException(
                    "Mixed音声エンジンの初期化中に既定または指定デバイスが利用できなくなりました。");
            }

            // requireCaptureDevice is true and both routes were checked above, so the callback
            // always receives two snapshots. They map back to engine entries through DeviceIndex.
            ApplyMixedRoutingPlan(plan, true, (playbackSnapshot, captureSnapshot) =>
            {
                var playbackDevice = GetPlaybackDevice(engine, playbackSnapshot);
                var captureDevice = GetCaptureDevice(engine, captureSnapshot);
                ValidateDeviceId(playbackDevice, "再生");
                ValidateDeviceId(captureDevice, "録音");
                engine.SwitchDevices(playbackDevice, captureDevice);
            });
            // Keeps the preference pointed at the routed device, so later rebuilds restore it.
            ApplyPreferredPlaybackRoute(plan.PlaybackRoute);
            _captureDeviceHealthy = true;
            // Passing true records both the playback and the capture identity and signature.
            ApplyConfirmedRouteState(inventory, plan.PlaybackRoute, plan.CaptureRoute, true);
            return new AudioEngineRoutingResult(
                inventory,
                plan.Preference,
                plan.CaptureRoute,
                plan.PlaybackRoute,
                true,
                true,
                true,
                plan.IsExplicitPlaybackDeviceOverrideActive);
        }
        catch (Exception exception)
        {
            try
            {
                // A failed dispose is ignored so the fallback initialization below still runs.
                DisposeCurrentEngine();
            }
            catch
            {
            }

            // Never throws. If it fails, _engine stays null and the next GetRequiredEngine call
            // retries.
            TryInitializeEngine(previousCapability, previousPlaybackDeviceName, previousPlaybackDeviceNameOrdinal);
            if (failedInventory is not null && failedPlan is not null)
            {
                // Both applied flags are false because the rebuilt engine was thrown away.
                throw CreateRoutingApplyException(failedInventory, failedPlan, true, false, false, exception);
            }

            // Reached when the failure happened before an inventory existed, for example during
            // dispose or initialization. The original exception is rethrown unchanged.
            throw;
        }
    }

    /// <summary>
    /// A Mixed engine switches both sides in one SwitchDevices call. Other engines switch their one
    /// usable side. A switch is skipped when the identity matches, the device is healthy and the
    /// inventory is unchanged, but the applied state is still refreshed.
    /// </summary>
    private AudioEngineRoutingResult ApplyRoutingOnCurrentEngine(
        MiniAudioEngine engine,
        AudioEngineDeviceInventory inventory,
        AudioEngineRoutingPlan plan,
        bool requireCaptureDevice,
        bool forceDeviceRoutes)
    {
        var captureDeviceApplied = false;
        var playbackDeviceApplied = false;
        // After initialization the applied signature is null, so the inventory always counts as
        // changed on the first reconcile.
        var playbackInventoryChanged = _appliedPlaybackInventorySignature != CreateDeviceInventorySignature(inventory.PlaybackDevices);
        var captureInventoryChanged = _appliedCaptureInventorySignature != CreateDeviceInventorySignature(inventory.CaptureDevices);
        // A forced reconcile that skips capture marks capture unhealthy, so the next reconcile
        // that needs capture switches it again.
        if (forceDeviceRoutes && !requireCaptureDevice)
        {
            _captureDeviceHealthy = false;
        }
        if (_capability == Capability.Mixed)
        {
            var playbackApplied = false;
            var captureApplied = false;
            // Snapshots map to engine entries by DeviceIndex. Capture is resolved only when it is
            // required and planned.
            DeviceInfo? resolvedPlaybackDevice = plan.PlaybackRoute is null ? null : GetPlaybackDevice(engine, plan.PlaybackRoute.Device);
            DeviceInfo? resolvedCaptureDevice = requireCaptureDevice && plan.CaptureRoute is not null
                ? GetCaptureDevice(engine, plan.CaptureRoute.Device)
                : null;
            // One force flag serves both sides. For example, plugging in a new speaker changes the
            // playback signature, and both playback and a required capture device are then
            // switched.
            var switchDecision = CreateDeviceSwitchDecision(
                plan.PlaybackRoute is null ? null : CreateRouteIdentity(plan.PlaybackRoute.Device),
                _appliedPlaybackRouteIdentity,
                _playbackDeviceHealthy,
                requireCaptureDevice && plan.CaptureRoute is not null
                    ? CreateRouteIdentity(plan.CaptureRoute.Device)
                    : null,
                _appliedCaptureRouteIdentity,
                _captureDeviceHealthy,
                forceDeviceRoutes || playbackInventoryChanged || (requireCaptureDevice && captureInventoryChanged));
            try
            {
                // IDs are checked before any switch. The playbackApplied and captureApplied flags
                // here only mean "validated".
                if (resolvedPlaybackDevice is not null)
                {
                    ValidateDeviceId(resolvedPlaybackDevice.Value, "再生");
                    playbackApplied = true;
                }

                if (resolvedCaptureDevice is not null)
                {
                    ValidateDeviceId(resolvedCaptureDevice.Value, "録音");
                    captureApplied = true;
                }

                // When both sides are already in place and healthy, no OS call is made.
                if (switchDecision.SwitchPlaybackDevice || switchDecision.SwitchCaptureDevice)
                {
                    // The side that needs no switch is passed as null.
                    engine.SwitchDevices(
                        switchDecision.SwitchPlaybackDevice ? resolvedPlaybackDevice : null,
                        switchDecision.SwitchCaptureDevice ? resolvedCaptureDevice : null);
                }

                // The applied flags follow the plan, even for a side that was skipped because it
                // was already in place.
                playbackDeviceApplied = plan.PlaybackRoute is not null;
                captureDeviceApplied = requireCaptureDevice && plan.CaptureRoute is not null;
                if (switchDecision.SwitchPlaybackDevice)
                {
                    _playbackDeviceHealthy = true;
                }

                if (switchDecision.SwitchCaptureDevice)
                {
                    _captureDeviceHealthy = true;
                }
                ApplyConfirmedRouteState(
                    inventory,
                    plan.PlaybackRoute,
                    requireCaptureDevice ? plan.CaptureRoute : null,
                    captureDeviceApplied);
            }
            catch (Exception exception)
            {
                // Only the sides that were part of the failed switch lose their health flag.
                if (switchDecision.SwitchPlaybackDevice)
                {
                    _playbackDeviceHealthy = false;
                }

                if (switchDecision.SwitchCaptureDevice)
                {
                    _captureDeviceHealthy = false;
                }

                // Best-effort attempt to switch the failed sides back to their previously applied
                // identities.
                TryRestoreMixedRoutesFromCurrentInventory(engine, inventory, switchDecision);
                // A side counts as applied only if it was validated and was not part of the failed
                // switch, meaning it stayed on its device.
                throw CreateRoutingApplyException(
                    inventory,
                    plan,
                    requireCaptureDevice,
                    captureApplied && requireCaptureDevice && plan.CaptureRoute is not null && !switchDecision.SwitchCaptureDevice,
                    playbackApplied && plan.PlaybackRoute is not null && !switchDecision.SwitchPlaybackDevice,
                    exception);
            }
        }
        else
        {
            // In this branch only one side runs: Playback and Loopback engines handle playback,
            // and a Record engine handles capture.
            if (plan.PlaybackRoute is not null && UsesPlaybackDevice(_capability))
            {
                var playbackDevice = GetPlaybackDevice(engine, plan.PlaybackRoute.Device);
                var playbackIdentity = CreateRouteIdentity(plan.PlaybackRoute.Device);
                var shouldSwitchPlayback = ShouldSwitchDevice(
                    playbackIdentity,
                    _appliedPlaybackRouteIdentity,
                    _playbackDeviceHealthy,
                    forceDeviceRoutes || playbackInventoryChanged);
                // Saved before the try so the recovery can use the preference from before the
                // switch.
                var previousPlaybackDeviceName = _preferredPlaybackDeviceName;
                var previousPlaybackDeviceNameOrdinal = _preferredPlaybackDeviceNameOrdinal;
                try
                {
                    // 失敗しうる検証を状態更新より先に行い、失敗時に実再生と保持状態が乖離しないようにする。
                    ValidateDeviceId(playbackDevice, "再生");
                    if (shouldSwitchPlayback)
                    {
                        SwitchPlaybackDevice(engine, playbackDevice);
                    }

                    // Health and identity are recorded even when the switch was skipped, because
                    // the device is confirmed as the plan's route.
                    _playbackDeviceHealthy = true;
                    playbackDeviceApplied = true;
                    _appliedPlaybackRouteIdentity = CreateRouteIdentity(plan.PlaybackRoute.Device);
                    _appliedPlaybackInventorySignature = CreateDeviceInventorySignature(inventory.PlaybackDevices);
                }
                catch (Exception exception)
                {
                    _playbackDeviceHealthy = false;
                    // Only Playback engines are rebuilt after a failure. A Loopback engine is left
                    // as it is.
                    if (ShouldRecoverPlaybackEngineAfterSwitchFailure(_capability))
                    {
                        // 切替前の優先設定で再生エンジンを再作成する。
                        TryRecoverPlaybackEngine(previousPlaybackDeviceName, previousPlaybackDeviceNameOrdinal);
                    }
                    // captureDeviceApplied is still false at this point, because capture is
                    // handled later and never on a playback-side engine.
                    throw CreateRoutingApplyException(
                        inventory,
                        plan,
                        requireCaptureDevice,
                        captureDeviceApplied,
                        false,
                        exception);
                }
            }

            // Within this branch, only a Record engine passes UsesCaptureDevice.
            if (requireCaptureDevice &&
                plan.CaptureRoute is not null &&
                UsesCaptureDevice(_capability))
            {
                var captureDevice = GetCaptureDevice(engine, plan.CaptureRoute.Device);
                var captureIdentity = CreateRouteIdentity(plan.CaptureRoute.Device);
                var shouldSwitchCapture = ShouldSwitchDevice(
                    captureIdentity,
                    _appliedCaptureRouteIdentity,
                    _captureDeviceHealthy,
                    forceDeviceRoutes || captureInventoryChanged);
                try
                {
                    ValidateDeviceId(captureDevice, "録音");
                    if (shouldSwitchCapture)
                    {
                        engine.SwitchDevice(captureDevice, DeviceType.Capture);
                    }

                    _captureDeviceHealthy = true;
                    captureDeviceApplied = true;
                    _appliedCaptureRouteIdentity = CreateRouteIdentity(plan.CaptureRoute.Device);
                    _appliedCaptureInventorySignature = CreateDeviceInventorySignature(inventory.CaptureDevices);
                }
                catch (Exception exception)
                {
                    _captureDeviceHealthy = false;
                    throw CreateRoutingApplyException(
                        inventory,
                        plan,
                        requireCaptureDevice,
                        false,
                        playbackDeviceApplied,
                        exception);
                }
            }
        }

        // No playback route could be resolved (no default and no match), so playback is marked
        // unhealthy and the next usable plan switches.
        if (plan.PlaybackRoute is null && UsesPlaybackDevice(_capability))
        {
            _playbackDeviceHealthy = false;
        }
        // Same rule for a required capture route that could not be resolved.
        if (requireCaptureDevice && plan.CaptureRoute is null && UsesCaptureDevice(_capability))
        {
            _captureDeviceHealthy = false;
        }

        if (playbackDeviceApplied && plan.PlaybackRoute is not null)
        {
            // The preference follows the applied route, with its trimmed name and ordinal, so
            // rebuilds reuse it.
            ApplyPreferredPlaybackRoute(plan.PlaybackRoute);
        }

        return new AudioEngineRoutingResult(
            inventory,
            plan.Preference,
            plan.CaptureRoute,
            plan.PlaybackRoute,
            captureDeviceApplied,
            playbackDeviceApplied,
            requireCaptureDevice,
            plan.IsExplicitPlaybackDeviceOverrideActive);
    }

    /// <summary>
    /// A side switches only when a desired identity exists and ShouldSwitchDevice agrees. A null
    /// desired identity never switches.
    /// </summary>
    internal static AudioEngineDeviceSwitchDecision CreateDeviceSwitchDecision(
        AudioEngineRouteIdentity? desiredPlaybackDevice,
        AudioEngineRouteIdentity? appliedPlaybackDevice,
        bool playbackDeviceHealthy,
        AudioEngineRouteIdentity? desiredCaptureDevice,
        AudioEngineRouteIdentity? appliedCaptureDevice,
        bool captureDeviceHealthy,
        bool forceDeviceRoutes)
    {
        return new AudioEngineDeviceSwitchDecision(
            desiredPlaybackDevice is { } playbackDevice &&
            ShouldSwitchDevice(playbackDevice, appliedPlaybackDevice, playbackDeviceHealthy, forceDeviceRoutes),
            desiredCaptureDevice is { } captureDevice &&
            ShouldSwitchDevice(captureDevice, appliedCaptureDevice, captureDeviceHealthy, forceDeviceRoutes));
    }

    /// <summary>
    /// Capture is dropped when it is not required. The callback is skipped when neither side has a
    /// device. The returned pair tells which sides were passed.
    /// </summary>
    internal static (bool PlaybackApplied, bool CaptureApplied) ApplyMixedRoutingPlan(
        AudioEngineRoutingPlan plan,
        bool requireCaptureDevice,
        Action<AudioEngineDeviceSnapshot?, AudioEngineDeviceSnapshot?> switchDevices)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(switchDevices);

        var playbackDevice = plan.PlaybackRoute?.Device;
        var captureDevice = requireCaptureDevice ? plan.CaptureRoute?.Device : null;
        if (playbackDevice is null && captureDevice is null)
        {
            return (false, false);
        }

        switchDevices(playbackDevice, captureDevice);
        return (playbackDevice is not null, captureDevice is not null);
    }

    /// <summary>
    /// Example: desired ("SPEAKERS", 0), applied ("SPEAKERS", 0), healthy and not forced gives
    /// false. An applied value of null, or a healthy flag of false, gives true.
    /// </summary>
    internal static bool ShouldSwitchDevice(
        AudioEngineRouteIdentity desiredDevice,
        AudioEngineRouteIdentity? appliedDevice,
        bool currentDeviceHealthy,
        bool forceDeviceRoute)
    {
        return forceDeviceRoute || !currentDeviceHealthy || appliedDevice != desiredDevice;
    }

    /// <summary>
    /// The exception carries the same result shape as a success, so callers can see the plan and
    /// which sides took effect.
    /// </summary>
    private static AudioEngineRoutingApplyException CreateRoutingApplyException(
        AudioEngineDeviceInventory inventory,
        AudioEngineRoutingPlan plan,
        bool requireCaptureDevice,
        bool captureDeviceApplied,
        bool playbackDeviceApplied,
        Exception innerException)
    {
        return new AudioEngineRoutingApplyException(
            new AudioEngineRoutingResult(
                inventory,
                plan.Preference,
                plan.CaptureRoute,
                plan.PlaybackRoute,
                captureDeviceApplied,
                playbackDeviceApplied,
                requireCaptureDevice,
                plan.IsExplicitPlaybackDeviceOverrideActive),
            innerException);
    }

    /// <summary>
    /// Example: a snapshot named "Speakers " with ordinal 1 becomes ("SPEAKERS", 1). The ordinal
    /// was already counted case-insensitively when the snapshot was made.
    /// </summary>
    internal static AudioEngineRouteIdentity CreateRouteIdentity(AudioEngineDeviceSnapshot device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return new AudioEngineRouteIdentity(device.DeviceName.Trim().ToUpperInvariant(), device.DeviceNameOrdinal);
    }

    /// <summary>
    /// Writes the count first, then each name prefixed by its length, so a name that contains
    /// separators cannot collide with another name. Example: default "Mic" plus "USB Mic" gives
    /// "2|3:MIC:0:1;7:USB MIC:0:0;".
    /// </summary>
    internal static AudioEngineDeviceInventorySignature CreateDeviceInventorySignature(
        IReadOnlyList<AudioEngineDeviceSnapshot> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        var builder = new StringBuilder();
        builder.Append(devices.Count).Append('|');
        foreach (var device in devices)
        {
            var identity = CreateRouteIdentity(device);
            builder
                .Append(identity.NormalizedDeviceName.Length)
                .Append(':')
                .Append(identity.NormalizedDeviceName)
                .Append(':')
                .Append(identity.DeviceNameOrdinal)
                .Append(':')
                .Append(device.IsDefault ? '1' : '0')
                .Append(';');
        }

        return new AudioEngineDeviceInventorySignature(builder.ToString());
    }

    /// <summary>
    /// Playback is recorded whenever a route exists. Capture is recorded only when it was actually
    /// applied.
    /// </summary>
    private void ApplyConfirmedRouteState(
        AudioEngineDeviceInventory inventory,
        AudioEngineResolvedRoute? playbackRoute,
        AudioEngineResolvedRoute? captureRoute,
        bool captureDeviceApplied)
    {
        if (playbackRoute is not null)
        {
            _appliedPlaybackRouteIdentity = CreateRouteIdentity(playbackRoute.Device);
            _appliedPlaybackInventorySignature = CreateDeviceInventorySignature(inventory.PlaybackDevices);
        }

        if (captureDeviceApplied && captureRoute is not null)
        {
            _appliedCaptureRouteIdentity = CreateRouteIdentity(captureRoute.Device);
            _appliedCaptureInventorySignature = CreateDeviceInventorySignature(inventory.CaptureDevices);
        }
    }

    /// <summary>
    /// Best effort. Only sides that were being switched are restored, by finding their last applied
    /// identity in the inventory. Errors are ignored so the caller can rethrow the original
    /// failure.
    /// </summary>
    private void TryRestoreMixedRoutesFromCurrentInventory(
        MiniAudioEngine engine,
        AudioEngineDeviceInventory inventory,
        AudioEngineDeviceSwitchDecision switchDecision)
    {
        var playbackDevice = switchDecision.SwitchPlaybackDevice
            ? TryResolvePlaybackDevice(engine, inventory.PlaybackDevices, _appliedPlaybackRouteIdentity)
            : null;
        var captureDevice = switchDecision.SwitchCaptureDevice
            ? TryResolveCaptureDevice(engine, inventory.CaptureDevices, _appliedCaptureRouteIdentity)
            : null;
        if (playbackDevice is null && captureDevice is null)
        {
            return;
        }

        try
        {
            // Health is restored only for the sides that were actually switched back.
            engine.SwitchDevices(playbackDevice, captureDevice);
            if (playbackDevice is not null)
            {
                _playbackDeviceHealthy = true;
            }

            if (captureDevice is not null)
            {
                _captureDeviceHealthy = true;
            }
        }
        catch
        {
        }
    }

    private static DeviceInfo? TryResolvePlaybackDevice(
        MiniAudioEngine engine,
        IReadOnlyList<AudioEngineDeviceSnapshot> devices,
        AudioEngineRouteIdentity? identity)
    {
        var snapshot = FindDeviceByIdentity(devices, identity);
        return snapshot is null ? null : GetPlaybackDevice(engine, snapshot);
    }

    private static DeviceInfo? TryResolveCaptureDevice(
        MiniAudioEngine engine,
        IReadOnlyList<AudioEngineDeviceSnapshot> devices,
        AudioEngineRouteIdentity? identity)
    {
        var snapshot = FindDeviceByIdentity(devices, identity);
        return snapshot is null ? null : GetCaptureDevice(engine, snapshot);
    }

    /// <summary>
    /// Identities are recomputed for each snapshot. A null identity, meaning nothing has been
    /// applied yet, finds nothing.
    /// </summary>
    private static AudioEngineDeviceSnapshot? FindDeviceByIdentity(
        IReadOnlyList<AudioEngineDeviceSnapshot> devices,
        AudioEngineRouteIdentity? identity)
    {
        return identity is null
            ? null
            : devices.FirstOrDefault(device => CreateRouteIdentity(device) == identity.Value);
    }

    /// <summary>
    /// Only a Playback engine is rebuilt. Mixed and Loopback engines keep running after a failed
    /// switch.
    /// </summary>
    internal static bool ShouldRecoverPlaybackEngineAfterSwitchFailure(Capability capability)
    {
        return capability == Capability.Playback;
    }

    /// <summary>
    /// Snapshot DeviceIndex values point into the engine lists from this refresh, so they are only
    /// meaningful until the next UpdateDevicesInfo.
    /// </summary>
    private static AudioEngineDeviceInventory GetDeviceInventory(MiniAudioEngine engine)
    {
        engine.UpdateDevicesInfo();
        return new AudioEngineDeviceInventory(
            CreateDeviceSnapshots(engine.CaptureDevices),
            CreateDeviceSnapshots(engine.PlaybackDevices));
    }

    /// <summary>
    /// Devices with blank names are skipped, but DeviceIndex keeps their raw position. The ordinal
    /// counts earlier devices with the same name, ignoring case. Example: "Speakers", "",
    /// "speakers" gives indices 0 and 2 with ordinals 0 and 1.
    /// </summary>
    private static IReadOnlyList<AudioEngineDeviceSnapshot> CreateDeviceSnapshots(
        IReadOnlyList<DeviceInfo> devices)
    {
        var nameCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var snapshots = new List<AudioEngineDeviceSnapshot>(devices.Count);
        for (var index = 0; index < devices.Count; index++)
        {
            var device = devices[index];
            var normalizedName = NormalizePreferredPlaybackDeviceName(device.Name);
            if (normalizedName is null)
            {
                continue;
            }

            // For a name not seen before, TryGetValue leaves the ordinal at 0.
            nameCounts.TryGetValue(normalizedName, out var ordinal);
            nameCounts[normalizedName] = ordinal + 1;
            snapshots.Add(new AudioEngineDeviceSnapshot(
                index,
                CreateStableDeviceSelector(normalizedName, ordinal),
                normalizedName,
                ordinal,
                device.IsDefault));
        }

        return snapshots;
    }

    /// <summary>
    /// Capture is resolved first. The explicit playback override applies only when the preference
    /// allows it. The preference in the returned plan may be rewritten to the fallback that was
    /// actually resolved.
    /// </summary>
    internal static AudioEngineRoutingPlan CreateRoutingPlan(
        AudioEngineDeviceInventory inventory,
        AudioDeviceRoutingPreference preference,
        string? explicitPlaybackDeviceName)
    {
        ArgumentNullException.ThrowIfNull(inventory);
        ArgumentNullException.ThrowIfNull(preference);

        var normalizedPreference = NormalizeRoutingPreference(preference);
        var captureRoute = ResolveCaptureRoute(inventory.CaptureDevices, ref normalizedPreference);
        var explicitPlaybackName = normalizedPreference.UseExplicitPlaybackDeviceOverride
            ? NormalizePreferredPlaybackDeviceName(explicitPlaybackDeviceName)
            : null;
        var isExplicitPlaybackOverrideActive = explicitPlaybackName is not null;
        var playbackRoute = ResolvePlaybackRoute(inventory.PlaybackDevices, explicitPlaybackName, ref normalizedPreference);

        return new AudioEngineRoutingPlan(
            normalizedPreference,
            captureRoute,
            playbackRoute,
            isExplicitPlaybackOverrideActive);
    }

    /// <summary>
    /// A specific id is compared ordinally with snapshot selectors. If it is missing, the default
    /// device is used and the preference is rewritten. If there is no default either, the result is
    /// null and the preference is left unchanged.
    /// </summary>
    private static AudioEngineResolvedRoute? ResolveCaptureRoute(
        IReadOnlyList<AudioEngineDeviceSnapshot> devices,
        ref AudioDeviceRoutingPreference preference)
    {
        if (preference.MicrophoneSelectionMode == AudioDeviceSelectionMode.SpecificDevice)
        {
            var selectedDeviceId = preference.SelectedMicrophoneDeviceId;
            var selectedDevice = devices.FirstOrDefault(device =>
                string.Equals(device.DeviceId, selectedDeviceId, StringComparison.Ordinal));
            if (selectedDevice is not null)
            {
                preference = preference with { SelectedMicrophoneDeviceId = selectedDevice.DeviceId };
                return new AudioEngineResolvedRoute(
                    selectedDevice,
                    AudioDeviceRouteSource.SpecificDevice);
            }

            var defaultCapture = CreateDefaultRoute(devices);
            if (defaultCapture is null)
            {
                return null;
            }

            // 見つからない指定で毎回OS呼出しを行わないよう、解決済みの既定装置へ収束させる。
            preference = preference with
            {
                MicrophoneSelectionMode = AudioDeviceSelectionMode.SystemDefault,
                SelectedMicrophoneDeviceId = string.Empty
            };
            return defaultCapture;
        }

        return CreateDefaultRoute(devices);
    }

    /// <summary>
    /// With an override, the name is matched exactly and then by substring, falling back to the
    /// default without touching the preference. Otherwise a specific name is compared
    /// case-insensitively, together with the ordinal when one is set.
    /// </summary>
    private static AudioEngineResolvedRoute? ResolvePlaybackRoute(
        IReadOnlyList<AudioEngineDeviceSnapshot> devices,
        string? explicitPlaybackDeviceName,
        ref AudioDeviceRoutingPreference preference)
    {
        // 環境変数による上書きは保存済み設定を変えず、コンストラクタ時の名前一致規則を維持する。
        if (explicitPlaybackDeviceName is not null)
        {
            var explicitPlaybackIndex = FindPreferredPlaybackDeviceIndex(
                devices.Select(device => device.DeviceName).ToArray(),
                explicitPlaybackDeviceName);
            return explicitPlaybackIndex >= 0
                ? new AudioEngineResolvedRoute(
                    devices[explicitPlaybackIndex],
                    AudioDeviceRouteSource.ProcessOverride)
                : CreateDefaultRoute(devices);
        }

        if (preference.SpeakerSelectionMode == AudioDeviceSelectionMode.SpecificDevice)
        {
            var selectedDeviceName = preference.SelectedSpeakerDeviceName;
            var selectedNameOrdinal = preference.SelectedSpeakerDeviceNameOrdinal;
            var selectedDevice = selectedNameOrdinal is int nameOrdinal
                ? devices.FirstOrDefault(device =>
                    string.Equals(device.DeviceName, selectedDeviceName, StringComparison.OrdinalIgnoreCase) &&
                    device.DeviceNameOrdinal == nameOrdinal)
                : devices.FirstOrDefault(device =>
                    string.Equals(device.DeviceName, selectedDeviceName, StringComparison.OrdinalIgnoreCase));
            if (selectedDevice is not null)
            {
                preference = preference with
                {
                    SelectedSpeakerDeviceName = selectedDevice.DeviceName,
                    SelectedSpeakerDeviceNameOrdinal = selectedDevice.DeviceNameOrdinal
                };
                return new AudioEngineResolvedRoute(
                    selectedDevice,
                    AudioDeviceRouteSource.SpecificDevice);
            }

            var fallback = CreateDefaultRoute(devices);
            if (fallback is null)
            {
                return null;
            }

            // 失敗した名前で毎回OS呼出しを行わないよう、解決済みの既定装置へ収束させる。
            preference = preference with
            {
                SpeakerSelectionMode = AudioDeviceSelectionMode.SystemDefault,
                SelectedSpeakerDeviceName = string.Empty,
                SelectedSpeakerDeviceNameOrdinal = null
            };
            return fallback;
        }

        return CreateDefaultRoute(devices);
    }

    /// <summary>
    /// Uses the first device flagged as default. Returns null when none is flagged or the list is
    /// empty.
    /// </summary>
    private static AudioEngineResolvedRoute? CreateDefaultRoute(IReadOnlyList<AudioEngineDeviceSnapshot> devices)
    {
        var defaultIndex = FindDefaultDeviceIndex(devices);
        return defaultIndex < 0
            ? null
            : new AudioEngineResolvedRoute(devices[defaultIndex], AudioDeviceRouteSource.SystemDefault);
    }

    /// <summary>
    /// Undefined enum values and blank selections become SystemDefault with cleared fields, and
    /// negative ordinals are dropped. Example: SpecificDevice with speaker name "  " becomes
    /// SystemDefault, an empty name and a null ordinal.
    /// </summary>
    internal static AudioDeviceRoutingPreference NormalizeRoutingPreference(AudioDeviceRoutingPreference preference)
    {
        var microphoneMode = Enum.IsDefined(preference.MicrophoneSelectionMode) &&
            preference.MicrophoneSelectionMode == AudioDeviceSelectionMode.SpecificDevice &&
            !string.IsNullOrWhiteSpace(preference.SelectedMicrophoneDeviceId)
                ? AudioDeviceSelectionMode.SpecificDevice
                : AudioDeviceSelectionMode.SystemDefault;
        var speakerMode = Enum.IsDefined(preference.SpeakerSelectionMode) &&
            preference.SpeakerSelectionMode == AudioDeviceSelectionMode.SpecificDevice &&
            !string.IsNullOrWhiteSpace(preference.SelectedSpeakerDeviceName)
                ? AudioDeviceSelectionMode.SpecificDevice
                : AudioDeviceSelectionMode.SystemDefault;
        return preference with
        {
            MicrophoneSelectionMode = microphoneMode,
            SelectedMicrophoneDeviceId = microphoneMode == AudioDeviceSelectionMode.SpecificDevice
                ? preference.SelectedMicrophoneDeviceId.Trim()
                : string.Empty,
            SpeakerSelectionMode = speakerMode,
            SelectedSpeakerDeviceName = speakerMode == AudioDeviceSelectionMode.SpecificDevice
                ? preference.SelectedSpeakerDeviceName.Trim()
                : string.Empty,
            SelectedSpeakerDeviceNameOrdinal = speakerMode == AudioDeviceSelectionMode.SpecificDevice &&
                preference.SelectedSpeakerDeviceNameOrdinal >= 0
                    ? preference.SelectedSpeakerDeviceNameOrdinal
                    : null
        };
    }

    /// <summary>
    /// Index of the first snapshot flagged IsDefault, or -1.
    /// </summary>
    internal static int FindDefaultDeviceIndex(IReadOnlyList<AudioEngineDeviceSnapshot> devices)
    {
        for (var index = 0; index < devices.Count; index++)
        {
            if (devices[index].IsDefault)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Maps a snapshot back to the live engine list through its stored position.
    /// </summary>
    private static DeviceInfo GetPlaybackDevice(
        MiniAudioEngine engine,
        AudioEngineDeviceSnapshot device)
    {
        return engine.PlaybackDevices[device.DeviceIndex];
    }

    private static DeviceInfo GetCaptureDevice(
        MiniAudioEngine engine,
        AudioEngineDeviceSnapshot device)
    {
        return engine.CaptureDevices[device.DeviceIndex];
    }

    /// <summary>
    /// The snapshot name is already trimmed, so the stored preference matches what
    /// CreateDeviceSnapshots produces.
    /// </summary>
    private void ApplyPreferredPlaybackRoute(AudioEngineResolvedRoute route)
    {
        _preferredPlaybackDeviceName = route.Device.DeviceName;
        _preferredPlaybackDeviceNameOrdinal = route.Device.DeviceNameOrdinal;
        _playbackDeviceHealthy = true;
    }

    /// <summary>
    /// A device whose ID is IntPtr.Zero is rejected before any switch is attempted.
    /// </summary>
    private static void ValidateDeviceId(DeviceInfo device, string deviceType)
    {
        if (device.Id == IntPtr.Zero)
        {
            throw new InvalidOperationException($"{deviceType}デバイス '{device.Name}' のIDを取得できませんでした。");
        }
    }

    public void Dispose()
    {
        // Ensures the body runs once, even with concurrent callers.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }

        try
        {
            // The engine is disposed on its own thread under _gate. The finally block shuts the
            // thread down even if that throws.
            _engineThread.Invoke(DisposeEngineOnEngineThread);
        }
        finally
        {
            _engineThread.Dispose();
        }
    }

    /// <summary>
    /// Keeps the playback preference across the rebuild. If it fails, the previous capability is
    /// rebuilt and the original exception is rethrown.
    /// </summary>
    private void ReplaceEngine(Capability capability)
    {
        var previousCapability = _capability;
        var previousPlaybackDeviceName = _preferredPlaybackDeviceName;
        var previousPlaybackDeviceNameOrdinal = _preferredPlaybackDeviceNameOrdinal;
        try
        {
            DisposeCurrentEngine();
            InitializeEngine(capability, previousPlaybackDeviceName, previousPlaybackDeviceNameOrdinal);
        }
        catch
        {
            TryInitializeEngine(previousCapability, previousPlaybackDeviceName, previousPlaybackDeviceNameOrdinal);
            throw;
        }
    }

    /// <summary>
    /// Creates the engine and then moves it to the preferred playback device. If the move fails,
    /// the half-built engine is disposed before the exception propagates.
    /// </summary>
    private static MiniAudioEngine CreateEngine(
        Capability capability,
        string? preferredPlaybackDeviceName,
        int? preferredPlaybackDeviceNameOrdinal)
    {
        var engine = MiniAudioEngineDevices.Create(SampleRate, capability, SampleFormat.F32, Channels);
        try
        {
            SwitchPreferredPlaybackDevice(engine, capability, preferredPlaybackDeviceName, preferredPlaybackDeviceNameOrdinal);
            return engine;
        }
        catch
        {
            // 構築途中の未使用デバイスを解放してから失敗を呼出し側に伝播させる。
            try
            {
                engine.Dispose();
            }
            catch
            {
            }

            throw;
        }
    }

    // 再生デバイスへの切替え失敗後は、直前の再生デバイスで再生エンジンを再作成してフォールバック再生を維持する。
    private void TryRecoverPlaybackEngine(
        string? previousPlaybackDeviceName,
        int? previousPlaybackDeviceNameOrdinal)
    {
        // If disposing fails, nothing is rebuilt and the current engine is left in place.
        try
        {
            DisposeCurrentEngine();
        }
        catch
        {
            return;
        }

        // Both callers reach this only with a Playback capability, so the rebuild keeps that
        // capability.
        TryInitializeEngine(_capability, previousPlaybackDeviceName, previousPlaybackDeviceNameOrdinal);
    }

    private void TryRestorePlaybackDeviceOnCurrentEngine(
        MiniAudioEngine engine,
        string? previousPlaybackDeviceName,
        int? previousPlaybackDeviceNameOrdinal)
    {
        // With no previous name there is nothing to return to.
        if (string.IsNullOrWhiteSpace(previousPlaybackDeviceName))
        {
            return;
        }

        // Best effort: any failure is ignored, so the caller's original exception is the one that
        // surfaces.
        try
        {
            engine.UpdateDevicesInfo();
            var playbackDevices = engine.PlaybackDevices;
            var deviceIndex = previousPlaybackDeviceNameOrdinal is null
                ? FindPreferredPlaybackDeviceIndex(
                    playbackDevices.Select(device => device.Name ?? string.Empty).ToArray(),
                    previousPlaybackDeviceName)
                : FindDeviceIndexByNameOrdinal(
                    playbackDevices,
                    previousPlaybackDeviceName,
                    previousPlaybackDeviceNameOrdinal.Value);
            if (deviceIndex < 0)
            {
                return;
            }

            var target = playbackDevices[deviceIndex];
            SwitchPlaybackDevice(engine, target);
            _preferredPlaybackDeviceName =
                NormalizePreferredPlaybackDeviceName(target.Name) ?? previousPlaybackDeviceName;
            _preferredPlaybackDeviceNameOrdinal = GetDeviceNameOrdinal(playbackDevices, deviceIndex);
            var playbackSnapshots = CreateDeviceSnapshots(playbackDevices);
            var restoredPlaybackDevice = playbackSnapshots.First(snapshot => snapshot.DeviceIndex == deviceIndex);
            _appliedPlaybackRouteIdentity = CreateRouteIdentity(restoredPlaybackDevice);
            _appliedPlaybackInventorySignature = CreateDeviceInventorySignature(playbackSnapshots);
            _playbackDeviceHealthy = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tries the preferred device first. If a name was given and it fails, it retries on the
    /// defaults and adopts the default device as the new preference. All fields are committed only
    /// after success, and the applied identities are cleared.
    /// </summary>
    private void InitializeEngine(
        Capability capability,
        string? preferredPlaybackDeviceName,
        int? preferredPlaybackDeviceNameOrdinal)
    {
        var playbackDeviceName = preferredPlaybackDeviceName;
        var playbackDeviceNameOrdinal = preferredPlaybackDeviceNameOrdinal;
        MiniAudioEngine engine;
        try
        {
            engine = CreateEngine(capability, playbackDeviceName, playbackDeviceNameOrdinal);
        }
        catch when (!string.IsNullOrWhiteSpace(playbackDeviceName))
        {
            // 保存済み名称が存在しなくても既定再生デバイスで同じ音声契約の起動を継続する。
            engine = CreateEngine(capability, null, null);
            try
            {
                (playbackDeviceName, playbackDeviceNameOrdinal) =
                    ResolvePlaybackDeviceSelection(engine, capability, null, null);
            }
            catch
            {
                try
                {
                    engine.Dispose();
                }
                catch
                {
                }

                throw;
            }
        }

        // Backendが既定デバイスへ切り替えた現在値を状態へ反映し、後続の切戻し時の名前不一致を防ぐ。
        if (!string.IsNullOrWhiteSpace(playbackDeviceName))
        {
            (playbackDeviceName, playbackDeviceNameOrdinal) = ResolvePlaybackDeviceSelection(
                engine,
                capability,
                playbackDeviceName,
                playbackDeviceNameOrdinal);
        }

        // The assignments come last, so a throw earlier leaves the fields unchanged.
        _engine = engine;
        _capability = capability;
        _preferredPlaybackDeviceName = playbackDeviceName;
        _preferredPlaybackDeviceNameOrdinal = playbackDeviceNameOrdinal;
        _playbackDeviceHealthy = true;
        _captureDeviceHealthy = true;
        _appliedPlaybackRouteIdentity = null;
        _appliedCaptureRouteIdentity = null;
        _appliedPlaybackInventorySignature = null;
        _appliedCaptureInventorySignature = null;
    }

    /// <summary>
    /// Never throws. On failure it records the capability and clears both health flags, so the next
    /// GetRequiredEngine retries with that capability.
    /// </summary>
    private bool TryInitializeEngine(
        Capability capability,
        string? preferredPlaybackDeviceName,
        int? preferredPlaybackDeviceNameOrdinal)
    {
        try
        {
            InitializeEngine(capability, preferredPlaybackDeviceName, preferredPlaybackDeviceNameOrdinal);
            return true;
        }
        catch
        {
            _engine = null;
            _capability = capability;
            _playbackDeviceHealthy = false;
            _captureDeviceHealthy = false;
            return false;
        }
    }

    private void DisposeCurrentEngine()
    {
        // The field is cleared before Dispose, so a throwing Dispose cannot leave a disposed
        // engine referenced.
        var engine = _engine;
        _engine = null;
        engine?.Dispose();
    }

    /// <summary>
    /// Returns the real name and ordinal of the device that matches the request, or of the default
    /// when no name is given. Record engines, and requests that find no device, get the input back
    /// unchanged.
    /// </summary>
    private static (string? Name, int? Ordinal) ResolvePlaybackDeviceSelection(
        MiniAudioEngine engine,
        Capability capability,
        string? preferredPlaybackDeviceName,
        int? preferredPlaybackDeviceNameOrdinal)
    {
        if (!UsesPlaybackDevice(capability))
        {
            return (preferredPlaybackDeviceName, preferredPlaybackDeviceNameOrdinal);
        }

        engine.UpdateDevicesInfo();
        var playbackDevices = engine.PlaybackDevices;
        var deviceIndex = string.IsNullOrWhiteSpace(preferredPlaybackDeviceName)
            ? FindDefaultPlaybackDeviceIndex(playbackDevices)
            : preferredPlaybackDeviceNameOrdinal is null
                ? FindPreferredPlaybackDeviceIndex(
                    playbackDevices.Select(device => device.Name ?? string.Empty).ToArray(),
                    preferredPlaybackDeviceName)
                : FindDeviceIndexByNameOrdinal(
                    playbackDevices,
                    preferredPlaybackDeviceName,
                    preferredPlaybackDeviceNameOrdinal.Value);
        return deviceIndex < 0
            ? (preferredPlaybackDeviceName, preferredPlaybackDeviceNameOrdinal)
            : (
                NormalizePreferredPlaybackDeviceName(playbackDevices[deviceIndex].Name),
                GetDeviceNameOrdinal(playbackDevices, deviceIndex));
    }

    private MiniAudioEngine GetRequiredEngine()
    {
        // Every caller holds _gate on the engine thread, so the retry below cannot race another
        // rebuild.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // エンジンが失われている場合は、現在のcapabilityと優先設定で再初期化を試みる。
        if (_engine is null && !TryInitializeEngine(
            _capability,
            _preferredPlaybackDeviceName,
            _preferredPlaybackDeviceNameOrdinal))
        {
            throw new InvalidOperationException("Audio engine is not initialized.");
        }

        return _engine!;
    }

    private static void SwitchPreferredPlaybackDevice(
        MiniAudioEngine engine,
        Capability capability,
        string? preferredPlaybackDeviceName,
        int? preferredPlaybackDeviceNameOrdinal)
    {
        // A blank name, or a capability without playback, leaves the engine on its initial device.
        if (string.IsNullOrWhiteSpace(preferredPlaybackDeviceName) || !UsesPlaybackDevice(capability))
        {
            return;
        }

        engine.UpdateDevicesInfo();
        var playbackDevices = engine.PlaybackDevices;
        var playbackDeviceNames = playbackDevices.Select(device => device.Name ?? string.Empty).ToArray();
        var deviceIndex = preferredPlaybackDeviceNameOrdinal is null
            ? FindPreferredPlaybackDeviceIndex(playbackDeviceNames, preferredPlaybackDeviceName)
            : FindDeviceIndexByNameOrdinal(
                playbackDevices,
                preferredPlaybackDeviceName,
                preferredPlaybackDeviceNameOrdinal.Value);
        if (deviceIndex < 0)
        {
            // The message lists the available names. InitializeEngine catches this to fall back to
            // the defaults.
            var available = playbackDeviceNames.Length == 0
                ? "none"
                : string.Join(", ", playbackDeviceNames);
            throw new InvalidOperationException(
                $"再生デバイス '{preferredPlaybackDeviceName}' が見つかりません。利用可能な再生デバイス: {available}");
        }

        SwitchPlaybackDevice(engine, playbackDevices[deviceIndex]);
    }

    private static void SwitchPlaybackDevice(MiniAudioEngine engine, DeviceInfo device)
    {
        // Same ID check as ValidateDeviceId. It is repeated here because the static callers reach
        // this directly.
        if (device.Id == IntPtr.Zero)
        {
            throw new InvalidOperationException($"再生デバイス '{device.Name}' のIDを取得できませんでした。");
        }

        engine.SwitchDevice(device, DeviceType.Playback);
    }

    /// <summary>
    /// The exact pass runs before the substring pass, so "Speakers" beats "USB Speakers" whatever
    /// their order. A blank request or an empty list returns -1.
    /// </summary>
    public static int FindPreferredPlaybackDeviceIndex(
        IReadOnlyList<string> deviceNames,
        string? preferredPlaybackDeviceName)
    {
        var preferredName = NormalizePreferredPlaybackDeviceName(preferredPlaybackDeviceName);
        if (preferredName is null)
        {
            return -1;
        }

        for (var index = 0; index < deviceNames.Count; index++)
        {
            if (string.Equals(deviceNames[index], preferredName, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        for (var index = 0; index < deviceNames.Count; index++)
        {
            if (deviceNames[index].Contains(preferredName, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    private static string? NormalizePreferredPlaybackDeviceName(string? value)
    {
        // Blank or whitespace-only input becomes null, and anything else is trimmed.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    // 名前をUTF-8のBase64にして、区切り文字と衝突しない安定したセレクタを作る。
    internal static string CreateStableDeviceSelector(string deviceName, int nameOrdinal)
    {
        // The Base64 alphabet contains no colon, so the first colon after the prefix always ends
        // the ordinal. Example: ordinal 2 gives the prefix, then "2:", then the Base64 text.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceName);
        ArgumentOutOfRangeException.ThrowIfNegative(nameOrdinal);
        var encodedName = Convert.ToBase64String(Encoding.UTF8.GetBytes(deviceName));
        return $"device-name-v1:{nameOrdinal}:{encodedName}";
    }

    /// <summary>
    /// Returns false, with the outputs reset to empty and -1, for a wrong prefix, a missing,
    /// non-numeric or negative ordinal, invalid Base64, or a blank decoded name.
    /// </summary>
    internal static bool TryParseStableDeviceSelector(
        string selector,
        out string deviceName,
        out int nameOrdinal)
    {
        const string prefix = "device-name-v1:";
        deviceName = string.Empty;
        nameOrdinal = -1;
        if (!selector.StartsWith(prefix, StringComparison.Ordinal))
        {
            return false;
        }

        var separatorIndex = selector.IndexOf(':', prefix.Length);
        if (separatorIndex < 0 ||
            !int.TryParse(
                selector.AsSpan(prefix.Length, separatorIndex - prefix.Length),
                out nameOrdinal) ||
            nameOrdinal < 0)
        {
            return false;
        }

        try
        {
            var encodedName = selector[(separatorIndex + 1)..];
            deviceName = Encoding.UTF8.GetString(Convert.FromBase64String(encodedName));
            return !string.IsNullOrWhiteSpace(deviceName);
        }
        catch (FormatException)
        {
            deviceName = string.Empty;
            nameOrdinal = -1;
            return false;
        }
    }

    /// <summary>
    /// Example: with names "Mic", "USB" and "mic", looking up "MIC" with ordinal 1 skips index 0 as
    /// match 0 and returns index 2.
    /// </summary>
    private static int FindDeviceIndexByNameOrdinal(
        IReadOnlyList<DeviceInfo> devices,
        string deviceName,
        int nameOrdinal)
    {
        if (string.IsNullOrWhiteSpace(deviceName) || nameOrdinal < 0)
        {
            return -1;
        }

        var current = 0;
        for (var index = 0; index < devices.Count; index++)
        {
            if (!string.Equals(devices[index].Name, deviceName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (current == nameOrdinal)
            {
                return index;
            }

            current++;
        }

        return -1;
    }

    /// <summary>
    /// Same rule as FindDefaultDeviceIndex, but over raw engine entries.
    /// </summary>
    private static int FindDefaultPlaybackDeviceIndex(IReadOnlyList<DeviceInfo> devices)
    {
        for (var index = 0; index < devices.Count; index++)
        {
            if (devices[index].IsDefault)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Inverse of FindDeviceIndexByNameOrdinal: counts earlier devices with the same name, ignoring
    /// case. Example: index 2 in "Mic", "USB", "mic" gives 1.
    /// </summary>
    private static int GetDeviceNameOrdinal(IReadOnlyList<DeviceInfo> devices, int deviceIndex)
    {
        var name = devices[deviceIndex].Name;
        var ordinal = 0;
        for (var index = 0; index < deviceIndex; index++)
        {
            if (string.Equals(devices[index].Name, name, StringComparison.OrdinalIgnoreCase))
            {
                ordinal++;
            }
        }

        return ordinal;
    }

    /// <summary>
    /// Loopback counts as using a playback device, so playback preferences are resolved and
    /// switched for it as well.
    /// </summary>
    private static bool UsesPlaybackDevice(Capability capability)
    {
        return capability == Capability.Playback ||
            capability == Capability.Mixed ||
            capability == Capability.Loopback;
    }

    private static bool UsesCaptureDevice(Capability capability)
    {
        return capability == Capability.Record ||
            capability == Capability.Mixed;
    }

    /// <summary>
    /// Sets _disposed under the lock, so every locked member afterwards throws
    /// ObjectDisposedException. A second call returns without doing anything.
    /// </summary>
    private void DisposeEngineOnEngineThread()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            var engine = _engine;
            _engine = null;
            engine?.Dispose();
        }
    }
}
