/*
 * Exercises push-to-talk in the local agent daemon, with faked audio devices and a local backend.
 * The first test follows a start with push-to-talk enabled: start the user session, enable and
 * enter the mode, refresh devices, then check that the last published snapshot lists the faked
 * microphone. The second turns the mode off from inside the device query while a press is
 * starting, then checks that the press reports false and that no owner is left on the shared
 * microphone coordinator.
 */
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Tests.Clients;
using Taldevan.Tests.Desktop;
using Taldevan.Tests.Foundation;

namespace Taldevan.Tests.Voice;

[Collection(DaemonTurnCollection.Name)]
public sealed class PushToTalkAudioDeviceTests
{
    [Fact]
    public async Task Devices_refresh_after_a_start_in_push_to_talk_mode()
    {
        using var backend = new LocalBackend(200, "{}");
        using var directory = new TemporaryDirectory();
        // Every device query returns one default microphone with the id mic-sink.
        var microphones = new VadTestTests.FakeAudioDevices(() => [new("mic-sink", "マイク", IsDefault: true)]);
        await using var daemon = CharacterChatTurnTests.CreateDaemon(
            backend, directory, new CharacterChatHistoryStore(Path.Combine(directory.Path, "history.db")), audioDevices: microphones);
        AgentSnapshot? last = null;
        // Only the newest snapshot is kept, and the assertion reads it after the refresh.
        daemon.SnapshotChanged += snapshot => last = snapshot;
        await daemon.StartUserSessionAsync(CancellationToken.None);

        // As MainWindow does at a start with push-to-talk saved.
        daemon.SetPushToTalkModeEnabled(true);
        // The 10-second bounds turn a hang into a failure.
        await daemon.EnterPushToTalkModeAsync(() => true).WaitAsync(TimeSpan.FromSeconds(10));
        await daemon.RefreshAudioDevicesAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(["mic-sink"], last!.Microphones.Select(microphone => microphone.DeviceId));
    }

    [Fact]
    public async Task A_press_dropped_by_a_mode_switch_frees_the_microphone()
    {
        using var backend = new LocalBackend(200, "{}");
        using var directory = new TemporaryDirectory();
        var microphone = new MicrophoneCaptureCoordinator();
        // Assigned after the daemon is built, because the device callback is created first and
        // needs the daemon to switch modes.
        LocalAgentDaemon? agent = null;
        // Stays false during setup, so device queries made before the press leave the mode alone.
        var switchModeOnRefresh = false;
        var microphones = new VadTestTests.FakeAudioDevices(() =>
        {
            // The user switches away from push-to-talk while the press is still starting.
            if (switchModeOnRefresh)
                agent!.SetPushToTalkModeEnabled(false);
            return [new("mic-sink", "マイク", IsDefault: true)];
        });
        await using var daemon = CharacterChatTurnTests.CreateDaemon(
            backend, directory, new CharacterChatHistoryStore(Path.Combine(directory.Path, "history.db")), audioDevices: microphones, microphone: microphone);
        agent = daemon;
        await daemon.StartUserSessionAsync(CancellationToken.None);
        daemon.SetPushToTalkModeEnabled(true);
        await daemon.EnterPushToTalkModeAsync(() => true).WaitAsync(TimeSpan.FromSeconds(10));

        // From here on, the next device query switches the mode off in the middle of the press.
        switchModeOnRefresh = true;
        // The interrupted press reports false.
        Assert.False(await daemon.BeginPushToTalkAsync().WaitAsync(TimeSpan.FromSeconds(10)));

        // No owner is left holding the shared microphone.
        Assert.Null(microphone.CurrentOwner);
    }
}
