namespace Taldevan.Desktop.Features.VoiceInput.ViewModels;

/// <summary>
/// One waveform column of the VAD test: the upper half grows up from the centre line, the lower
/// half grows down.
/// </summary>
public sealed record VadWaveformSampleView(double UpperHeight, double LowerHeight);
