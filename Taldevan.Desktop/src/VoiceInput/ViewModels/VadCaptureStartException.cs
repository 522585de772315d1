namespace Taldevan.Desktop.Features.VoiceInput.ViewModels;

/// <summary>
/// A VAD test that could not start; the message is shown to the user as it is.
/// </summary>
public sealed class VadCaptureStartException : Exception
{
    public VadCaptureStartException(string message)
        : base(message)
    {
    }
}
