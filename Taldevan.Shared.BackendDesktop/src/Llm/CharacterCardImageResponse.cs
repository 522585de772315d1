/*
 * Returns a generated image as base64 text with its MIME type.
 */
namespace Taldevan.Shared.BackendDesktop.Llm;

public sealed record CharacterCardImageResponse
{
    public string ImageBase64 { get; init; } = string.Empty;

    public string MimeType { get; init; } = string.Empty;
}
