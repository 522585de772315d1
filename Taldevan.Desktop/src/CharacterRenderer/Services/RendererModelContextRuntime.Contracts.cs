using System.Collections.Immutable;
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

/// <summary>
/// Desktop is the default value of this enum.
/// </summary>
public enum CharacterRendererTarget
{
    Desktop,
    Preview,
    Wizard,
}

internal enum RendererGroundingPresentationMode
{
    RendererRoot,
    NativeWindow,
}

internal enum RendererHostPlatform
{
    Other,
    MacOS,
    Windows,
}

/// <summary>
/// Grounding presentation is chosen per target, so the desktop, preview and wizard surfaces can
/// each resolve to a different mode.
/// </summary>
internal interface IRendererGroundingPresentationModeResolver
{
    RendererGroundingPresentationMode Resolve(CharacterRendererTarget target);
}

/// <summary>
/// Only Enqueued means the command was queued; a stale correlation and a transport failure are
/// reported apart so callers can tell them apart.
/// </summary>
public enum RendererModelContextTransportEnqueueOutcome
{
    Enqueued,
    StaleCorrelation,
    TransportFailure,
}

public interface IRendererModelContextTransport
{
    /// <summary>
    /// Immediate commands are intentionally tied to exact issuance/transport/owner
    /// evidence captured before loadVrm, expressionOverrides, or recovery work was
    /// sent. The transaction coordinator, not runtime, performs final revalidation
    /// and enqueue under the desired serializer.
    /// </summary>
    RendererModelContextTransportEnqueueOutcome TryEnqueueLoadVrm(
        RendererModelContextTransportCorrelation correlation,
        RendererTransportLoadRequestId requestId,
        VrmLoadSpec loadSpec);

    /// <summary>
    /// Expression overrides go out under the same correlation rule as loadVrm.
    /// </summary>
    RendererModelContextTransportEnqueueOutcome TryEnqueueExpressionOverrides(
        RendererModelContextTransportCorrelation correlation,
        ImmutableArray<VrmExpressionOverrideSnapshot> expressionOverrides);
}

internal enum RendererModelContextTransportCommandKind
{
    LoadVrm,
    ExpressionOverrides,
}

/// <summary>
/// Says whether recovery follows a model load or a reset of the endpoint.
/// </summary>
public enum RendererModelRecoveryCause
{
    ModelLoad,
    EndpointReset,
}

/// <summary>
/// Chooses whether recovery keeps the resident snapshot or clears the resident state.
/// </summary>
public enum RendererModelRecoveryCommitMode
{
    PreserveResidentSnapshot,
    ResetResidentState,
}

/// <summary>
/// A Deferred result means activation is applied later, not during the completion call.
/// </summary>
public enum RendererMotionSourceActivationApplyMode
{
    Synchronous,
    Deferred,
}

public enum RendererMotionSourceActivationKind
{
    ResidentModelContext,
    MotionMapOnly,
}

/// <summary>
/// The transport correlation is passed with each call, so the desired context and identity aliases
/// are tied to one exact transport.
/// </summary>
public interface IRendererModelContextRuntime
{
    /// <summary>
    /// Returns whether the correlation was taken up, so the caller can tell a refused refresh
    /// apart.
    /// </summary>
    bool RefreshTransportCorrelation(RendererModelContextTransportCorrelation correlation);

    void UpdateDesired(
        RendererModelContextTransportCorrelation correlation,
        CurrentDesiredModelContext desired);

    /// <summary>
    /// Returns false when the alias is not completed, for example when the expected identity no
    /// longer matches.
    /// </summary>
    bool TryCompleteVrmIdentityAlias(
        RendererModelContextTransportCorrelation correlation,
        ModelIntentIdentity expectedIdentity,
        Guid assetId);
}

/// <summary>
/// Bridge from a model transaction to the app-owned live host. The host decides
/// whether the preview/desktop/wizard UI can immediately re-activate its existing source.
/// If that cannot be proven, this boundary makes the recovery load's held-apply path too.
/// </summary>
public interface IRendererMotionSourceActivationSink
{
    /// <summary>
    /// Recovery begins before motion-source activation, so the sink knows about the recovery before
    /// any activation request reaches it.
    /// </summary>
    void BeginModelRecovery(RendererModelRecoveryRequest request);
    void BeginMotionSourceActivation(RendererMotionSourceActivationRequest request);
    /// <summary>
    /// Passing committed false reports the activation as abandoned rather than applied.
    /// </summary>
    RendererMotionSourceActivationApplyMode CompleteMotionSourceActivation(
        RendererMotionSourceActivationId activationId,
        bool committed);
}
