/*
 * Builds speech-QA autoplay settings from environment variables, or returns null when there is no
 * text to speak. The text comes from the file named by the text-file variable if that variable is
 * set, and otherwise from the text variable. The delay defaults to five seconds. The lookup,
 * existence check and file read are passed in as delegates, and LoadFromEnvironment binds them to
 * the process environment and the file system.
 */
using System.Globalization;

namespace Taldevan.Desktop.Features.Shell.Debug;

public static class TtsQaAutoplayOptionsLoader
{
    public const string TextEnvironmentVariable = "TALDEVAN_TTS_QA_AUTOPLAY_TEXT";
    public const string TextFileEnvironmentVariable = "TALDEVAN_TTS_QA_AUTOPLAY_TEXT_FILE";
    public const string DelaySecondsEnvironmentVariable = "TALDEVAN_TTS_QA_AUTOPLAY_DELAY_SECONDS";
    private static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(5);

    public static TtsQaAutoplayOptions? LoadFromEnvironment() =>
        Load(Environment.GetEnvironmentVariable, File.Exists, File.ReadAllText);

    public static TtsQaAutoplayOptions? Load(
        Func<string, string?> getEnvironmentValue,
        Func<string, bool> fileExists,
        Func<string, string> readAllText)
    {
        ArgumentNullException.ThrowIfNull(getEnvironmentValue);
        ArgumentNullException.ThrowIfNull(fileExists);
        ArgumentNullException.ThrowIfNull(readAllText);

        var text = LoadText(getEnvironmentValue, fileExists, readAllText);
        // Text that is only whitespace, including a file of blanks, yields null, and the delay
        // variable is then never read, so a malformed delay does not throw.
        return string.IsNullOrWhiteSpace(text)
            ? null
            : new TtsQaAutoplayOptions(text.Trim(), LoadDelay(getEnvironmentValue));
    }

    private static string? LoadText(
        Func<string, string?> getEnvironmentValue,
        Func<string, bool> fileExists,
        Func<string, string> readAllText)
    {
        var textFile = getEnvironmentValue(TextFileEnvironmentVariable);
        // A set file path takes precedence over the text variable, and a missing file throws
        // instead of falling back to that variable.
        if (!string.IsNullOrWhiteSpace(textFile))
        {
            if (!fileExists(textFile))
            {
                throw new FileNotFoundException(
                    $"{TextFileEnvironmentVariable} does not exist.",
                    textFile);
            }

            return readAllText(textFile);
        }

        return getEnvironmentValue(TextEnvironmentVariable);
    }

    private static TimeSpan LoadDelay(Func<string, string?> getEnvironmentValue)
    {
        var rawDelay = getEnvironmentValue(DelaySecondsEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(rawDelay))
        {
            return DefaultDelay;
        }

        // Invariant culture makes "1.5" mean one and a half seconds under any locale, and NaN,
        // infinities and negative values are rejected.
        if (!double.TryParse(
                rawDelay,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var seconds)
            || seconds < 0
            || double.IsNaN(seconds)
            || double.IsInfinity(seconds))
        {
            throw new InvalidOperationException(
                $"{DelaySecondsEnvironmentVariable} must be a non-negative number of seconds.");
        }

        // For example, "2.5" gives a 2.5-second delay, while a value too large for TimeSpan makes
        // FromSeconds throw.
        return TimeSpan.FromSeconds(seconds);
    }
}
