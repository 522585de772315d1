/*
 * Messages about a renderer target, covering VRM load progress, acknowledgements that a character
 * or preview was presented or prepared, and preview invalidation. The mutable classes carry string
 * identifiers that default to empty. The readonly record structs group correlation values that are
 * compared by value.
 */
namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

public sealed class VrmLoadStateEvent
{
    public string Target { get; set; } = string.Empty;
    public string TransferId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public VrmLoadState State { get; set; }
    public long BytesReceived { get; set; }
    public long TotalBytes { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class CharacterPresentedEvent
{
    public string Target { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
}

/// <summary>
/// Holds the same owner lease, endpoint stamp and endpoint token as the frame-presented
/// correlation, but no normal-motion issuance token. As a record struct, two instances are equal
/// only when all three members match.
/// </summary>
public readonly record struct PreviewPresentationPreparedReceiptCorrelation(
    RendererOwnerLease OwnerLease,
    RendererEndpointLifecycleStamp Endpoint,
    string RendererEndpointToken);

/// <summary>
/// Host-side confirmation that one concrete preview presentation candidate is prepared.
/// </summary>
public sealed class PreviewPresentationPreparedEvent
{
    /// <summary>
    /// Init-only, so the correlation is fixed once the object is built, while the target and
    /// presentation id stay settable.
    /// </summary>
    public PreviewPresentationPreparedReceiptCorrelation Correlation { get; init; }

    public string Target { get; set; } = string.Empty;

    public string PresentationId { get; set; } = string.Empty;
}

/// <summary>
/// Endpoint correlation for a renderer acknowledgement: the owner lease,
/// the endpoint lifecycle stamp, the renderer endpoint token and the
/// normal-motion issuance token.
/// </summary>
public readonly record struct PreviewFramePresentedReceiptCorrelation(
    RendererOwnerLease OwnerLease,
    RendererEndpointLifecycleStamp Endpoint,
    string RendererEndpointToken,
    RendererNormalMotionIssuanceToken NormalMotionIssuanceToken);

/// <summary>
/// Refers to the normal-motion issuance by a bare revision number instead of a token.
/// </summary>
public readonly record struct PreviewFramePresentationInvalidatedEvent(
    RendererOwnerLease OwnerLease,
    string PresentationId,
    long NormalMotionIssuanceRevision);

public sealed class PreviewFramePresentedEvent
{
    public PreviewFramePresentedReceiptCorrelation Correlation { get; init; }

    public string Target { get; set; } = string.Empty;
    public string PresentationId { get; set; } = string.Empty;
    public string PlaybackId { get; set; } = string.Empty;
}
