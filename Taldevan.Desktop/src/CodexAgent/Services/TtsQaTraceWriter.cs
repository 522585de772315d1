/*
 * Appends one JSON line per speech-segment trace event to a file, optionally saving that segment's
 * WAV audio beside it. Write stores the audio first and puts its path into a copy of the event,
 * then serializes the event and appends it under a lock, so concurrent calls on one instance add
 * whole lines.
 */
using System.Text.Json;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record TtsSpeechSegmentTraceEvent(
    DateTimeOffset At,
    string Event,
    int Index,
    int Count,
    string Text,
    int? WavDurationMs = null,
    int? WavBytes = null,
    double? ElapsedMs = null,
    double? StartDelayMs = null,
    double? TailDelayMs = null,
    string? Error = null,
    string? WavPath = null);

public sealed class TtsQaTraceWriter
{
    /// <summary>
    /// Web defaults give camelCase property names in each JSON line.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public const string TracePathEnvironmentVariable = "TALDEVAN_TTS_QA_TRACE_PATH";

    private readonly string _path;
    private readonly string _directory;
    private readonly object _gate = new();

    public TtsQaTraceWriter(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Trace path is required.", nameof(path));

        _path = path;
        // Falls back to the current directory when the full path has no parent, such as a root;
        // creating the directory here lets later writes assume it exists.
        _directory = Path.GetDirectoryName(Path.GetFullPath(path)) ?? Directory.GetCurrentDirectory();
        Directory.CreateDirectory(_directory);
    }

    public static TtsQaTraceWriter? TryCreateFromEnvironment()
    {
        var path = Environment.GetEnvironmentVariable(TracePathEnvironmentVariable);
        // A missing or whitespace-only variable yields null, meaning tracing is off.
        return string.IsNullOrWhiteSpace(path) ? null : new TtsQaTraceWriter(path.Trim());
    }

    public void Write(TtsSpeechSegmentTraceEvent traceEvent, byte[]? wavBytes = null)
    {
        if (wavBytes is not null)
        {
            // For Index 3 and Event "played" this gives "segment-03-played.wav"; writing the same
            // index and event again overwrites that file.
            var fileName = $"segment-{traceEvent.Index:D2}-{SanitizeFileName(traceEvent.Event)}.wav";
            var wavPath = Path.Combine(_directory, fileName);
            File.WriteAllBytes(wavPath, wavBytes);
            traceEvent = traceEvent with { WavPath = wavPath };
        }

        var json = JsonSerializer.Serialize(traceEvent, JsonOptions);
        lock (_gate)
        {
            File.AppendAllText(_path, json + Environment.NewLine);
        }
    }

    private static string SanitizeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0)
                chars[i] = '_';
        }

        return new string(chars);
    }
}
