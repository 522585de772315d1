/*
 * Declares image generation for character cards: capture a source image, generate from a fresh
 * capture or an existing image file, or refine a base image. Every call is asynchronous,
 * cancellable and returns a string.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.CharacterPreview.Services;

public interface ICharacterCardImageGenerationService
{
    Task<string> CaptureSourceImageAsync(
        CancellationToken cancellationToken,
        CharacterRendererTarget captureTarget = CharacterRendererTarget.Preview);
    Task<string> GenerateFromCaptureAsync(
        string instruction,
        string? characterName,
        CancellationToken cancellationToken,
        CharacterRendererTarget captureTarget = CharacterRendererTarget.Preview);
    Task<string> GenerateFromImageAsync(
        string sourceImagePath,
        string instruction,
        string? characterName,
        CancellationToken cancellationToken);
    /// <summary>
    /// Works from a base image path instead of taking a renderer capture, like
    /// GenerateFromImageAsync.
    /// </summary>
    Task<string> RefineAsync(
        string baseImagePath,
        string instruction,
        string? characterName,
        CancellationToken cancellationToken);
}
