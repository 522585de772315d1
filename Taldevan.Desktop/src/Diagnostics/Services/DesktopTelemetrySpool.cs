/*
 * Queues telemetry envelopes that could not be sent yet, one JSON file each in a single outbox
 * folder shared by every account. EnqueueAsync stamps a new envelope and writes it, unless there
 * is no account scope or the folder is full. ReadAll returns one account's envelopes oldest first,
 * ReplaceAsync rewrites one in place, and Remove deletes one. Every file is named by its entry id,
 * so these calls all find the same file for the same envelope.
 */
using System.IO;
using System.Text.Json;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// The local outbox for telemetry that could not be sent yet: one JSON file per envelope, written
/// under the signed-in account's scope. Nothing is written without an account scope or past the
/// store's cap.
/// </summary>
internal sealed class DesktopTelemetrySpool
{
    /// <summary>
    /// The cap counts files of every account, not only the current one.
    /// </summary>
    internal const int MaximumEntries = 200;
    /// <summary>
    /// Writing and reading use the same Web options (camelCase names, case-insensitive reads), so
    /// an envelope survives the round trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _directory;
    private readonly Func<DateTimeOffset> _clock;

    public DesktopTelemetrySpool()
        : this(DaldalixDesktopProduct.ResolveLocalAppDataPath("Telemetry", "outbox"))
    {
    }

    /// <summary>
    /// The clock defaults to UtcNow; a supplied clock fixes CreatedAt and NextAttemptAt.
    /// </summary>
    internal DesktopTelemetrySpool(string directory, Func<DateTimeOffset>? clock = null)
    {
        // Made absolute once, so every later Combine yields a full path.
        _directory = Path.GetFullPath(directory);
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    internal async Task<DesktopTelemetryEnvelope> EnqueueAsync<TPayload>(
        DesktopTelemetryKind kind,
        Guid batchId,
        TPayload payload,
        CancellationToken cancellationToken)
    {
        // One reading serves as both CreatedAt and NextAttemptAt, so a fresh envelope is due at
        // once.
        var now = _clock();
        // The version-7 Guid becomes the entry id, and so the file name.
        var envelope = new DesktopTelemetryEnvelope(
            Guid.CreateVersion7(),
            kind,
            batchId,
            now,
            AttemptCount: 0,
            NextAttemptAt: now,
            JsonSerializer.Serialize(payload, JsonOptions),
            DesktopTelemetryIdentityContext.Current.RunId,
            DesktopTelemetryRuntimeState.AccountScope);
        // Without a scope the envelope is still returned, marked SkippedNoAccountScope, but
        // nothing is written.
        if (string.IsNullOrWhiteSpace(envelope.AccountScope))
        {
            return envelope with { PersistenceDisposition = DesktopTelemetryPersistenceDisposition.SkippedNoAccountScope };
        }

        Directory.CreateDirectory(_directory);
        // Take stops the scan at 200 files, so a huge folder is never fully listed; with 200
        // present the new envelope is skipped, not written.
        if (Directory.EnumerateFiles(_directory, "*.json").Take(MaximumEntries).Count() >= MaximumEntries)
        {
            return envelope with { PersistenceDisposition = DesktopTelemetryPersistenceDisposition.SkippedStoreFull };
        }

        await WriteAsync(envelope, cancellationToken).ConfigureAwait(false);
        return envelope with { PersistenceDisposition = DesktopTelemetryPersistenceDisposition.Persisted };
    }

    /// <summary>
    /// The envelopes of one account, oldest first; damaged files are dropped.
    /// </summary>
    internal IReadOnlyList<DesktopTelemetryEnvelope> ReadAll(string accountScope)
    {
        if (!Directory.Exists(_directory))
        {
            return [];
        }

        var envelopes = new List<DesktopTelemetryEnvelope>();
        // Files belonging to other accounts are parsed but left in place.
        foreach (var path in Directory.EnumerateFiles(_directory, "*.json"))
        {
            try
            {
                var envelope = JsonSerializer.Deserialize<DesktopTelemetryEnvelope>(File.ReadAllText(path), JsonOptions);
                // A file holding JSON null is deleted, the same as unparseable JSON.
                if (envelope is null)
                {
                    File.Delete(path);
                    continue;
                }

                if (string.Equals(envelope.AccountScope, accountScope, StringComparison.Ordinal))
                {
                    // Anything read back from disk is marked Persisted.
                    envelopes.Add(envelope with { PersistenceDisposition = DesktopTelemetryPersistenceDisposition.Persisted });
                }
            }
            catch (JsonException)
            {
                File.Delete(path);
            }
            catch (IOException)
            {
                // A file still being written is read on the next pass.
            }
        }

        return envelopes.OrderBy(envelope => envelope.CreatedAt).ToArray();
    }

    /// <summary>
    /// The file name comes from EntryId and the move overwrites, so this replaces the stored copy
    /// of that entry.
    /// </summary>
    internal Task ReplaceAsync(DesktopTelemetryEnvelope envelope, CancellationToken cancellationToken)
        => WriteAsync(envelope, cancellationToken);

    internal void Remove(Guid entryId)
    {
        // "N" gives 32 hex digits without hyphens, matching the name WriteAsync uses.
        var path = Path.Combine(_directory, $"{entryId:N}.json");
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// The number of envelopes waiting on this device, whatever their account.
    /// </summary>
    internal int CountQueued()
        => Directory.Exists(_directory) ? Directory.EnumerateFiles(_directory, "*.json").Count() : 0;

    /// <summary>
    /// Deletes every queued envelope; an I/O failure is thrown to the caller.
    /// </summary>
    internal void Clear()
    {
        if (!Directory.Exists(_directory))
        {
            return;
        }

        foreach (var path in Directory.EnumerateFiles(_directory, "*.json"))
        {
            File.Delete(path);
        }
    }

    private async Task WriteAsync(DesktopTelemetryEnvelope envelope, CancellationToken cancellationToken)
    {
        var path = Path.Combine(_directory, $"{envelope.EntryId:N}.json");
        // The temporary name ends in .tmp, so the "*.json" scans never pick up a half-written
        // file.
        var temporaryPath = path + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, envelope, JsonOptions, cancellationToken).ConfigureAwait(false);
            }

            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // Clears a temporary file left by failed or cancelled serialization; after a
            // successful move it no longer exists.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
