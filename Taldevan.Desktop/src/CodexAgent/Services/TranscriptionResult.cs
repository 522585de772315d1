/*
 * Holds a transcription's text with an optional confidence and duration.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record TranscriptionResult(string Text, double? Confidence, double? Duration);
