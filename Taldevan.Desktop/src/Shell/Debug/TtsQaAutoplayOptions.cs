/*
 * Carries the text to speak and the delay before autoplay begins.
 */
namespace Taldevan.Desktop.Features.Shell.Debug;

public sealed record TtsQaAutoplayOptions(string Text, TimeSpan Delay);
