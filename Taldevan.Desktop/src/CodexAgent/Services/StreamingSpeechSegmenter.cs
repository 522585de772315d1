/*
 * Splits streamed text into speakable pieces as it arrives and keeps any unfinished text buffered
 * between calls. Feed appends one character at a time and flushes the buffer at a strong break. It
 * also flushes at a soft break once at least 3 speech characters are buffered, or, with forced
 * sentence closure, once 24 accumulate. Flush emits whatever remains at the end of the stream.
 * Break detection, counting and flushing all come from TtsStreamAudioAssembler.
 */
using System.Text;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal sealed class StreamingSpeechSegmenter
{
    private readonly StringBuilder _buffer = new();

    public IReadOnlyList<string> Feed(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<string>();
        }

        List<string> readySegments = new();
        foreach (char character in text)
        {
            _buffer.Append(character);
            if (TtsStreamAudioAssembler.IsStrongSpeechSegmentBreak(character))
            {
                TtsStreamAudioAssembler.FlushSpeechSegment(readySegments, _buffer, forceSentenceClosure: false);
            }
            else if (TtsStreamAudioAssembler.IsSoftSpeechSegmentBreak(character) &&
                     TtsStreamAudioAssembler.CountSpeechCharacters(_buffer) >= 3)
            {
                TtsStreamAudioAssembler.FlushSpeechSegment(readySegments, _buffer, forceSentenceClosure: false);
            }
            else if (TtsStreamAudioAssembler.CountSpeechCharacters(_buffer) >= 24)
            {
                TtsStreamAudioAssembler.FlushSpeechSegment(readySegments, _buffer, forceSentenceClosure: true);
            }
        }

        return readySegments;
    }

    public IReadOnlyList<string> Flush()
    {
        if (_buffer.Length == 0)
        {
            return Array.Empty<string>();
        }

        List<string> readySegments = new();
        TtsStreamAudioAssembler.FlushSpeechSegment(readySegments, _buffer, forceSentenceClosure: false);
        return readySegments;
    }
}
