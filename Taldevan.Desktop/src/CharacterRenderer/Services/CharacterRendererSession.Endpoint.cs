/*
 * Holds the per-endpoint renderer state for a session: pointer samples and hit revisions,
 * motion-window presentation revisions, character visual-top state, stage projection revisions,
 * overlay event correlation, health snapshot values and WebView event wiring. The revision
 * trackers share one rule. A revision is accepted when its correlation differs from the stored
 * one, which also resets the baseline, or when it is strictly greater than the last revision
 * accepted under the same correlation. Their getters report a value only while the stored
 * correlation is still the active one. The effect records capture a payload and hand it to the
 * session's matching "Now" method when Publish is called.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed partial class CharacterRendererSession : IAsyncDisposable, IRendererModelContextTransport
{
    private sealed partial class RendererEndpoint
    {
        /// <summary>
        /// Records the latest pointer sample and returns its new revision. If
        /// NextPointerSampleRevision was 4, the counter becomes 5 and 5 is returned. Later hit
        /// checks compare against this sample and frame revision.
        /// </summary>
        public long RegisterPointerSample(
            long frameRevision,
            double? pointerScreenX,
            double? pointerScreenY)
        {
            // Zero is a valid frame revision; only negative values are rejected. Null screen
            // coordinates are stored as given.
            if (frameRevision < 0) throw new ArgumentOutOfRangeException(nameof(frameRevision));
            // The checked increment throws OverflowException instead of wrapping, so sample
            // revisions never go backwards.
            CurrentPointerSampleRevision = checked(NextPointerSampleRevision += 1);
            CurrentPointerFrameRevision = frameRevision;
            CurrentPointerScreenX = pointerScreenX;
            CurrentPointerScreenY = pointerScreenY;
            return CurrentPointerSampleRevision;
        }

        /// <summary>
        /// Example: under correlation A, hit 3 is accepted, a repeat of 3 is rejected and 5 is
        /// accepted. A hit of 1 under correlation B is then accepted because the baseline is reset.
        /// </summary>
        public bool TryAcceptPointerHitRevision(
            RendererEndpointEventCorrelation correlation,
            long pointerHitRevision)
        {
            // Non-positive revisions are always refused, so 0 can serve as the "nothing accepted"
            // value that ClearPointerHitRevision restores.
            if (pointerHitRevision <= 0) return false;
            if (PointerHitRevisionCorrelation != correlation)
            {
                PointerHitRevisionCorrelation = correlation;
                LastPointerHitRevision = pointerHitRevision;
                return true;
            }

            if (pointerHitRevision <= LastPointerHitRevision) return false;
            LastPointerHitRevision = pointerHitRevision;
            return true;
        }

        /// <summary>
        /// With the correlation set to null, the next hit under any non-null correlation is
        /// accepted, whatever its revision.
        /// </summary>
        public void ClearPointerHitRevision()
        {
            PointerHitRevisionCorrelation = null;
            LastPointerHitRevision = 0;
        }

        /// <summary>
        /// A hit counts as current only if it is the exact revision last accepted and its lease and
        /// endpoint match the stored correlation. That correlation must still be the active one.
        /// The hit must also refer to the latest registered pointer sample and frame, so any
        /// RegisterPointerSample call makes earlier hits stale.
        /// </summary>
        public bool IsCurrentPointerHit(RendererPointerHitStateEvent state)
        {
            return PointerHitRevisionCorrelation is { } correlation
                && correlation == ActiveRendererEndpointEventCorrelation
                && correlation.OwnerLease == state.OwnerLease
                && correlation.Endpoint == state.Endpoint
                && LastPointerHitRevision == state.PointerHitRevision
                && IsCurrentPointerSample(
                    correlation,
                    state.PointerSampleRevision,
                    state.FrameRevision);
        }

        /// <summary>
        /// Compares with the values last stored by RegisterPointerSample. A newer sample makes this
        /// false for older ones.
        /// </summary>
        public bool IsCurrentPointerSample(
            RendererEndpointEventCorrelation correlation,
            long pointerSampleRevision,
            long frameRevision)
        {
            return correlation == ActiveRendererEndpointEventCorrelation
                && CurrentPointerSampleRevision == pointerSampleRevision
                && CurrentPointerFrameRevision == frameRevision;
        }

        /// <summary>
        /// Uses the same acceptance rule as pointer hits: a correlation change resets the baseline,
        /// and otherwise the revision must strictly increase.
        /// </summary>
        public bool TryAcceptMotionWindowPresentationRevision(
            RendererEndpointEventCorrelation correlation,
            long presentationRevision)
        {
            if (presentationRevision <= 0) return false;
            if (MotionWindowPresentationRevisionCorrelation != correlation)
            {
                MotionWindowPresentationRevisionCorrelation = correlation;
                LastMotionWindowPresentationRevision = presentationRevision;
                return true;
            }
            if (presentationRevision <= LastMotionWindowPresentationRevision) return false;
            LastMotionWindowPresentationRevision = presentationRevision;
            return true;
        }

        /// <summary>
        /// Returns 0 when the stored correlation is no longer active or belongs to another owner
        /// lease. It also returns 0 when that correlation's endpoint is not both the lifecycle's
        /// current endpoint and the document endpoint. Since only positive revisions are accepted,
        /// 0 means nothing usable.
        /// </summary>
        public long GetLatestAcceptedMotionWindowPresentationRevision(RendererOwnerLease currentOwnerLease)
        {
            return MotionWindowPresentationRevisionCorrelation is { } correlation
                && correlation == ActiveRendererEndpointEventCorrelation
                && correlation.OwnerLease == currentOwnerLease
                && correlation.Endpoint == Lifecycle.CurrentEndpoint
                && correlation.Endpoint == DocumentEndpoint
                ? LastMotionWindowPresentationRevision
                : 0;
        }

        public void ClearMotionWindowPresentationRevision()
        {
            MotionWindowPresentationRevisionCorrelation = null;
            LastMotionWindowPresentationRevision = 0;
        }

        /// <summary>
        /// Resets the presentation id, issuance and playback id together, so no partial expectation
        /// is left behind.
        /// </summary>
        public void ClearPreviewFrameExpectation()
        {
            PreviewFrameExpectationPresentationId = null;
            PreviewFrameExpectationIssuance = null;
            ExpectedPreviewFramePlaybackId = null;
        }

        /// <summary>
        /// Uses the same acceptance rule as the other revisions, with one addition. Only an
        /// accepted event updates the active flag.
        /// </summary>
        public bool TryAcceptCharacterVisualTop(
            RendererEndpointEventCorrelation correlation,
            CharacterVisualTopEvent visualTop)
        {
            if (visualTop.VisualRevision <= 0) return false;
            if (CharacterVisualTopRevisionCorrelation != correlation)
            {
                CharacterVisualTopRevisionCorrelation = correlation;
                LastCharacterVisualTopRevision = visualTop.VisualRevision;
            }
            else if (visualTop.VisualRevision <= LastCharacterVisualTopRevision)
            {
                return false;
            }
            else
            {
                LastCharacterVisualTopRevision = visualTop.VisualRevision;
            }

            CharacterVisualTopActive = visualTop.Active;
            // A freshly accepted report supersedes any invalidation queued by
            // ResetCharacterVisualTop, so that invalidation is dropped.
            CharacterVisualTopInvalidationPending = false;
            return true;
        }

        public long GetLatestAcceptedCharacterVisualTopRevision(RendererOwnerLease currentOwnerLease)
        {
            return CharacterVisualTopRevisionCorrelation is { } correlation
                && correlation == ActiveRendererEndpointEventCorrelation
                && correlation.OwnerLease == currentOwnerLease
                && correlation.Endpoint == Lifecycle.CurrentEndpoint
                && correlation.Endpoint == DocumentEndpoint
                ? LastCharacterVisualTopRevision
                : 0;
        }

        /// <summary>
        /// Queues an invalidation only when the visual top was active, so consumers are told once
        /// rather than on every reset. It then drops the correlation and baseline, so the next
        /// report is accepted.
        /// </summary>
        public void ResetCharacterVisualTop()
        {
            if (CharacterVisualTopActive)
            {
                CharacterVisualTopInvalidationPending = true;
            }
            CharacterVisualTopActive = false;
            CharacterVisualTopRevisionCorrelation = null;
            LastCharacterVisualTopRevision = 0;
        }

        /// <summary>
        /// One-shot consume: returns true at most once for each invalidation queued by a reset.
        /// </summary>
        public bool TryTakeCharacterVisualTopInvalidation()
        {
            if (!CharacterVisualTopInvalidationPending) return false;
            CharacterVisualTopInvalidationPending = false;
            return true;
        }

        /// <summary>
        /// Unlike ResetCharacterVisualTop, keeps the correlation and revision baseline and queues
        /// no invalidation. It returns whether the flag was actually cleared.
        /// </summary>
        public bool InvalidateCharacterVisualTopForModelSwitch()
        {
            if (!CharacterVisualTopActive) return false;
            CharacterVisualTopActive = false;
            return true;
        }

        /// <summary>
        /// The test path needs both the force flag and a dispatch delegate. Otherwise sending
        /// requires protocol readiness and an attached WebView.
        /// </summary>
        public bool CanSend => (ForceCanSendForTesting && DispatchForTesting is not null)
            || (Lifecycle.Readiness == RendererTransportReadiness.ProtocolReady && WebView is not null);
        public Func<string, Task<bool>>? DispatchForTesting { get; set; }
        public bool ForceCanSendForTesting { get; set; }
        public bool Flushing { get; set; }
        public TaskCompletionSource<bool>? ActiveFlushCompletion { get; set; }
        public long FlushGeneration { get; set; }
        public long ActiveFlushGeneration { get; set; }

        /// <summary>
        /// The explicit MaxValue check raises a descriptive InvalidOperationException before the
        /// checked add could overflow.
        /// </summary>
        public long NextStageProjectionRevision()
        {
            if (StageProjectionRevision == long.MaxValue)
            {
                throw new InvalidOperationException("Stage grounding projection revision is exhausted.");
            }

            checked { StageProjectionRevision += 1; }
            return StageProjectionRevision;
        }

        public void ClearStageProjectionCorrelation()
        {
            RequestedStageProjection = null;
            CurrentStageProjection = null;
        }

        /// <summary>
        /// Commands without an overlay event token leave the existing correlation untouched rather
        /// than clearing it.
        /// </summary>
        public void AcceptOverlayEventCorrelation(PendingRendererCommand command)
        {
            if (command.OverlayEventToken is not { } token) return;
            ActiveOverlayEventCorrelation = new WizardOverlayEventCorrelation(
                token,
                command.OwnerLease,
                command.Endpoint);
        }

        /// <summary>
        /// Keeps the correlation while its endpoint is still current and drops it once the
        /// lifecycle has moved to another endpoint.
        /// </summary>
        public void RemoveStaleOverlayEventCorrelation()
        {
            if (ActiveOverlayEventCorrelation is { } correlation
                && correlation.Endpoint != Lifecycle.CurrentEndpoint)
            {
                ActiveOverlayEventCorrelation = null;
            }
        }

        public bool HasRendererHealthSnapshot { get; set; }
        public DateTimeOffset RendererHealthObservedAt { get; set; }
        public long RendererHealthSequence { get; set; }
        public int RendererHealthIntervalMilliseconds { get; set; }
        public double RendererFramesPerSecond { get; set; }
        public double RendererMaxFrameTimeMilliseconds { get; set; }
        public int RendererSlowFrameCount { get; set; }
        public bool RendererWebGlContextLost { get; set; }
        public int RendererWebGlContextLossCount { get; set; }
        public int RendererJavaScriptErrorCount { get; set; }
        public int RendererUnhandledRejectionCount { get; set; }

        /// <summary>
        /// Re-attaching the same WebView does nothing. Attaching a different one while one is
        /// attached throws, so handlers are never left subscribed on two views.
        /// </summary>
        public void Attach(NativeWebView webView,
            EventHandler<WebViewNavigationStartingEventArgs> navigationStarted,
            EventHandler<WebViewNavigationCompletedEventArgs> navigationCompleted,
            EventHandler<WebMessageReceivedEventArgs> webMessageReceived,
            EventHandler<WebViewAdapterEventArgs> adapterDestroyed)
        {
            if (ReferenceEquals(WebView, webView)) return;
            if (WebView is not null)
            {
                throw new InvalidOperationException("The attached renderer WebView must be detached first.");
            }
            WebView = webView;
            WebView.NavigationStarted += navigationStarted;
            WebView.NavigationCompleted += navigationCompleted;
            WebView.WebMessageReceived += webMessageReceived;
            WebView.AdapterDestroyed += adapterDestroyed;
        }

        /// <summary>
        /// The handlers must be the same delegate instances given to Attach, or the unsubscriptions
        /// have no effect. Calls for a WebView that is not attached are ignored.
        /// </summary>
        public void Detach(NativeWebView webView,
            EventHandler<WebViewNavigationStartingEventArgs> navigationStarted,
            EventHandler<WebViewNavigationCompletedEventArgs> navigationCompleted,
            EventHandler<WebMessageReceivedEventArgs> webMessageReceived,
            EventHandler<WebViewAdapterEventArgs> adapterDestroyed)
        {
            if (!ReferenceEquals(WebView, webView)) return;
            WebView.NavigationStarted -= navigationStarted;
            WebView.NavigationCompleted -= navigationCompleted;
            WebView.WebMessageReceived -= webMessageReceived;
            WebView.AdapterDestroyed -= adapterDestroyed;
            WebView = null;
            // Resets the expected navigation count, since starts counted for the detached view no
            // longer apply.
            ExpectedNavigationStarts = 0;
        }
    }

    /// <summary>
    /// Each effect record holds the session and its payload and does nothing until Publish, which
    /// forwards to the session's matching method.
    /// </summary>
    private sealed record RendererStatusChangedEffect(
        CharacterRendererSession Session,
        string Message) : IRendererModelContextEffect
    {
        public void Publish() => Session.PublishStatusNow(Message);
    }

    private sealed record RendererCommandQueuedEffect(
        CharacterRendererSession Session,
        CharacterRendererTarget Target,
        string Json) : IRendererModelContextEffect
    {
        public void Publish() => Session.PublishCommandQueuedNow(Target, Json);
    }

    private sealed record RendererPreviewFramePresentationInvalidatedEffect(
        CharacterRendererSession Session,
        PreviewFramePresentationInvalidatedEvent Invalidated)
        : IRendererModelContextEffect
    {
        public void Publish()
            => Session.PublishPreviewFramePresentationInvalidatedNow(Invalidated);
    }

    private sealed record RendererPreviewNormalMotionIssuanceReadyEffect(
        CharacterRendererSession Session,
        RendererNormalMotionIssuanceToken Issuance) : IRendererModelContextEffect
    {
        public void Publish()
            => Session.PublishPreviewNormalMotionIssuanceReadyNow(Issuance);
    }

    private sealed partial record RendererFlushRequestedEffect(
        CharacterRendererSession Session,
        CharacterRendererTarget Target) : IRendererModelContextEffect
    {
        /// <summary>
        /// Forwards the flush request for this target to the session when the effect is published.
        /// </summary>
        public void Publish() => Session.RequestFlushNow(Target);
    }
}
