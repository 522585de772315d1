/*
 * Registers push-to-talk shortcuts as system-wide hot keys through the macOS Carbon event API and
 * reports their press and release edges as events. Attach must run first: it installs one
 * application-level handler for hot-key pressed and released events and records the host window.
 * TryRegister then maps a shortcut to a native key code and modifier mask and registers it under a
 * fresh id tagged with a fixed signature. It keeps the returned registration in a dictionary that
 * the native callback also reads, under the same lock. The callback looks up that id and raises
 * EdgeReceived with the registration's generation, and disposing a registration or the registrar
 * releases the native hot keys.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Taldevan.Desktop.Features.Voice.Models;
using System.Runtime.InteropServices;

namespace Taldevan.Desktop.Features.Voice.Services;

internal sealed class MacGlobalPushToTalkShortcutNativeRegistrar
    : IGlobalPushToTalkShortcutNativeRegistrar
{
    /// <summary>
    /// The absolute framework path lets every DllImport below bind to Carbon directly.
    /// </summary>
    private const string CarbonLibrary =
        "/System/Library/Frameworks/Carbon.framework/Carbon";

    private const int NoErr = 0;
    /// <summary>
    /// Returned from the callback for any event this class does not own, so other handlers in the
    /// chain can still process it.
    /// </summary>
    private const int EventNotHandledErr = -9874;
    /// <summary>
    /// The only RegisterEventHotKey result that TryRegister reports as a Conflict instead of a
    /// generic native failure.
    /// </summary>
    private const int EventHotKeyExistsErr = -9878;
    private const uint EventClassKeyboard = 0x6B657962; // 'keyb'
    private const uint EventHotKeyPressed = 5u;
    private const uint EventHotKeyReleased = 6u;
    private const uint EventParamDirectObject = 0x2D2D2D2Du; // '----'
    private const uint TypeEventHotKeyId = 0x686B6964; // 'hkid'
    /// <summary>
    /// Stamped into every hot-key id this class registers; the callback ignores hot-key events
    /// whose id carries another signature.
    /// </summary>
    private const uint DaldalixPushToTalkSignature = 0x54505454; // 'TPTT'
    private const uint EventHotKeyExclusive = 0x00000001u;

    /// <summary>
    /// Cdecl matches the calling convention Carbon uses when it calls back into the managed
    /// handler.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EventHandlerDelegate(
        nint nextHandler,
        nint eventReference,
        nint userData);

    [DllImport(CarbonLibrary)]
    private static extern nint GetApplicationEventTarget();

    [DllImport(CarbonLibrary)]
    private static extern int InstallEventHandler(
        nint target,
        EventHandlerDelegate handler,
        uint eventTypeCount,
        [In] EventTypeSpec[] eventTypes,
        nint userData,
        out nint handlerReference);

    [DllImport(CarbonLibrary)]
    private static extern int RemoveEventHandler(nint handlerReference);

    [DllImport(CarbonLibrary)]
    private static extern int RegisterEventHotKey(
        uint keyCode,
        uint modifiers,
        EventHotKeyId hotKeyId,
        nint target,
        uint options,
        out nint hotKeyReference);

    [DllImport(CarbonLibrary)]
    private static extern int UnregisterEventHotKey(nint hotKeyReference);

    [DllImport(CarbonLibrary)]
    private static extern uint GetEventClass(nint eventReference);

    [DllImport(CarbonLibrary)]
    private static extern uint GetEventKind(nint eventReference);

    /// <summary>
    /// The actualType and actualSize pointers are passed as zero by the caller, so only the hot-key
    /// id itself is read back.
    /// </summary>
    [DllImport(CarbonLibrary)]
    private static extern int GetEventParameter(
        nint eventReference,
        uint parameterName,
        uint desiredType,
        nint actualType,
        uint bufferSize,
        nint actualSize,
        out EventHotKeyId data);

    /// <summary>
    /// Guards _registrations and all attach and dispose state, because the native callback reads
    /// the dictionary on whatever thread Carbon delivers events on.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Held in a field so the delegate, and the function pointer marshalled from it, stays alive as
    /// long as Carbon may call it; a temporary delegate could be collected while still installed.
    /// </summary>
    private readonly EventHandlerDelegate _eventHandler;
    /// <summary>
    /// Keyed by the id placed in each native hot-key id, which is how the callback finds the
    /// registration that fired.
    /// </summary>
    private readonly Dictionary<uint, MacRegistration> _registrations = [];
    private Window? _host;
    private nint _applicationTarget;
    private nint _eventHandlerReference;
    /// <summary>
    /// Starts at 1 because 0 is never handed out as an id; see TryAllocateRegistrationId.
    /// </summary>
    private uint _nextRegistrationId = 1;
    private bool _disposed;

    internal MacGlobalPushToTalkShortcutNativeRegistrar()
    {
        // Bound once here so that Attach passes this same delegate instance to Carbon.
        _eventHandler = HandleCarbonEvent;
    }

    public event Action<GlobalPushToTalkShortcutNativeEdge>? EdgeReceived;

    public bool IsAvailable => OperatingSystem.IsMacOS();

    /// <summary>
    /// True only after a successful Attach and before Dispose, when the host, the event target and
    /// the handler reference are all set.
    /// </summary>
    public bool IsAttached
    {
        get
        {
            lock (_gate)
            {
                return !_disposed &&
                    _host is not null &&
                    _applicationTarget != nint.Zero &&
                    _eventHandlerReference != nint.Zero;
            }
        }
    }

    /// <summary>
    /// Installs the Carbon handler once per registrar. Calling it again with the same window
    /// returns Success without touching native state, while a different window is rejected. No
    /// field is set unless every native step succeeds, so a failed attempt can be retried later.
    /// </summary>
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

            if (_host is not null)
            {
                return ReferenceEquals(_host, host)
                    ? GlobalPushToTalkShortcutRegistrationResult.Success
                    : GlobalPushToTalkShortcutRegistrationResult.Failed(
                        GlobalPushToTalkShortcutRegistrationFailure.NativeFailure,
                        "別のウィンドウへグローバルショートカットを付け直すことはできません。");
            }

            // The handle itself is not used afterwards; the check only makes sure the window
            // already exists natively before hot keys are set up.
            var platformHandle = host.TryGetPlatformHandle();
            if (platformHandle is null || platformHandle.Handle == nint.Zero)
            {
                return GlobalPushToTalkShortcutRegistrationResult.Failed(
                    GlobalPushToTalkShortcutRegistrationFailure.NotAttached,
                    "macOSウィンドウのネイティブハンドルがまだ作成されていません。");
            }

            var applicationTarget = GetApplicationEventTarget();
            if (applicationTarget == nint.Zero)
            {
                return GlobalPushToTalkShortcutRegistrationResult.Failed(
                    GlobalPushToTalkShortcutRegistrationFailure.NativeFailure,
                    "macOSのアプリケーションイベントを取得できませんでした。");
            }

            // One handler covers both edges, so a single registration yields a Pressed and a
            // Released edge for each key stroke.
            var eventTypes = new[]
            {
                new EventTypeSpec(EventClassKeyboard, EventHotKeyPressed),
                new EventTypeSpec(EventClassKeyboard, EventHotKeyReleased),
            };

            var installResult = InstallEventHandler(
                applicationTarget,
                _eventHandler,
                (uint)eventTypes.Length,
                eventTypes,
                nint.Zero,
                out var eventHandlerReference);
            // A zero handler reference is treated as failure even with NoErr, because IsAttached
            // and TryRegister rely on it being non-zero.
            if (installResult != NoErr || eventHandlerReference == nint.Zero)
            {
                return GlobalPushToTalkShortcutRegistrationResult.Failed(
                    GlobalPushToTalkShortcutRegistrationFailure.NativeFailure,
                    "macOSのグローバルショートカット監視を開始できませんでした。");
            }

            _host = host;
            _applicationTarget = applicationTarget;
            _eventHandlerReference = eventHandlerReference;
            return GlobalPushToTalkShortcutRegistrationResult.Success;
        }
    }

    /// <summary>
    /// Requires a prior successful Attach. On success the new registration is stored before the
    /// attempt is returned, so the callback can resolve its id as soon as Carbon reports the key.
    /// Each failure path returns a null registration together with a reason.
    /// </summary>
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

            if (_applicationTarget == nint.Zero ||
                _eventHandlerReference == nint.Zero)
            {
                return FailedAttempt(GlobalPushToTalkShortcutRegistrationResult.Failed(
                    GlobalPushToTalkShortcutRegistrationFailure.NotAttached,
                    "macOSのグローバルショートカット監視がまだ準備されていません。"));
            }

            if (!MacPushToTalkShortcutKeyMapper.TryMap(
                    shortcut,
                    out var keyCode,
                    out var nativeModifiers))
            {
                return FailedAttempt(GlobalPushToTalkShortcutRegistrationResult.Failed(
                    GlobalPushToTalkShortcutRegistrationFailure.InvalidShortcut,
                    "macOSで利用できないショートカットです。"));
            }

            // Can only fail when 1024 consecutive candidate ids are all still in use.
            if (!TryAllocateRegistrationId(out var registrationId))
            {
                return FailedAttempt(GlobalPushToTalkShortcutRegistrationResult.Failed(
                    GlobalPushToTalkShortcutRegistrationFailure.NativeFailure,
                    "グローバルショートカットの登録枠を確保できませんでした。"));
            }

            var hotKeyId = new EventHotKeyId(
                DaldalixPushToTalkSignature,
                registrationId);
            // The hot key is registered on the same application target the handler was installed
            // on, so its events reach HandleCarbonEvent.
            var result = RegisterEventHotKey(
                keyCode,
                nativeModifiers,
                hotKeyId,
                _applicationTarget,
                EventHotKeyExclusive,
                out var hotKeyReference);
            // EventHotKeyExistsErr is mapped to Conflict with its own message; any other non-zero
            // result, or a zero reference, becomes NativeFailure.
            if (result != NoErr || hotKeyReference == nint.Zero)
            {
                return FailedAttempt(GlobalPushToTalkShortcutRegistrationResult.Failed(
                    result == EventHotKeyExistsErr
                        ? GlobalPushToTalkShortcutRegistrationFailure.Conflict
                        : GlobalPushToTalkShortcutRegistrationFailure.NativeFailure,
                    result == EventHotKeyExistsErr
                        ? "このショートカットは他のアプリまたはOSで使用されています。"
                        : "macOSへグローバルショートカットを登録できませんでした。"));
            }

            var registration = new MacRegistration(
                this,
                registrationId,
                hotKeyReference,
                generation,
                shortcut);
            // The generation passed in here is what every edge from this hot key carries, so
            // listeners can tell which registration produced it.
            _registrations.Add(registrationId, registration);
            return new GlobalPushToTalkShortcutNativeRegistrationAttempt(
                registration,
                GlobalPushToTalkShortcutRegistrationResult.Success);
        }
    }

    public bool TryResetPressedState(long generation)
    {
        return false;
    }

    /// <summary>
    /// State is cleared under the lock but native calls run after it is released. A callback
    /// already waiting on the lock therefore finds an empty dictionary and returns not handled.
    /// Registrations disposed later find nothing to remove, and a second Dispose returns at once.
    /// </summary>
    public void Dispose()
    {
        MacRegistration[] registrations;
        nint eventHandlerReference;

        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // The values are copied before Clear so the hot keys can still be unregistered outside
            // the lock.
            registrations = [.. _registrations.Values];
            _registrations.Clear();
            eventHandlerReference = _eventHandlerReference;
            _eventHandlerReference = nint.Zero;
            _applicationTarget = nint.Zero;
            _host = null;
        }

        foreach (var registration in registrations)
        {
            registration.UnregisterNative();
        }

        // The platform check keeps Carbon from being loaded when no handler was ever installed on
        // another OS.
        if (eventHandlerReference != nint.Zero && OperatingSystem.IsMacOS())
        {
            RemoveEventHandler(eventHandlerReference);
        }
    }

    /// <summary>
    /// Filters in order: event class, event kind, then a readable hot-key id with this class's
    /// signature, then a live registration. Each miss returns EventNotHandledErr. For example, a
    /// released event for id 3 with the expected signature and a stored registration of generation
    /// 7 publishes a Released edge with generation 7 and returns NoErr.
    /// </summary>
    private int HandleCarbonEvent(
        nint nextHandler,
        nint eventReference,
        nint userData)
    {
        if (GetEventClass(eventReference) != EventClassKeyboard)
        {
            return EventNotHandledErr;
        }

        var eventKind = GetEventKind(eventReference);
        if (eventKind != EventHotKeyPressed && eventKind != EventHotKeyReleased)
        {
            return EventNotHandledErr;
        }

        // The buffer size comes from the marshalled struct, two uints, matching the layout
        // declared for EventHotKeyId.
        var result = GetEventParameter(
            eventReference,
            EventParamDirectObject,
            TypeEventHotKeyId,
            nint.Zero,
            (uint)Marshal.SizeOf<EventHotKeyId>(),
            nint.Zero,
            out var hotKeyId);
        if (result != NoErr || hotKeyId.Signature != DaldalixPushToTalkSignature)
        {
            return EventNotHandledErr;
        }

        MacRegistration? registration;
        // Only the lookup is locked; the edge is published after the lock is released, so
        // subscribers run without holding _gate.
        lock (_gate)
        {
            _registrations.TryGetValue(hotKeyId.Id, out registration);
        }

        if (registration is null)
        {
            return EventNotHandledErr;
        }

        var kind = eventKind == EventHotKeyPressed
            ? GlobalPushToTalkShortcutEdgeKind.Pressed
            : GlobalPushToTalkShortcutEdgeKind.Released;
        PublishEdge(new GlobalPushToTalkShortcutNativeEdge(
            registration.Generation,
            kind,
            GlobalPushToTalkShortcutReleaseOrigin.NativeInput));
        return NoErr;
    }

    /// <summary>
    /// Advances the shared counter and returns the first candidate not already in the dictionary,
    /// trying at most 1024. The counter is unsigned and wraps; for example, when it holds
    /// uint.MaxValue that value is tried and the counter becomes 0, and on the next call 0 is
    /// skipped and 1 is tried instead. Runs under _gate in TryRegister.
    /// </summary>
    private bool TryAllocateRegistrationId(out uint registrationId)
    {
        for (var i = 0; i < 1024; i++)
        {
            var candidate = _nextRegistrationId++;
            if (candidate == 0)
            {
                candidate = _nextRegistrationId++;
            }

            if (!_registrations.ContainsKey(candidate))
            {
                registrationId = candidate;
                return true;
            }
        }

        registrationId = 0;
        return false;
    }

    /// <summary>
    /// Called only from a registration's Dispose. The reference check means an entry is removed
    /// only if it is this exact instance, not another registration later stored under the same id.
    /// The native unregister happens outside the lock.
    /// </summary>
    private void Unregister(MacRegistration registration)
    {
        var shouldUnregister = false;
        lock (_gate)
        {
            if (_registrations.TryGetValue(
                    registration.RegistrationId,
                    out var current) &&
                ReferenceEquals(current, registration))
            {
                _registrations.Remove(registration.RegistrationId);
                shouldUnregister = true;
            }
        }

        if (shouldUnregister)
        {
            registration.UnregisterNative();
        }
    }

    /// <summary>
    /// Exceptions from subscribers are caught and discarded, so they never propagate out of the
    /// handler Carbon calls.
    /// </summary>
    private void PublishEdge(GlobalPushToTalkShortcutNativeEdge edge)
    {
        try
        {
            EdgeReceived?.Invoke(edge);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Pairs a failure result with a null registration, the form every failure path of TryRegister
    /// returns.
    /// </summary>
    private static GlobalPushToTalkShortcutNativeRegistrationAttempt FailedAttempt(
        GlobalPushToTalkShortcutRegistrationResult result)
    {
        return new GlobalPushToTalkShortcutNativeRegistrationAttempt(
            Registration: null,
            result);
    }

    private static GlobalPushToTalkShortcutRegistrationResult UnsupportedResult()
    {
        return GlobalPushToTalkShortcutRegistrationResult.Failed(
            GlobalPushToTalkShortcutRegistrationFailure.UnsupportedPlatform,
            "このOSではmacOSグローバルショートカットを利用できません。");
    }

    private static GlobalPushToTalkShortcutRegistrationResult DisposedResult()
    {
        return GlobalPushToTalkShortcutRegistrationResult.Failed(
            GlobalPushToTalkShortcutRegistrationFailure.Disposed,
            "macOSグローバルショートカットは既に終了しています。");
    }

    /// <summary>
    /// Handle for one registered hot key. Disposing it removes it from the owner and unregisters
    /// the native hot key. Both steps can run at most once, even under concurrent or repeated
    /// calls.
    /// </summary>
    private sealed class MacRegistration : IGlobalPushToTalkShortcutNativeRegistration
    {
        /// <summary>
        /// Cleared on the first Dispose, so later calls no longer reach the registrar.
        /// </summary>
        private MacGlobalPushToTalkShortcutNativeRegistrar? _owner;
        private nint _hotKeyReference;

        internal MacRegistration(
            MacGlobalPushToTalkShortcutNativeRegistrar owner,
            uint registrationId,
            nint hotKeyReference,
            long generation,
            PushToTalkShortcut shortcut)
        {
            _owner = owner;
            RegistrationId = registrationId;
            _hotKeyReference = hotKeyReference;
            Generation = generation;
            Shortcut = shortcut;
        }

        internal uint RegistrationId { get; }

        public long Generation { get; }

        public PushToTalkShortcut Shortcut { get; }

        public void Dispose()
        {
            // The atomic swap lets only the first caller obtain the owner; every later Dispose
            // sees null and does nothing.
            Interlocked.Exchange(ref _owner, null)?.Unregister(this);
        }

        internal void UnregisterNative()
        {
            // Swapping in zero atomically means the native hot key is released once, whether this
            // is reached from registration Dispose or from registrar Dispose.
            var reference = Interlocked.Exchange(ref _hotKeyReference, nint.Zero);
            if (reference != nint.Zero && OperatingSystem.IsMacOS())
            {
                UnregisterEventHotKey(reference);
            }
        }
    }

    /// <summary>
    /// Sequential layout keeps the two fields in declaration order, so the array marshals as
    /// consecutive class and kind pairs for InstallEventHandler.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct EventTypeSpec(
        uint EventClass,
        uint EventKind);

    /// <summary>
    /// Passed by value to RegisterEventHotKey and read back in the callback; Signature identifies
    /// this registrar's hot keys and Id is the dictionary key.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct EventHotKeyId(
        uint Signature,
        uint Id);
}

/// <summary>
/// Translates a validated shortcut into a macOS virtual key code and a Carbon modifier mask.
/// </summary>
internal static class MacPushToTalkShortcutKeyMapper
{
    /// <summary>
    /// Modifier bit flags that are OR-ed together into the mask passed to RegisterEventHotKey.
    /// </summary>
    private const uint CommandKey = 0x0100;
    private const uint ShiftKey = 0x0200;
    private const uint OptionKey = 0x0800;
    private const uint ControlKey = 0x1000;

    internal static bool TryMap(
        PushToTalkShortcut shortcut,
        out uint keyCode,
        out uint nativeModifiers)
    {
        // A shortcut that fails its own validation is rejected before any mapping, with both
        // outputs set to zero.
        var validation = shortcut.Validate();
        if (!validation.IsValid)
        {
            keyCode = 0;
            nativeModifiers = 0;
            return false;
        }

        // Any key not listed falls through to uint.MaxValue, which marks the key as unmappable for
        // the final check.
        keyCode = shortcut.Key switch
        {
            PushToTalkShortcutKey.A => 0x00,
            PushToTalkShortcutKey.B => 0x0B,
            PushToTalkShortcutKey.C => 0x08,
            PushToTalkShortcutKey.D => 0x02,
            PushToTalkShortcutKey.E => 0x0E,
            PushToTalkShortcutKey.F => 0x03,
            PushToTalkShortcutKey.G => 0x05,
            PushToTalkShortcutKey.H => 0x04,
            PushToTalkShortcutKey.I => 0x22,
            PushToTalkShortcutKey.J => 0x26,
            PushToTalkShortcutKey.K => 0x28,
            PushToTalkShortcutKey.L => 0x25,
            PushToTalkShortcutKey.M => 0x2E,
            PushToTalkShortcutKey.N => 0x2D,
            PushToTalkShortcutKey.O => 0x1F,
            PushToTalkShortcutKey.P => 0x23,
            PushToTalkShortcutKey.Q => 0x0C,
            PushToTalkShortcutKey.R => 0x0F,
            PushToTalkShortcutKey.S => 0x01,
            PushToTalkShortcutKey.T => 0x11,
            PushToTalkShortcutKey.U => 0x20,
            PushToTalkShortcutKey.V => 0x09,
            PushToTalkShortcutKey.W => 0x0D,
            PushToTalkShortcutKey.X => 0x07,
            PushToTalkShortcutKey.Y => 0x10,
            PushToTalkShortcutKey.Z => 0x06,
            PushToTalkShortcutKey.Digit0 => 0x1D,
            PushToTalkShortcutKey.Digit1 => 0x12,
            PushToTalkShortcutKey.Digit2 => 0x13,
            PushToTalkShortcutKey.Digit3 => 0x14,
            PushToTalkShortcutKey.Digit4 => 0x15,
            PushToTalkShortcutKey.Digit5 => 0x17,
            PushToTalkShortcutKey.Digit6 => 0x16,
            PushToTalkShortcutKey.Digit7 => 0x1A,
            PushToTalkShortcutKey.Digit8 => 0x1C,
            PushToTalkShortcutKey.Digit9 => 0x19,
            PushToTalkShortcutKey.F1 => 0x7A,
            PushToTalkShortcutKey.F2 => 0x78,
            PushToTalkShortcutKey.F3 => 0x63,
            PushToTalkShortcutKey.F4 => 0x76,
            PushToTalkShortcutKey.F5 => 0x60,
            PushToTalkShortcutKey.F6 => 0x61,
            PushToTalkShortcutKey.F7 => 0x62,
            PushToTalkShortcutKey.F8 => 0x64,
            PushToTalkShortcutKey.F9 => 0x65,
            PushToTalkShortcutKey.F10 => 0x6D,
            PushToTalkShortcutKey.F11 => 0x67,
            PushToTalkShortcutKey.F12 => 0x6F,
            PushToTalkShortcutKey.F13 => 0x69,
            PushToTalkShortcutKey.F14 => 0x6B,
            PushToTalkShortcutKey.F15 => 0x71,
            PushToTalkShortcutKey.F16 => 0x6A,
            PushToTalkShortcutKey.F17 => 0x40,
            PushToTalkShortcutKey.F18 => 0x4F,
            PushToTalkShortcutKey.F19 => 0x50,
            PushToTalkShortcutKey.F20 => 0x5A,
            PushToTalkShortcutKey.Space => 0x31,
            _ => uint.MaxValue,
        };

        // Each requested modifier adds its flag; for example, Control plus Shift gives 0x1000 |
        // 0x0200 = 0x1200. Alt maps to the Option flag and Meta to the Command flag.
        nativeModifiers = 0;
        if (shortcut.Modifiers.HasFlag(PushToTalkShortcutModifiers.Control))
        {
            nativeModifiers |= ControlKey;
        }

        if (shortcut.Modifiers.HasFlag(PushToTalkShortcutModifiers.Shift))
        {
            nativeModifiers |= ShiftKey;
        }

        if (shortcut.Modifiers.HasFlag(PushToTalkShortcutModifiers.Alt))
        {
            nativeModifiers |= OptionKey;
        }

        if (shortcut.Modifiers.HasFlag(PushToTalkShortcutModifiers.Meta))
        {
            nativeModifiers |= CommandKey;
        }

        // The modifier mask is built even for an unmapped key, but the method still returns false
        // in that case and TryRegister then reports InvalidShortcut.
        return keyCode != uint.MaxValue;
    }
}
