/*
 * Progress snapshot for one named file transfer, identified by TransferId.
 */
namespace Taldevan.Desktop.Features.Vrm.Models;

public sealed record VrmTransferProgress(
    string TransferId,
    string FileName,
    long BytesSent,
    long TotalBytes)
{
    /// <summary>
    /// Not clamped: BytesSent above TotalBytes gives more than 100, and a non-positive TotalBytes
    /// gives 0.
    /// </summary>
    public double Percent => TotalBytes > 0
        ? BytesSent * 100.0 / TotalBytes
        : 0;
}
