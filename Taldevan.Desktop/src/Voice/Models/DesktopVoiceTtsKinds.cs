/*
 * Defines the known TTS kind identifiers, case-insensitive checks against them, and a helper that
 * can append a debug-only entry to a list of TTS kinds.
 */
namespace Taldevan.Desktop.Features.Voice.Models;

/// <summary>デスクトップ音声で使う TTS 種類の定数と判定ヘルパー。</summary>
public static class DesktopVoiceTtsKinds
{
    public const string Mio = "mio";
    public const string Livetoon = "livetoon";
    public const string LivetoonDisplayName = "himawari (livetoon)";
    public const string LivetoonDisplayLabel = "🌻 himawari (livetoon)";

    internal const string DebugUnavailable = "debug-unavailable-after-restart";
    internal const string DebugUnavailableDisplayName = "🧪 消失確認用TTS（デバッグ）";

    /// <summary>
    /// The static string.Equals ignores case here, so "MIO" matches, and a null argument returns
    /// false instead of throwing.
    /// </summary>
    public static bool IsMio(string ttsKind) =>
        string.Equals(ttsKind, Mio, StringComparison.OrdinalIgnoreCase);

    public static bool IsLivetoon(string ttsKind) =>
        string.Equals(ttsKind, Livetoon, StringComparison.OrdinalIgnoreCase);

    internal static bool IsDebugUnavailable(string ttsKind) =>
        string.Equals(ttsKind, DebugUnavailable, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the input list itself when disabled, or when an entry with the debug kind already
    /// exists (ignoring case), so repeated calls never add a duplicate.
    /// </summary>
    internal static IReadOnlyList<DesktopVoiceTtsKind> WithDebugUnavailableChoice(IReadOnlyList<DesktopVoiceTtsKind> ttsKinds, bool enabled)
    {
        if (!enabled || ttsKinds.Any(item => string.Equals(item.Kind, DebugUnavailable, StringComparison.OrdinalIgnoreCase)))
            return ttsKinds;
        // Builds a new list with the debug entry placed last, passing false and the Unix epoch for
        // both timestamp arguments.
        return [.. ttsKinds, new DesktopVoiceTtsKind(
            DebugUnavailable,
            DebugUnavailableDisplayName,
            false,
            DateTimeOffset.UnixEpoch,
            DateTimeOffset.UnixEpoch)];
    }
}
