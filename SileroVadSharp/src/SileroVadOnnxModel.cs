using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SileroVadSharp;

/// <summary>
/// The Silero VAD ONNX model: scores one frame at a time and carries its recurrent state and the
/// tail of the previous frame (the context) from call to call until <see cref="ResetStates"/>.
/// </summary>
public sealed class SileroVadOnnxModel : IDisposable
{
    private const int StateSize = 128;

    private readonly InferenceSession _session;
    private float[] _state = [];
    private float[] _context = [];
    private int _batchSize;
    private int _lastSamplingRate;

    public SileroVadOnnxModel(string modelPath)
        : this(new InferenceSession(modelPath, CreateOptions()))
    {
    }

    public SileroVadOnnxModel(byte[] modelBytes)
        : this(new InferenceSession(modelBytes, CreateOptions()))
    {
    }

    private SileroVadOnnxModel(InferenceSession session)
    {
        _session = session;
        ResetStates(batchSize: 1);
    }

    public void ResetStates(int batchSize)
    {
        _batchSize = batchSize;
        // Zeroed recurrent state laid out as 2 x batch x 128.
        _state = new float[2 * batchSize * StateSize];
        _context = [];
        _lastSamplingRate = 0;
    }

    /// <summary>
    /// Returns the speech probability of one frame of 512 samples at 16 kHz or 256 at 8 kHz.
    /// </summary>
    public float PredictSingle(ReadOnlySpan<float> chunk, int samplingRate)
    {
        if (samplingRate is not (8000 or 16000))
        {
            throw new ArgumentException("Only 8000Hz and 16000Hz sample rates are supported.", nameof(samplingRate));
        }

        var windowSize = samplingRate == 16000 ? 512 : 256;
        if (chunk.Length != windowSize)
        {
            throw new ArgumentException($"Chunk size must be {windowSize} samples for {samplingRate}Hz audio.", nameof(chunk));
        }

        var contextSize = samplingRate == 16000 ? 64 : 32;
        // State from a different rate or batch size does not carry over. ResetStates zeroes
        // _lastSamplingRate, so the rate is recorded after the reset.
        if (_lastSamplingRate != samplingRate || _batchSize != 1)
        {
            ResetStates(batchSize: 1);
            _lastSamplingRate = samplingRate;
        }

        // After a reset the context is empty, so the first frame is preceded by zeros.
        if (_context.Length != contextSize)
        {
            _context = new float[contextSize];
        }

        // The model input is the context followed by the frame: 64 + 512 = 576 samples at 16 kHz,
        // 32 + 256 = 288 at 8 kHz.
        var input = new float[contextSize + windowSize];
        _context.CopyTo(input, 0);
        chunk.CopyTo(input.AsSpan(contextSize));

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input", new DenseTensor<float>(input, [1, input.Length])),
            NamedOnnxValue.CreateFromTensor("state", new DenseTensor<float>(_state, [2, 1, StateSize])),
            NamedOnnxValue.CreateFromTensor("sr", new DenseTensor<long>(new long[] { samplingRate }, Array.Empty<int>()))
        };

        using var results = _session.Run(inputs);
        var probability = results.First(r => r.Name == "output").AsTensor<float>().GetValue(0);
        _state = results.First(r => r.Name == "stateN").AsTensor<float>().ToArray();
        // The last contextSize samples of this input become the context for the next call.
        _context = input[^contextSize..];
        return probability;
    }

    public void Dispose()
    {
        _session.Dispose();
    }

    private static SessionOptions CreateOptions()
    {
        return new SessionOptions
        {
            InterOpNumThreads = 1,
            IntraOpNumThreads = 1
        };
    }
}
