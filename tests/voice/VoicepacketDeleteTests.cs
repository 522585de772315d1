/*
 * Runs an end-to-end delete of the user's own voicepacket from the home view model against a local
 * HTTP backend. The backend serves a one-item list on the list path and empty arrays everywhere
 * else. The test tracks PropertyChanged and CanExecuteChanged the way bindings would. A value that
 * changes without raising its notification would leave the tracked copy stale and fail the test.
 * Opening the dialog on the card must publish the name and enable deletion, and deleting must send
 * a DELETE for that id and close the dialog.
 */
using System.Text;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Tests.Clients;
using Taldevan.Tests.Foundation;
using Taldevan.Tests.VoiceMarket;

namespace Taldevan.Tests.Voice;

public sealed class VoicepacketDeleteTests
{
    [Fact]
    public async Task The_delete_dialog_names_the_voicepacket_and_its_button_deletes_it()
    {
        var auth = new VoicepacketRecordingTests.Auth();
        // userId is the fake auth's current user, so the voicepacket belongs to the signed-in user
        // and can appear under Mine.
        var voicepacket = $$"""[{"id":"5b0e7a52-6a43-4c1e-9a51-0c3f000000aa","userId":"{{auth.CurrentUserId}}","scope":"PRIVATE","name":"わたしの声","ttsKind":"mio","voicepacketSizeBytes":0,"embeddingShape":"","dtype":"","skippedFiles":"","createdAt":"2026-01-01T00:00:00+00:00","updatedAt":"2026-01-01T00:00:00+00:00"}]""";
        // Only the list path returns the voicepacket. Every other path gets an empty array with
        // status 200.
        using var backend = new LocalBackend(path => (200, Encoding.UTF8.GetBytes(path == "/api/voice/voicepackets" ? voicepacket : "[]"), "application/json"));
        using var directory = new TemporaryDirectory();
        // The recording check inside the creation view model reads the backend from the environment, as at a start.
        Environment.SetEnvironmentVariable("DALDALIX_DESKTOP_BACKEND_URL", backend.BaseUri.ToString());
        using var home = new VoicepacketsHomeViewModel(
            new DesktopVoicepacketClient(backend.BaseUri), auth, new VoicepacketRecordingTests.Inline(),
            new VoicepacketRecordingTests.Notifications(), null!, CancellationToken.None,
            recordingSessionStore: new VoiceRecordingSessionStore(Path.Combine(directory.Path, "sessions")));
        // The list has to be loaded before switching to Mine, so the card exists when the dialog
        // is opened.
        await home.RefreshVoicepacketsCommand.ExecuteAsync(null);
        home.Scope = VoicepacketCatalogScope.Mine;
        // What the dialog shows, as its bindings see it: read again only when raised.
        var shownName = home.VoicepacketDeleteTargetName;
        // Initial values are read once. After this point they change only through the handlers
        // below.
        var deleteEnabled = home.DeleteVoicepacketCommand.CanExecute(null);
        // Other property names keep the previous value, so only the raised name notification can
        // update shownName.
        home.PropertyChanged += (_, e) => shownName = e.PropertyName == nameof(home.VoicepacketDeleteTargetName) ? home.VoicepacketDeleteTargetName : shownName;
        home.DeleteVoicepacketCommand.CanExecuteChanged += (_, _) => deleteEnabled = home.DeleteVoicepacketCommand.CanExecute(null);

        // Single throws unless exactly one card has that name, which also confirms the refresh and
        // scope change worked.
        home.OpenVoicepacketDeleteCommand.Execute(home.VoicepacketCards.Single(card => card.Name == "わたしの声"));

        Assert.Equal(("わたしの声", true), (shownName, deleteEnabled));
        await home.DeleteVoicepacketCommand.ExecuteAsync(null);
        Assert.Contains(backend.Requests, request => (request.Method, request.Path) == ("DELETE", "/api/voice/voicepackets/5b0e7a52-6a43-4c1e-9a51-0c3f000000aa"));
        // A successful delete is expected to close the confirmation dialog.
        Assert.False(home.IsVoicepacketDeleteConfirmOpen);
    }
}
