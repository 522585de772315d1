/*
 * Checks a local VRM file path and queues it for loading on the character renderer session. It
 * returns a status message instead of throwing for problems with the file itself. The public
 * overloads differ only in whether a renderer owner lease is supplied and whether the caller
 * provides the transfer id or a new 32-hex-digit one is generated. All of them return an already
 * completed task, because the work ends once the load is queued.
 */
using System.IO;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Vrm.Models;

namespace Taldevan.Desktop.Features.Vrm.Services;

public sealed class VrmTransferService
{
    public VrmTransferService(CharacterRendererSession session)
    {
        _session = session;
    }

    public event Action<VrmTransferProgress>? ProgressChanged;

    public Task<string> TransferAsync(
        string? path,
        CharacterExpressionMap expressionMap,
        CancellationToken cancellationToken)
        => TransferCoreAsync(
            ownerLease: null,
            transferId: Guid.NewGuid().ToString("N"),
            path,
            expressionMap,
            cancellationToken);

    public Task<string> TransferAsync(
        RendererOwnerLease ownerLease,
        string? path,
        CharacterExpressionMap expressionMap,
        CancellationToken cancellationToken)
        => TransferCoreAsync(
            ownerLease,
            transferId: Guid.NewGuid().ToString("N"),
            path,
            expressionMap,
            cancellationToken);

    public Task<string> TransferAsync(
        string transferId,
        string? path,
        CharacterExpressionMap expressionMap,
        CancellationToken cancellationToken)
        => TransferCoreAsync(ownerLease: null, transferId, path, expressionMap, cancellationToken);

    public Task<string> TransferAsync(
        RendererOwnerLease ownerLease,
        string transferId,
        string? path,
        CharacterExpressionMap expressionMap,
        CancellationToken cancellationToken)
        => TransferCoreAsync(ownerLease, transferId, path, expressionMap, cancellationToken);

    /// <summary>
    /// The checks run in a fixed order: blank path, missing file, wrong extension, then empty file.
    /// Each failure returns its own message, and nothing is queued.
    /// </summary>
    private Task<string> TransferCoreAsync(
        RendererOwnerLease? ownerLease,
        string transferId,
        string? path,
        CharacterExpressionMap expressionMap,
        CancellationToken cancellationToken)
    {
        // Cancellation and a blank transferId throw, unlike the path problems below, which return
        // a message.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrWhiteSpace(transferId);
        if (string.IsNullOrWhiteSpace(path))
        {
            return Task.FromResult("VRM file path is empty.");
        }

        if (!File.Exists(path))
        {
            return Task.FromResult($"VRM file was not found: {path}");
        }

        var file = new FileInfo(path);
        // The extension comparison ignores case, so "MODEL.VRM" is accepted.
        if (!string.Equals(file.Extension, ".vrm", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult("Select a .vrm file.");
        }

        if (file.Length <= 0)
        {
            return Task.FromResult("VRM file is empty.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // With a lease, the lease-checked overload is used. In either case a false result means
        // nothing was queued and no progress is raised.
        var queued = ownerLease is { } lease
            ? _session.QueueLoadVrm(lease, transferId, file.FullName, expressionMap)
            : _session.QueueLoadVrm(transferId, file.FullName, expressionMap);
        if (!queued)
        {
            return Task.FromResult("VRM load was skipped because the renderer owner changed.");
        }

        // The event fires only after a successful queue, with the file length passed for both size
        // arguments.
        ProgressChanged?.Invoke(new VrmTransferProgress(
            transferId,
            file.Name,
            file.Length,
            file.Length));
        // The N0 format adds group separators to the size, for example "1,048,576 bytes".
        return Task.FromResult($"Queued VRM load: {file.Name} ({file.Length:N0} bytes)");
    }

    private readonly CharacterRendererSession _session;
}
