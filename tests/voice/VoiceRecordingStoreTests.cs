/*
 * Exercises the on-disk voice recording session store in a temporary root that is unique to each
 * test instance. Each test sets a random current user and then drives session creation, listing,
 * recording saves, edit checkpoints, crash recovery, expiry cleanup, request-id reuse and zip
 * packing through the store's public calls. The RecordAsync helper marks a sentence as recorded in
 * the session state and then writes the take bytes through the store. Tests that count recorded
 * sentences rely on both of those steps. Dispose removes the root so runs leave no sessions
 * behind.
 */
using System.IO.Compression;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;

namespace Taldevan.Tests.Voice;

public sealed class VoiceRecordingStoreTests : IDisposable
{
    /// <summary>
    /// Bytes written as every take by RecordAsync and by the out-of-range save test; these tests
    /// only check where the bytes land, not what they contain.
    /// </summary>
    private static readonly byte[] Take = [1, 2, 3, 4];
    /// <summary>
    /// The GUID suffix gives each instance its own root, and xUnit builds a new instance per test,
    /// so tests never see each other's sessions.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), $"voice-recordings-{Guid.NewGuid():N}");
    private readonly VoiceRecordingSessionStore _store;

    public VoiceRecordingStoreTests()
    {
        _store = new VoiceRecordingSessionStore(_root);
        // Sessions are stored per user (see Sessions_AreKeptPerUser), so a current user has to be
        // set before any create or list call.
        _store.SetCurrentUser(Guid.NewGuid());
    }

    public void Dispose()
    {
        // Directory.Delete throws on a missing path, so the check covers a root that was never
        // created.
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Session_IsCreatedFromTheCorpusAndListedUnlessOpen()
    {
        // The name has surrounding spaces and a bell control character; the assertion below
        // expects both the padding and the control character to be gone. The 10 is the target
        // sentence count.
        var session = await _store.CreateAsync("  声\u0007のテスト  ", "mio", 10, CancellationToken.None);
        await RecordAsync(session, 3);

        var summaries = await _store.LoadSummariesAsync(null, CancellationToken.None);

        Assert.Equal("声のテスト", session.Name);
        // The session's sentence numbers must be exactly the corpus selection for a target of 10,
        // in the same order.
        Assert.Equal(VoiceRecordingCorpus.GetSentences(10).Select(s => s.Number), session.Sentences.Select(s => s.Number));
        var summary = Assert.Single(summaries);
        // One take (sentence 3) against a target of 10 gives the expected tuple (id, 1, 10).
        Assert.Equal((session.SessionId, 1, 10), (summary.SessionId, summary.RecordedSentenceCount, summary.TargetSentenceCount));
        // Passing a session id excludes that session from the summaries, so the only session drops
        // out and the list is empty.
        Assert.Empty(await _store.LoadSummariesAsync(session.SessionId, CancellationToken.None));
    }

    [Fact]
    public async Task Sessions_AreKeptPerUser()
    {
        await _store.CreateAsync("a", "mio", 10, CancellationToken.None);

        // A new user id sees none of the previous user's sessions.
        _store.SetCurrentUser(Guid.NewGuid());

        Assert.Empty(await _store.LoadSummariesAsync(null, CancellationToken.None));
    }

    [Fact]
    public async Task SaveRecording_RefusesASentenceTheSessionDoesNotHave()
    {
        var session = await _store.CreateAsync("a", "mio", 10, CancellationToken.None);

        // The session only holds the corpus sentences for a target of 10, and 99 is not among
        // them, so the save is refused before anything is written.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(
            () => _store.SaveRecordingAsync(session, 99, Take, CancellationToken.None));
    }

    [Fact]
    public async Task EditCheckpoint_RollbackRestoresAndCommitKeepsTheEdits()
    {
        var session = await _store.CreateAsync("before", "mio", 10, CancellationToken.None);

        // Taking a checkpoint first is what lets the rollback below undo the metadata change.
        await _store.CreateEditSessionAsync(session.SessionId, CancellationToken.None);
        await _store.UpdateMetadataAsync(session, "edited", "mio", CancellationToken.None);
        await _store.RollbackEditCheckpointAsync(session.SessionId, CancellationToken.None);
        Assert.Equal("before", (await _store.LoadAsync(session.SessionId, CancellationToken.None))!.Name);

        await _store.CreateEditSessionAsync(session.SessionId, CancellationToken.None);
        await _store.UpdateMetadataAsync(session, "kept", "mio", CancellationToken.None);
        await _store.CommitEditCheckpointAsync(session.SessionId, CancellationToken.None);
        // After a commit the rollback has nothing to restore, so the committed name is the one
        // that loads.
        await _store.RollbackEditCheckpointAsync(session.SessionId, CancellationToken.None);
        Assert.Equal("kept", (await _store.LoadAsync(session.SessionId, CancellationToken.None))!.Name);
    }

    [Fact]
    public async Task Recovery_SettlesEachKindOfLeftoverCheckpoint()
    {
        // Three sessions are left in different states for recovery: an edit with an open
        // checkpoint, a checkpoint marked committed, and a checkpoint whose main directory is
        // gone.
        var uncommitted = await _store.CreateAsync("original", "mio", 10, CancellationToken.None);
        await _store.CreateEditSessionAsync(uncommitted.SessionId, CancellationToken.None);
        await _store.UpdateMetadataAsync(uncommitted, "crashed edit", "mio", CancellationToken.None);

        var committed = await _store.CreateAsync("committed", "mio", 10, CancellationToken.None);
        await _store.CreateEditSessionAsync(committed.SessionId, CancellationToken.None);
        await _store.UpdateMetadataAsync(committed, "committed edit", "mio", CancellationToken.None);
        // The checkpoint sits beside the session directory with the ".edit-checkpoint" suffix. An
        // empty ".committed" file inside it marks the edit as committed while the checkpoint is
        // still present.
        var committedCheckpoint = _store.GetSessionDirectory(committed.SessionId) + ".edit-checkpoint";
        await File.WriteAllTextAsync(Path.Combine(committedCheckpoint, ".committed"), string.Empty);

        var lost = await _store.CreateAsync("lost main", "mio", 10, CancellationToken.None);
        await _store.CreateEditSessionAsync(lost.SessionId, CancellationToken.None);
        // Removing the main directory leaves only the checkpoint, which recovery has to bring
        // back.
        Directory.Delete(_store.GetSessionDirectory(lost.SessionId), recursive: true);

        var result = await _store.RecoverInterruptedEditsAsync(CancellationToken.None);

        // Each of the three leftover kinds is expected to be counted exactly once.
        Assert.Equal(new VoiceRecordingRecoveryResult(1, 1, 1), result);
        Assert.Equal("original", (await _store.LoadAsync(uncommitted.SessionId, CancellationToken.None))!.Name);
        Assert.Equal("committed edit", (await _store.LoadAsync(committed.SessionId, CancellationToken.None))!.Name);
        Assert.Equal("lost main", (await _store.LoadAsync(lost.SessionId, CancellationToken.None))!.Name);
        // A committed checkpoint is discarded rather than restored, so the edit survives and the
        // checkpoint directory is removed.
        Assert.False(Directory.Exists(committedCheckpoint));
    }

    [Fact]
    public async Task ExpiredEmptySessions_AreDeletedExceptRecordedAndKeptOnes()
    {
        // Forty days back puts three sessions past the 30-day cutoff used below; "fresh" keeps the
        // time CreateAsync gave it.
        var old = DateTimeOffset.UtcNow.AddDays(-40);
        // A `with` copy replaces UpdatedAt and SaveAsync persists it, overriding the timestamp the
        // session was created with.
        var empty = await SaveAsync(await _store.CreateAsync("empty", "mio", 10, CancellationToken.None) with { UpdatedAt = old });
        var kept = await SaveAsync(await _store.CreateAsync("kept", "mio", 10, CancellationToken.None) with { UpdatedAt = old });
        var recorded = await RecordAsync(await _store.CreateAsync("recorded", "mio", 10, CancellationToken.None) with { UpdatedAt = old }, 1);
        await _store.CreateAsync("fresh", "mio", 10, CancellationToken.None);

        // The second argument exempts one session id. Of the three old sessions, "kept" is exempt
        // and "recorded" has a take, so only "empty" goes. That gives 1 deleted and 4 − 1 = 3
        // summaries left.
        var deleted = await _store.DeleteExpiredEmptySessionsAsync(DateTimeOffset.UtcNow.AddDays(-30), kept.SessionId);

        Assert.Equal(1, deleted);
        Assert.Null(await _store.LoadAsync(empty.SessionId, CancellationToken.None));
        Assert.NotNull(await _store.LoadAsync(recorded.SessionId, CancellationToken.None));
        Assert.Equal(3, (await _store.LoadSummariesAsync(null, CancellationToken.None)).Count);
    }

    [Fact]
    public async Task MioRequestId_IsReusedOnlyForTheSameContent()
    {
        var session = await _store.CreateAsync("a", "mio", 10, CancellationToken.None);

        // The request id is expected to stay the same for an identical version and content string
        // and to change when the content changes.
        var first = await _store.PrepareMioCreationRequestAsync(session.SessionId, "mio-creation-v1", "abc", CancellationToken.None);
        var again = await _store.PrepareMioCreationRequestAsync(session.SessionId, "mio-creation-v1", "abc", CancellationToken.None);
        var changed = await _store.PrepareMioCreationRequestAsync(session.SessionId, "mio-creation-v1", "xyz", CancellationToken.None);

        Assert.Equal(first, again);
        Assert.NotEqual(first, changed);
    }

    [Fact]
    public async Task ZipBuilder_PacksOnlyRecordedSentencesAsWavFiles()
    {
        var session = await _store.CreateAsync("a", "mio", 10, CancellationToken.None);
        // A session with no recorded sentence cannot be packed, so the builder throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => new VoiceRecordingZipBuilder().BuildAsync(session, _store, CancellationToken.None));
        session = await RecordAsync(session, 2);
        session = await RecordAsync(session, 7);

        var zipPath = await new VoiceRecordingZipBuilder().BuildAsync(session, _store, CancellationToken.None);
        try
        {
            using (var archive = ZipFile.OpenRead(zipPath))
                Assert.Equal(["sentence-02.wav", "sentence-07.wav"], archive.Entries.Select(entry => entry.Name));
            // The validator's error text is the assertion message, so a failure shows why the zip
            // was refused.
            Assert.True(VoicepacketZipContentValidator.TryValidate(zipPath, out var error), error);
        }
        finally
        {
            // The finally block removes the built zip even when an assertion above fails.
            File.Delete(zipPath);
        }
    }

    /// <summary>
    /// Each row gives sentenceReady, cancellationRequested, captureStarted, preservedCaptureSaved
    /// and hasRetryToken, then the expected outcome. Row 2 shows that cancellation wins over a
    /// saved capture. Rows 3 and 4 fail on an unready sentence or an unstarted capture. Row 5 fails
    /// when nothing was saved and there is no retry token, while row 1 starts with a token in that
    /// same position.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, false, true, "Started")]
    [InlineData(true, true, true, true, false, "Cancelled")]
    [InlineData(false, false, true, true, true, "Failed")]
    [InlineData(true, false, false, true, true, "Failed")]
    [InlineData(true, false, true, false, false, "Failed")]
    public void StartCoordinator_DecidesTheOutcome(
        bool sentenceReady,
        bool cancellationRequested,
        bool captureStarted,
        bool preservedCaptureSaved,
        bool hasRetryToken,
        string expected)
    {
        var outcome = VoiceRecordingStartCoordinator.DecideOutcome(
            sentenceReady,
            cancellationRequested,
            captureStarted,
            preservedCaptureSaved,
            hasRetryToken ? new object() : null);

        Assert.Equal(expected, outcome.ToString());
    }

    [Fact]
    public void FeatureLog_FillsPlaceholdersInOrder()
    {
        // Placeholders are filled left to right. A null argument prints as "null", and a
        // placeholder with no argument left stays as the literal "{}".
        Assert.Equal("a=1, b=null, c={}", FeatureLog.Format("a={}, b={}, c={}", [1, null]));
        Assert.Equal("plain {}", FeatureLog.Format("plain {}", []));
    }

    /// <summary>
    /// Persists a state the test built with `with` and hands it back so the call can be nested in
    /// an assignment.
    /// </summary>
    private async Task<VoiceRecordingSessionState> SaveAsync(VoiceRecordingSessionState session)
    {
        await _store.SaveAsync(session, CancellationToken.None);
        return session;
    }

    private async Task<VoiceRecordingSessionState> RecordAsync(VoiceRecordingSessionState session, int number)
    {
        // The file name follows the same two-digit "sentence-NN.wav" pattern the zip test expects,
        // inside the session's directory.
        var path = Path.Combine(_store.GetSessionDirectory(session.SessionId), $"sentence-{number:00}.wav");
        // Records are immutable, so this copy swaps only the matching sentence for one with a WAV
        // path and a 1000 ms duration. Callers must keep the returned state because the argument
        // is unchanged.
        var updated = session with
        {
            Sentences = session.Sentences
                .Select(sentence => sentence.Number == number ? sentence with { WavPath = path, DurationMs = 1000 } : sentence)
                .ToArray()
        };
        // The store receives the updated state, so the sentence already counts as recorded when
        // its bytes are written.
        await _store.SaveRecordingAsync(updated, number, Take, CancellationToken.None);
        return updated;
    }
}
