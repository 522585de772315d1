/*
 * Tests the chat history store's workspace view and archiving, the settings file round trip, and
 * how the runtime maps published agent configuration options. Each store works on files inside a
 * per-test temporary folder. The folder is removed on dispose, after SQLite's pooled connections
 * are released.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Tests.Daemon;

public sealed class WorkspaceAndRuntimeTests : IDisposable
{
    /// <summary>
    /// A new folder per test-class instance keeps the databases of separate tests apart.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "daemon-workspace-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Pooled connections could otherwise hold the SQLite file while the folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    [Fact]
    public async Task WorkspaceSnapshot_SelectsTheRequestedChatOrTheNewestActiveOneAndLoadsItsMessages()
    {
        var store = new CharacterChatHistoryStore(Path.Combine(_directory, "chat.sqlite3"));
        // With no conversations, nothing is selected. The sidebar still lists one project, the
        // folder passed in.
        var empty = await store.LoadWorkspaceSnapshotAsync("alice", _directory, null, CancellationToken.None);
        Assert.Null(empty.SelectedConversation);
        Assert.Single(empty.SidebarProjects);

        var older = await store.CreateConversationAsync(_directory, "alice", CharacterConversationKind.ProjectChat, "older", "openai-codex", CancellationToken.None);
        await store.AddMessageAsync(older.Id, TranscriptRole.User, "hello", null, CancellationToken.None);
        // The pause gives the newer conversation a later timestamp, so "newest" is well defined
        // and not a tie.
        await Task.Delay(20);
        var newer = await store.CreateConversationAsync(_directory, "alice", CharacterConversationKind.InstantChat, "newer", "openai-codex", CancellationToken.None);
        // A conversation for another character in the same folder must not show up in alice's
        // lists.
        await store.CreateConversationAsync(_directory, "bob", CharacterConversationKind.ProjectChat, "other", "openai-codex", CancellationToken.None);

        var byDefault = await store.LoadWorkspaceSnapshotAsync("alice", _directory, null, CancellationToken.None);
        // With no id requested, the newest active conversation is selected. Here that is the
        // instant chat, even though the older chat has a message.
        Assert.Equal(newer.Id, byDefault.SelectedConversation.Id);
        // Project and instant chats are listed separately by kind.
        Assert.Equal([older.Id], byDefault.ProjectChats.Select(chat => chat.Id));
        Assert.Equal([newer.Id], byDefault.InstantChats.Select(chat => chat.Id));

        // An explicit id overrides the newest-first default and loads that conversation's
        // messages.
        var requested = await store.LoadWorkspaceSnapshotAsync("alice", _directory, older.Id, CancellationToken.None);
        Assert.Equal(older.Id, requested.SelectedConversation.Id);
        Assert.Equal(["hello"], requested.Messages.Select(message => message.Text));
    }

    [Fact]
    public async Task Archive_MovesAnActiveChatToArchivedAndRejectsAnotherCharactersChat()
    {
        var store = new CharacterChatHistoryStore(Path.Combine(_directory, "chat.sqlite3"));
        var conversation = await store.CreateConversationAsync(_directory, "alice", CharacterConversationKind.ProjectChat, "t", "openai-codex", CancellationToken.None);

        // Archiving on behalf of a character that does not own the conversation throws. The
        // conversation stays active for the calls below.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.ArchiveConversationAsync(conversation.Id, "bob", CancellationToken.None));
        var archived = await store.ArchiveConversationAsync(conversation.Id, "alice", CancellationToken.None);
        // Archiving twice does not throw, and the result stays archived.
        var again = await store.ArchiveConversationAsync(conversation.Id, "alice", CancellationToken.None);

        Assert.Equal(CharacterConversationLifecycleState.Archived, archived.LifecycleState);
        // Archiving also purges the conversation's images.
        Assert.True(archived.ImagesPurged);
        Assert.Equal(CharacterConversationLifecycleState.Archived, again.LifecycleState);
        // An archived conversation can still be opened by id, but only as a read-only archive, and
        // it is gone from the active project list.
        var snapshot = await store.LoadWorkspaceSnapshotAsync("alice", _directory, conversation.Id, CancellationToken.None);
        Assert.True(snapshot.IsReadOnlyArchive);
        Assert.Empty(snapshot.ProjectChats);
    }

    [Fact]
    public async Task SettingsStore_SavesSettingsThatLoadBackAsLoaded()
    {
        var store = new AgentSettingsStore(Path.Combine(_directory, "settings", "agent-settings.json"));
        // `with` copies the defaults for the folder and changes only the character and the
        // provider confirmation.
        var settings = AgentSettings.Default(_directory) with { SelectedCharacterId = "alice", RuntimeProviderConfirmed = true };

        await store.SaveAsync(settings, CancellationToken.None);
        // Loading reports its status alongside the settings, so a fresh load can be told apart
        // from fallback defaults.
        var loaded = await store.LoadWithStatusAsync(CancellationToken.None);

        Assert.Equal(AgentSettingsLoadStatus.Loaded, loaded.Status);
        Assert.Equal("alice", loaded.Settings.SelectedCharacterId);
        Assert.True(loaded.Settings.RuntimeProviderConfirmed);
    }

    [Fact]
    public void AcpConfiguration_MapsPublishedOptionsAndReportsDefaultsWhenNoneArePublished()
    {
        // Three entries are published: a select with one labelled and one unlabelled choice, a
        // boolean, and one entry with no id.
        using var document = JsonDocument.Parse(
            """
            [
              {"id":"model","name":"Model","type":"select","currentValue":"gpt","options":[{"value":"gpt","name":"GPT"},{"value":"claude"}]},
              {"id":"fast","name":"Fast","type":"boolean","currentValue":true},
              {"name":"no id"}
            ]
            """);
        var options = document.RootElement.EnumerateArray().ToArray();

        var snapshot = CopilotAgentRuntime.ResolveAcpConfiguration(options, "Copilot", LocalAgentDefaults.CopilotWorkModel);

        Assert.Equal(AgentConfigurationPublicationState.Available, snapshot.State);
        // The entry without an id is dropped. The other two keep their published order.
        Assert.Equal(["model", "fast"], snapshot.Options.Select(option => option.Id));
        Assert.Equal("gpt", snapshot.Options[0].ResolvedValue);
        // The choice without a name falls back to its value "claude" as its label.
        Assert.Equal(["GPT", "claude"], snapshot.Options[0].ResolvedChoices.Select(choice => choice.Label));
        Assert.True(snapshot.Options[1].ResolvedBooleanValue);

        // An empty list is reported as not published, yet the agent still counts as runnable on
        // its defaults.
        var none = CopilotAgentRuntime.ResolveAcpConfiguration([], "OpenCode", LocalAgentDefaults.OpenCodeWorkModel);
        Assert.Equal(AgentConfigurationPublicationState.NotPublished, none.State);
        Assert.True(none.IsRunnable);
    }
}
