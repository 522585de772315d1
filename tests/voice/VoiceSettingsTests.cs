/*
 * Covers the voice settings models and their JSON-backed stores: VAD normalization and mapping to
 * a capture profile, per-user acknowledgement of the voice source notice, and a TTS kind's display
 * label. The store tests write into a temporary directory unique to the instance. They show that a
 * missing or malformed file loads as the default state instead of throwing.
 */
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.VoiceInput.Models;
using Taldevan.Desktop.Features.VoiceInput.Services;

namespace Taldevan.Tests.Voice;

public sealed class VoiceSettingsTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), $"voice-settings-{Guid.NewGuid():N}");

    public void Dispose()
    {
        if (Directory.Exists(_directory))
            Directory.Delete(_directory, recursive: true);
    }

    [Fact]
    public void VadSettings_NormalizeClampsAndRoundsEveryValue()
    {
        // The arguments are sensitivity, minimum speech start, end silence and pre-roll, as
        // ToProfile's mapping below shows. 0.35000000000000003 rounds to 0.35. A speech start of
        // 10 is raised to MinDurationMs, an end silence of 99999 is lowered to MaxDurationMs, and
        // a pre-roll of −20 is raised to 0.
        var normalized = new VadSettingsState(0.35000000000000003, 10, 99999, -20).Normalize();

        Assert.Equal(new VadSettingsState(0.35, VadSettingsState.MinDurationMs, VadSettingsState.MaxDurationMs, 0), normalized);
        // NaN falls back to the default sensitivity rather than being clamped, while 1.5 is capped
        // at MaxSensitivity.
        Assert.Equal(VadSettingsState.Default.Sensitivity, new VadSettingsState(double.NaN, 250, 250, 180).Normalize().Sensitivity);
        Assert.Equal(VadSettingsState.MaxSensitivity, new VadSettingsState(1.5, 250, 250, 180).Normalize().Sensitivity);
    }

    [Fact]
    public void VadSettings_ProfileKeepsTheConversationSegmentCap()
    {
        var profile = new VadSettingsState(0.6, 300, 400, 120).ToProfile();

        Assert.Equal((0.6, 300, 400, 120), (profile.Sensitivity, profile.MinimumSpeechStartMs, profile.EndSilenceMs, profile.PreRollMs));
        // The segment cap does not come from the state: it is 60000 ms whatever the four inputs
        // are.
        Assert.Equal(60000, profile.MaxSegmentMs);
    }

    [Fact]
    public async Task VadSettingsStore_RoundTripsAndFallsBackOnABrokenFile()
    {
        var path = Path.Combine(_directory, "vad.json");
        var store = new VadSettingsStore(path);
        // Before any save the file does not exist, and Load returns Default.
        Assert.Equal(VadSettingsState.Default, store.Load());

        await store.SaveAsync(new VadSettingsState(0.7, 400, 300, 200), CancellationToken.None);
        Assert.Equal(new VadSettingsState(0.7, 400, 300, 200), store.Load());

        // "[1,2" is truncated JSON, and Load has to fall back to Default instead of throwing.
        await File.WriteAllTextAsync(path, "[1,2");
        Assert.Equal(VadSettingsState.Default, store.Load());
    }

    [Fact]
    public async Task Acknowledgement_IsPerUserAndSurvivesTheStore()
    {
        var user = Guid.NewGuid();
        var other = Guid.NewGuid();
        var store = new VoiceSourceAcknowledgementSettingsStore(Path.Combine(_directory, "ack.json"));
        var loaded = await store.LoadAsync(CancellationToken.None);
        Assert.False(loaded.IsAcknowledgedFor(user));

        // Acknowledging the same user twice must leave one entry that carries the later timestamp.
        var acknowledged = loaded
            .Acknowledge(user, DateTimeOffset.UnixEpoch)
            .Acknowledge(user, DateTimeOffset.UnixEpoch.AddDays(1));
        await store.SaveAsync(acknowledged, CancellationToken.None);
        var reloaded = await store.LoadAsync(CancellationToken.None);

        Assert.True(reloaded.IsAcknowledgedFor(user));
        Assert.False(reloaded.IsAcknowledgedFor(other));
        // A null user id is never acknowledged.
        Assert.False(reloaded.IsAcknowledgedFor(null));
        Assert.Single(reloaded.Acknowledgements);
        Assert.Equal(DateTimeOffset.UnixEpoch.AddDays(1), reloaded.Acknowledgements[0].AcknowledgedAt);
    }

    [Fact]
    public void Acknowledgement_OlderRevisionsAndEmptyUsersDoNotCount()
    {
        var user = Guid.NewGuid();
        // One entry has revision 0 and the other belongs to Guid.Empty. Neither counts, and
        // Normalize drops both and returns the shared Default instance itself.
        var state = new VoiceSourceAcknowledgementSettingsState(
        [
            new VoiceSourceAcknowledgementEntry(user, 0, DateTimeOffset.UnixEpoch),
            new VoiceSourceAcknowledgementEntry(Guid.Empty, 1, DateTimeOffset.UnixEpoch),
        ]);

        Assert.False(state.IsAcknowledgedFor(user));
        Assert.Same(VoiceSourceAcknowledgementSettingsState.Default, state.Normalize());
    }

    [Fact]
    public async Task AcknowledgementStore_BrokenFileMeansNobodyAcknowledged()
    {
        var path = Path.Combine(_directory, "ack.json");
        Directory.CreateDirectory(_directory);
        // "acknowledgements" is a number where the model holds a list. Loading this yields the
        // Default instance, so nobody counts as acknowledged.
        await File.WriteAllTextAsync(path, "{\"acknowledgements\": 5}");

        var loaded = await new VoiceSourceAcknowledgementSettingsStore(path).LoadAsync(CancellationToken.None);

        Assert.Same(VoiceSourceAcknowledgementSettingsState.Default, loaded);
    }

    /// <summary>
    /// The special kind is matched case-insensitively and gets a fixed label. Any other kind shows
    /// the display name it was given.
    /// </summary>
    [Theory]
    [InlineData("livetoon", "🌻 himawari (livetoon)")]
    [InlineData("LIVETOON", "🌻 himawari (livetoon)")]
    [InlineData("mio", "Mio voice")]
    public void TtsKind_HimawariLabelFollowsTheKind(string kind, string expected)
    {
        // The second argument is the display name that the "mio" row expects back.
        var ttsKind = new DesktopVoiceTtsKind(kind, "Mio voice", true, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);

        Assert.Equal(expected, ttsKind.DisplayLabel);
    }
}
