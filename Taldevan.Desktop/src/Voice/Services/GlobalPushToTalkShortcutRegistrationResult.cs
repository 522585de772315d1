/*
 * The registration outcome passed between the shortcut service and native registrars: Success is
 * one shared value with Failure None and an empty message, while Failed builds unsuccessful
 * results.
 */
using Avalonia.Controls;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

/// <summary>
/// Push-to-talk のグローバルショートカット登録結果
/// </summary>
public readonly record struct GlobalPushToTalkShortcutRegistrationResult(
    bool IsSuccess,
    GlobalPushToTalkShortcutRegistrationFailure Failure,
    string Message)
{
    public static GlobalPushToTalkShortcutRegistrationResult Success { get; } =
        new(true, GlobalPushToTalkShortcutRegistrationFailure.None, string.Empty);

    /// <summary>
    /// The failure kind passed in is not checked, so callers must supply one other than None.
    /// </summary>
    public static GlobalPushToTalkShortcutRegistrationResult Failed(
        GlobalPushToTalkShortcutRegistrationFailure failure,
        string message) =>
        new(false, failure, message);
}
