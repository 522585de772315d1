using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Tests.Clients;
using Taldevan.Tests.Desktop;
using Taldevan.Tests.Foundation;
using Taldevan.Tests.Voice2;

namespace Taldevan.Tests.Voice24;

[Collection(DaemonTurnCollection.Name)]
public sealed class PushToTalkAudioDeviceTests
{
    [Fact]
    public async Task Devices_refresh_after_a_start_in_push_to_talk_mode()
    {
        using var backend = new LocalBackend(200, "{}");
        using var directory = new TemporaryDirectory();
        var microphones = new VadTestTests.FakeAudioDevices(() => [new("mic-sink", "マイク", IsDefault: true)]);
        await using var daemon = CharacterChatTurnTests.CreateDaemon(
            backend, directory, new CharacterChatHistoryStore(Path.Combine(directory.Path, "history.db")), audioDevices: microphones);
        AgentSnapshot? last = null;
        daemon.SnapshotChanged += snapshot => last = snapshot;
        await daemon.StartUserSessionAsync(CancellationToken.None);

        // As MainWindow does at a start with push-to-talk saved.
        daemon.SetPushToTalkModeEnabled(true);
        await daemon.EnterPushToTalkModeAsync(() => true).WaitAsync(TimeSpan.FromSeconds(10));
        await daemon.RefreshAudioDevicesAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(["mic-sink"], last!.Microphones.Select(microphone => microphone.DeviceId));
    }
}
