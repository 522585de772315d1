/*
 * Immutable records describing a voicepacket processing job and a target for uploading its source
 * object.
 */
namespace Taldevan.Desktop.Features.Voice.Models;

/// <summary>
/// The trailing optional parameters default to no error code, message or stage, not retryable, and
/// no retry time or earlier job, so a job record can be built without any failure details.
/// </summary>
public sealed record DesktopVoicepacketJob(
    Guid Id,
    Guid UserId,
    string TtsKind,
    string Name,
    string Scope,
    string SourceObjectKey,
    bool EnableSplitting,
    float MinSec,
    float MaxSec,
    int MinSilenceDurMs,
    string Status,
    string ErrorSummary,
    int? UpstreamStatusCode,
    Guid? VoicepacketId,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    DateTimeOffset UpdatedAt,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    bool Retryable = false,
    DateTimeOffset? RetryAfter = null,
    string? FailureStage = null,
    Guid? RetryOfJobId = null);

/// <summary>
/// UploadHeaders is null unless a caller supplies it.
/// </summary>
public sealed record VoicepacketSourceUploadTarget(
    string UploadUrl,
    string ObjectKey,
    string ContentType,
    long MaxBytes,
    DateTimeOffset ExpiresAt,
    IReadOnlyDictionary<string, string>? UploadHeaders = null);
