/*
 * Defines the two voice input modes and maps any text onto one of them.
 */
namespace Taldevan.Desktop.Features.Voice.Models;

public static class VoiceInputModes
{
    public const string ClickToggle = "click-toggle";
    public const string PushToTalk = "push-to-talk";

    public static string Normalize(string? value)
    {
        // Only a case-insensitive match of push-to-talk keeps that mode; null, empty or any other
        // text becomes click-toggle.
        return string.Equals(value, PushToTalk, StringComparison.OrdinalIgnoreCase)
            ? PushToTalk
            : ClickToggle;
    }
}
