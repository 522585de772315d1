/*
 * Immutable record carrying a motion's upload URL, object key, content type, byte limit, expiry
 * and optional extra headers.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionUploadTarget(
    Guid MotionId,
    string UploadUrl,
    string ObjectKey,
    string ContentType,
    long MaxBytes,
    DateTimeOffset ExpiresAt,
    IReadOnlyDictionary<string, string>? UploadHeaders = null);
