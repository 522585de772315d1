/*
 * Result of applying a shortcut. Failed trims its message and uses a generic fallback text when
 * the message is null, empty or whitespace.
 */
namespace Taldevan.Desktop.Features.Voice.Models;

/// <summary>ショートカット適用の結果。</summary>
public sealed record PushToTalkShortcutApplyResult(bool Success, string ErrorMessage)
{
    public static PushToTalkShortcutApplyResult Applied { get; } = new(true, string.Empty);

    public static PushToTalkShortcutApplyResult Failed(string message) =>
        new(false, string.IsNullOrWhiteSpace(message) ? "このショートカットは登録できません。別の組み合わせを試してください。" : message.Trim());
}
