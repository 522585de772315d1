/*
 * Describes an upload with its kind, file name, content type and byte length, plus a SHA-256
 * checksum that is null unless given.
 */
namespace Taldevan.Shared.BackendDesktop.Characters;

public sealed record CreateUserDataAssetUploadTargetRequest(
    string Kind,
    string FileName,
    string ContentType,
    long ContentLength,
    string? ChecksumSha256 = null);
