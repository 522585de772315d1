/*
 * Registers one managed callback with CoreAudio for three system-object properties: the device
 * list, the default input device and the default output device. Notifications arrive on a
 * CoreAudio thread. They are filtered to those properties and forwarded as DevicesChanged.
 * Registration happens in the constructor, and a failure there rolls back the addresses already
 * added. Dispose removes the registrations once. If any removal fails, the delegate is kept in a
 * static list for the rest of the process so a callback still in flight cannot reach a collected
 * delegate.
 */
using System.Runtime.InteropServices;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>CoreAudio の AudioObjectPropertyAddress。</summary>
internal readonly record struct MacAudioObjectPropertyAddress(
    uint Selector,
    uint Scope,
    uint Element);

/// <summary>macOS CoreAudio のデバイス一覧・既定入出力装置の変更を通知する。</summary>
internal sealed class MacDesktopAudioDeviceChangeMonitor : IDesktopAudioDeviceChangeMonitor
{
    internal const uint AudioObjectSystemObject = 1u;
    internal const uint AudioObjectPropertyScopeGlobal = 1735159650u;
    internal const uint AudioObjectPropertyElementMain = 0u;
    internal const uint AudioHardwarePropertyDevices = 1684370979u;
    internal const uint AudioHardwarePropertyDefaultInputDevice = 1682533920u;
    internal const uint AudioHardwarePropertyDefaultOutputDevice = 1682929012u;
    private const int NoErr = 0;
    private const string RegistrationFailureSource = "desktop_audio_device_monitor_initialize";
    private const string DisposalFailureSource = "desktop_audio_device_monitor_dispose";

    /// <summary>
    /// Each entry uses the global scope and the main element; only the selector differs.
    /// </summary>
    private static readonly MacAudioObjectPropertyAddress[] WatchedAddresses =
    [
        CreateAddress(AudioHardwarePropertyDevices),
        CreateAddress(AudioHardwarePropertyDefaultInputDevice),
        CreateAddress(AudioHardwarePropertyDefaultOutputDevice),
    ];

    /// <summary>
    /// Delegates whose removal failed are kept here so they stay reachable; the list is shared by
    /// every instance and guarded by RetainedListenersGate.
    /// </summary>
    private static readonly object RetainedListenersGate = new();
    private static readonly List<MacAudioObjectPropertyListener> RetainedListeners = new();

    private readonly IMacCoreAudioNotificationPort _native;
    private readonly Action<string, Exception>? _reportException;
    /// <summary>
    /// The same delegate instance is passed to add and remove, and the field keeps it reachable
    /// while CoreAudio holds a pointer to it.
    /// </summary>
    private readonly MacAudioObjectPropertyListener _listener;
    /// <summary>
    /// Only addresses whose add returned success are listed, so rollback and Dispose remove exactly
    /// those.
    /// </summary>
    private readonly List<MacAudioObjectPropertyAddress> _registeredAddresses = new();
    /// <summary>
    /// 0 means active and 1 means disposal or rollback has started; it is read by the callback and
    /// set atomically.
    /// </summary>
    private int _disposeStarted;

    internal MacDesktopAudioDeviceChangeMonitor(Action<string, Exception>? reportException = null)
        : this(new MacCoreAudioNotificationPort(), reportException)
    {
    }

    internal MacDesktopAudioDeviceChangeMonitor(
        IMacCoreAudioNotificationPort native,
        Action<string, Exception>? reportException = null)
    {
        _native = native ?? throw new ArgumentNullException(nameof(native));
        _reportException = reportException;
        // Created once and stored before registration so every native call sees the same delegate.
        _listener = OnPropertiesChanged;

        try
        {
            foreach (var address in WatchedAddresses)
            {
                var status = _native.AddPropertyListener(
                    AudioObjectSystemObject,
                    in address,
                    _listener,
                    IntPtr.Zero);
                // A non-zero status aborts registration; the status is carried as the exception's
                // error code.
                if (status != NoErr)
                {
                    throw new ExternalException(
                        $"CoreAudioのデバイス変更監視を登録できませんでした (OSStatus: {status})。",
                        status);
                }

                _registeredAddresses.Add(address);
            }
        }
        catch
        {
            // Callbacks are silenced before rollback begins, and a later Dispose call returns
            // early.
            Volatile.Write(ref _disposeStarted, 1);
            if (!RemoveRegisteredAddresses(RegistrationFailureSource))
            {
                // callback entry可能性が残る限りdelegateを解放しない。
                RetainListenerForProcessLifetime();
            }
            // The original registration exception is rethrown after cleanup, so construction
            // fails.
            throw;
        }
    }

    public event Action? DevicesChanged;

    public void Dispose()
    {
        // Only the first caller performs removal; later or concurrent calls return immediately.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }

        if (!RemoveRegisteredAddresses(DisposalFailureSource))
        {
            RetainListenerForProcessLifetime();
        }
    }

    /// <summary>CoreAudio worker threadからの通知を監視対象に絞ってDevicesChangedへ渡す。</summary>
    private int OnPropertiesChanged(
        uint objectId,
        uint addressCount,
        nint addresses,
        nint clientData)
    {
        try
        {
            // Notifications are ignored after disposal, from other objects, with an empty or null
            // address array, or when none of the addresses are watched.
            if (Volatile.Read(ref _disposeStarted) != 0
                || objectId != AudioObjectSystemObject
                || addressCount == 0
                || addresses == IntPtr.Zero
                || !ContainsWatchedAddress(addressCount, addresses))
            {
                return NoErr;
            }

            // Checked again just before invoking, which narrows the window in which a Dispose that
            // ran during the filtering could still raise the event.
            if (Volatile.Read(ref _disposeStarted) == 0)
            {
                DevicesChanged?.Invoke();
            }
        }
        catch
        {
            // native callback境界は例外をunmanagedへ送出しない。
        }

        return NoErr;
    }

    private static bool ContainsWatchedAddress(uint addressCount, nint addresses)
    {
        // With three uint fields the struct is 12 bytes, so for example the element at index 2 is
        // read at byte offset 24.
        var addressSize = Marshal.SizeOf<MacAudioObjectPropertyAddress>();
        for (uint index = 0; index < addressCount; index++)
        {
            // The checked conversion throws rather than wrapping if the offset exceeds int range.
            var offset = checked((int)(index * (uint)addressSize));
            var address = Marshal.PtrToStructure<MacAudioObjectPropertyAddress>(
                IntPtr.Add(addresses, offset));
            if (address.Scope == AudioObjectPropertyScopeGlobal
                && address.Element == AudioObjectPropertyElementMain
                && address.Selector is
                    AudioHardwarePropertyDevices
                    or AudioHardwarePropertyDefaultInputDevice
                    or AudioHardwarePropertyDefaultOutputDevice)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Attempts every removal even after one fails, reports each failure, and returns false if any
    /// removal failed or threw.
    /// </summary>
    private bool RemoveRegisteredAddresses(string diagnosticSource)
    {
        var removedAll = true;
        // Removes in reverse registration order.
        for (var index = _registeredAddresses.Count - 1; index >= 0; index--)
        {
            var address = _registeredAddresses[index];
            try
            {
                var status = _native.RemovePropertyListener(
                    AudioObjectSystemObject,
                    in address,
                    _listener,
                    IntPtr.Zero);
                if (status != NoErr)
                {
                    removedAll = false;
                    Report(
                        diagnosticSource,
                        new ExternalException(
                            $"CoreAudioのデバイス変更監視を解除できませんでした (OSStatus: {status})。",
                            status));
                }
            }
            catch (Exception ex)
            {
                removedAll = false;
                Report(diagnosticSource, ex);
            }
        }

        // The list is cleared even after failures, so removal is never retried.
        _registeredAddresses.Clear();
        return removedAll;
    }

    private void RetainListenerForProcessLifetime()
    {
        // CoreAudioが呼び出し中のcallback entryを安全に到達不能検知できないため、process終了まで保持する。
        lock (RetainedListenersGate)
        {
            RetainedListeners.Add(_listener);
        }
    }

    /// <summary>
    /// The reporter is optional; exceptions it throws are suppressed so cleanup continues.
    /// </summary>
    private void Report(string source, Exception exception)
    {
        try
        {
            _reportException?.Invoke(source, exception);
        }
        catch
        {
            // 診断報告の失敗をアプリケーションの後始末へ波及させない。
        }
    }

    private static MacAudioObjectPropertyAddress CreateAddress(uint selector) =>
        new(
            selector,
            AudioObjectPropertyScopeGlobal,
            AudioObjectPropertyElementMain);

    /// <summary>
    /// Default port that calls the CoreAudio framework directly through P/Invoke; the constructor
    /// overload accepting IMacCoreAudioNotificationPort lets another implementation be supplied.
    /// </summary>
    private sealed class MacCoreAudioNotificationPort : IMacCoreAudioNotificationPort
    {
        private const string CoreAudioLibrary =
            "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";

        [DllImport(CoreAudioLibrary, EntryPoint = "AudioObjectAddPropertyListener")]
        private static extern int AudioObjectAddPropertyListener(
            uint objectId,
            in MacAudioObjectPropertyAddress address,
            MacAudioObjectPropertyListener listener,
            nint clientData);

        [DllImport(CoreAudioLibrary, EntryPoint = "AudioObjectRemovePropertyListener")]
        private static extern int AudioObjectRemovePropertyListener(
            uint objectId,
            in MacAudioObjectPropertyAddress address,
            MacAudioObjectPropertyListener listener,
            nint clientData);

        public int AddPropertyListener(
            uint objectId,
            in MacAudioObjectPropertyAddress address,
            MacAudioObjectPropertyListener listener,
            nint clientData) =>
            AudioObjectAddPropertyListener(objectId, in address, listener, clientData);

        public int RemovePropertyListener(
            uint objectId,
            in MacAudioObjectPropertyAddress address,
            MacAudioObjectPropertyListener listener,
            nint clientData) =>
            AudioObjectRemovePropertyListener(objectId, in address, listener, clientData);
    }
}
