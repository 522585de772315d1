/*
 * Immutable record giving upload and public URLs, object key, content type, size limit and expiry.
 */
namespace Taldevan.Shared.BackendDesktop.Characters;

public sealed record UserDataAssetUploadTargetResponse(
    Guid AssetId,
    string Kind,
    string Visibility,
    string UploadUrl,
    string PublicUrl,
    string ObjectKey,
    string ContentType,
    long MaxBytes,
    DateTimeOffset ExpiresAt,
    IReadOnlyDictionary<string, string>? UploadHeaders = null);
