/*
 * Progress snapshot for downloading one official VRM model, with a flag marking a cache hit.
 */
namespace Taldevan.Desktop.Features.Vrm.Models;

public sealed record OfficialVrmModelDownloadProgress(
    Guid ModelId,
    long BytesDownloaded,
    long TotalBytes,
    bool IsCacheHit = false)
{
    /// <summary>
    /// Clamped to 0–100, and 0 when TotalBytes is zero or negative; for example, 30 of 120 bytes
    /// gives 25.
    /// </summary>
    public double Percent => TotalBytes > 0
        ? Math.Clamp(BytesDownloaded * 100.0 / TotalBytes, 0, 100)
        : 0;
}
