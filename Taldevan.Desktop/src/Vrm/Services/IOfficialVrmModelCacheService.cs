/*
 * Gets or downloads an official VRM model by id, given an access token and expected byte size,
 * with an optional progress callback.
 */
using Taldevan.Desktop.Features.Vrm.Models;

namespace Taldevan.Desktop.Features.Vrm.Services;

public interface IOfficialVrmModelCacheService
{
    Task<string> GetOrDownloadAsync(
        string accessToken,
        Guid modelId,
        long expectedSizeBytes,
        CancellationToken cancellationToken,
        Action<OfficialVrmModelDownloadProgress>? operationProgress);
}
