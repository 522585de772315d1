/*
 * Defines desktop voice models: a TTS kind read from snake_case JSON whose shown text depends on a
 * shared kind check, status constants with case-insensitive tests for voicepacket jobs, and a
 * voicepacket record with size, embedding and audio-processing figures.
 */
using System.Text.Json.Serialization;
using Taldevan.Shared.BackendDesktop.Characters;

namespace Taldevan.Desktop.Features.Voice.Models;

/// <summary>
/// Each JsonPropertyName maps a positional parameter to its snake_case key, such as "display_name"
/// to DisplayName.
/// </summary>
public sealed record DesktopVoiceTtsKind(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("is_public")] bool IsPublic,
    [property: JsonPropertyName("created_at")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("updated_at")] DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// The himawari label applies whenever DesktopVoiceTtsKinds.IsLivetoon accepts Kind, whatever
    /// DisplayName holds; any other kind shows its DisplayName unchanged.
    /// </summary>
    public string DisplayLabel => DesktopVoiceTtsKinds.IsLivetoon(Kind)
        ? DesktopVoiceTtsKinds.LivetoonDisplayLabel
        : DisplayName;

    /// <summary>
    /// Any code that renders this record as text shows DisplayLabel.
    /// </summary>
    public override string ToString() => DisplayLabel;
}

public static class DesktopVoicepacketJobStatuses
{
    public const string Queued = "QUEUED";
    public const string Processing = "PROCESSING";
    public const string Succeeded = "SUCCEEDED";
    public const string Failed = "FAILED";

    /// <summary>
    /// Both QUEUED and PROCESSING count as active, in any letter case; a null status returns false.
    /// </summary>
    public static bool IsActive(string? status) =>
        string.Equals(status, Queued, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(status, Processing, StringComparison.OrdinalIgnoreCase);

    public static bool IsSucceeded(string? status) =>
        string.Equals(status, Succeeded, StringComparison.OrdinalIgnoreCase);

    public static bool IsFailed(string? status) =>
        string.Equals(status, Failed, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Callers that omit the last two arguments get HasSampleAudio false and MarketplaceReference null.
/// </summary>
public sealed record DesktopVoicepacket(
    Guid Id,
    Guid? UserId,
    string Scope,
    string Name,
    string TtsKind,
    long VoicepacketSizeBytes,
    string EmbeddingShape,
    string Dtype,
    int? OriginalAudioCount,
    int? ProcessedSegments,
    int? EncodedSegments,
    double? TotalDuration,
    bool? VadEnabled,
    bool? VadAvailable,
    string SkippedFiles,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    bool HasSampleAudio = false,
    MarketplaceCharacterVoiceReferenceDto? MarketplaceReference = null);
