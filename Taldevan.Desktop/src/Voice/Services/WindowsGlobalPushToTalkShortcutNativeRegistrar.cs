using System.Runtime.InteropServices;
using Avalonia.Controls;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

/// <summary>
/// Registers push-to-talk shortcuts as Win32 hot keys on the host window. WM_HOTKEY only reports
/// the press, so the window also receives raw keyboard input (even in the background) and a
/// WindowsRawInputHotKeyPressTracker pairs each hot key with the physical key whose break ends it.
/// Edges carry the generation passed in at registration. _gate guards all mutable state.
/// </summary>
internal sealed class WindowsGlobalPushToTalkShortcutNativeRegistrar
    : IGlobalPushToTalkShortcutNativeRegistrar
{
    private const uint WmHotKey = 0x0312;
    private const uint WmInput = 0x00FF;
    private const uint WmInputDeviceChange = 0x00FE;
    private const uint RidInput = 0x10000003;
    private const uint RimTypeKeyboard = 1;
    private const uint RidevInputSink = 0x00000100;
    private const uint RidevDevNotify = 0x00002000;
    private const ushort HidUsagePageGeneric = 0x01;
    private const ushort HidUsageKeyboard = 0x06;
    private const ushort RiKeyBreak = 0x0001;
    private const int GidcRemoval = 2;
    private const int ErrorHotKeyAlreadyRegistered = 1409;
    private const int VkShift = 0x10;
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;
    private const int VkLeftWin = 0x5B;
    private const int VkRightWin = 0x5C;
    // Ids 0x0000 to 0xBFFF are the range an application may pass to RegisterHotKey.
    private const int MaximumHotKeyId = 0xBFFF;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(
        [In] RawInputDevice[] devices,
        uint deviceCount,
        uint size);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputData(
        nint rawInput,
        uint command,
        nint data,
        ref uint size,
        uint headerSize);

    [DllImport("user32.dll")]
    private static extern int GetMessageTime();

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    private readonly object _gate = new();
    private readonly Win32Properties.CustomWndProcHookCallback _wndProcHook;
    private readonly Dictionary<int, WindowsRegistration> _registrations = [];
    private Window? _host;
    private nint _hwnd;
    private int _nextHotKeyId = 1;
    private bool _disposed;

    internal WindowsGlobalPushToTalkShortcutNativeRegistrar()
    {
        // Kept in a field so the same delegate instance can be removed again on Dispose.
        _wndProcHook = HandleWindowMessage;
    }

    public event Action<GlobalPushToTalkShortcutNativeEdge>? EdgeReceived;

    public bool IsAvailable => OperatingSystem.IsWindows();

    public bool IsAttached
    {
        get
        {
            lock (_gate)
            {
                return !_disposed && _host is not null && _hwnd != nint.Zero;
            }
        }
    }

    public GlobalPushToTalkShortcutRegistrationResult Attach(Window host)
    {
        ArgumentNullException.ThrowIfNull(host);

        lock (_gate)
        {
            if (_disposed)
            {
                return DisposedResult();
            }

            if (!IsAvailable)
            {
                return UnsupportedResult();
            }

            // Like the macOS registrar, one registrar serves one window for its lifetime.
            if (_host is not null)
            {
                return ReferenceEquals(_host, host)
                    ? GlobalPushToTalkShortcutRegistrationResult.Success
                    : GlobalPushToTalkShortcutRegistrationResult.Failed(
                        GlobalPushToTalkShortcutRegistrationFailure.NativeFailure,
                        "別のウィンドウへグローバルショートカットを付け直すことはできません。");
            }

            var platformHandle = host.TryGetPlatformHandle();
            if (platformHandle is null || platformHandle.Handle == nint.Zero)
            {
                return GlobalPushToTalkShortcutRegistrationResult.Failed(
                    GlobalPushToTalkShortcutRegistrationFailure.NotAttached,
                    "Windowsウィンドウのネイティブハンドルがまだ作成されていません。");
            }

            // Raw keyboard input is asked for even while the window is in the background, so the
            // release of a global shortcut is seen wherever the focus is.
            var devices = new[]
            {
                new RawInputDevice(
                    HidUsagePageGeneric,
                    HidUsageKeyboard,
                    RidevInputSink | RidevDevNotify,
                    platformHandle.Handle),
            };
            if (!RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf<RawInputDevice>()))
            {
                return GlobalPushToTalkShortcutRegistrationResult.Failed(
                    GlobalPushToTalkShortcutRegistrationFailure.NativeFailure,
                    "Windowsのキーボード入力監視を開始できませんでした。");
            }

            Win32Properties.AddWndProcHookCallback(host, _wndProcHook);
            _host = host;
            _hwnd = platformHandle.Handle;
            return GlobalPushToTalkShortcutRegistrationResult.Success;
        }
    }

    public GlobalPushToTalkShortcutNativeRegistrationAttempt TryRegister(
        PushToTalkShortcut shortcut,
        long generation)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return FailedAttempt(DisposedResult());
            }

            if (!IsAvailable)
            {
                return FailedAttempt(UnsupportedResult());
            }

            if (_hwnd == nint.Zero)
            {
                return FailedAttempt(GlobalPushToTalkShortcutRegistrationResult.Failed(
                    GlobalPushToTalkShortcutRegistrationFailure.NotAttached,
                    "Windowsのグローバルショートカット監視がまだ準備されていません。"));
            }

            if (!WindowsPushToTalkShortcutKeyMapper.TryMap(shortcut, out var virtualKey, out var nativeModifiers))
            {
                return FailedAttempt(GlobalPushToTalkShortcutRegistrationResult.Failed(
                    GlobalPushToTalkShortcutRegistrationFailure.InvalidShortcut,
                    "Windowsで利用できないショートカットです。"));
            }

            if (!TryAllocateHotKeyId(out var hotKeyId))
            {
                return FailedAttempt(GlobalPushToTalkShortcutRegistrationResult.Failed(
                    GlobalPushToTalkShortcutRegistrationFailure.NativeFailure,
                    "グローバルショートカットの登録枠を確保できませんでした。"));
            }

            if (!RegisterHotKey(_hwnd, hotKeyId, nativeModifiers, virtualKey))
            {
                var conflict = Marshal.GetLastWin32Error() == ErrorHotKeyAlreadyRegistered;
                return FailedAttempt(GlobalPushToTalkShortcutRegistrationResult.Failed(
                    conflict
                        ? GlobalPushToTalkShortcutRegistrationFailure.Conflict
                        : GlobalPushToTalkShortcutRegistrationFailure.NativeFailure,
                    conflict
                        ? "このショートカットは他のアプリまたはOSで使用されています。"
                        : "Windowsへグローバルショートカットを登録できませんでした。"));
            }

            var registration = new WindowsRegistration(this, _hwnd, hotKeyId, virtualKey, generation, shortcut);
            _registrations.Add(hotKeyId, registration);
            return new GlobalPushToTalkShortcutNativeRegistrationAttempt(
                registration,
                GlobalPushToTalkShortcutRegistrationResult.Success);
        }
    }

    /// <summary>
    /// Drops the tracked press of the registration with this generation without publishing a
    /// release; false when no such registration exists.
    /// </summary>
    public bool TryResetPressedState(long generation)
    {
        lock (_gate)
        {
            var registration = _registrations.Values.FirstOrDefault(item => item.Generation == generation);
            if (_disposed || registration is null)
            {
                return false;
            }

            registration.Tracker.ResetAfterWatchdog();
            return true;
        }
    }

    public void Dispose()
    {
        WindowsRegistration[] registrations;
        Window? host;

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            registrations = [.. _registrations.Values];
            _registrations.Clear();
            host = _host;
            _host = null;
            _hwnd = nint.Zero;
        }

        foreach (var registration in registrations)
        {
            registration.UnregisterNative();
        }

        if (host is not null && OperatingSystem.IsWindows())
        {
            Win32Properties.RemoveWndProcHookCallback(host, _wndProcHook);
        }
    }

    private nint HandleWindowMessage(nint hWnd, uint msg, nint wParam, nint lParam, ref bool handled)
    {
        switch (msg)
        {
            case WmHotKey:
                OnHotKey((int)wParam, unchecked((uint)GetMessageTime()));
                break;
            case WmInput:
                OnRawInput(lParam, unchecked((uint)GetMessageTime()));
                break;
            case WmInputDeviceChange when (int)wParam == GidcRemoval:
                Observe(registration => registration.Tracker.ObserveDeviceRemoval(lParam));
                break;
        }

        // Messages are only observed, never consumed, so Avalonia and other hooks still see them.
        return nint.Zero;
    }

    private void OnHotKey(int hotKeyId, uint messageTime)
    {
        WindowsRegistration? registration;
        WindowsRawInputHotKeyTransition transition;
        lock (_gate)
        {
            if (!_registrations.TryGetValue(hotKeyId, out registration))
            {
                return;
            }

            transition = registration.Tracker.ObserveHotKey(messageTime);
        }

        Publish(registration, transition);
    }

    private void OnRawInput(nint rawInputHandle, uint messageTime)
    {
        if (!TryReadKeyboard(rawInputHandle, out var device, out var keyboard))
        {
            return;
        }

        var physicalKeyId = WindowsRawInputKeyboardState.CreatePhysicalKeyId(
            device,
            keyboard.VKey,
            keyboard.MakeCode,
            keyboard.Flags);
        var isBreak = (keyboard.Flags & RiKeyBreak) != 0;
        var modifiers = isBreak ? PushToTalkShortcutModifiers.None : ReadPressedModifiers();
        Observe(registration => registration.VirtualKey != keyboard.VKey
            ? WindowsRawInputHotKeyTransition.None
            : isBreak
                ? registration.Tracker.ObserveTargetBreak(physicalKeyId, messageTime)
                : registration.Tracker.ObserveTargetMake(physicalKeyId, modifiers, messageTime));
    }

    private void Observe(Func<WindowsRegistration, WindowsRawInputHotKeyTransition> observe)
    {
        var transitions = new List<(WindowsRegistration Registration, WindowsRawInputHotKeyTransition Transition)>();
        lock (_gate)
        {
            foreach (var registration in _registrations.Values)
            {
                transitions.Add((registration, observe(registration)));
            }
        }

        // Edges are published outside the lock, so subscribers can call back into the registrar.
        foreach (var (registration, transition) in transitions)
        {
            Publish(registration, transition);
        }
    }

    private void Publish(WindowsRegistration registration, WindowsRawInputHotKeyTransition transition)
    {
        if (transition.PublishPressed)
        {
            PublishEdge(new GlobalPushToTalkShortcutNativeEdge(
                registration.Generation,
                GlobalPushToTalkShortcutEdgeKind.Pressed));
        }

        if (transition.PublishReleased)
        {
            PublishEdge(new GlobalPushToTalkShortcutNativeEdge(
                registration.Generation,
                GlobalPushToTalkShortcutEdgeKind.Released,
                GlobalPushToTalkShortcutReleaseOrigin.NativeInput));
        }
    }

    private void PublishEdge(GlobalPushToTalkShortcutNativeEdge edge)
    {
        try
        {
            // Subscriber exceptions must not escape into the window procedure.
            EdgeReceived?.Invoke(edge);
        }
        catch
        {
        }
    }

    private static bool TryReadKeyboard(nint rawInputHandle, out nint device, out RawKeyboard keyboard)
    {
        device = nint.Zero;
        keyboard = default;
        var headerSize = (uint)Marshal.SizeOf<RawInputHeader>();
        uint size = 0;
        if (GetRawInputData(rawInputHandle, RidInput, nint.Zero, ref size, headerSize) != 0 || size == 0)
        {
            return false;
        }

        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (GetRawInputData(rawInputHandle, RidInput, buffer, ref size, headerSize) != size)
            {
                return false;
            }

            var header = Marshal.PtrToStructure<RawInputHeader>(buffer);
            if (header.Type != RimTypeKeyboard)
            {
                return false;
            }

            device = header.Device;
            keyboard = Marshal.PtrToStructure<RawKeyboard>(buffer + (int)headerSize);
            return true;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static PushToTalkShortcutModifiers ReadPressedModifiers()
    {
        // The high bit of GetAsyncKeyState is set while the key is down.
        static bool IsDown(int virtualKey) => (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

        var modifiers = PushToTalkShortcutModifiers.None;
        if (IsDown(VkControl)) modifiers |= PushToTalkShortcutModifiers.Control;
        if (IsDown(VkShift)) modifiers |= PushToTalkShortcutModifiers.Shift;
        if (IsDown(VkMenu)) modifiers |= PushToTalkShortcutModifiers.Alt;
        if (IsDown(VkLeftWin) || IsDown(VkRightWin)) modifiers |= PushToTalkShortcutModifiers.Meta;
        return modifiers;
    }

    private bool TryAllocateHotKeyId(out int hotKeyId)
    {
        for (var i = 0; i < 1024; i++)
        {
            var candidate = _nextHotKeyId++;
            if (_nextHotKeyId > MaximumHotKeyId)
            {
                _nextHotKeyId = 1;
            }

            if (!_registrations.ContainsKey(candidate))
            {
                hotKeyId = candidate;
                return true;
            }
        }

        hotKeyId = 0;
        return false;
    }

    private void Unregister(WindowsRegistration registration)
    {
        var shouldUnregister = false;
        lock (_gate)
        {
            if (_registrations.TryGetValue(registration.HotKeyId, out var current) &&
                ReferenceEquals(current, registration))
            {
                _registrations.Remove(registration.HotKeyId);
                shouldUnregister = true;
            }
        }

        if (shouldUnregister)
        {
            registration.UnregisterNative();
        }
    }

    private static GlobalPushToTalkShortcutNativeRegistrationAttempt FailedAttempt(
        GlobalPushToTalkShortcutRegistrationResult result) =>
        new(Registration: null, result);

    private static GlobalPushToTalkShortcutRegistrationResult UnsupportedResult() =>
        GlobalPushToTalkShortcutRegistrationResult.Failed(
            GlobalPushToTalkShortcutRegistrationFailure.UnsupportedPlatform,
            "このOSではWindowsグローバルショートカットを利用できません。");

    private static GlobalPushToTalkShortcutRegistrationResult DisposedResult() =>
        GlobalPushToTalkShortcutRegistrationResult.Failed(
            GlobalPushToTalkShortcutRegistrationFailure.Disposed,
            "Windowsグローバルショートカットは既に終了しています。");

    private sealed class WindowsRegistration : IGlobalPushToTalkShortcutNativeRegistration
    {
        private WindowsGlobalPushToTalkShortcutNativeRegistrar? _owner;
        private nint _hwnd;

        internal WindowsRegistration(
            WindowsGlobalPushToTalkShortcutNativeRegistrar owner,
            nint hwnd,
            int hotKeyId,
            uint virtualKey,
            long generation,
            PushToTalkShortcut shortcut)
        {
            _owner = owner;
            _hwnd = hwnd;
            HotKeyId = hotKeyId;
            VirtualKey = virtualKey;
            Generation = generation;
            Shortcut = shortcut;
            Tracker = new WindowsRawInputHotKeyPressTracker(shortcut.Modifiers);
        }

        internal int HotKeyId { get; }

        internal uint VirtualKey { get; }

        internal WindowsRawInputHotKeyPressTracker Tracker { get; }

        public long Generation { get; }

        public PushToTalkShortcut Shortcut { get; }

        public void Dispose()
        {
            Interlocked.Exchange(ref _owner, null)?.Unregister(this);
        }

        internal void UnregisterNative()
        {
            // Exchanged to zero so the hot key is unregistered at most once.
            var hwnd = Interlocked.Exchange(ref _hwnd, nint.Zero);
            if (hwnd != nint.Zero && OperatingSystem.IsWindows())
            {
                UnregisterHotKey(hwnd, HotKeyId);
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct RawInputDevice(
        ushort UsagePage,
        ushort Usage,
        uint Flags,
        nint Target);

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct RawInputHeader(
        uint Type,
        uint Size,
        nint Device,
        nint WParam);

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct RawKeyboard(
        ushort MakeCode,
        ushort Flags,
        ushort Reserved,
        ushort VKey,
        uint Message,
        uint ExtraInformation);
}
