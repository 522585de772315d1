/*
 * Drives one typed turn through a whole local agent daemon. A loopback backend streams a scripted
 * reply, and the history is kept in a SQLite file. The test checks the chat request's token and
 * body, the voice interrupt flag seen through the snapshot events, and that both messages are
 * persisted. `CreateDaemon` builds the daemon for the other daemon-turn tests as well. The
 * collection below keeps them from running at the same time.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Tests.Clients;
using Taldevan.Tests.Foundation;

namespace Taldevan.Tests.Desktop;

[Collection(DaemonTurnCollection.Name)]
public sealed class CharacterChatTurnTests
{
    /// <summary>
    /// A server-sent event stream: one delta whose text is the route JSON, then the done marker.
    /// The route is JSON encoded as a string inside the event's JSON, which is why the escapes are
    /// doubled.
    /// </summary>
    private const string StreamedReply =
        "data: {\"type\":\"delta\",\"delta\":\"{\\\"spokenText\\\":\\\"こんにちは、元気です。\\\",\\\"shouldStartWork\\\":false}\"}\n\n" +
        "data: [DONE]\n\n";

    [Fact]
    public async Task TypedMessage_IsAnsweredByTheBackendAndBothAreKeptInTheHistory()
    {
        using var backend = new LocalBackend(200, StreamedReply, "text/event-stream");
        using var directory = new TemporaryDirectory();
        var history = new CharacterChatHistoryStore(Path.Combine(directory.Path, "history.db"));
        await using var daemon = CreateDaemon(backend, directory, history);
        AgentSnapshot? last = null;
        var interruptOffered = false;
        // `last` keeps the final snapshot. `|=` keeps `interruptOffered` true once any snapshot
        // during the turn offered the interrupt.
        daemon.SnapshotChanged += snapshot =>
        {
            last = snapshot;
            interruptOffered |= snapshot.IsVoiceInterruptAvailable;
        };
        await daemon.StartUserSessionAsync(CancellationToken.None);

        await daemon.SendTextInstructionAsync("元気？", CancellationToken.None);

        // `Single` also checks that exactly one streaming chat request was made for the turn.
        var chat = backend.Requests.Single(request => request.Path == "/api/llm/chat/completions/stream");
        Assert.Equal("Bearer token-1", chat.Authorization);
        // While the turn ran, voice input could talk over it; afterwards it cannot.
        Assert.True(interruptOffered);
        Assert.False(last!.IsVoiceInterruptAvailable);
        Assert.Contains("元気？", System.Text.RegularExpressions.Regex.Unescape(chat.Body));
        // A second store on the same file shows that both messages were written to disk and not
        // only held in memory.
        var reopened = new CharacterChatHistoryStore(Path.Combine(directory.Path, "history.db"));
        var chatHistory = await reopened.LoadNormalChatAsync(last!.SelectedCharacterId, CancellationToken.None);
        Assert.Equal(["元気？", "こんにちは、元気です。"], chatHistory.DisplayMessages.Select(message => message.Text));
    }

    /// <summary>
    /// Optional services fall back to their "unavailable" versions, so only the tests that need
    /// audio or a renderer pass their own. The token provider always returns "token-1", which is
    /// the bearer value the chat test expects.
    /// </summary>
    internal static LocalAgentDaemon CreateDaemon(
        LocalBackend backend,
        TemporaryDirectory directory,
        CharacterChatHistoryStore history,
        CharacterRendererSession? renderer = null,
        IDesktopSpeechPlaybackService? playback = null,
        IDesktopAudioDeviceService? audioDevices = null,
        IDesktopVoiceCaptureService? capture = null,
        MicrophoneCaptureCoordinator? microphone = null)
        => new(
            renderer ?? new CharacterRendererSession(),
            settingsStore: new AgentSettingsStore(Path.Combine(directory.Path, "agent-settings.json")),
            characterLibraryStore: new CharacterLibraryStore(Path.Combine(directory.Path, "characters")),
            speechClient: new SpeechClient(new HttpClient(), backend.BaseUri),
            chatHistoryStore: history,
            voiceDebugStore: new VoiceDebugStore(Path.Combine(directory.Path, "voice-debug")),
            audioDeviceService: audioDevices ?? new UnavailableDesktopAudioDeviceService(),
            voiceCaptureService: capture ?? new UnavailableDesktopVoiceCaptureService(),
            speechPlaybackService: playback ?? new UnavailableDesktopSpeechPlaybackService(),
            llmChatClient: new DesktopLlmChatClient(backend.BaseUri),
            backendAccessTokenProvider: _ => Task.FromResult<string?>("token-1"),
            microphoneCaptureCoordinator: microphone);
}

/// <summary>
/// The daemon turns run one at a time and apart from the parallel tests: each starts a whole agent
/// with its own loopback backend.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DaemonTurnCollection
{
    /// <summary>
    /// The `Collection` attributes on the daemon-turn test classes refer to this name.
    /// </summary>
    public const string Name = "daemon turns";
}
