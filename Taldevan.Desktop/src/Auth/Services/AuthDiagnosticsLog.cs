/*
 * Provides two auth diagnostics sinks and a helper that shortens messages for them. The file sink
 * appends timestamped lines to a single log path, creating the directory as needed. When the file
 * grows past a size limit, it moves the content to one backup file first. The null sink discards
 * everything. Write swallows every exception, so logging can never fail the caller.
 */
using Taldevan.Desktop.Features.Auth.Services;

namespace Taldevan.Desktop.Features.Auth.Services;

public sealed class FileAuthLog : IAuthLog
{
    /// <summary>
    /// This is 1 MiB, or 1,048,576 bytes.
    /// </summary>
    private const long MaxLogSizeBytes = 1024 * 1024;
    private readonly string _path;
    /// <summary>
    /// The lock covers directory creation, rotation and append together, so concurrent writers
    /// cannot rotate the file while another thread is appending to it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// The constructor is private, so Instance is the only file sink and all callers share one lock
    /// and one path.
    /// </summary>
    private FileAuthLog()
    {
        _path = DaldalixDesktopProduct.ResolveLocalAppDataPath("Logs", "auth.log");
    }

    public static FileAuthLog Instance { get; } = new();

    public void Write(string message)
    {
        try
        {
            lock (_gate)
            {
                var directory = Path.GetDirectoryName(_path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Rotation runs before the append, so the new line always starts the fresh file
                // once the limit is passed.
                RotateIfNeeded();
                var line = $"[{DateTimeOffset.Now:yyyy-MM-ddTHH:mm:sszzz}] {message}{Environment.NewLine}";
                File.AppendAllText(_path, line);
            }
        }
        catch
        {
            // Diagnostics must never make auth fail.
        }
    }

    private void RotateIfNeeded()
    {
        // A file of exactly 1,048,576 bytes is not rotated; only a larger one is.
        if (!File.Exists(_path) || new FileInfo(_path).Length <= MaxLogSizeBytes)
        {
            return;
        }

        // Only one backup is kept. Each rotation overwrites the previous ".1" file and then
        // deletes the live log.
        var rotated = _path + ".1";
        File.Copy(_path, rotated, overwrite: true);
        File.Delete(_path);
    }
}

public sealed class NullAuthLog : IAuthLog
{
    public static NullAuthLog Instance { get; } = new();

    public void Write(string message)
    {
    }
}

internal static class AuthLogMessage
{
    /// <summary>
    /// Null or whitespace input gives an empty string. Newlines become spaces so one message stays
    /// on one log line. For example, a 450-character text keeps its first 300 characters plus
    /// "...", 303 in total.
    /// </summary>
    public static string Summarize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var compact = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return compact.Length <= 300 ? compact : compact[..300] + "...";
    }
}
