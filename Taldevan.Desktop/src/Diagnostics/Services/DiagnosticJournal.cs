/*
 * Keeps a local, crash-surviving record of each app run: a JSON run marker whose state moves from
 * starting to ready to an exit state, and an append-only JSON-lines journal of messages and
 * exceptions rotated across three files. StartRun reads the previous marker before writing its own
 * and logs a previous_abnormal_exit entry when that marker did not end in a clean or expected
 * exit. State changes do nothing until StartRun has set the current run, and entries written
 * before it carry no run fields. Crash reporting reads fatal and abnormal-exit entries back, while
 * a separate ID list records which were already queued so they are not returned again. All file
 * access runs under one per-instance lock, and failures are swallowed into empty or fallback
 * results.
 */
using System.Text.Json;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

internal sealed class DiagnosticJournal
{
    /// <summary>
    /// 2 MiB. The size is checked before each append, so the active file can exceed this by the one
    /// entry that crosses the limit.
    /// </summary>
    private const long MaxJournalFileSizeBytes = 2L * 1024L * 1024L;
    /// <summary>
    /// Counts the active journal plus numbered backups: diagnostics.jsonl, .1 and .2, with the
    /// oldest overwritten on rotation.
    /// </summary>
    private const int RetainedJournalFileCount = 3;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, shared by the marker, the
    /// entries and the queued ID list.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Serializes file access between threads using this instance.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _directory;
    private readonly string _journalPath;
    private readonly string _runMarkerPath;
    private readonly string _queuedCrashEventIdsPath;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Null until StartRun succeeds; as a record it is replaced with a new copy on each state
    /// change, not mutated.
    /// </summary>
    private DiagnosticRunMarker? _currentRun;

    public DiagnosticJournal()
        : this(DaldalixDesktopProduct.ResolveLocalAppDataPath("Diagnostics"))
    {
    }

    internal DiagnosticJournal(string directory, Func<DateTimeOffset>? clock = null)
    {
        // Resolves a relative directory against the working directory at construction, so later
        // changes to it have no effect.
        _directory = Path.GetFullPath(directory);
        _journalPath = Path.Combine(_directory, "diagnostics.jsonl");
        _runMarkerPath = Path.Combine(_directory, "current-run.json");
        _queuedCrashEventIdsPath = Path.Combine(_directory, "queued-crash-event-ids.json");
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    internal string DirectoryPath => _directory;

    internal string JournalPath => _journalPath;

    internal string RunMarkerPath => _runMarkerPath;

    internal string? CurrentRunId => _currentRun?.RunId;

    internal IReadOnlyList<DiagnosticJournalEntry> ReadPendingCrashEntries(int maximumCount = 20)
    {
        // A non-positive limit returns empty without taking the lock or touching disk.
        if (maximumCount <= 0) return [];
        lock (_gate)
        {
            try
            {
                // Read once up front so entries already handed to crash queuing are skipped by
                // event id.
                var queued = ReadQueuedCrashEventIds().ToHashSet(StringComparer.Ordinal);
                var entries = new List<DiagnosticJournalEntry>();
                foreach (var journalPath in EnumerateJournalPaths())
                {
                    if (!File.Exists(journalPath)) continue;
                    foreach (var line in File.ReadLines(journalPath))
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        try
                        {
                            var entry = JsonSerializer.Deserialize<DiagnosticJournalEntry>(line, JsonOptions);
                            // Keeps only unqueued fatal entries and previous_abnormal_exit
                            // warnings; a malformed line is skipped instead of aborting the scan.
                            if (entry is null || queued.Contains(entry.EventId)
                                || (!entry.IsFatal
                                    && !string.Equals(entry.Kind, "previous_abnormal_exit", StringComparison.Ordinal)))
                            {
                                continue;
                            }
                            entries.Add(entry);
                        }
                        catch (JsonException)
                        {
                            continue;
                        }
                    }
                }
                // Oldest first, capped: with 30 matches and the default limit, the 20 earliest
                // timestamps are returned.
                return entries.OrderBy(static entry => entry.Timestamp)
                    .Take(maximumCount)
                    .ToArray();
            }
            catch
            {
                // Any I/O or ID-file parse error yields an empty list, which looks the same as
                // having nothing pending.
                return [];
            }
        }
    }

    internal DiagnosticJournalEntry? FindCrashEntry(string? eventId)
    {
        if (string.IsNullOrWhiteSpace(eventId)) return null;
        lock (_gate)
        {
            try
            {
                foreach (var journalPath in EnumerateJournalPaths())
                {
                    if (!File.Exists(journalPath)) continue;
                    foreach (var line in File.ReadLines(journalPath))
                    {
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        try
                        {
                            var entry = JsonSerializer.Deserialize<DiagnosticJournalEntry>(line, JsonOptions);
                            // Only fatal entries match, so an abnormal-exit id returned by
                            // ReadPendingCrashEntries gives null here; the first match wins,
                            // active file first.
                            if (entry is not null
                                && string.Equals(entry.EventId, eventId, StringComparison.Ordinal)
                                && entry.IsFatal)
                            {
                                return entry;
                            }
                        }
                        catch (JsonException)
                        {
                            continue;
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }

    internal void MarkCrashEntryQueued(string? eventId)
    {
        if (string.IsNullOrWhiteSpace(eventId)) return;
        lock (_gate)
        {
            try
            {
                EnsureDirectory();
                var queued = ReadQueuedCrashEventIds();
                // Removing then re-adding moves a repeated id to the end, so the list has no
                // duplicates and is ordered by most recent marking.
                queued.RemoveAll(id => string.Equals(id, eventId, StringComparison.Ordinal));
                queued.Add(eventId);
                // Keeps the newest 512 ids: at 515 the first three are dropped, and an entry whose
                // id was dropped becomes pending again while it is still in a journal file.
                if (queued.Count > 512) queued.RemoveRange(0, queued.Count - 512);
                WriteQueuedCrashEventIds(queued);
            }
            catch
            {
            }
        }
    }

    public DiagnosticRunStartResult StartRun()
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_directory);
                // Must happen before the new marker overwrites it, since the old marker is the
                // only record of how the last run ended. A malformed marker throws here and the
                // whole start becomes Unavailable with no current run.
                var previous = ReadRunMarker();
                // Starting, ready, fatal_exit, an unknown or a null state all count as unexpected.
                var previousTerminatedUnexpectedly = previous is not null
                    && !DiagnosticRunStates.IsExpectedTermination(previous.State);
                // Written before the warning entry so that entry carries the new run's id, with
                // the old id as previousRunId.
                _currentRun = CreateRunMarker(DiagnosticRunStates.Starting, "program_main");
                WriteRunMarker(_currentRun);
                if (previousTerminatedUnexpectedly)
                {
                    WriteEntry(
                        "previous_abnormal_exit",
                        "warning",
                        "startup",
                        "The previous Daldalix Desktop run did not record a clean exit.",
                        exception: null,
                        fatal: false,
                        previousRunId: previous!.RunId);
                }
                return new DiagnosticRunStartResult(previousTerminatedUnexpectedly, previous);
            }
            catch
            {
                // If only the warning entry failed, the new marker is already written and
                // _currentRun set, yet Unavailable is still returned.
                return DiagnosticRunStartResult.Unavailable;
            }
        }
    }

    public void MarkReady(string stage = "app_ready") => UpdateRunState(DiagnosticRunStates.Ready, stage);

    public void MarkCleanExit() => UpdateRunState(DiagnosticRunStates.CleanExit, "application_exit");

    public void MarkExpectedExit(string stage) => UpdateRunState(DiagnosticRunStates.ExpectedExit, stage);

    public void MarkFatalExit(string stage) => UpdateRunState(DiagnosticRunStates.FatalExit, stage);

    /// <summary>
    /// Deletes the journals, queued ID list and leftover temp files but keeps the run marker, so
    /// the current run's state still reaches the next start.
    /// </summary>
    internal bool ClearRetainedRecords()
    {
        lock (_gate)
        {
            try
            {
                foreach (var path in EnumerateJournalPaths())
                {
                    if (File.Exists(path)) File.Delete(path);
                }
                if (File.Exists(_queuedCrashEventIdsPath)) File.Delete(_queuedCrashEventIdsPath);
                if (Directory.Exists(_directory))
                {
                    // Matches the dot-prefixed temp names created by WriteRunMarker and
                    // WriteQueuedCrashEventIds.
                    foreach (var path in Directory.EnumerateFiles(_directory, ".*.tmp"))
                    {
                        File.Delete(path);
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public void WriteMessage(string kind, string severity, string source, string? message = null)
    {
        lock (_gate)
        {
            try
            {
                EnsureDirectory();
                WriteEntry(kind, severity, source, message, exception: null, fatal: false, previousRunId: null);
            }
            catch
            {
            }
        }
    }

    public DiagnosticJournalEntry? CaptureException(string source, Exception? exception, bool fatal = false)
    {
        // A null exception logs nothing and returns null.
        if (exception is null) return null;
        lock (_gate)
        {
            try
            {
                EnsureDirectory();
                // Fatal captures become fatal_exception entries that ReadPendingCrashEntries picks
                // up; handled ones are warnings it ignores.
                return WriteEntry(
                    fatal ? "fatal_exception" : "handled_exception",
                    fatal ? "error" : "warning",
                    source,
                    exception.Message,
                    exception,
                    fatal,
                    previousRunId: null);
            }
            catch
            {
                return null;
            }
        }
    }

    private void UpdateRunState(string state, string stage)
    {
        lock (_gate)
        {
            try
            {
                // Before StartRun, or when it failed before creating a marker, state updates are
                // dropped silently.
                if (_currentRun is null) return;
                _currentRun = _currentRun with
                {
                    State = state,
                    Stage = DiagnosticRedactor.Redact(stage, 128) ?? string.Empty,
                    UpdatedAt = _clock(),
                };
                WriteRunMarker(_currentRun);
            }
            catch
            {
            }
        }
    }

    private DiagnosticRunMarker CreateRunMarker(string state, string stage)
    {
        var version = DesktopApplicationVersionResolver.Resolve(Assembly.GetEntryAssembly()
            ?? typeof(DiagnosticJournal).Assembly);
        var now = _clock();
        return new DiagnosticRunMarker(
            Guid.CreateVersion7().ToString("D"),
            now,
            now,
            state,
            stage,
            version,
            ResolveOs(),
            RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
            RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
    }

    private DiagnosticRunMarker? ReadRunMarker()
    {
        if (!File.Exists(_runMarkerPath)) return null;
        using var stream = File.OpenRead(_runMarkerPath);
        return JsonSerializer.Deserialize<DiagnosticRunMarker>(stream, JsonOptions);
    }

    private void WriteRunMarker(DiagnosticRunMarker marker)
    {
        EnsureDirectory();
        // Content is written to a unique temp file in the same directory and renamed over the
        // marker only after a full flush, rather than rewriting the marker in place.
        var temporaryPath = Path.Combine(_directory, $".{Path.GetFileName(_runMarkerPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew throws if the temp name somehow exists instead of overwriting another
            // writer's file.
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, marker, JsonOptions);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, _runMarkerPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this removes it only when
            // serialization or the move failed.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private DiagnosticJournalEntry WriteEntry(
        string kind,
        string severity,
        string source,
        string? message,
        Exception? exception,
        bool fatal,
        string? previousRunId)
    {
        // Rotation happens before writing, so once the limit is reached the new entry starts a
        // fresh active file.
        RotateJournalIfNeeded();
        // One snapshot of the run so every run field comes from the same marker; before StartRun
        // they are all null.
        var run = _currentRun;
        var stackTrace = DiagnosticStackSanitizer.Create(kind, exception);
        var entry = new DiagnosticJournalEntry(
            Guid.CreateVersion7().ToString("D"),
            _clock(),
            DiagnosticRedactor.Redact(kind, 96) ?? string.Empty,
            DiagnosticRedactor.Redact(severity, 32) ?? string.Empty,
            DiagnosticRedactor.Redact(source, 128) ?? string.Empty,
            run?.RunId,
            previousRunId,
            run?.Version,
            run?.Os,
            run?.ProcessArchitecture,
            run?.HostArchitecture,
            run?.Stage,
            fatal,
            exception?.GetType().FullName,
            DiagnosticRedactor.Redact(message, 512),
            DiagnosticRedactor.Redact(exception?.ToString(), 8192),
            stackTrace.Frames,
            stackTrace.Fingerprint,
            DesktopTelemetryRuntimeState.ActiveScreen,
            DesktopTelemetryRuntimeState.DisplaySessionActive,
            DesktopTelemetryRuntimeState.AccountScope);
        // Opened per entry and closed after, so no handle is held between writes; write-through
        // plus flushToDisk puts each line on disk before returning.
        using var stream = new FileStream(
            _journalPath,
            FileMode.Append,
            FileAccess.Write,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.WriteThrough);
        JsonSerializer.Serialize(stream, entry, JsonOptions);
        // The newline ends each JSON-lines record, which the readers parse line by line.
        stream.WriteByte((byte)'\n');
        stream.Flush(flushToDisk: true);
        return entry;
    }

    private void RotateJournalIfNeeded()
    {
        if (!File.Exists(_journalPath)) return;
        var length = new FileInfo(_journalPath).Length;
        if (length < MaxJournalFileSizeBytes) return;

        // Shifts from oldest to newest: .1 moves to .2, overwriting the oldest, then the active
        // file moves to .1, and the next append creates a new active file.
        for (var index = RetainedJournalFileCount - 1; index >= 1; index--)
        {
            var source = index == 1 ? _journalPath : $"{_journalPath}.{index - 1}";
            var target = $"{_journalPath}.{index}";
            if (File.Exists(source)) File.Move(source, target, overwrite: true);
        }
    }

    private void EnsureDirectory()
    {
        if (!Directory.Exists(_directory)) Directory.CreateDirectory(_directory);
    }

    private IEnumerable<string> EnumerateJournalPaths()
    {
        yield return _journalPath;
        for (var index = 1; index < RetainedJournalFileCount; index++)
        {
            yield return $"{_journalPath}.{index}";
        }
    }

    private List<string> ReadQueuedCrashEventIds()
    {
        if (!File.Exists(_queuedCrashEventIdsPath)) return [];
        using var stream = File.OpenRead(_queuedCrashEventIdsPath);
        // Blank ids and duplicates are dropped and a JSON null reads as empty, but malformed JSON
        // throws, which empties ReadPendingCrashEntries' result and makes MarkCrashEntryQueued
        // fail silently.
        var identifiers = JsonSerializer.Deserialize<List<string>>(stream, JsonOptions);
        return identifiers?
            .Where(static id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToList()
            ?? [];
    }

    private void WriteQueuedCrashEventIds(IReadOnlyList<string> queuedIds)
    {
        // Same temp-then-move pattern as WriteRunMarker; the caller must have created the
        // directory first.
        var temporaryPath = Path.Combine(_directory, $".{Path.GetFileName(_queuedCrashEventIdsPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, queuedIds, JsonOptions);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, _queuedCrashEventIdsPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private static string ResolveOs()
    {
        if (OperatingSystem.IsWindows()) return "windows";
        if (OperatingSystem.IsMacOS()) return "macos";
        if (OperatingSystem.IsLinux()) return "linux";
        return "unknown";
    }
}
