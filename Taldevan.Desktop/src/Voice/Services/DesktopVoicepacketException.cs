/*
 * A sealed InvalidOperationException subtype carrying only a message, so callers can catch it
 * apart from other invalid-operation errors.
 */
namespace Taldevan.Desktop.Features.Voice.Services;

/// <summary>
/// Voicepacket の実行用ファイル特定やプロセス起動の失敗を表す例外
/// </summary>
public sealed class DesktopVoicepacketException : InvalidOperationException
{
    public DesktopVoicepacketException(string message)
        : base(message)
    {
    }
}
