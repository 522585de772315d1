/*
 * Outcome of shortcut validation, made of a validity flag, a failure kind and a user-facing
 * message.
 */
namespace Taldevan.Desktop.Features.Voice.Models;

public enum PushToTalkShortcutValidationFailure
{
    None = 0,
    UnsupportedKey,
    ModifierRequired,
    UnsupportedModifier,
    ReservedKey,
    UnavailableKey
}

public readonly record struct PushToTalkShortcutValidationResult(
    bool IsValid,
    PushToTalkShortcutValidationFailure Failure,
    string Message)
{
    /// <summary>
    /// The shared success value has failure None and an empty message.
    /// </summary>
    public static PushToTalkShortcutValidationResult Valid { get; } = new(
        true,
        PushToTalkShortcutValidationFailure.None,
        string.Empty);

    /// <summary>
    /// Always sets IsValid to false and keeps the message unchanged.
    /// </summary>
    public static PushToTalkShortcutValidationResult Invalid(
        PushToTalkShortcutValidationFailure failure,
        string message) =>
        new(false, failure, message);
}
