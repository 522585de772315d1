/*
 * Pairs Windows hotkey messages with raw keyboard make and break events to decide when a
 * push-to-talk gesture is pressed and released. The hotkey message marks the press, and raw input
 * supplies the release: the tracker binds one or more physical keys to the press and ends it when
 * the last bound key breaks. Raw makes that arrive before the hotkey are held briefly as pending
 * candidates, and a make after an unbound press can still bind within a short window. Each
 * time-stamped observer first prunes stale candidates, and all times are wrapping millisecond
 * message times compared through signed differences.
 */
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

/// <summary>
/// Result of each observation, telling the caller which edges to publish; both set means a press
/// and release that completed before the hotkey was matched.
/// </summary>
internal readonly record struct WindowsRawInputHotKeyTransition(
    bool PublishPressed,
    bool PublishReleased)
{
    internal static WindowsRawInputHotKeyTransition None => default;
    internal static WindowsRawInputHotKeyTransition Pressed => new(true, false);
    internal static WindowsRawInputHotKeyTransition Released => new(false, true);
    internal static WindowsRawInputHotKeyTransition Tapped => new(true, true);
}

internal sealed class WindowsRawInputHotKeyPressTracker
{
    /// <summary>
    /// At most 8 early makes are kept, each for 2000 ms, and the wider 2000 ms binding window
    /// applies only when modifier mismatch is allowed.
    /// </summary>
    private const int MaximumPendingGestures = 8;
    private const int PendingLifetimeMilliseconds = 2000;
    private const int NormalCorrelationWindowMilliseconds = 250;
    private const int ReclaimedCorrelationWindowMilliseconds = 2000;
    private readonly PushToTalkShortcutModifiers _expectedModifiers;
    /// <summary>
    /// Makes with the expected modifiers seen while no press is active, waiting to be matched by a
    /// hotkey message.
    /// </summary>
    private readonly List<PendingTargetPress> _pendingTargetPresses = [];
    /// <summary>
    /// Target keys currently held according to raw input, used to recognise auto-repeat makes.
    /// </summary>
    private readonly HashSet<WindowsRawInputPhysicalKeyId> _rawTargetKeysDown = [];
    /// <summary>
    /// Snapshot of keys already held when an unbound press began, so they can neither bind to it
    /// nor end it.
    /// </summary>
    private readonly HashSet<WindowsRawInputPhysicalKeyId> _targetKeysDownBeforePress = [];
    /// <summary>
    /// Keys whose break ends the current press; the press lasts until all of them are released.
    /// </summary>
    private readonly WindowsRawInputAuthorizedTargetKeySet _authorizedTargetKeys = new();
    private bool _isPressed;
    /// <summary>
    /// True while a press begun from a hotkey has no raw make bound to it yet.
    /// </summary>
    private bool _awaitingUnboundBreak;
    private bool _allowModifierMismatchForBinding;
    /// <summary>
    /// Set by the watchdog reset; makes are ignored until the next break or hotkey clears it.
    /// </summary>
    private bool _ignoreTargetInputUntilBreakOrHotKey;
    /// <summary>
    /// Message time of the hotkey that started an unbound press.
    /// </summary>
    private uint _pressMessageTime;

    internal WindowsRawInputHotKeyPressTracker(
        PushToTalkShortcutModifiers expectedModifiers)
    {
        _expectedModifiers = expectedModifiers;
    }

    /// <summary>
    /// Reports 1 while a press still waits for a physical key to bind to it.
    /// </summary>
    internal int PendingAuthorizationCount => _awaitingUnboundBreak ? 1 : 0;
    internal int PendingTargetPressCount => _pendingTargetPresses.Count;
    internal int AuthorizedTargetCount => _authorizedTargetKeys.Count;

    internal WindowsRawInputHotKeyTransition ObserveHotKey(
        uint messageTime,
        bool allowModifierMismatch = false)
    {
        PruneExpired(messageTime);
        // A hotkey arriving during an active press publishes nothing.
        if (_isPressed)
        {
            return WindowsRawInputHotKeyTransition.None;
        }

        _ignoreTargetInputUntilBreakOrHotKey = false;
        // Prefer the raw make nearest the hotkey within 250 ms either way. If its key was already
        // released, the whole gesture is reported as one tap; otherwise that key is bound and its
        // break will end the press.
        var candidateIndex = FindBestTargetCandidateIndex(messageTime);
        if (candidateIndex >= 0)
        {
            var candidate = _pendingTargetPresses[candidateIndex];
            _pendingTargetPresses.RemoveAt(candidateIndex);
            if (candidate.IsReleased) {
                return WindowsRawInputHotKeyTransition.Tapped;
            }

            _isPressed = true;
            _authorizedTargetKeys.TryAdd(candidate.PhysicalKeyId);
            return WindowsRawInputHotKeyTransition.Pressed;
        }

        // No candidate matched, so the press starts unbound and records which keys were already
        // held, so that only a later make of a new key can bind.
        _isPressed = true;
        _awaitingUnboundBreak = true;
        _allowModifierMismatchForBinding = allowModifierMismatch;
        _pressMessageTime = messageTime;
        _targetKeysDownBeforePress.Clear();
        foreach (var heldKey in _rawTargetKeysDown)
        {
            _targetKeysDownBeforePress.Add(heldKey);
        }
        return WindowsRawInputHotKeyTransition.Pressed;
    }

    internal WindowsRawInputHotKeyTransition ObserveTargetMake(
        WindowsRawInputPhysicalKeyId physicalKeyId,
        PushToTalkShortcutModifiers pressedModifiers,
        uint messageTime)
    {
        PruneExpired(messageTime);
        // After a watchdog reset, makes are dropped so keys held across the reset cannot start or
        // bind anything.
        if (_ignoreTargetInputUntilBreakOrHotKey)
        {
            return WindowsRawInputHotKeyTransition.None;
        }

        // Add fails for a key already down, which marks auto-repeat makes.
        var wasAlreadyDown = !_rawTargetKeysDown.Add(physicalKeyId);
        if (_isPressed)
        {
            // Binds the key only if it is newly down, was not held before the hotkey, falls within
            // 250 ms of it and carries the expected modifiers. With mismatch allowed, repeats
            // count, modifiers are ignored and the window widens to 2000 ms.
            if (_awaitingUnboundBreak &&
                (!wasAlreadyDown || _allowModifierMismatchForBinding) &&
                !_targetKeysDownBeforePress.Contains(physicalKeyId) &&
                IsWithinCorrelationWindow(
                    messageTime,
                    _pressMessageTime,
                    _allowModifierMismatchForBinding) &&
                (_allowModifierMismatchForBinding ||
                 pressedModifiers == _expectedModifiers))
            {
                _authorizedTargetKeys.TryAdd(physicalKeyId);
                _awaitingUnboundBreak = false;
                _targetKeysDownBeforePress.Clear();
            }
            return WindowsRawInputHotKeyTransition.None;
        }

        // With no press active, a repeat make cannot start a new candidate.
        if (wasAlreadyDown)
        {
            return WindowsRawInputHotKeyTransition.None;
        }

        // Only exact modifier matches become candidates, and makes beyond eight are dropped rather
        // than evicting older ones.
        if (pressedModifiers == _expectedModifiers &&
            _pendingTargetPresses.Count < MaximumPendingGestures)
        {
            _pendingTargetPresses.Add(new PendingTargetPress(
                physicalKeyId,
                messageTime,
                IsReleased: false));
        }
        return WindowsRawInputHotKeyTransition.None;
    }

    internal WindowsRawInputHotKeyTransition ObserveTargetBreak(
        WindowsRawInputPhysicalKeyId physicalKeyId,
        uint messageTime)
    {
        PruneExpired(messageTime);
        // The first break after a watchdog reset only lifts the ignore state.
        if (_ignoreTargetInputUntilBreakOrHotKey)
        {
            _ignoreTargetInputUntilBreakOrHotKey = false;
            return WindowsRawInputHotKeyTransition.None;
        }

        // Both sets are updated before branching so no later path still sees the key as held.
        var wasDownBeforePress = _targetKeysDownBeforePress.Remove(physicalKeyId);
        var wasTargetKeyDown = _rawTargetKeysDown.Remove(physicalKeyId);
        if (_authorizedTargetKeys.Contains(physicalKeyId))
        {
            // False while another bound key is still down, so the press continues.
            if (!_authorizedTargetKeys.TryRelease(physicalKeyId))
            {
                return WindowsRawInputHotKeyTransition.None;
            }
            EndPress();
            return WindowsRawInputHotKeyTransition.Released;
        }

        // An unbound press also ends on a break not earlier than the hotkey, for a key whose make
        // was never recorded and that was not held beforehand. For example, a break at 1010 after
        // a hotkey at 1000 ends it.
        if (_isPressed && _awaitingUnboundBreak &&
            unchecked((int)(messageTime - _pressMessageTime)) >= 0 &&
            !wasDownBeforePress &&
            !wasTargetKeyDown)
        {
            EndPress();
            return WindowsRawInputHotKeyTransition.Released;
        }

        // Otherwise the first unreleased candidate for this key is marked released, so a matching
        // hotkey later reports a tap.
        for (var index = 0; index < _pendingTargetPresses.Count; index++)
        {
            var pendingPress = _pendingTargetPresses[index];
            if (pendingPress.PhysicalKeyId != physicalKeyId || pendingPress.IsReleased)
            {
                continue;
            }
            _pendingTargetPresses[index] = pendingPress with { IsReleased = true };
            return WindowsRawInputHotKeyTransition.None;
        }
        return WindowsRawInputHotKeyTransition.None;
    }

    internal WindowsRawInputHotKeyTransition ObserveDeviceRemoval(
        nint device)
    {
        // Keys from a removed device will never send breaks, so they are dropped from every set
        // and their candidates are marked released.
        _rawTargetKeysDown.RemoveWhere(key => key.Device == device);
        for (var index = 0; index < _pendingTargetPresses.Count; index++)
        {
            var pendingPress = _pendingTargetPresses[index];
            if (pendingPress.PhysicalKeyId.Device != device)
            {
                continue;
            }
            _pendingTargetPresses[index] = pendingPress with { IsReleased = true };
        }
        _targetKeysDownBeforePress.RemoveWhere(key => key.Device == device);
        // Releases the press when the removed device held the last bound keys.
        if (_authorizedTargetKeys.ReleaseDevice(device))
        {
            EndPress();
            return WindowsRawInputHotKeyTransition.Released;
        }

        // An unbound press may have been waiting on this device, so it is ended too.
        if (_isPressed && _awaitingUnboundBreak)
        {
            EndPress();
            return WindowsRawInputHotKeyTransition.Released;
        }

        return WindowsRawInputHotKeyTransition.None;
    }

    /// <summary>
    /// Drops unmatched candidates; during a press the held-key set is kept so binding and break
    /// checks still work.
    /// </summary>
    internal void ResetUnpairedInput()
    {
        _pendingTargetPresses.Clear();
        if (!_isPressed)
        {
            _rawTargetKeysDown.Clear();
        }
    }

    /// <summary>
    /// Full reset after raw input is reclaimed, returning Released when a press was active so the
    /// caller can publish it.
    /// </summary>
    internal WindowsRawInputHotKeyTransition ResetAfterRawInputReclaim()
    {
        var wasPressed = _isPressed;
        _pendingTargetPresses.Clear();
        _rawTargetKeysDown.Clear();
        _targetKeysDownBeforePress.Clear();
        _authorizedTargetKeys.Clear();
        _isPressed = false;
        _awaitingUnboundBreak = false;
        _allowModifierMismatchForBinding = false;
        _ignoreTargetInputUntilBreakOrHotKey = false;
        return wasPressed
            ? WindowsRawInputHotKeyTransition.Released
            : WindowsRawInputHotKeyTransition.None;
    }

    /// <summary>
    /// Clears the same state as the reclaim reset but returns nothing, and ignores target makes
    /// until the next break or hotkey.
    /// </summary>
    internal void ResetAfterWatchdog()
    {
        _pendingTargetPresses.Clear();
        _rawTargetKeysDown.Clear();
        _targetKeysDownBeforePress.Clear();
        _authorizedTargetKeys.Clear();
        _isPressed = false;
        _awaitingUnboundBreak = false;
        _allowModifierMismatchForBinding = false;
        _ignoreTargetInputUntilBreakOrHotKey = true;
    }

    /// <summary>
    /// Clears all per-press state; held keys and pending candidates are left in place.
    /// </summary>
    private void EndPress()
    {
        _isPressed = false;
        _awaitingUnboundBreak = false;
        _allowModifierMismatchForBinding = false;
        _ignoreTargetInputUntilBreakOrHotKey = false;
        _targetKeysDownBeforePress.Clear();
        _authorizedTargetKeys.Clear();
    }

    private void PruneExpired(uint messageTime)
    {
        _pendingTargetPresses.RemoveAll(candidate => IsExpired(
            messageTime,
            candidate.MessageTime));
    }

    /// <summary>
    /// The wrapping difference is cast to int so times across the 32-bit wrap still compare:
    /// current 5 and event 0xFFFFFFF0 give 21 ms, not expired. Events later than the current time
    /// give negative values and do not expire.
    /// </summary>
    private static bool IsExpired(uint currentMessageTime, uint eventMessageTime)
    {
        return unchecked((int)(currentMessageTime - eventMessageTime)) >
            PendingLifetimeMilliseconds;
    }

    /// <summary>
    /// Returns the index of the candidate closest to the hotkey within 250 ms on either side, or
    /// -1; on ties the earliest entry wins.
    /// </summary>
    private int FindBestTargetCandidateIndex(uint hotKeyMessageTime)
    {
        var bestIndex = -1;
        var bestDistance = long.MaxValue;
        for (var index = 0; index < _pendingTargetPresses.Count; index++)
        {
            var candidate = _pendingTargetPresses[index];
            var distance = Math.Abs(
                (long)unchecked((int)(hotKeyMessageTime - candidate.MessageTime)));
            if (distance <= NormalCorrelationWindowMilliseconds &&
                distance < bestDistance)
            {
                bestIndex = index;
                bestDistance = distance;
            }
        }
        return bestIndex;
    }

    /// <summary>
    /// Symmetric window check using the same wrapping difference: 2000 ms when the reclaimed window
    /// is allowed, otherwise 250 ms.
    /// </summary>
    private static bool IsWithinCorrelationWindow(
        uint firstMessageTime,
        uint secondMessageTime,
        bool allowReclaimedWindow)
    {
        var delta = unchecked(firstMessageTime - secondMessageTime);
        var windowMilliseconds = allowReclaimedWindow
            ? ReclaimedCorrelationWindowMilliseconds
            : NormalCorrelationWindowMilliseconds;
        return Math.Abs((long)unchecked((int)delta)) <= windowMilliseconds;
    }

    private readonly record struct PendingTargetPress(
        WindowsRawInputPhysicalKeyId PhysicalKeyId,
        uint MessageTime,
        bool IsReleased);
}

/// <summary>
/// Identity of one physical key, so the same key on two keyboards stays distinct.
/// </summary>
internal readonly record struct WindowsRawInputPhysicalKeyId(
    nint Device,
    uint VirtualKey,
    ushort MakeCode,
    ushort ExtendedFlags);

/// <summary>
/// Bound keys for the current press.
/// </summary>
internal sealed class WindowsRawInputAuthorizedTargetKeySet
{
    private readonly HashSet<WindowsRawInputPhysicalKeyId> _keys = [];

    internal int Count => _keys.Count;

    internal bool Contains(WindowsRawInputPhysicalKeyId physicalKeyId)
    {
        return _keys.Contains(physicalKeyId);
    }

    internal void Clear()
    {
        _keys.Clear();
    }

    internal bool TryAdd(WindowsRawInputPhysicalKeyId physicalKeyId)
    {
        return _keys.Add(physicalKeyId);
    }

    internal bool TryRelease(WindowsRawInputPhysicalKeyId physicalKeyId)
    {
        // True only when the removed key was the last bound one, which is when the press ends;
        // removing an unknown key returns false.
        return _keys.Remove(physicalKeyId) && _keys.Count == 0;
    }

    internal bool ReleaseDevice(
        nint device)
    {
        // True only if the device held some bound keys and none remain.
        return _keys.RemoveWhere(key => key.Device == device) > 0 && _keys.Count == 0;
    }
}

internal static class WindowsRawInputKeyboardState
{
    private const ushort RiKeyE0 = 0x0002;
    private const ushort RiKeyE1 = 0x0004;

    /// <summary>
    /// Keeps only the E0 and E1 prefix bits of the raw flags and drops the break bit and others, so
    /// a key's make and break produce equal ids.
    /// </summary>
    internal static WindowsRawInputPhysicalKeyId CreatePhysicalKeyId(
        nint device,
        uint virtualKey,
        ushort makeCode,
        ushort flags)
    {
        return new WindowsRawInputPhysicalKeyId(
            device,
            virtualKey,
            makeCode,
            unchecked((ushort)(flags & (RiKeyE0 | RiKeyE1))));
    }
}
