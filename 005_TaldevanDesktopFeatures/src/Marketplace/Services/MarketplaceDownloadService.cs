using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Taldevan.Desktop.Features.Marketplace.Services;

/// <summary>
/// Derives from InvalidOperationException, so existing catch blocks for that type also catch
/// download failures.
/// </summary>
internal sealed class MarketplaceDownloadException : InvalidOperationException
{
    public MarketplaceDownloadException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Record equality compares all four Guids, so identities match only when every field matches.
/// </summary>
internal sealed record MarketplaceAssetIdentity(Guid AccountId, Guid ProductId, Guid ReleaseId, Guid ItemId);

internal sealed record MarketplaceEncryptedAssetWriteResult(
    long SizeBytes,
    string ChecksumSha256Hex);
