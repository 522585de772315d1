/*
 * Covers how desktop audio devices are identified and routed, and how work runs on the dedicated
 * engine thread. CreateStableDeviceSelector builds device ids from a device name plus an ordinal.
 * CreateRoutingPlan matches a saved microphone preference against those ids in the current
 * inventory and falls back to the default device when the chosen one is absent.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Tests.CodexAgent;

public sealed class AudioRoutingTests
{
    /// <summary>
    /// The device id is the stable selector for the name and ordinal, so two snapshots built from
    /// the same pair share an id.
    /// </summary>
    private static AudioEngineDeviceSnapshot Device(int index, string name, int ordinal, bool isDefault = false)
        => new(index, DesktopAudioEngineHost.CreateStableDeviceSelector(name, ordinal), name, ordinal, isDefault);

    [Fact]
    public void StableSelector_RoundTripsNamesWithColonsAndRejectsOtherIds()
    {
        var selector = DesktopAudioEngineHost.CreateStableDeviceSelector("USB: Mic", 1);

        Assert.True(DesktopAudioEngineHost.TryParseStableDeviceSelector(selector, out var name, out var ordinal));
        Assert.Equal(("USB: Mic", 1), (name, ordinal));
        Assert.False(DesktopAudioEngineHost.TryParseStableDeviceSelector("{0.0.1.00000000}", out _, out _));
    }

    [Fact]
    public void RoutingPlan_UsesTheChosenMicrophoneAndFallsBackToTheDefaultWhenItIsGone()
    {
        var headset = Device(0, "Headset", 0);
        var builtIn = Device(1, "Built-in", 0, isDefault: true);
        var inventory = new AudioEngineDeviceInventory([headset, builtIn], [Device(0, "Speakers", 0, isDefault: true)]);
        var preference = AudioDeviceRoutingPreference.SystemDefault with
        {
            MicrophoneSelectionMode = AudioDeviceSelectionMode.SpecificDevice,
            SelectedMicrophoneDeviceId = headset.DeviceId
        };

        var chosen = DesktopAudioEngineHost.CreateRoutingPlan(inventory, preference, explicitPlaybackDeviceName: null);
        var unplugged = DesktopAudioEngineHost.CreateRoutingPlan(
            inventory with { CaptureDevices = [builtIn] },
            preference,
            explicitPlaybackDeviceName: null);

        Assert.Equal(headset, chosen.CaptureRoute.Device);
        Assert.Equal(AudioDeviceRouteSource.SpecificDevice, chosen.CaptureRoute.Source);
        // With the headset removed, the plan routes capture to the default device and also resets
        // the preference it returns to SystemDefault.
        Assert.Equal(builtIn, unplugged.CaptureRoute.Device);
        Assert.Equal(AudioDeviceSelectionMode.SystemDefault, unplugged.Preference.MicrophoneSelectionMode);
        Assert.Equal(AudioDeviceRouteSource.SystemDefault, unplugged.PlaybackRoute.Source);
    }

    [Fact]
    public void EngineThread_RunsWorkInOrderAndRethrowsItsFailure()
    {
        using var thread = new DesktopAudioEngineThread();
        var threadIds = new List<int>();

        thread.Invoke(() => threadIds.Add(Environment.CurrentManagedThreadId));
        // A nested Invoke made from inside the engine thread runs there directly; it returns the
        // same thread id as the first call and a different one from the test thread.
        var nested = thread.Invoke(() => thread.Invoke(() => Environment.CurrentManagedThreadId));

        Assert.Equal(threadIds[0], nested);
        Assert.NotEqual(Environment.CurrentManagedThreadId, nested);
        Assert.Throws<InvalidOperationException>(() => thread.Invoke(() => throw new InvalidOperationException("boom")));
        // Disposing here, before the using statement disposes again, lets the test check that a
        // disposed thread refuses new work.
        thread.Dispose();
        Assert.False(thread.TryEnqueue(() => { }));
    }
}
