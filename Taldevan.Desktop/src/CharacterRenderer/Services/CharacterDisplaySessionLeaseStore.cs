/*
 * Keeps one JSON lease for the active display session at a fixed path, with all file access
 * serialized by one lock. Write replaces the file through a temporary file and a move. Read
 * returns the lease only when its schema version, GUID session id and start time pass validation.
 * Take does the same checks but deletes the file in every case. Clear only deletes. I/O and parse
 * failures are swallowed and become null or a no-op.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

/// <summary>
/// アクティブ表示のセッションIDだけを保存する単一のリースファイルです。
/// 閉じる操作ではリースをクリアしません（= Stop から呼ばれません）。
/// クリアは stopped が DB insert 済みと確定した地点
/// （AcknowledgeStoppedPersisted）または クラッシュ回復（TakeLeaseForCrash）
/// でのみ行われます。
/// </summary>
internal sealed class CharacterDisplaySessionLeaseStore
{
    private const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Serializes Write, Read, Take and Clear within this instance, so a Take cannot interleave
    /// with a half-finished Write.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _path;

    public CharacterDisplaySessionLeaseStore()
        : this(DaldalixDesktopProduct.ResolveLocalAppDataPath("Diagnostics", "active-character-display.json"))
    {
    }

    internal CharacterDisplaySessionLeaseStore(string path)
    {
        // Resolving once means the temporary file and the target always land in the same
        // directory, even if the working directory changes later.
        _path = Path.GetFullPath(path);
    }

    internal string PathForTesting => _path;

    internal void Write(string displaySessionId, DateTimeOffset startedAt, string? accountScope = null)
    {
        var lease = new CharacterDisplaySessionLease(CurrentSchemaVersion, displaySessionId, startedAt, accountScope);
        lock (_gate)
        {
            try
            {
                var directory = Path.GetDirectoryName(_path);
                // After GetFullPath this is empty only for a root path, and in that case nothing
                // is written.
                if (string.IsNullOrWhiteSpace(directory))
                {
                    return;
                }

                Directory.CreateDirectory(directory);
                // The temporary file sits beside the target so the move stays on one volume. A
                // fresh GUID per call avoids clashing with a leftover temporary file, which
                // CreateNew would refuse to reuse.
                var temporary = Path.Combine(directory, $".{Path.GetFileName(_path)}.{Guid.NewGuid():N}.tmp");
                try
                {
                    using (var stream = new FileStream(
                        temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                        4096, FileOptions.WriteThrough))
                    {
                        JsonSerializer.Serialize(stream, lease, JsonOptions);
                        // WriteThrough plus flushToDisk push the JSON to storage before the
                        // rename, so a crash after the move finds complete content rather than an
                        // empty file.
                        stream.Flush(flushToDisk: true);
                    }

                    // Overwriting move swaps the whole file at once, so Read sees either the old
                    // lease or the new one, never a partial write.
                    File.Move(temporary, _path, overwrite: true);
                }
                finally
                {
                    // After a successful move the temporary file is gone, so this only cleans up
                    // after a failed serialize or move.
                    if (File.Exists(temporary))
                    {
                        File.Delete(temporary);
                    }
                }
            }
            catch
            {
                // Leave the current display usable.
            }
        }
    }

    internal CharacterDisplaySessionLease? Read()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(_path))
                {
                    return null;
                }

                using var stream = File.OpenRead(_path);
                var lease = JsonSerializer.Deserialize<CharacterDisplaySessionLease>(stream, JsonOptions);
                // A file with another schema version, a session id that is not a GUID, or a
                // missing startedAt (default) is treated like an absent file and returns null.
                return lease?.SchemaVersion == CurrentSchemaVersion
                    && Guid.TryParse(lease.DisplaySessionId, out _)
                    && lease.StartedAt != default
                        ? lease
                        : null;
            }
            catch
            {
                return null;
            }
        }
    }

    internal CharacterDisplaySessionLease? Take()
    {
        lock (_gate)
        {
            CharacterDisplaySessionLease? lease = null;
            try
            {
                if (File.Exists(_path))
                {
                    using var stream = File.OpenRead(_path);
                    lease = JsonSerializer.Deserialize<CharacterDisplaySessionLease>(stream, JsonOptions);
                    // ファイルは finally で必ず消すが、不正な行は返さないようにしておく。
                    if (lease?.SchemaVersion != CurrentSchemaVersion
                        || !Guid.TryParse(lease.DisplaySessionId, out _)
                        || lease.StartedAt == default)
                    {
                        lease = null;
                    }
                }
            }
            catch
            {
                lease = null;
            }
            finally
            {
                // Deleting in finally also consumes an unreadable or invalid lease, so it is
                // reported at most once and never retried.
                TryDelete();
            }

            return lease;
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            TryDelete();
        }
    }

    /// <summary>
    /// Callers must already hold _gate. Take and Clear both call it from inside the lock.
    /// </summary>
    private void TryDelete()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch
        {
            // A later successful start overwrites the fixed path.
        }
    }
}
