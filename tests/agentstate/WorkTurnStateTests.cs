using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.WorkChat.ViewModels;

namespace Taldevan.Tests.Agent;

/// <summary>The responding flag and the worker-run history, through the work turn of WorkTurnTests.</summary>
public sealed partial class WorkTurnTests
{
    [Fact]
    public async Task CharacterTurnAndWorkerRelay_AreShownAsRespondingUntilTheyEnd()
    {
        // Counts snapshots that show the character responding. They are raised on the daemon's
        // threads, hence Interlocked.
        var responding = 0;
        _daemon.SnapshotChanged += snapshot =>
        {
            if (snapshot.IsCharacterResponding)
            {
                Interlocked.Increment(ref responding);
            }
        };
        await SendAsync("メモを残して");
        // Snapshots raised before SendAsync returned must already include responding ones.
        var duringTurn = Volatile.Read(ref responding);
        Assert.True(duringTurn > 0);

        await AnswerApprovalAsync(ApprovalDecision.Accept);
        await WaitForAsync(snapshot => !snapshot.IsCharacterResponding && snapshot.WorkChat.Workspace.Messages.Any(message => message.Text.Contains("work-note-1.md に書き込みました")));
        // More responding snapshots after the approval show that the worker relay is also shown as
        // responding.
        Assert.True(Volatile.Read(ref responding) > duringTurn);
    }

    [Fact]
    public async Task WorkerRun_IsStoredWithItsStatusAndDetail_ForTheWorkerPanelOfTheNextStart()
    {
        await SendAsync("メモを残して");
        await AnswerApprovalAsync(ApprovalDecision.Accept);
        await WaitForAsync(snapshot => !snapshot.IsCharacterResponding && snapshot.WorkChat.Workspace.Messages.Any(message => message.Text.Contains("work-note-1.md に書き込みました")));

        // A new store over the same file reads only what was persisted, as the next start would.
        var workspace = await new CharacterChatHistoryStore(Path.Combine(_root, "chat.sqlite3"))
            .LoadWorkspaceSnapshotAsync(_characterId, Workspace, null, CancellationToken.None);
        var rows = WorkChatViewModel.BuildWorkerPanelMessages(workspace, string.Empty).Select(row => row.Text).ToArray();
        // The run row is the route's title and the run's status, on separate lines.
        Assert.Contains("メモ" + Environment.NewLine + "完了", rows);
        Assert.Contains(rows, text => text.Contains("work-note-1.md に書き込みました"));
        // The stored run and the conversation share one worker thread, and the live snapshot
        // agrees.
        Assert.Equal(workspace.WorkerRuns.Single().WorkerThreadId, workspace.SelectedConversation!.WorkerThreadId);
        Assert.Equal(workspace.SelectedConversation.WorkerThreadId, _snapshot!.WorkChat.Workspace.SelectedConversation!.WorkerThreadId);
    }
}
