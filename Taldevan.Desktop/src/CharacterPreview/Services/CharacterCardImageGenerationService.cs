using System.IO;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Shared.BackendDesktop.Llm;

namespace Taldevan.Desktop.Features.CharacterPreview.Services;

/// <summary>
/// Makes character card images with the backend's image model: from a renderer capture, from an
/// image file, or by refining an earlier result. Each result is stored as a new file whose path is
/// returned.
/// </summary>
public sealed class CharacterCardImageGenerationService : ICharacterCardImageGenerationService
{
    private readonly CharacterPreviewRenderCaptureService _capture;
    private readonly IDesktopCharacterAiClient _aiClient;
    private readonly Func<CancellationToken, Task<string?>> _accessTokenProvider;
    private readonly string _outputDirectory;

    public CharacterCardImageGenerationService(
        CharacterPreviewRenderCaptureService capture,
        IDesktopCharacterAiClient aiClient,
        Func<CancellationToken, Task<string?>> accessTokenProvider)
        : this(capture, aiClient, accessTokenProvider, DaldalixDesktopProduct.ResolveLocalAppDataPath("CharacterCards", "generated"))
    {
    }

    internal CharacterCardImageGenerationService(
        CharacterPreviewRenderCaptureService capture,
        IDesktopCharacterAiClient aiClient,
        Func<CancellationToken, Task<string?>> accessTokenProvider,
        string outputDirectory)
    {
        _capture = capture;
        _aiClient = aiClient;
        _accessTokenProvider = accessTokenProvider;
        _outputDirectory = outputDirectory;
    }

    public Task<string> CaptureSourceImageAsync(
        CancellationToken cancellationToken,
        CharacterRendererTarget captureTarget = CharacterRendererTarget.Preview)
        => _capture.CaptureAsync(captureTarget, cancellationToken);

    public async Task<string> GenerateFromCaptureAsync(
        string instruction,
        string? characterName,
        CancellationToken cancellationToken,
        CharacterRendererTarget captureTarget = CharacterRendererTarget.Preview)
    {
        var sourceImagePath = await _capture.CaptureAsync(captureTarget, cancellationToken).ConfigureAwait(false);
        return await GenerateFromImageAsync(sourceImagePath, instruction, characterName, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<string> GenerateFromImageAsync(
        string sourceImagePath,
        string instruction,
        string? characterName,
        CancellationToken cancellationToken)
    {
        var request = new CharacterCardImageRequest
        {
            Operation = CharacterCardImageOperations.Generation,
            SourceImageBase64 = await ReadBase64Async(sourceImagePath, cancellationToken).ConfigureAwait(false),
            Instruction = instruction,
            CharacterName = characterName ?? string.Empty
        };
        return await SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> RefineAsync(
        string baseImagePath,
        string instruction,
        string? characterName,
        CancellationToken cancellationToken)
    {
        var request = new CharacterCardImageRequest
        {
            Operation = CharacterCardImageOperations.Refinement,
            BaseImageBase64 = await ReadBase64Async(baseImagePath, cancellationToken).ConfigureAwait(false),
            Instruction = instruction,
            CharacterName = characterName ?? string.Empty
        };
        return await SendAsync(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a signed-in session nothing is sent and the call fails with a message for the user.
    /// </summary>
    private async Task<string> SendAsync(CharacterCardImageRequest request, CancellationToken cancellationToken)
    {
        var accessToken = await _accessTokenProvider(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new InvalidOperationException("カード画像を作成するにはログインしてください。");
        }

        var response = await _aiClient.GenerateCardImageAsync(accessToken, request, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(response.ImageBase64))
        {
            throw new InvalidOperationException("カード画像が生成されませんでした。");
        }

        var bytes = Convert.FromBase64String(response.ImageBase64);
        Directory.CreateDirectory(_outputDirectory);
        var path = Path.Combine(_outputDirectory, Guid.NewGuid().ToString("N") + ToExtension(response.MimeType));
        await File.WriteAllBytesAsync(path, bytes, cancellationToken).ConfigureAwait(false);
        return path;
    }

    private static async Task<string> ReadBase64Async(string path, CancellationToken cancellationToken)
        => Convert.ToBase64String(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false));

    internal static string ToExtension(string? mimeType) => mimeType?.Trim().ToLowerInvariant() switch
    {
        "image/jpeg" or "image/jpg" => ".jpg",
        "image/webp" => ".webp",
        _ => ".png"
    };
}
