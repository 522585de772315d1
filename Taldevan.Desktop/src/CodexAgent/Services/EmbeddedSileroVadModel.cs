using System.Reflection;
using SileroVadSharp;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Loads the Silero VAD weights embedded in the program (resource "silero_vad.onnx").
/// </summary>
internal static class EmbeddedSileroVadModel
{
    private const string ResourceName = "silero_vad.onnx";

    public static SileroVadOnnxModel Create()
    {
        using var stream = typeof(EmbeddedSileroVadModel).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' was not found.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return new SileroVadOnnxModel(buffer.ToArray());
    }
}
