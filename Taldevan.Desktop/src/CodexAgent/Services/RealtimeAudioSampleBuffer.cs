/*
 * A fixed-capacity ring of float samples driven by two ever-increasing 64-bit counters, the total
 * written and the total read. The counters never wrap in practice. Their difference is the fill
 * level, and each modulo capacity gives an array index. Writes are all-or-nothing and readers take
 * whatever is available. Each side publishes its counter with Volatile.Write only after copying,
 * so the other side never sees slots before the copy is done.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal sealed class RealtimeAudioSampleBuffer
{
    private readonly float[] _samples;
    private long _readSequence;
    private long _writeSequence;

    internal RealtimeAudioSampleBuffer(int capacity)
    {
        if (capacity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        _samples = new float[capacity];
    }

    internal int Capacity => _samples.Length;

    /// <summary>
    /// For example, with capacity 8, written 10 and read 4, Count is 6. The result is clamped to
    /// 0..capacity.
    /// </summary>
    internal int Count
    {
        get
        {
            var available = Volatile.Read(ref _writeSequence) - Volatile.Read(ref _readSequence);
            return available <= 0
                ? 0
                : available >= int.MaxValue
                    ? _samples.Length
                    : Math.Min(_samples.Length, (int)available);
        }
    }

    internal bool TryWrite(ReadOnlySpan<float> source)
    {
        if (source.Length == 0)
        {
            return true;
        }

        var writeSequence = _writeSequence;
        var readSequence = Volatile.Read(ref _readSequence);
        // Free space is capacity minus pending. If the whole span does not fit, nothing is written
        // and false is returned.
        if (source.Length > _samples.Length - (writeSequence - readSequence))
        {
            return false;
        }

        // For example, with capacity 8, write sequence 6 and 5 samples, 2 go into slots 6–7 and 3
        // wrap to slots 0–2.
        var firstIndex = (int)(writeSequence % _samples.Length);
        var firstLength = Math.Min(source.Length, _samples.Length - firstIndex);
        source[..firstLength].CopyTo(_samples.AsSpan(firstIndex, firstLength));
        if (firstLength < source.Length)
        {
            source[firstLength..].CopyTo(_samples.AsSpan(0, source.Length - firstLength));
        }

        // Publishing after the copy means a reader that sees the new count also sees the written
        // samples.
        Volatile.Write(ref _writeSequence, writeSequence + source.Length);
        return true;
    }

    internal int Read(Span<float> destination)
    {
        if (destination.Length == 0)
        {
            return 0;
        }

        var readSequence = _readSequence;
        var available = Volatile.Read(ref _writeSequence) - readSequence;
        if (available <= 0)
        {
            return 0;
        }

        // Takes the smallest of the destination length, the pending count and the capacity, and
        // copies in up to two pieces around the wrap point like TryWrite.
        var count = (int)Math.Min(destination.Length, Math.Min(available, _samples.Length));
        var firstIndex = (int)(readSequence % _samples.Length);
        var firstLength = Math.Min(count, _samples.Length - firstIndex);
        _samples.AsSpan(firstIndex, firstLength).CopyTo(destination[..firstLength]);
        if (firstLength < count)
        {
            _samples.AsSpan(0, count - firstLength).CopyTo(destination[firstLength..count]);
        }

        // Advancing the read counter only after copying out keeps those slots from being reused by
        // a writer too early.
        Volatile.Write(ref _readSequence, readSequence + count);
        return count;
    }

    /// <summary>
    /// Drops all pending samples by moving the read counter up to the current write counter.
    /// </summary>
    internal void DiscardPending() => Volatile.Write(ref _readSequence, Volatile.Read(ref _writeSequence));
}
