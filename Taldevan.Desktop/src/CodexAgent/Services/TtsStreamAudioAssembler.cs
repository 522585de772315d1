/*
 * Turns assistant text into short pieces for speech synthesis and supplies the retry rules for the
 * synthesis calls. Text first goes through NormalizeTextForSpeech, which rewrites some phrases and
 * ASCII terms into Japanese readings. It is then cut either at sentence ends, commas or a
 * 24-character cap, or by the fallback splitter into pieces of about 5 to 16 characters that end
 * after a Japanese particle. Both paths pass each piece through AddSegment, which trims it, closes
 * it as a sentence and drops it if nothing speakable is left. Returned WAV bytes can be checked
 * for samples and joined, and ShouldRetry, RetryDelay and HasAttemptsRemaining let a caller bound
 * its attempts and back off between them.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Http;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal static class TtsStreamAudioAssembler
{
    /// <summary>
    /// The retry delay doubles from 80 ms per attempt and is capped at 600 ms; see RetryDelay.
    /// </summary>
    private const int InitialRetryDelayMs = 80;
    private const int MaxRetryDelayMs = 600;
    private const int MaxAttempts = 5;

    /// <summary>
    /// Speech-character counts leave out whitespace and the soft breaks 、 , and ，, so "はい、" counts
    /// as 2.
    /// </summary>
    internal const int MinSoftBreakSpeechCharacters = 3;
    /// <summary>
    /// A segment cut at this length, rather than at punctuation, gets 。 appended so it is read as a
    /// finished sentence.
    /// </summary>
    internal const int MaxSpeechSegmentCharacters = 24;
    private const int MinFallbackSpeechSegmentCharacters = 5;
    private const int MaxFallbackSpeechSegmentCharacters = 16;

    public static IReadOnlyList<string> SplitTextIntoSpeechSegments(string text)
    {
        var normalized = NormalizeTextForSpeech(text).Trim();
        if (string.IsNullOrEmpty(normalized))
            return Array.Empty<string>();

        var segments = new List<string>();
        var buffer = new StringBuilder();

        foreach (var ch in normalized)
        {
            buffer.Append(ch);

            // The break character is appended before the flush, so the segment keeps its 。, ！ or
            // ？.
            if (IsStrongSpeechSegmentBreak(ch))
            {
                FlushSpeechSegment(segments, buffer, forceSentenceClosure: false);
                continue;
            }

            // The minimum stops very short openers from being split off: in "はい、そうです。" the comma
            // comes after only 2 counted characters, so the whole sentence stays one segment.
            if (IsSoftSpeechSegmentBreak(ch)
                && CountSpeechCharacters(buffer) >= MinSoftBreakSpeechCharacters)
            {
                FlushSpeechSegment(segments, buffer, forceSentenceClosure: false);
                continue;
            }

            // The cut falls mid-phrase, which is why closure is forced here and nowhere else in
            // this loop.
            if (CountSpeechCharacters(buffer) >= MaxSpeechSegmentCharacters)
            {
                FlushSpeechSegment(segments, buffer, forceSentenceClosure: true);
            }
        }

        // Whatever remains after the last break is flushed without forced closure, so an
        // unpunctuated tail is kept as written apart from trimming.
        FlushSpeechSegment(segments, buffer, forceSentenceClosure: false);
        return segments;
    }

    public static byte[] NormalizeAndConcatenate(IReadOnlyList<byte[]> wavSegments)
    {
        return Pcm16WavAudio.ConcatenateMonoWavs(wavSegments);
    }

    public static IReadOnlyList<string> SplitTextIntoFallbackSegments(string text)
    {
        var normalized = NormalizeTextForSpeech(text).Trim();
        if (string.IsNullOrEmpty(normalized))
            return Array.Empty<string>();

        var segments = new List<string>();
        var remaining = normalized;

        // The loop ends because each pass removes at least one character; a tail shorter than 16
        // counted characters is kept whole.
        while (CountSpeechCharacters(remaining) >= MaxFallbackSpeechSegmentCharacters)
        {
            var splitIndex = FindFallbackSplitIndex(remaining);
            // A -1 result means no split point was found that leaves speakable text after it, so
            // the rest becomes one final segment.
            if (splitIndex <= 0 || splitIndex >= remaining.Length)
                break;

            AddSegment(segments, remaining[..splitIndex], forceSentenceClosure: true);
            remaining = TrimLeadingSoftBreaks(remaining[splitIndex..].TrimStart());
        }

        AddSegment(segments, remaining, forceSentenceClosure: false);
        return segments;
    }

    public static void EnsureContainsAudioSamples(byte[] wavBytes)
    {
        var audio = Pcm16WavAudio.FromWav(wavBytes);
        // Throwing InvalidDataException lets ShouldRetry treat a reply without samples as
        // retryable.
        if (audio.MonoSamples.Length == 0)
            throw new InvalidDataException("TTS StreamAPI が音声サンプルを返しませんでした。");
    }

    public static bool ShouldRetry(Exception exception, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
            return false;

        // A null exception matches none of the types and has no inner exception, so it yields
        // false. Wrapped errors are retried when any exception in the InnerException chain is of a
        // listed type.
        return exception is HttpRequestException
            or IOException
            or InvalidDataException
            or OperationCanceledException
            || exception?.InnerException is { } inner && ShouldRetry(inner, cancellationToken);
    }

    public static TimeSpan RetryDelay(int attempt)
    {
        // Attempt 1 gives 80 ms, 2 gives 160 ms and 3 gives 320 ms. Attempt 4 would give 640 ms
        // and is capped at 600. Attempts of 0 or less count as 1, and the shift stops at 4.
        var multiplier = 1 << Math.Clamp(attempt - 1, 0, 4);
        return TimeSpan.FromMilliseconds(Math.Min(MaxRetryDelayMs, InitialRetryDelayMs * multiplier));
    }

    public static bool HasAttemptsRemaining(int attempt)
    {
        // Returns true for attempts 1 through 4, so a caller that counts from 1 stops after the
        // fifth attempt.
        return attempt < MaxAttempts;
    }

    internal static void FlushSpeechSegment(List<string> segments, StringBuilder buffer, bool forceSentenceClosure)
    {
        if (buffer.Length == 0)
            return;

        AddSegment(segments, buffer.ToString(), forceSentenceClosure);
        buffer.Clear();
    }

    private static void AddSegment(List<string> segments, string text, bool forceSentenceClosure)
    {
        // Leading soft breaks are removed before closing, so a piece that starts right after a
        // split does not open with 、.
        var segment = CloseSpeechSegment(TrimLeadingSoftBreaks(text.Trim()), forceSentenceClosure);
        if (segment.Length > 0 && HasSpeakableContent(segment))
            segments.Add(segment);
    }

    /// <summary>
    /// Speakable means at least one character that is not whitespace, punctuation or a separator; a
    /// segment such as "。" or "、、" is dropped.
    /// </summary>
    private static bool HasSpeakableContent(string segment)
    {
        foreach (var ch in segment)
        {
            if (!char.IsWhiteSpace(ch)
                && !IsStrongSpeechSegmentBreak(ch)
                && !IsSoftSpeechSegmentBreak(ch)
                && !char.IsPunctuation(ch)
                && !char.IsSeparator(ch))
            {
                return true;
            }
        }

        return false;
    }

    private static int FindFallbackSplitIndex(string text)
    {
        var counted = 0;
        int? preferred = null;
        int? hardLimit = null;

        for (var index = 0; index < text.Length; index++)
        {
            var ch = text[index];
            if (!char.IsWhiteSpace(ch) && !IsSoftSpeechSegmentBreak(ch))
                counted++;

            if (counted < MinFallbackSpeechSegmentCharacters)
                continue;

            // Preferred is overwritten by each later particle, so the split falls after the last
            // は, が, を and so on between the 5th and 16th counted characters. It must also leave
            // speakable text after it.
            if (counted <= MaxFallbackSpeechSegmentCharacters
                && IsPreferredFallbackBreak(ch)
                && HasSpeakableContent(text[(index + 1)..]))
            {
                preferred = index + 1;
            }

            // This hard limit is only used when no particle qualified. When the 16th counted
            // character is itself a particle, the preferred check above already took it.
            if (counted >= MaxFallbackSpeechSegmentCharacters
                && HasSpeakableContent(text[(index + 1)..]))
            {
                hardLimit = index + 1;
                break;
            }
        }

        return preferred ?? hardLimit ?? -1;
    }

    private static string CloseSpeechSegment(string segment, bool forceSentenceClosure)
    {
        if (segment.Length == 0)
            return segment;

        // "今日は、" becomes "今日は。" and "ok," becomes "ok."; other endings are kept.
        var closed = segment[^1] switch
        {
            '、' or '，' => segment[..^1] + "。",
            ',' => segment[..^1] + ".",
            _ => segment,
        };

        if (!forceSentenceClosure || EndsWithStrongSpeechSegmentBreak(closed))
            return closed;

        return closed + "。";
    }

    private static string TrimLeadingSoftBreaks(string segment)
    {
        var index = 0;
        while (index < segment.Length && (char.IsWhiteSpace(segment[index]) || IsSoftSpeechSegmentBreak(segment[index])))
            index++;
        // Whitespace and soft breaks can alternate, as in " 、 ,", and the loop skips all of them.
        return index == 0 ? segment : segment[index..].TrimStart();
    }

    internal static int CountSpeechCharacters(StringBuilder buffer)
    {
        var count = 0;
        for (var index = 0; index < buffer.Length; index++)
        {
            var ch = buffer[index];
            if (!char.IsWhiteSpace(ch) && !IsSoftSpeechSegmentBreak(ch))
                count++;
        }
        return count;
    }

    public static int CountSpeechCharacters(string text)
    {
        var count = 0;
        foreach (var ch in text)
        {
            if (!char.IsWhiteSpace(ch) && !IsSoftSpeechSegmentBreak(ch))
                count++;
        }
        return count;
    }

    internal static bool IsStrongSpeechSegmentBreak(char character)
        => character is '。' or '！' or '？' or '!' or '?';

    private static bool EndsWithStrongSpeechSegmentBreak(string text)
        => text.Length > 0 && IsStrongSpeechSegmentBreak(text[^1]);

    internal static bool IsSoftSpeechSegmentBreak(char character)
        => character is '、' or ',' or '，';

    private static bool IsPreferredFallbackBreak(char character)
        => character is 'は' or 'が' or 'を' or 'に' or 'へ' or 'で' or 'と' or 'も' or 'や';

    public static string NormalizeTextForSpeech(string text)
    {
        // Codex の最終 assistant output は見出し・表・ファイルや記号を含むため、
        // そのまま SSML に渡すと表記ゆれによるフォールバックで不自然な部分音声になりうる。
        var normalized = text
            .Replace("最後まで自然に", "さいごまで。自然に", StringComparison.Ordinal)
            .Replace("最後まで自然なら", "さいごまで。自然なら", StringComparison.Ordinal)
            .Replace("最後まで", "さいごまで", StringComparison.Ordinal);

        // Replacements run in array order and ignore case, so Console.WriteLine must come before
        // shorter terms and TTS before terms it contains. Matches count only when not joined to
        // other ASCII letters, digits or underscores, so ordinary words and links are left alone.
        foreach (var (source, target) in SpeechTextReplacements)
            normalized = Regex.Replace(normalized, $"(?<![A-Za-z0-9_]){Regex.Escape(source)}(?![A-Za-z0-9_])", target, RegexOptions.IgnoreCase);

        return normalized;
    }

    /// <summary>
    /// Every target contains no ASCII, so text already replaced can never be matched by a later
    /// entry.
    /// </summary>
    private static readonly (string Source, string Target)[] SpeechTextReplacements =
    [
        ("Console.WriteLine", "コンソールライトライン"),
        ("TTS", "テキスト読み上げ"),
        ("QA", "品質確認"),
        ("AI", "エーアイ"),
        ("API", "エーピーアイ"),
        ("UI", "ユーアイ"),
        ("URL", "ユーアールエル"),
        ("WAV", "ウェーブ"),
        ("JSON", "ジェイソン"),
        ("Gemini", "ジェミニ"),
        ("Stream", "ストリーム"),
        ("Desktop", "デスクトップ"),
        ("Debug", "デバッグ"),
        ("BlackHole", "ブラックホール"),
    ];
}
