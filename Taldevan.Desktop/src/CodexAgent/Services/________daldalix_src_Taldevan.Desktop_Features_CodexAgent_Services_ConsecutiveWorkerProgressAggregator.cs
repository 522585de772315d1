/*
 * Builds progress detail text in which consecutive identical progress events replace one trailing
 * timestamped line instead of stacking new lines. The caller passes back the text it currently
 * shows. When that text still equals the last value returned and the key is unchanged, the saved
 * prefix is reused. Otherwise the caller's text becomes the new prefix. Reset clears all state.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>連続する同一の desktop 進捗表示だけを、固定間隔の時系列行へまとめる。</summary>
internal sealed record ConsecutiveWorkerProgressKey(
    int RuntimeEventGeneration,
    string SessionId,
    string TurnId,
    string Kind,
    string Message);

internal sealed class ConsecutiveWorkerProgressAggregator
{
    private ConsecutiveWorkerProgressKey? _lastKey;
    private string _detailPrefix = string.Empty;
    private string? _lastRenderedDetail;

    internal DateTimeOffset? LastReceivedAt { get; private set; }

    /// <summary>key と現行詳細が前回の出力と一致する間は、同じ接頭辞に最新の時刻行だけを付け替える。</summary>
    internal string Record(
        ConsecutiveWorkerProgressKey key,
        string currentDetailText,
        DateTimeOffset receivedAt)
    {
        // Keys are compared by record value equality, so all five fields must match. The text is
        // compared ordinally with the last returned value. For example, suppose the first call
        // returns "[10:00:01] msg" and the caller passes that text back with the same key: the
        // prefix stays as it was and the result is "[10:00:02] msg". Any other text becomes a
        // prefix, and the new line is appended beneath it.
        if (_lastKey != key
            || !string.Equals(currentDetailText, _lastRenderedDetail, StringComparison.Ordinal))
        {
            _lastKey = key;
            // Blank or whitespace-only detail gets no prefix, so the result does not start with an
            // empty line.
            _detailPrefix = string.IsNullOrWhiteSpace(currentDetailText)
                ? string.Empty
                : currentDetailText + Environment.NewLine;
        }

        LastReceivedAt = receivedAt;
        // The returned string is remembered so the next call can tell whether the caller's text is
        // still this output.
        _lastRenderedDetail = _detailPrefix + FormatActivityLine(receivedAt, key.Message);
        return _lastRenderedDetail;
    }

    internal void Reset()
    {
        _lastKey = null;
        _detailPrefix = string.Empty;
        _lastRenderedDetail = null;
        LastReceivedAt = null;
    }

    internal static string FormatActivityLine(DateTimeOffset timestamp, string message) =>
        $"[{timestamp.ToLocalTime():HH:mm:ss}] {message}";
}
