/*
 * Coordinates one outstanding native-window landing presentation receipt at a time: a caller
 * submits a validated request, a ReceiptRequested subscriber is told to produce the receipt, and
 * the outcome later reaches ReceiptReported subscribers. The bridge keeps the single active
 * request and the enabled flag under one lock, and admits only Desktop targets while enabled. A
 * request leaves the active slot when a matching report arrives (Accepted or Unavailable), when it
 * is cancelled, or when the bridge is disabled, which reports it as Unavailable. Events are raised
 * outside the lock, and exceptions from subscribers are swallowed.
 */
using System;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

internal sealed record NativeWindowLandingPresentationRequest
{
    public NativeWindowLandingPresentationRequest(
        NativeWindowLandingPresentationPending pending,
        LandingAttemptKey landingAttemptKey,
        SitSurfaceSnapshot surface,
        long windowPoseRevision)
    {
        ArgumentNullException.ThrowIfNull(pending);
        pending.Validate();
        landingAttemptKey.Validate();
        ArgumentNullException.ThrowIfNull(surface);
        // The key and the pending state must name the same target generation. Otherwise one
        // request would mix data from two generations.
        if (landingAttemptKey.TargetGeneration != pending.TargetGeneration)
        {
            throw new ArgumentException(
                "The landing attempt key must use the pending target generation.",
                nameof(landingAttemptKey));
        }

        if (windowPoseRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(windowPoseRevision));
        }

        Pending = pending;
        LandingAttemptKey = landingAttemptKey;
        Surface = surface;
        WindowPoseRevision = windowPoseRevision;
    }

    public NativeWindowLandingPresentationPending Pending { get; }

    public CharacterRendererTarget Target => Pending.Target;

    public long TargetGeneration => Pending.TargetGeneration;

    public DragCompletionKey? DragCompletionKey => Pending.DragCompletionKey;

    public StableConvergenceKey? StableConvergenceKey => Pending.StableConvergenceKey;

    public string PlaybackId => Pending.PlaybackId;

    public long PresentationRevisionHighWater => Pending.PresentationRevisionHighWater;

    public LandingAttemptKey LandingAttemptKey { get; }

    public SitSurfaceSnapshot Surface { get; }

    public long WindowPoseRevision { get; }

    /// <summary>
    /// Rebuilds a throwaway instance from the current values, so every constructor check runs again
    /// on a request handed in from elsewhere.
    /// </summary>
    public void Validate()
    {
        _ = new NativeWindowLandingPresentationRequest(
            Pending,
            LandingAttemptKey,
            Surface,
            WindowPoseRevision);
    }
}

internal sealed record NativeWindowLandingPresentationReceipt
{
    public NativeWindowLandingPresentationReceipt(
        NativeWindowLandingPresentationRequest request,
        NativeWindowLandingPresentationReceiptOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();
        // Enum.IsDefined rejects integers cast to the enum that match no named outcome.
        if (!Enum.IsDefined(outcome))
        {
            throw new ArgumentOutOfRangeException(nameof(outcome));
        }

        Request = request;
        Outcome = outcome;
    }

    public NativeWindowLandingPresentationRequest Request { get; }

    public NativeWindowLandingPresentationReceiptOutcome Outcome { get; }
}

internal sealed class NativeWindowLandingPresentationReceiptBridge
    : INativeWindowLandingPresentationReceiptSource,
      INativeWindowLandingPresentationPolicy
{
    private readonly object _gate = new();

    /// <summary>
    /// Null means no request is outstanding. Matching uses the record's == operator, which is value
    /// equality, so an equal copy of the active request also counts as a match.
    /// </summary>
    private NativeWindowLandingPresentationRequest? _activeRequest;
    private bool _enabled;

    public event Action<NativeWindowLandingPresentationRequest>? ReceiptRequested;

    public event Action<NativeWindowLandingPresentationReceipt>? ReceiptReported;

    internal bool IsEnabled
    {
        get
        {
            lock (_gate)
            {
                return _enabled;
            }
        }
    }

    /// <summary>
    /// This mirrors the target check in RequestReceipt: only Desktop requests are ever admitted.
    /// </summary>
    public bool RequiresNativeWindowLandingPresentationReceipt(
        CharacterRendererTarget target)
    {
        return target == CharacterRendererTarget.Desktop;
    }

    internal void SetEnabled(bool enabled)
    {
        // The withdrawn receipt is built while holding the gate, but it is published after the
        // gate is released, so subscribers never run under the lock.
        NativeWindowLandingPresentationReceipt? withdrawn = null;
        lock (_gate)
        {
            // Setting the current value again is a no-op and publishes nothing.
            if (_enabled == enabled)
            {
                return;
            }

            _enabled = enabled;
            if (!enabled &&
                _activeRequest is { } activeRequest)
            {
                _activeRequest = null;
                withdrawn = new NativeWindowLandingPresentationReceipt(
                    activeRequest,
                    NativeWindowLandingPresentationReceiptOutcome.Unavailable);
            }
        }

        PublishReceipt(withdrawn);
    }

    public bool RequestReceipt(NativeWindowLandingPresentationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        request.Validate();

        Action<NativeWindowLandingPresentationRequest>? handler;
        lock (_gate)
        {
            // A second request is refused, not queued, while one is active. Disabled bridges and
            // non-Desktop targets are refused as well.
            if (!_enabled ||
                request.Target != CharacterRendererTarget.Desktop ||
                _activeRequest is not null)
            {
                return false;
            }

            // The handler is read under the lock. With no subscriber, the request is not stored,
            // so the slot stays free for a later attempt.
            handler = ReceiptRequested;
            if (handler is null)
            {
                return false;
            }

            _activeRequest = request;
        }

        // The handler runs outside the lock. If it throws, the slot is cleared so the bridge is
        // not blocked forever, and no receipt is published for that request.
        try
        {
            handler(request);
            return true;
        }
        catch (Exception)
        {
            CancelReceipt(request);
            return false;
        }
    }

    /// <summary>
    /// Cancelling publishes no receipt. A request that is not the active one is ignored.
    /// </summary>
    public void CancelReceipt(NativeWindowLandingPresentationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_gate)
        {
            if (_activeRequest == request)
            {
                _activeRequest = null;
            }
        }
    }

    internal bool ReportReceipt(NativeWindowLandingPresentationRequest request)
    {
        return Report(
            request,
            NativeWindowLandingPresentationReceiptOutcome.Accepted);
    }

    internal bool ReportUnavailable(NativeWindowLandingPresentationRequest request)
    {
        return Report(
            request,
            NativeWindowLandingPresentationReceiptOutcome.Unavailable);
    }

    private bool Report(
        NativeWindowLandingPresentationRequest request,
        NativeWindowLandingPresentationReceiptOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(request);

        NativeWindowLandingPresentationReceipt? receipt = null;
        lock (_gate)
        {
            // A late or unknown report, for example one arriving after a cancel or a disable,
            // returns false and produces no second receipt.
            if (_activeRequest != request)
            {
                return false;
            }

            _activeRequest = null;
            receipt = new NativeWindowLandingPresentationReceipt(request, outcome);
        }

        PublishReceipt(receipt);
        return true;
    }

    /// <summary>
    /// Subscribers are called one by one through the invocation list. That way an exception in one
    /// is discarded without skipping the rest.
    /// </summary>
    private void PublishReceipt(NativeWindowLandingPresentationReceipt? receipt)
    {
        if (receipt is null ||
            ReceiptReported is not { } handlers)
        {
            return;
        }

        foreach (var handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action<NativeWindowLandingPresentationReceipt>)handler)(receipt);
            }
            catch (Exception)
            {
            }
        }
    }
}
