using System.Collections.Immutable;

namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// Order runs from Unspecified through Receiving and Loading to one of the two terminal states,
/// Loaded or Failed.
/// </summary>
public enum VrmLoadState
{
    Unspecified,
    Receiving,
    Loading,
    Loaded,
    Failed,
}

/// <summary>
/// The fixed bootstrap order agreed for every renderer. Preview-to-desktop owner
/// recovery invalidates and restarts the order without changing how it is written.
/// </summary>
public enum RendererBootstrapPhase
{
    /// <summary>
    /// Members are declared in bootstrap order, so their numeric values follow that order and
    /// renumbering them changes any comparison made on them.
    /// </summary>
    Initialize,
    PreviewPresentation,
    DisplaySettings,
    StableDesiredState,
    SafeStage,
    FreshModelLoad,
}

/// <summary>
/// Unspecified is the default value, so an uninitialized anchor reads as neither Center nor Bottom.
/// </summary>
public enum StageGroundingAnchor
{
    Unspecified,
    Center,
    Bottom,
}

/// <summary>
/// Keeps passive desktop hit testing separate from hover-driven move arming.
/// </summary>
public enum WindowInteractionMode
{
    Unspecified,
    ClickThrough,
    MoveArmed,
}

/// <summary>
/// Distinguishes a fully validated live preview image from placeholder or fallback
/// rendering results.
/// </summary>
public enum PreviewImageCaptureState
{
    Unspecified,
    Rendering,
    Completed,
    Failed,
}

/// <summary>
/// Inactive comes first and is therefore the default, so a fresh owner state means no preview owns
/// the renderer.
/// </summary>
public enum PreviewOwnerState
{
    Inactive,
    PreviewNormal,
    PreviewCalibration,
}

/// <summary>
/// A one-time answer to: "Does the renderer WebView UI respond to the real ready signal right now?"
/// This deliberately does not identify the renderer document or process.
/// </summary>
public enum RendererTransportReadiness
{
    NotReady,
    BridgeProbePending,
    ProtocolReady,
}

/// <summary>
/// IgnoredStale is the only outcome that does not report the protocol as ready or start a reset.
/// </summary>
public enum RealReadyOutcome
{
    IgnoredStale,
    ProtocolReady,
    ProtocolReadyAndResetCompleted,
    ExpectedAcknowledgementAfterBridgeProbe,
    UnexpectedReadyResetStarted,
}

public enum PreviewIssuanceSuspensionReason
{
    OwnerInactive,
    ModelContextPending,
    TransportReset,
    NoMatchingResident,
}

/// <summary>
/// RejectedStale is the only outcome where the load terminal is not accepted.
/// </summary>
public enum RendererLoadTerminalOutcome
{
    RejectedStale,
    AcceptedChainContinues,
    AcceptedCurrentDesiredReady,
    AcceptedResidentFallback,
    AcceptedFailedBarrier,
    AcceptedCatchUpBlocked,
    AcceptedFailureInterrupted,
    AcceptedFailurePublicationUnavailable,
    DestroyedAfterPublicationAttempt,
    StaleDestroyedAfterPublicationAttempt,
    TransportFailure,
}

/// <summary>
/// Only ExplicitModelReplacement names a change of model; the other two causes keep or fill in the
/// current identity.
/// </summary>
public enum RendererModelContextPublishCause
{
    ContinueCurrent,
    PassiveIdentityHydration,
    ExplicitModelReplacement,
}

public enum TransportResetReason
{
    Disconnect,
    RendererNavigation,
    DetachWhileOwnerActive,
    UnexpectedReadyAfterRealReadyAcknowledged,
}

/// <summary>
/// Applied is the default value, so an uninitialized outcome reads as success.
/// </summary>
public enum RendererOwnerMutationOutcome
{
    Applied,
    StaleOwnerLease,
    MismatchedResidentContext,
}

/// <summary>
/// Records how far the desired character advanced without mutating CatchUpIntent.
/// </summary>
public enum RendererModelContextCatchUpState
{
    Unavailable,
    AwaitingResident,
    AwaitingSpec,
    Pending,
    Dispatched,
    Failed,
    Current,
    CatchingUp,
    ActivationCommitted,
    ActivationFailed,
}
