using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Tests.Daemon;

public sealed class StreamingAndRoutingDeviceTests
{
    [Fact]
    public void StreamParser_DecodesTheSpokenTextAcrossChunksAndStopsAtItsClosingQuote()
    {
        var parser = new CharacterRouteStreamParser();

        Assert.Equal(string.Empty, parser.Feed("{\"spoken"));
        Assert.Equal("こん", parser.Feed("Text\": \"こん"));
        Assert.Equal("に", parser.Feed("に\\"));
        Assert.Equal("\nち", parser.Feed("nち\\u306"));
        Assert.Equal("は", parser.Feed("f\""));
        Assert.Equal(string.Empty, parser.Feed(",\"title\":\"x\"}"));

        Assert.True(parser.SpokenTextCompleted);
        Assert.Equal("こんに\nちは", parser.SpokenTextSoFar);
    }

    private sealed class FakeRoutingHost : IDesktopAudioEngineRoutingHost
    {
        private static readonly AudioEngineDeviceInventory Inventory = new(
            [new AudioEngineDeviceSnapshot(0, "mic-1", "Mic", 0, true)],
            [new AudioEngineDeviceSnapshot(0, "spk-1", "Speaker", 0, true)]);

        public bool FailApply { get; set; }
        public string? ExplicitPlaybackDeviceName => null;
        public string? PreferredPlaybackDeviceName => null;
        public int? PreferredPlaybackDeviceNameOrdinal => null;
        public AudioEngineDeviceInventory GetDeviceInventory() => Inventory;
        public void InvokeOnEngineThread(Action action) => action();
        public void SetPreferredPlaybackDevice(string? deviceName, int? deviceNameOrdinal = null) { }
        public void Dispose() { }

        public AudioEngineRoutingResult ReconcileRouting(AudioEngineRoutingRequest request)
        {
            var result = new AudioEngineRoutingResult(
                Inventory,
                request.Preference,
                new AudioEngineResolvedRoute(Inventory.CaptureDevices[0], AudioDeviceRouteSource.SystemDefault),
                new AudioEngineResolvedRoute(Inventory.PlaybackDevices[0], AudioDeviceRouteSource.SystemDefault),
                CaptureDeviceApplied: !FailApply,
                PlaybackDeviceApplied: !FailApply,
                IsCaptureDeviceRequired: request.RequireCaptureDevice,
                IsExplicitPlaybackDeviceOverrideActive: false);
            return FailApply ? throw new AudioEngineRoutingApplyException(result, new IOException("busy")) : result;
        }
    }

    [Fact]
    public void DeviceService_PublishesEachReconcileAsANewRevisionAndRefusesAStaleRevision()
    {
        var host = new FakeRoutingHost();
        using var service = new DesktopAudioDeviceService(host, NoopDesktopAudioDeviceChangeMonitor.Instance);

        var first = service.ReconcileRouting(AudioDeviceRoutingPreference.SystemDefault, requireCaptureDevice: true);
        Assert.Equal(1, first.Revision);
        Assert.Equal("mic-1", first.EffectiveMicrophone!.DeviceId);
        Assert.False(first.IsMicrophoneRoutePending);

        Assert.False(service.TryReconcileRouting(AudioDeviceRoutingPreference.SystemDefault, expectedRevision: 0, requireCaptureDevice: false, out var stale));
        Assert.Same(first, stale);

        var staged = AudioDeviceRoutingPreference.SystemDefault with
        {
            MicrophoneSelectionMode = AudioDeviceSelectionMode.SpecificDevice,
            SelectedMicrophoneDeviceId = "mic-2"
        };
        Assert.True(service.TryStageRoutingPreference(staged, expectedRevision: 1, out var stagedState));
        Assert.Equal(2, stagedState.Revision);
        Assert.True(stagedState.IsMicrophoneRoutePending);
        Assert.Equal(staged, service.CurrentRoutingState.Preference);
    }

    [Fact]
    public void DeviceService_PublishesTheResolvedRoutesBeforeAFailedApplyIsRethrown()
    {
        var host = new FakeRoutingHost { FailApply = true };
        using var service = new DesktopAudioDeviceService(host, NoopDesktopAudioDeviceChangeMonitor.Instance);

        Assert.Throws<AudioEngineRoutingApplyException>(() =>
            service.ReconcileRouting(AudioDeviceRoutingPreference.SystemDefault, requireCaptureDevice: true));

        Assert.Equal(1, service.CurrentRoutingState.Revision);
        Assert.True(service.CurrentRoutingState.IsMicrophoneRoutePending);
        Assert.True(service.CurrentRoutingState.IsSpeakerRoutePending);
    }
}
