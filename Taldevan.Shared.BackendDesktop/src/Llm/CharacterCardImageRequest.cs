/*
 * Immutable inputs for a character card image job; every text field defaults to an empty string
 * rather than null.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Shared.BackendDesktop.Llm;

/// <summary>
/// Deserialization throws on any JSON property that is not declared here.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CharacterCardImageRequest
{
    public string Operation { get; init; } = string.Empty;

    public string SourceImageBase64 { get; init; } = string.Empty;

    public string BaseImageBase64 { get; init; } = string.Empty;

    public string Instruction { get; init; } = string.Empty;

    public string CharacterName { get; init; } = string.Empty;
}
