/*
 * Detects speech starts and ends one fixed-size window at a time for live audio. The constructor
 * turns durations into sample counts and calls Reset. Each ProcessChunk call advances a running
 * sample counter, scores the window, and may return a Start or End boundary whose index is counted
 * from the last Reset. A start is reported only after enough consecutive loud windows, and an end
 * only after enough quiet ones.
 */
namespace SileroVadSharp;

public sealed class SileroVadStreamDetector
{
    /// <summary>
    /// The delegate lets the internal constructor accept any scoring function in place of the
    /// model.
    /// </summary>
    internal delegate float ProbabilityPredictor(ReadOnlySpan<float> chunk, int samplingRate);

    private readonly Action _resetStates;
    private readonly ProbabilityPredictor _predict;
    private readonly SileroVadConfig _config;
    private readonly int _windowSizeSamples;
    private readonly int _minSpeechSamples;
    private readonly int _minSilenceSamples;
    private readonly int _speechPadSamples;
    private readonly float _negativeThreshold;
    private bool _triggered;
    /// <summary>
    /// -1 means no candidate start, and _tempEnd of 0 means no pending pause; _currentSample is the
    /// count of samples consumed since Reset.
    /// </summary>
    private int _tempStart;
    private int _tempEnd;
    private int _currentSample;

    public float LastSpeechProbability { get; private set; }

    public SileroVadStreamDetector(SileroVadOnnxModel model, SileroVadConfig? config = null)
        : this(
            config ?? new SileroVadConfig(),
            (chunk, samplingRate) => model.PredictSingle(chunk, samplingRate),
            () => model.ResetStates(batchSize: 1))
    {
    }

    internal SileroVadStreamDetector(
        SileroVadConfig config,
        ProbabilityPredictor predict,
        Action? resetStates = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _predict = predict ?? throw new ArgumentNullException(nameof(predict));
        // Without a reset callback, Reset clears only the detector's own fields.
        _resetStates = resetStates ?? (() => { });

        var samplingRate = _config.SamplingRate;
        if (samplingRate is not (8000 or 16000))
        {
            throw new ArgumentException(
                "SileroVadStreamDetector supports only 8000Hz and 16000Hz sample rates.");
        }

        // The model works on 512 samples per frame at 16kHz (32ms) and
        // 256 samples per frame at 8kHz (32ms).
        _windowSizeSamples = _config.SamplingRate == 16000 ? 512 : 256;
        // The minimum is at least one window; 250 ms at 16000 Hz gives 4000 samples by integer
        // arithmetic.
        _minSpeechSamples = Math.Max(_windowSizeSamples, _config.SamplingRate * _config.MinSpeechDurationMs / 1000);
        _minSilenceSamples = _config.SamplingRate * _config.MinSilenceDurationMs / 1000;
        _speechPadSamples = _config.SamplingRate * _config.SpeechPadMs / 1000;
        _negativeThreshold = _config.ResolveNegativeThreshold();
        Reset();
    }

    public void Reset()
    {
        _resetStates();
        _triggered = false;
        _tempStart = -1;
        _tempEnd = 0;
        _currentSample = 0;
        LastSpeechProbability = 0f;
    }

    public SpeechBoundary? ProcessChunk(ReadOnlySpan<float> chunk)
    {
        if (chunk.Length != _windowSizeSamples)
        {
            throw new ArgumentException(
                $"Chunk size must be {_windowSizeSamples} samples for {_config.SamplingRate}Hz audio.",
                nameof(chunk));
        }

        // The counter is advanced before scoring, so _currentSample marks the end of this chunk
        // and its start is _currentSample minus one window.
        _currentSample += _windowSizeSamples;

        var speechProbability = _predict(chunk, _config.SamplingRate);
        // Clamping affects only the exposed property; decisions below use the raw value.
        LastSpeechProbability = Math.Clamp(speechProbability, 0f, 1f);

        if (speechProbability >= _config.Threshold && _tempEnd > 0)
        {
            _tempEnd = 0;
        }

        if (!_triggered)
        {
            // Before triggering, any window below the threshold discards the candidate start, so a
            // start needs an unbroken run of loud windows.
            if (speechProbability < _config.Threshold)
            {
                _tempStart = -1;
                return null;
            }

            if (_tempStart < 0)
            {
                _tempStart = _currentSample - _windowSizeSamples;
            }

            // With a 4000-sample minimum and a start at 0, seven windows reach 3584 and return
            // null, and the eighth reaches 4096 and triggers.
            if (_currentSample - _tempStart < _minSpeechSamples)
            {
                return null;
            }

            _triggered = true;
            // The start is moved back by the pad and clamped at 0.
            var startSample = Math.Max(0, _tempStart - _speechPadSamples);
            _tempStart = -1;
            return new SpeechBoundary(SpeechBoundaryType.Start, startSample);
        }

        if (speechProbability < _negativeThreshold && _triggered)
        {
            if (_tempEnd == 0)
            {
                _tempEnd = _currentSample - _windowSizeSamples;
            }

            // With a 1600-sample minimum, the first quiet chunk sets _tempEnd to its own start,
            // and End is returned on the fourth quiet chunk, at a distance of 2048.
            if (_currentSample - _tempEnd < _minSilenceSamples)
            {
                return null;
            }

            // The end is moved forward by the pad without clamping.
            var endSample = _tempEnd + _speechPadSamples;
            _tempEnd = 0;
            _triggered = false;
            return new SpeechBoundary(SpeechBoundaryType.End, endSample);
        }

        return null;
    }
}
