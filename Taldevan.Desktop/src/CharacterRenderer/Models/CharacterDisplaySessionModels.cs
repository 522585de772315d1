namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// Fixed string codes for why a display session began; only these four pass IsAllowed.
/// </summary>
internal static class CharacterDisplayStartReasons
{
    public const string Library = "library";
    public const string CreationCompleted = "creation_completed";
    public const string CharacterSwitched = "character_switched";
    public const string Restored = "restored";

    /// <summary>
    /// Exact, case-sensitive comparison against the four constants, so null or any other spelling
    /// returns false.
    /// </summary>
    public static bool IsAllowed(string value) =>
        value == Library
        || value == CreationCompleted
        || value == CharacterSwitched
        || value == Restored;
}

/// <summary>
/// String codes for why a display session ended; CharacterSwitched has the same value,
/// "character_switched", as the matching start reason.
/// </summary>
internal static class CharacterDisplayStopReasons
{
    public const string UserStopped = "user_stopped";
    public const string CharacterSwitched = "character_switched";
    public const string AuthoringOpened = "authoring_opened";
    public const string CharacterDeleted = "character_deleted";
    public const string Logout = "logout";
    public const string AppExit = "app_exit";
    public const string WindowClosed = "window_closed";
    public const string Crash = "crash";
    public const string AbnormalExit = "abnormal_exit";

    /// <summary>
    /// Constant patterns match exactly like ==, so "Logout" or null is rejected and only the nine
    /// listed codes pass.
    /// </summary>
    public static bool IsAllowed(string value)
        => value is UserStopped
            or CharacterSwitched
            or AuthoringOpened
            or CharacterDeleted
            or Logout
            or AppExit
            or WindowClosed
            or AbnormalExit
            or Crash;
}

internal sealed record CharacterDisplaySessionStartedEvent(
    string DisplaySessionId,
    string StartReason,
    DateTimeOffset OccurredAt);

/// <summary>
/// Holds the duration both as raw milliseconds and as a bucket label, with the DurationKnown flag
/// beside them.
/// </summary>
internal sealed record CharacterDisplaySessionStoppedEvent(
    string DisplaySessionId,
    string StopReason,
    long DurationMilliseconds,
    string DurationBucket,
    bool DurationKnown,
    DateTimeOffset OccurredAt);

/// <summary>
/// Pairs an optional stop with an optional start, so one value can carry a stop, a start, both or
/// neither.
/// </summary>
internal sealed record CharacterDisplaySessionTransition(
    CharacterDisplaySessionStoppedEvent? Stopped,
    CharacterDisplaySessionStartedEvent? Started)
{
    /// <summary>
    /// Shared instance with both events null; records compare by value, so any new(null, null)
    /// equals it.
    /// </summary>
    public static CharacterDisplaySessionTransition Empty { get; } = new(null, null);
}

internal sealed record CharacterDisplaySessionLease(
    int SchemaVersion,
    string DisplaySessionId,
    DateTimeOffset StartedAt,
    string? AccountScope = null);
