namespace Taldevan.Desktop.Features.Voice.Services;

/// <summary>
/// Long-running operations shown as progress entries, one per key: Start opens or restarts an
/// entry, Finish removes it, Fail marks it failed with a message. Changed reports every update.
/// </summary>
internal static class AppProgressReporter
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, AppProgressEntry> Entries = new(StringComparer.Ordinal);

    public static event Action<AppProgressEntry>? Changed;

    /// <summary>
    /// Progress is a fraction clamped to 0..1.
    /// </summary>
    public static void Start(string key, string label, double progress) =>
        Update(new AppProgressEntry(key, label, Math.Clamp(progress, 0d, 1d), AppProgressState.Running, null));

    public static void Finish(string key)
    {
        AppProgressEntry? entry;
        lock (Gate)
        {
            if (!Entries.Remove(key, out entry))
                return;
        }

        RaiseChanged(entry with { Progress = 1d, State = AppProgressState.Finished });
    }

    /// <summary>
    /// A key that was never started is still reported as failed, with an empty label.
    /// </summary>
    public static void Fail(string key, string message)
    {
        AppProgressEntry entry;
        lock (Gate)
        {
            entry = Entries.TryGetValue(key, out var current)
                ? current with { State = AppProgressState.Failed, ErrorMessage = message }
                : new AppProgressEntry(key, string.Empty, 0d, AppProgressState.Failed, message);
            Entries[key] = entry;
        }

        RaiseChanged(entry);
    }

    private static void Update(AppProgressEntry entry)
    {
        lock (Gate)
            Entries[entry.Key] = entry;

        RaiseChanged(entry);
    }

    private static void RaiseChanged(AppProgressEntry entry)
    {
        try
        {
            Changed?.Invoke(entry);
        }
        catch
        {
            // A failing listener must not break the operation that reports progress.
        }
    }
}

internal enum AppProgressState
{
    Running,
    Finished,
    Failed
}

internal sealed record AppProgressEntry(
    string Key,
    string Label,
    double Progress,
    AppProgressState State,
    string? ErrorMessage);
