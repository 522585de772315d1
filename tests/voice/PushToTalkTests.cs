/*
 * Covers the push-to-talk shortcut: validation, display text and key matching, settings
 * normalisation and a file round trip with fallback, the global service's handling of registration
 * generations, the Windows virtual-key mapping, and the raw-input tracker's handling of taps that
 * arrive before their hot key messages. FakeRegistrar stands in for the native side. It records
 * the generation of each registration, counts disposed registrations, and lets a test raise press
 * or release edges for any generation, including an old one.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;

namespace Taldevan.Tests.Voice;

public sealed class PushToTalkTests
{
    private const PushToTalkShortcutModifiers CtrlShift =
        PushToTalkShortcutModifiers.Control | PushToTalkShortcutModifiers.Shift;

    /// <summary>
    /// Each failing row breaks one rule and the expected failure names it; the Space row with
    /// Ctrl+Shift breaks none.
    /// </summary>
    [Theory]
    [InlineData(PushToTalkShortcutKey.Space, CtrlShift, PushToTalkShortcutValidationFailure.None)]
    [InlineData(PushToTalkShortcutKey.A, PushToTalkShortcutModifiers.None, PushToTalkShortcutValidationFailure.ModifierRequired)]
    [InlineData(PushToTalkShortcutKey.A, (PushToTalkShortcutModifiers)16, PushToTalkShortcutValidationFailure.UnsupportedModifier)]
    [InlineData(PushToTalkShortcutKey.Comma, CtrlShift, PushToTalkShortcutValidationFailure.UnsupportedKey)]
    [InlineData(PushToTalkShortcutKey.F12, CtrlShift, PushToTalkShortcutValidationFailure.ReservedKey)]
    public void Validate_ReportsTheFirstRuleBroken(
        PushToTalkShortcutKey key,
        PushToTalkShortcutModifiers modifiers,
        PushToTalkShortcutValidationFailure expected)
    {
        var result = new PushToTalkShortcut(key, modifiers).Validate();

        Assert.Equal(expected, result.Failure);
        // IsValid is true exactly when Failure is None.
        Assert.Equal(expected == PushToTalkShortcutValidationFailure.None, result.IsValid);
    }

    [Fact]
    public void Shortcut_ShowsModifiersInFixedOrderAndMatchesKeys()
    {
        var shortcut = new PushToTalkShortcut(
            PushToTalkShortcutKey.Digit7,
            PushToTalkShortcutModifiers.Meta | PushToTalkShortcutModifiers.Control);

        // Ctrl is written before Meta even though Meta was given first.
        Assert.Equal("Ctrl+Meta+7", shortcut.DisplayText);
        Assert.True(shortcut.MatchesKeyDown(Key.D7, KeyModifiers.Control | KeyModifiers.Meta));
        // Down needs the exact modifiers; up ignores them.
        Assert.False(shortcut.MatchesKeyDown(Key.D7, KeyModifiers.Control | KeyModifiers.Meta | KeyModifiers.Alt));
        Assert.True(shortcut.MatchesKeyUp(Key.D7));
    }

    [Fact]
    public void SettingsState_NormalizeRepairsShortcutAndInputMode()
    {
        // The mode string is upper-case and the shortcut uses F12.
        var broken = new PushToTalkSettingsState(
            "PUSH-TO-TALK",
            new PushToTalkShortcut(PushToTalkShortcutKey.F12, PushToTalkShortcutModifiers.Alt),
            EnableGlobalShortcut: false,
            ShowIndicator: true);

        var normalized = broken.Normalize();

        // The mode string matches without regard to case, and the rejected shortcut is replaced by
        // the default.
        Assert.Equal(VoiceInputModes.PushToTalk, normalized.InputMode);
        Assert.Equal(PushToTalkShortcut.Default, normalized.Shortcut);
        // A null mode falls back to click-toggle.
        Assert.Equal(VoiceInputModes.ClickToggle, VoiceInputModes.Normalize(null));
    }

    [Fact]
    public async Task SettingsStore_RoundTripsAndFallsBackOnABrokenFile()
    {
        // A uniquely named file in the system temp folder, deleted in the finally block.
        var path = Path.Combine(Path.GetTempPath(), $"ptt-{Guid.NewGuid():N}.json");
        try
        {
            var store = new PushToTalkSettingsStore(path);
            var state = new PushToTalkSettingsState(
                VoiceInputModes.PushToTalk,
                new PushToTalkShortcut(PushToTalkShortcutKey.F5, PushToTalkShortcutModifiers.Alt),
                EnableGlobalShortcut: false,
                ShowIndicator: false);

            await store.SaveAsync(state, CancellationToken.None);
            Assert.Equal(state, store.Load());

            // A file that cannot be parsed loads as the default state instead of throwing.
            await File.WriteAllTextAsync(path, "{ not json");
            Assert.Equal(PushToTalkSettingsState.Default, store.Load());
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void GlobalService_PublishesEdgesOfTheCurrentRegistrationOnly()
    {
        var native = new FakeRegistrar();
        using var service = new GlobalPushToTalkShortcutService(native);
        var events = new List<string>();
        service.Pressed += () => events.Add("pressed");
        service.Released += origin => events.Add("released:" + origin);

        var first = new PushToTalkShortcut(PushToTalkShortcutKey.Space, CtrlShift);
        // Registering hands the registrar a generation, which the test reads back.
        Assert.True(service.TryRegister(first).IsSuccess);
        var firstGeneration = native.LastGeneration;
        // Two presses in a row publish only one pressed event.
        native.Raise(firstGeneration, GlobalPushToTalkShortcutEdgeKind.Pressed);
        native.Raise(firstGeneration, GlobalPushToTalkShortcutEdgeKind.Pressed);

        // Switching shortcuts while held releases the press, and the old generation is ignored.
        Assert.True(service.TryRegister(first with { Key = PushToTalkShortcutKey.K }).IsSuccess);
        // An edge tagged with the replaced generation is dropped.
        native.Raise(firstGeneration, GlobalPushToTalkShortcutEdgeKind.Released);
        // This release from the current registration publishes nothing either, because
        // re-registering already released the press.
        native.Raise(native.LastGeneration, GlobalPushToTalkShortcutEdgeKind.Released);

        Assert.Equal(["pressed", "released:RegistrationChange"], events);
        // The replaced registration was disposed; the current one has not been yet.
        Assert.Equal(1, native.DisposedRegistrations);
    }

    [Fact]
    public void GlobalService_RefusesAnInvalidShortcutBeforeTheNativeSide()
    {
        var native = new FakeRegistrar();
        using var service = new GlobalPushToTalkShortcutService(native);

        var result = service.TryRegister(new PushToTalkShortcut(PushToTalkShortcutKey.A, PushToTalkShortcutModifiers.None));

        Assert.Equal(GlobalPushToTalkShortcutRegistrationFailure.InvalidShortcut, result.Failure);
        // A generation of 0 shows the native registrar was never called.
        Assert.Equal(0, native.LastGeneration);
    }

    [Fact]
    public void WindowsKeyMapper_MapsKeyRangesAndModifierBits()
    {
        Assert.True(WindowsPushToTalkShortcutKeyMapper.TryMap(
            new PushToTalkShortcut(PushToTalkShortcutKey.F3, PushToTalkShortcutModifiers.Control | PushToTalkShortcutModifiers.Meta),
            out var virtualKey,
            out var modifiers));
        // 0x72 is the Windows virtual-key code for F3.
        Assert.Equal(0x72u, virtualKey);
        // MOD_NOREPEAT | MOD_CONTROL | MOD_WIN
        Assert.Equal(0x4000u | 0x0002u | 0x0008u, modifiers);
        // F12 is refused by the mapper as well.
        Assert.False(WindowsPushToTalkShortcutKeyMapper.TryMap(
            new PushToTalkShortcut(PushToTalkShortcutKey.F12, CtrlShift), out _, out _));
    }

    [Fact]
    public void RawInputTracker_TwoQuickTapsBeforeTheirHotKeysAreTwoTaps()
    {
        var tracker = new WindowsRawInputHotKeyPressTracker(CtrlShift);
        var space = new WindowsRawInputPhysicalKeyId(1, 0x20, 0x39, 0);
        // Both make/break pairs arrive before their hot key messages.
        tracker.ObserveTargetMake(space, CtrlShift, 0);
        tracker.ObserveTargetBreak(space, 10);
        tracker.ObserveTargetMake(space, CtrlShift, 20);
        tracker.ObserveTargetBreak(space, 30);

        // The hot key messages at times 40 and 50 are each matched to one of the make/break pairs
        // already seen, so both come out as taps rather than one long press.
        Assert.Equal(WindowsRawInputHotKeyTransition.Tapped, tracker.ObserveHotKey(40));
        Assert.Equal(WindowsRawInputHotKeyTransition.Tapped, tracker.ObserveHotKey(50));
    }

    private sealed class FakeRegistrar : IGlobalPushToTalkShortcutNativeRegistrar
    {
        /// <summary>
        /// Raise fires this event with whatever generation the test passes, so stale edges can be
        /// sent.
        /// </summary>
        public event Action<GlobalPushToTalkShortcutNativeEdge>? EdgeReceived;

        public long LastGeneration { get; private set; }

        public int DisposedRegistrations { get; private set; }

        public bool IsAvailable => true;

        public bool IsAttached => true;

        public GlobalPushToTalkShortcutRegistrationResult Attach(Window host) =>
            GlobalPushToTalkShortcutRegistrationResult.Success;

        /// <summary>
        /// Returns a registration that reports its shortcut and generation and counts its own
        /// disposal on the owner.
        /// </summary>
        public GlobalPushToTalkShortcutNativeRegistrationAttempt TryRegister(PushToTalkShortcut shortcut, long generation)
        {
            LastGeneration = generation;
            return new(new Registration(this, shortcut, generation), GlobalPushToTalkShortcutRegistrationResult.Success);
        }

        /// <summary>
        /// Reports that no press was reset, whatever the generation.
        /// </summary>
        public bool TryResetPressedState(long generation) => false;

        public void Raise(long generation, GlobalPushToTalkShortcutEdgeKind kind) =>
            EdgeReceived?.Invoke(new GlobalPushToTalkShortcutNativeEdge(generation, kind));

        public void Dispose()
        {
        }

        private sealed class Registration(FakeRegistrar owner, PushToTalkShortcut shortcut, long generation)
            : IGlobalPushToTalkShortcutNativeRegistration
        {
            public long Generation => generation;

            public PushToTalkShortcut Shortcut => shortcut;

            public void Dispose() => owner.DisposedRegistrations++;
        }
    }
}
