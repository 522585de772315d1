/*
 * Wraps a platform-specific native registrar and turns its raw key edges into balanced Pressed and
 * Released events for one global push-to-talk shortcut at a time. All state sits behind one lock,
 * and each registration change bumps a generation counter. Edges whose generation differs from the
 * current registration's are dropped. Replaced or removed registrations are disposed outside the
 * lock, after a Released with origin RegistrationChange if a press was still open. Subscriber
 * callbacks run outside the lock and their exceptions are swallowed.
 */
using Avalonia.Controls;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

internal sealed class GlobalPushToTalkShortcutService : IGlobalPushToTalkShortcutService
{
    /// <summary>
    /// Guards _registration, _generation, _isPressed and _disposed; events are never raised while
    /// it is held.
    /// </summary>
    private readonly object _gate = new();
    private readonly IGlobalPushToTalkShortcutNativeRegistrar _native;
    private IGlobalPushToTalkShortcutNativeRegistration? _registration;
    /// <summary>
    /// Bumped by each registration attempt, Unregister and Dispose; unchecked so it wraps instead
    /// of throwing at long.MaxValue.
    /// </summary>
    private long _generation;
    /// <summary>
    /// True while a Pressed event has been raised without its matching Released.
    /// </summary>
    private bool _isPressed;
    private bool _disposed;

    internal GlobalPushToTalkShortcutService(IGlobalPushToTalkShortcutNativeRegistrar native)
    {
        _native = native ?? throw new ArgumentNullException(nameof(native));
        _native.EdgeReceived += OnNativeEdgeReceived;
    }

    public event Action? Pressed;

    public event Action<GlobalPushToTalkShortcutReleaseOrigin>? Released;

    public bool IsAvailable => !_disposed && _native.IsAvailable;

    public bool IsAttached => !_disposed && _native.IsAttached;

    public PushToTalkShortcut? RegisteredShortcut
    {
        get
        {
            lock (_gate)
            {
                return _registration?.Shortcut;
            }
        }
    }

    public GlobalPushToTalkShortcutRegistrationResult Attach(Window host)
    {
        ArgumentNullException.ThrowIfNull(host);
        lock (_gate)
        {
            return _disposed ? DisposedResult() : _native.Attach(host);
        }
    }

    public GlobalPushToTalkShortcutRegistrationResult TryRegister(PushToTalkShortcut shortcut)
    {
        // Validation runs before the lock, so an invalid shortcut never reaches the native layer
        // or advances the generation.
        var validation = shortcut.Validate();
        if (!validation.IsValid)
        {
            return GlobalPushToTalkShortcutRegistrationResult.Failed(
                GlobalPushToTalkShortcutRegistrationFailure.InvalidShortcut,
                validation.Message);
        }

        IGlobalPushToTalkShortcutNativeRegistration? previous;
        bool wasPressed;
        lock (_gate)
        {
            if (_disposed)
            {
                return DisposedResult();
            }
            // An equal shortcut succeeds at once with no native call, keeping the current
            // generation and pressed state.
            if (_registration?.Shortcut == shortcut)
            {
                return GlobalPushToTalkShortcutRegistrationResult.Success;
            }

            previous = _registration;
            // The counter advances even if the native call then fails; edges are compared with
            // _registration.Generation, so the existing registration keeps working in that case.
            var expectedGeneration = unchecked(++_generation);
            var attempt = _native.TryRegister(shortcut, expectedGeneration);
            // A reported success without a registration object becomes NativeFailure; a reported
            // failure is passed through unchanged, after disposing any registration returned with
            // it.
            if (!attempt.Result.IsSuccess || attempt.Registration is null)
            {
                attempt.Registration?.Dispose();
                return attempt.Result.IsSuccess
                    ? GlobalPushToTalkShortcutRegistrationResult.Failed(
                        GlobalPushToTalkShortcutRegistrationFailure.NativeFailure,
                        "グローバルショートカットを登録できませんでした。")
                    : attempt.Result;
            }

            // The lock is reentrant, so a same-thread call back into this service during the
            // native call could have replaced the registration or disposed the service; the fresh
            // registration is then discarded rather than overwriting that newer state.
            if (_disposed || !ReferenceEquals(_registration, previous) || _generation != expectedGeneration)
            {
                DisposeRegistrationSafely(attempt.Registration);
                return _disposed
                    ? DisposedResult()
                    : GlobalPushToTalkShortcutRegistrationResult.Failed(
                        GlobalPushToTalkShortcutRegistrationFailure.NativeFailure,
                        "ショートカット登録中に状態が変更されました。");
            }

            _registration = attempt.Registration;
            // A press begun under the old shortcut is closed here so subscribers never see a
            // Pressed without a Released.
            wasPressed = _isPressed;
            _isPressed = false;
        }

        if (wasPressed)
        {
            RaiseSafely(Released, GlobalPushToTalkShortcutReleaseOrigin.RegistrationChange);
        }
        // The old registration is released only after the new one is live; any edges it still
        // sends carry an outdated generation and are ignored.
        DisposeRegistrationSafely(previous);
        return GlobalPushToTalkShortcutRegistrationResult.Success;
    }

    public bool TryResetPressedState()
    {
        lock (_gate)
        {
            if (_disposed || _registration is null)
            {
                return false;
            }
            // The local flag is cleared only when the native layer accepts the reset for the
            // current generation, and no Released event is raised.
            if (!_native.TryResetPressedState(_registration.Generation))
            {
                return false;
            }
            _isPressed = false;
            return true;
        }
    }

    public void Unregister()
    {
        IGlobalPushToTalkShortcutNativeRegistration? previous;
        bool wasPressed;
        lock (_gate)
        {
            // After Dispose the registration is always null, so later calls stop here; before
            // Dispose, a call with nothing registered still bumps the generation.
            if (_disposed && _registration is null)
            {
                return;
            }
            previous = _registration;
            _registration = null;
            unchecked
            {
                ++_generation;
            }
            wasPressed = _isPressed;
            _isPressed = false;
        }

        if (wasPressed)
        {
            RaiseSafely(Released, GlobalPushToTalkShortcutReleaseOrigin.RegistrationChange);
        }
        DisposeRegistrationSafely(previous);
    }

    public void Dispose()
    {
        IGlobalPushToTalkShortcutNativeRegistration? previous;
        bool wasPressed;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            previous = _registration;
            _registration = null;
            unchecked
            {
                ++_generation;
            }
            wasPressed = _isPressed;
            _isPressed = false;
        }

        if (wasPressed)
        {
            RaiseSafely(Released, GlobalPushToTalkShortcutReleaseOrigin.RegistrationChange);
        }
        DisposeRegistrationSafely(previous);
        // Unsubscribing before disposing the native registrar keeps any further edges from
        // reaching this service.
        _native.EdgeReceived -= OnNativeEdgeReceived;
        try
        {
            _native.Dispose();
        }
        catch
        {
            // ネイティブ解放の失敗は終了処理を妨げない。
        }
    }

    private void OnNativeEdgeReceived(GlobalPushToTalkShortcutNativeEdge edge)
    {
        Action? pressed = null;
        Action<GlobalPushToTalkShortcutReleaseOrigin>? released = null;
        lock (_gate)
        {
            // For example, an edge tagged with generation 4 that arrives after a re-register to
            // generation 5 is ignored.
            if (_disposed || _registration is null || edge.Generation != _registration.Generation)
            {
                return;
            }
            if (edge.Kind == GlobalPushToTalkShortcutEdgeKind.Pressed)
            {
                // Repeated edges collapse: native Pressed, Pressed, Released yields one Pressed
                // and one Released event.
                if (_isPressed)
                {
                    return;
                }
                _isPressed = true;
                pressed = Pressed;
            }
            else
            {
                if (!_isPressed)
                {
                    return;
                }
                _isPressed = false;
                released = Released;
            }
        }

        // The handlers were captured under the lock and run after it is released; at most one of
        // the two is non-null.
        RaiseSafely(pressed);
        RaiseSafely(released, edge.ReleaseOrigin);
    }

    private static void RaiseSafely(Action? handlers)
    {
        if (handlers is null) return;
        // Each handler is invoked separately so one throwing subscriber does not stop the rest.
        foreach (var invocation in handlers.GetInvocationList())
        {
            try { ((Action)invocation)(); }
            catch
            {
                // 利用者購読先の失敗はネイティブ/OS側へ戻さない。
            }
        }
    }

    private static void RaiseSafely<T>(Action<T>? handlers, T argument)
    {
        if (handlers is null) return;
        foreach (var invocation in handlers.GetInvocationList())
        {
            try { ((Action<T>)invocation)(argument); }
            catch
            {
                // 利用者購読先の失敗はネイティブ/OS側へ戻さない。
            }
        }
    }

    private static void DisposeRegistrationSafely(
        IGlobalPushToTalkShortcutNativeRegistration? registration)
    {
        try { registration?.Dispose(); } catch { }
    }

    private static GlobalPushToTalkShortcutRegistrationResult DisposedResult() =>
        GlobalPushToTalkShortcutRegistrationResult.Failed(
            GlobalPushToTalkShortcutRegistrationFailure.Disposed,
            "グローバルショートカットは既に終了しています。");
}
