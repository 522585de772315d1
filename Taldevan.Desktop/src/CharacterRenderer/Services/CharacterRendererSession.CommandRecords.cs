/*
 * Declares the private value types and per-endpoint state that the renderer session uses to queue
 * commands and match renderer events. Correlation records and cleanup tokens pair an owner lease
 * with an endpoint lifecycle stamp so a later event can be checked against both.
 * PendingRendererCommand carries serialized JSON plus optional issuance and cleanup tokens, and
 * its copy methods swap one field while keeping the rest. RendererEndpoint holds each target's web
 * view, lifecycle, pending command list, active correlations and revision counters.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using System.Runtime.InteropServices;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed partial class CharacterRendererSession : IAsyncDisposable, IRendererModelContextTransport
{
    /// <summary>
    /// As a record struct, two captures compare equal only when token, lease, endpoint stamp and
    /// PointerCaptureSessionId all match.
    /// </summary>
    private readonly record struct RendererPointerCaptureCorrelation(
        RendererEndpointEventToken Token,
        RendererOwnerLease OwnerLease,
        RendererEndpointLifecycleStamp Endpoint,
        long PointerCaptureSessionId);

    private readonly record struct PreviewPageLeaveCleanupToken(Guid Value)
    {
        /// <summary>
        /// Each call draws a new random Guid, so two cleanup operations never share a token even if
        /// they start together.
        /// </summary>
        public static PreviewPageLeaveCleanupToken Create() => new(Guid.NewGuid());
    }

    /// <summary>
    /// Pairs a generation number with a completion source that callers can await; OwnsDrain is
    /// carried as given.
    /// </summary>
    private readonly record struct RendererFlushLease(
        long Generation,
        TaskCompletionSource<bool> Completion,
        bool OwnsDrain);

    /// <summary>
    /// Ties one cleanup token to the owner lease that left and the endpoint stamp it applied to.
    /// </summary>
    private readonly record struct PreviewPageLeaveCleanupOperation(
        PreviewPageLeaveCleanupToken Token,
        RendererOwnerLease DepartedOwner,
        RendererEndpointLifecycleStamp Endpoint);

    /// <summary>
    /// Groups the JSON payload, a flush flag and the invalidation event into one value.
    /// </summary>
    private readonly record struct PreviewFrameFenceUpdate(
        string Json,
        bool ShouldFlush,
        PreviewFramePresentationInvalidatedEvent Invalidated);

    /// <summary>
    /// A class rather than a record, so instances compare by reference; all optional tokens default
    /// to null and the cleanup flag to false.
    /// </summary>
    private sealed class PendingRendererCommand(
        RendererEndpointLifecycleStamp Endpoint,
        RendererOwnerLease OwnerLease,
        string Json,
        WizardOverlayEventToken? OverlayEventToken = null,
        RendererNormalMotionIssuanceToken? NormalMotionIssuanceToken = null,
        RendererPreviewCalibrationIssuanceToken? PreviewCalibrationIssuanceToken = null,
        PreviewPageLeaveCleanupToken? PreviewPageLeaveCleanupToken = null,
        bool IsPreviewCalibrationCleanup = false)
    {
        /// <summary>
        /// Each initializer reads the primary-constructor parameter of the same name, so the values
        /// are fixed at construction and only the get-only properties expose them.
        /// </summary>
        public RendererEndpointLifecycleStamp Endpoint { get; } = Endpoint;
        public RendererOwnerLease OwnerLease { get; } = OwnerLease;
        public string Json { get; } = Json;
        public WizardOverlayEventToken? OverlayEventToken { get; } = OverlayEventToken;
        public RendererNormalMotionIssuanceToken? NormalMotionIssuanceToken { get; } = NormalMotionIssuanceToken;
        public RendererPreviewCalibrationIssuanceToken? PreviewCalibrationIssuanceToken { get; } =
            PreviewCalibrationIssuanceToken;
        public PreviewPageLeaveCleanupToken? PreviewPageLeaveCleanupToken { get; } =
            PreviewPageLeaveCleanupToken;
        public bool IsPreviewCalibrationCleanup { get; } = IsPreviewCalibrationCleanup;

        /// <summary>
        /// Returns a new command with only the endpoint stamp replaced; the original instance is
        /// left unchanged.
        /// </summary>
        public PendingRendererCommand Retag(RendererEndpointLifecycleStamp endpoint) =>
            new(
                endpoint,
                OwnerLease,
                Json,
                OverlayEventToken,
                NormalMotionIssuanceToken,
                PreviewCalibrationIssuanceToken,
                PreviewPageLeaveCleanupToken,
                IsPreviewCalibrationCleanup);

        /// <summary>
        /// Same copy pattern as Retag, but replaces only the page-leave cleanup token and keeps the
        /// original endpoint stamp.
        /// </summary>
        public PendingRendererCommand WithPreviewPageLeaveCleanupToken(
            PreviewPageLeaveCleanupToken cleanupToken) =>
            new(
                Endpoint,
                OwnerLease,
                Json,
                OverlayEventToken,
                NormalMotionIssuanceToken,
                PreviewCalibrationIssuanceToken,
                cleanupToken,
                IsPreviewCalibrationCleanup);
    }

    private sealed partial class RendererEndpoint(CharacterRendererTarget target)
    {
        public CharacterRendererTarget Target { get; } = target;
        public NativeWebView? WebView { get; private set; }
        /// <summary>
        /// The lifecycle begins at navigation version 0 and is created once per endpoint, since the
        /// property is get-only.
        /// </summary>
        public RendererEndpointLifecycle Lifecycle { get; } = new(new RendererNavigationVersion(0));
        public RendererEndpointLifecycleStamp? DocumentEndpoint { get; set; }
        /// <summary>
        /// A plain counter with a public setter; no bounds are enforced here.
        /// </summary>
        public int ExpectedNavigationStarts { get; set; }
        public StageGroundingState? StageGrounding { get; set; }
        public StageProjectionRequest? RequestedStageProjection { get; set; }
        public CurrentStageProjection? CurrentStageProjection { get; set; }
        /// <summary>
        /// Private revision counters like this one can change only inside RendererEndpoint's own
        /// members.
        /// </summary>
        private long StageProjectionRevision { get; set; }
        public RendererEndpointLifecycleStamp? LastBootstrapEndpoint { get; set; }
        public RendererOwnerLease? LastBootstrapOwner { get; set; }
        /// <summary>
        /// The list is created empty and never replaced, so every caller adds to and removes from
        /// this same instance.
        /// </summary>
        public List<PendingRendererCommand> Pending { get; } = [];
        public WizardOverlayEventCorrelation? ActiveOverlayEventCorrelation { get; set; }
        public RendererEndpointEventCorrelation? ActiveRendererEndpointEventCorrelation { get; set; }
        public RendererDomDragCorrelation? ActiveRendererDomDragCorrelation { get; set; }
        public RendererPointerCaptureCorrelation? ActiveRendererPointerCaptureCorrelation { get; set; }
        public string? PreviewFrameExpectationPresentationId { get; set; }
        public RendererNormalMotionIssuanceToken? PreviewFrameExpectationIssuance { get; set; }
        public string? ExpectedPreviewFramePlaybackId { get; set; }
        private RendererEndpointEventCorrelation? MotionWindowPresentationRevisionCorrelation { get; set; }
        private long LastMotionWindowPresentationRevision { get; set; }
        private RendererEndpointEventCorrelation? CharacterVisualTopRevisionCorrelation { get; set; }
        private long LastCharacterVisualTopRevision { get; set; }
        private bool CharacterVisualTopActive { get; set; }
        private bool CharacterVisualTopInvalidationPending { get; set; }
        public long RendererDomDragInputRevision { get; set; }
        public long RendererPointerCaptureInputRevision { get; set; }
        private RendererEndpointEventCorrelation? PointerHitRevisionCorrelation { get; set; }
        private long LastPointerHitRevision { get; set; }
        private long NextPointerSampleRevision { get; set; }
        private long CurrentPointerSampleRevision { get; set; }
        private long CurrentPointerFrameRevision { get; set; }
        /// <summary>
        /// Both coordinates are null until a member of this class sets them, because the setters
        /// are private.
        /// </summary>
        public double? CurrentPointerScreenX { get; private set; }
        public double? CurrentPointerScreenY { get; private set; }
    }
}
