/*
 * Cuts a live stream of 16 kHz float microphone samples into voice segments, using a boundary
 * detector fed in 512-sample chunks. ProcessSamples clamps each sample, records it in a pre-roll
 * ring buffer and gathers chunks. A start boundary seeds the active segment with the audio
 * buffered before it. An end boundary or reaching MaxSegmentMs turns the gathered audio into a WAV
 * segment. Each chunk's speech probability sets strong, weak and pending-silence flags, and a
 * segment is delivered only if strong or weak evidence was seen since the last split. Flush ends
 * the stream, and Reset clears all state including the detector.
 */
using SileroVadSharp;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed class StreamingVadSegmenter : IDisposable
{
    public const int SampleRate = 16000;
    public const int ChunkSize = 512;

    private readonly VoiceCaptureSessionId _sessionId;
    private readonly VoiceCapturePurpose _purpose;
    private readonly VadProfile _profile;
    /// <summary>
    /// Null when the internal constructor supplied the boundary processor; Dispose then has nothing
    /// to release.
    /// </summary>
    private readonly SileroVadOnnxModel? _model;
    private readonly BoundaryProcessor _processBoundary;
    private readonly Action _resetBoundaryDetector;
    private readonly Func<float> _speechProbabilityProvider;
    private readonly float _speechThreshold;
    private readonly float _negativeSpeechThreshold;
    /// <summary>
    /// Recent samples kept so a detected start can reach back before the chunk that reported it.
    /// </summary>
    private readonly RingBuffer _history;
    private readonly float[] _chunkBuffer = new float[ChunkSize];
    /// <summary>
    /// Audio of the segment being built; it grows until an end boundary, a max-length split or
    /// Flush.
    /// </summary>
    private readonly List<float> _activeSamples = new();

    private int _chunkFill;
    /// <summary>
    /// Samples given to the detector since its last reset, always in whole chunks; used to turn a
    /// boundary's SampleIndex into an offset back from now.
    /// </summary>
    private int _detectorProcessedSamples;
    /// <summary>
    /// Detector sample count at the last max-length split; zero means no split has happened in the
    /// current segment.
    /// </summary>
    private int _continuationStartSampleIndex;
    private bool _active;
    private bool _hasStrongSpeechSinceLastSplit;
    private bool _hasWeakSpeechSinceLastSplit;
    private bool _silenceCandidatePending;
    private bool _disposed;

    public StreamingVadSegmenter(
        VoiceCaptureSessionId sessionId,
        VoiceCapturePurpose purpose,
        VadProfile profile)
    {
        _sessionId = sessionId;
        _purpose = purpose;
        _profile = ValidateProfile(profile);
        _speechThreshold = (float)_profile.Sensitivity;
        _negativeSpeechThreshold = ResolveNegativeSpeechThreshold(_speechThreshold);
        // Holds the pre-roll plus the speech the detector needs before reporting a start, plus one
        // chunk. E.g. PreRollMs 200 and MinimumSpeechStartMs 250 give 16 × 450 = 7200 + 512 = 7712
        // samples.
        _history = new RingBuffer(MillisecondsToSamples(_profile.PreRollMs + _profile.MinimumSpeechStartMs) + ChunkSize);
        _model = EmbeddedSileroVadModel.Create();
        SileroVadStreamDetector detector = new(
            _model,
            new SileroVadConfig
            {
                SamplingRate = SampleRate,
                Threshold = _speechThreshold,
                NegativeThreshold = _negativeSpeechThreshold,
                MinSpeechDurationMs = _profile.MinimumSpeechStartMs,
                MinSilenceDurationMs = _profile.EndSilenceMs,
                SpeechPadMs = 0
            });
        // The detector is reached only through these delegates, so the internal constructor can
        // substitute its own boundary, reset and probability sources.
        _processBoundary = detector.ProcessChunk;
        _resetBoundaryDetector = detector.Reset;
        _speechProbabilityProvider = () => detector.LastSpeechProbability;
    }

    /// <summary>
    /// Builds the segmenter around an injected boundary processor. A missing reset becomes a no-op
    /// and a missing probability source reports 0, which UpdateContinuationSpeechEvidence reads as
    /// silence if 0 is below the negative threshold.
    /// </summary>
    internal StreamingVadSegmenter(
        VoiceCaptureSessionId sessionId,
        VoiceCapturePurpose purpose,
        VadProfile profile,
        BoundaryProcessor processBoundary,
        Action? resetBoundaryDetector = null,
        Func<float>? speechProbabilityProvider = null)
    {
        _sessionId = sessionId;
        _purpose = purpose;
        _profile = ValidateProfile(profile);
        _speechThreshold = (float)_profile.Sensitivity;
        _negativeSpeechThreshold = ResolveNegativeSpeechThreshold(_speechThreshold);
        _history = new RingBuffer(MillisecondsToSamples(_profile.PreRollMs + _profile.MinimumSpeechStartMs) + ChunkSize);
        _processBoundary = processBoundary ?? throw new ArgumentNullException(nameof(processBoundary));
        _resetBoundaryDetector = resetBoundaryDetector ?? (() => { });
        _speechProbabilityProvider = speechProbabilityProvider ?? (() => 0f);
    }

    public bool IsSpeechActive => _active;

    public double LastSpeechProbability => Math.Clamp(_speechProbabilityProvider(), 0f, 1f);

    public IReadOnlyList<DesktopVoiceSegment> ProcessSamples(ReadOnlySpan<float> samples, string deviceId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        List<DesktopVoiceSegment> completed = new();
        foreach (float incomingSample in samples)
        {
            float sample = Math.Clamp(incomingSample, -1f, 1f);
            _history.Push(sample);
            // The sample goes to the active segment before its chunk is checked, so a start found
            // in this chunk is covered by the history copy rather than by this list.
            if (_active)
            {
                _activeSamples.Add(sample);
            }

            _chunkBuffer[_chunkFill++] = sample;
            if (_chunkFill < ChunkSize)
            {
                continue;
            }

            ProcessFullChunk(_chunkBuffer, deviceId, completed);
            _chunkFill = 0;
            // Zeroing matters for Flush, which hands the whole buffer to the detector, so the
            // unfilled tail of a partial chunk reads as silence.
            Array.Clear(_chunkBuffer);
        }

        return completed;
    }

    public DesktopVoiceSegment? Flush(string deviceId)
    {
        // Nothing was being recorded, so any buffered partial chunk is dropped and null is
        // returned.
        if (!_active)
        {
            Reset();
            return null;
        }

        // The partial chunk is run through the detector only when no evidence has been seen yet,
        // giving a last chance to find it; it is counted as a full chunk because the zero-padded
        // buffer is processed whole.
        if (!HasDeliverableSpeechSinceLastSplit && _chunkFill > 0)
        {
            SpeechBoundary? finalBoundary = _processBoundary(_chunkBuffer);
            _detectorProcessedSamples += ChunkSize;
            UpdateContinuationSpeechEvidence();
            DiscardContinuationEndingBeforeItStarted(finalBoundary);
        }

        DesktopVoiceSegment? segment = CompleteSegment(deviceId, "flush");
        Reset();
        return segment;
    }

    /// <summary>
    /// Clears all stream state and the detector, but not the disposed flag.
    /// </summary>
    public void Reset()
    {
        _chunkFill = 0;
        Array.Clear(_chunkBuffer);
        _history.Clear();
        _activeSamples.Clear();
        _active = false;
        _hasStrongSpeechSinceLastSplit = false;
        _hasWeakSpeechSinceLastSplit = false;
        _silenceCandidatePending = false;
        _continuationStartSampleIndex = 0;
        ResetDetector();
    }

    /// <summary>
    /// Safe to call more than once; the model is released only on the first call.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _model?.Dispose();
    }

    private void ProcessFullChunk(ReadOnlySpan<float> chunk, string deviceId, List<DesktopVoiceSegment> completed)
    {
        SpeechBoundary? boundary = _processBoundary(chunk);
        _detectorProcessedSamples += chunk.Length;
        // A start is honoured only when idle; a repeated start while active is ignored.
        if (boundary is { Type: SpeechBoundaryType.Start } && !_active)
        {
            _active = true;
            _hasStrongSpeechSinceLastSplit = true;
            _hasWeakSpeechSinceLastSplit = false;
            _silenceCandidatePending = false;
            _activeSamples.Clear();
            // Example: after 8192 processed samples, a start at SampleIndex 7000 gives an offset
            // of 1192. With 200 ms pre-roll, 3200 + 1192 = 4392 samples are copied from history,
            // capped at what history holds. History already includes the current chunk, so the
            // copy runs up to now.
            int detectorStartOffset = Math.Max(0, _detectorProcessedSamples - boundary.Value.SampleIndex);
            int capturedPreRollSamples = MillisecondsToSamples(_profile.PreRollMs) + detectorStartOffset;
            _activeSamples.AddRange(_history.CopyTail(capturedPreRollSamples));
        }

        if (!_active)
        {
            return;
        }

        UpdateContinuationSpeechEvidence();

        if (boundary is { Type: SpeechBoundaryType.End })
        {
            DiscardContinuationEndingBeforeItStarted(boundary);
            AddCompletedSegment(deviceId, "vad", completed);
            // History is cleared so the next start's pre-roll cannot reach back into the segment
            // just delivered.
            _history.Clear();
            return;
        }

        // MaxSegmentMs is compared in samples, e.g. 10000 ms gives 160000.
        if (_activeSamples.Count < MillisecondsToSamples(_profile.MaxSegmentMs))
        {
            return;
        }

        // With no evidence since the last split, the segment keeps growing instead of being cut.
        if (!HasDeliverableSpeechSinceLastSplit)
        {
            return;
        }

        // A max-duration split may still complete after the cut, so keep the current
        // continuation-cue latch intact until that epoch reaches its final boundary.
        bool shouldPreserveSilenceCandidateAfterMaxSplit = _silenceCandidatePending;
        AddCompletedSegment(deviceId, "max", completed);
      
        // After a max-length split the segment stays active, with fresh evidence flags, and later
        // audio continues as a new piece starting at the current detector position.
        _active = true;
        _hasStrongSpeechSinceLastSplit = false;
        _hasWeakSpeechSinceLastSplit = false;
        _silenceCandidatePending = shouldPreserveSilenceCandidateAfterMaxSplit;
        _continuationStartSampleIndex = _detectorProcessedSamples;
    }

    /// <summary>
    /// Example with sensitivity 0.5 and negative threshold 0.35: a probability of 0.6 marks strong
    /// speech and clears pending silence, 0.2 marks pending silence, and 0.4 counts as weak speech
    /// only if no silence is pending.
    /// </summary>
    private void UpdateContinuationSpeechEvidence()
    {
        float probability = (float)LastSpeechProbability;
        if (probability >= _speechThreshold)
        {
            _silenceCandidatePending = false;
            _hasStrongSpeechSinceLastSplit = true;
        }
        else if (probability < _negativeSpeechThreshold)
        {
            _silenceCandidatePending = true;
        }
        else if (!_silenceCandidatePending)
        {
            _hasWeakSpeechSinceLastSplit = true;
        }
    }

    /// <summary>
    /// When the end boundary falls at or before the last max split, the continuation piece held no
    /// speech for the detector, so its evidence is cleared and CompleteSegment then drops it.
    /// </summary>
    private void DiscardContinuationEndingBeforeItStarted(SpeechBoundary? boundary)
    {
        if (boundary?.Type != SpeechBoundaryType.End ||
            _continuationStartSampleIndex <= 0 ||
            boundary.Value.SampleIndex > _continuationStartSampleIndex)
        {
            return;
        }

        _hasStrongSpeechSinceLastSplit = false;
        _hasWeakSpeechSinceLastSplit = false;
    }

    private void AddCompletedSegment(string deviceId, string suffix, ICollection<DesktopVoiceSegment> completed)
    {
        if (CompleteSegment(deviceId, suffix) is { } segment)
        {
            completed.Add(segment);
        }
    }

    /// <summary>
    /// On both paths the segment state is reset and the segmenter becomes inactive. The name
    /// carries a UTC timestamp to the millisecond and the suffix "vad", "max" or "flush".
    /// </summary>
    private DesktopVoiceSegment? CompleteSegment(string deviceId, string suffix)
    {
        if (_activeSamples.Count == 0 || !HasDeliverableSpeechSinceLastSplit)
        {
            _activeSamples.Clear();
            _active = false;
            _hasStrongSpeechSinceLastSplit = false;
            _hasWeakSpeechSinceLastSplit = false;
            _silenceCandidatePending = false;
            _continuationStartSampleIndex = 0;
            return null;
        }

        float[] samples = _activeSamples.ToArray();
        byte[] wavBytes = Pcm16WavAudio.ToMonoWav(samples, SampleRate);
        // Wrapped only to read the duration and peak level for the segment.
        Pcm16WavAudio audio = new(SampleRate, 1, samples);
        DesktopVoiceSegment segment = new(
            _sessionId,
            _purpose,
            $"voice_{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}_{suffix}",
            deviceId,
            wavBytes,
            audio.DurationMs,
            audio.PeakLevel,
            SampleRate);

        _activeSamples.Clear();
        _active = false;
        _hasStrongSpeechSinceLastSplit = false;
        _hasWeakSpeechSinceLastSplit = false;
        _silenceCandidatePending = false;
        _continuationStartSampleIndex = 0;
        return segment;
    }

    private bool HasDeliverableSpeechSinceLastSplit =>
        _hasStrongSpeechSinceLastSplit || _hasWeakSpeechSinceLastSplit;

    private void ResetDetector()
    {
        _resetBoundaryDetector();
        _detectorProcessedSamples = 0;
    }

    private static int MillisecondsToSamples(int milliseconds)
    {
        // Integer division truncates, e.g. 250 ms gives 4000 samples; checked makes an overflowing
        // product throw instead of wrapping.
        return checked(SampleRate * milliseconds / 1000);
    }

    private static float ResolveNegativeSpeechThreshold(float sensitivity)
    {
        // Example: 0.5 gives 0.35, and 0.1 gives the 0.01 floor.
        return MathF.Max(sensitivity - 0.15f, 0.01f);
    }

    private static VadProfile ValidateProfile(VadProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Sensitivity must be finite and strictly between 0 and 1, because it is used directly as
        // the speech threshold.
        if (!double.IsFinite(profile.Sensitivity) || profile.Sensitivity <= 0d || profile.Sensitivity >= 1d)
        {
            throw new ArgumentOutOfRangeException(nameof(profile), "VAD sensitivity must be between zero and one.");
        }

        if (profile.MinimumSpeechStartMs <= 0 ||
            profile.EndSilenceMs <= 0 ||
            profile.PreRollMs < 0 ||
            profile.MaxSegmentMs <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(profile), "VAD durations must be positive, except pre-roll which may be zero.");
        }

        return profile;
    }

    /// <summary>
    /// Takes one chunk and returns a boundary found in it, or null.
    /// </summary>
    internal delegate SpeechBoundary? BoundaryProcessor(ReadOnlySpan<float> chunk);

    /// <summary>
    /// Fixed-size history that overwrites its oldest sample once full.
    /// </summary>
    private sealed class RingBuffer
    {
        private readonly float[] _items;
        private int _next;
        private int _count;

        public RingBuffer(int capacity)
        {
            _items = new float[Math.Max(1, capacity)];
        }

        public void Push(float value)
        {
            _items[_next] = value;
            _next = (_next + 1) % _items.Length;
            _count = Math.Min(_count + 1, _items.Length);
        }

        public float[] CopyTail(int requestedCount)
        {
            int count = Math.Min(_count, Math.Max(0, requestedCount));
            float[] result = new float[count];
            // Returns the newest samples oldest-first. Example: capacity 8, _next 2, count 3 gives
            // start (2 − 3 + 8) % 8 = 7, so slots 7, 0 and 1 are read.
            int start = (_next - count + _items.Length) % _items.Length;
            for (int index = 0; index < count; index++)
            {
                result[index] = _items[(start + index) % _items.Length];
            }

            return result;
        }

        public void Clear()
        {
            Array.Clear(_items);
            _next = 0;
            _count = 0;
        }
    }
}
