/*
 * Connects renderer endpoints to their native web views: web view events are matched back to an
 * endpoint by reference, and navigation and readiness signals are fed into the endpoint's
 * lifecycle under the shared _gate lock. Any transport reset that results is published only after
 * the lock is released. Commands reach the page as a script that calls
 * window.taldevanRenderer.dispatch, and readiness is confirmed by probing for that function after
 * each successful navigation, repeating every 250 ms while the lifecycle asks for a retry. A
 * timed-out preview-page-leave cleanup drops its commands and either navigates the web view for
 * recovery or starts the next flush.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using System.Linq;
using System.Text.Json;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed partial class CharacterRendererSession : IAsyncDisposable, IRendererModelContextTransport
{
    /// <summary>
    /// Acts only while this cleanup's commands are still pending and the given lease is still the
    /// active flush, matched by both generation and the same completion instance. Otherwise another
    /// flush or a finished cleanup already owns the endpoint, and the method returns without
    /// changing anything.
    /// </summary>
    private void HandlePreviewPageLeaveCleanupTimeout(
        RendererEndpoint endpoint,
        PreviewPageLeaveCleanupOperation operation,
        RendererFlushLease flushLease)
    {
        // These values are gathered inside the lock and acted on after it, so the completion,
        // reset publication and web view navigation all run without holding _gate.
        TaskCompletionSource<bool>? completion = null;
        EndpointResetOperationSnapshot? reset = null;
        NativeWebView? navigationWebView = null;
        Uri? navigationUri = null;
        var nextFlush = false;

        lock (_gate)
        {
            if (!endpoint.Pending.Any(command => command.PreviewPageLeaveCleanupToken == operation.Token)
                || !endpoint.Flushing
                || endpoint.ActiveFlushGeneration != flushLease.Generation
                || !ReferenceEquals(endpoint.ActiveFlushCompletion, flushLease.Completion))
            {
                return;
            }

            // Removes every pending command carrying this token and clears the flush state, so a
            // later flush can start.
            endpoint.Pending.RemoveAll(command =>
                command.PreviewPageLeaveCleanupToken == operation.Token);
            endpoint.Flushing = false;
            endpoint.ActiveFlushCompletion = null;
            endpoint.ActiveFlushGeneration = 0;
            completion = flushLease.Completion;

            RendererNavigationPurpose? recoveryPurpose = null;
            // Recovery applies only if the endpoint has not moved on since the cleanup began. A
            // different active preview owner leads to reset recovery. With no active lease,
            // quarantine is chosen only when the owner generation equals the departed owner's
            // generation advanced once by Next().
            if (endpoint.Lifecycle.CurrentEndpoint == operation.Endpoint)
            {
                if (_targetStateStore.TryGetActiveLease(CharacterRendererTarget.Preview, out var activeOwner))
                {
                    if (activeOwner != operation.DepartedOwner)
                    {
                        recoveryPurpose = RendererNavigationPurpose.ResetRecovery;
                    }
                }
                else
                {
                    var ownerSnapshot = _targetStateStore.GetOwnerSnapshot(CharacterRendererTarget.Preview);
                    if (ownerSnapshot.Generation == operation.DepartedOwner.Generation.Next())
                    {
                        recoveryPurpose = RendererNavigationPurpose.OwnerInactiveQuarantine;
                    }
                }
            }

            if (recoveryPurpose is { } purpose)
            {
                reset = PrepareNavigation(endpoint, purpose);
                navigationWebView = endpoint.WebView;
                navigationUri = _assetServer.RendererUri;
                if (navigationWebView is not null && navigationUri is not null)
                {
                    // Counts the navigation this method is about to start, so OnNavigationStarted
                    // consumes it instead of treating it as a renderer navigation.
                    endpoint.ExpectedNavigationStarts++;
                }
                else
                {
                    // No navigation can happen without both a web view and a renderer URI; the
                    // forced send flag is cleared instead.
                    endpoint.ForceCanSendForTesting = false;
                }
            }
            else
            {
                // With no recovery to run, flushing restarts only if the endpoint can send and
                // commands remain queued.
                nextFlush = endpoint.CanSend && endpoint.Pending.Count > 0;
            }
        }

        // Releases anyone awaiting the flush that this timeout ended; TrySetResult does nothing if
        // the completion has already finished.
        completion?.TrySetResult(true);
        PublishTransportReset(endpoint, reset);
        if (navigationWebView is not null && navigationUri is not null)
        {
            navigationWebView.Background = Brushes.Transparent;
            navigationWebView.Source = navigationUri;
        }

        if (nextFlush)
        {
            // Posted to the UI thread and not awaited.
            _ = Dispatcher.UIThread.InvokeAsync(() => FlushAsync(endpoint));
        }
    }

    /// <summary>
    /// Uses the testing delegate when one is set, and returns false when there is no web view.
    /// Otherwise it returns whether the page script reported true.
    /// </summary>
    private static async Task<bool> SendJsonAsync(RendererEndpoint endpoint, PendingRendererCommand command)
    {
        if (endpoint.DispatchForTesting is not null)
        {
            return await endpoint.DispatchForTesting(command.Json).ConfigureAwait(true);
        }

        if (endpoint.WebView is null)
        {
            return false;
        }

        var result = await endpoint.WebView
            .InvokeScript(BuildDispatchScript(command.Json))
            .ConfigureAwait(true);
        return IsJavaScriptTrue(result);
    }

    internal static string BuildDispatchScript(string json)
    {
        // Serializing the JSON text itself yields a quoted, escaped JavaScript string literal, so
        // dispatch receives a string rather than an object; for example {"a":1} becomes
        // "{\"a\":1}".
        var payload = JsonSerializer.Serialize(json, JsonOptions);
        // The script returns false when the bridge is missing. Otherwise it starts dispatch
        // without awaiting it, logs any rejection to the console and returns true, so true means
        // the command was handed over, not that it was handled.
        return "(() => {\n"
            + "  const bridge = window.taldevanRenderer;\n"
            + "  if (!bridge || typeof bridge.dispatch !== \"function\") {\n"
            + "    return false;\n"
            + "  }\n\n"
            + "  const payload = " + payload + ";\n"
            + "  void bridge.dispatch(payload).catch((error) => console.error(error));\n"
            + "  return true;\n"
            + "})();";
    }

    internal static string BuildBridgeProbeScript()
    {
        return "Boolean(window.taldevanRenderer && typeof window.taldevanRenderer.dispatch === \"function\")";
    }

    private void OnNavigationStarted(object? sender, WebViewNavigationStartingEventArgs e)
    {
        if (!TryFindEndpoint(sender, out var endpoint))
        {
            return;
        }

        EndpointResetOperationSnapshot? reset = null;
        lock (_gate)
        {
            // Each navigation this session started itself is consumed here, one per counted start,
            // and causes no lifecycle change.
            if (endpoint.ExpectedNavigationStarts > 0)
            {
                endpoint.ExpectedNavigationStarts--;
                return;
            }

            // Any other navigation is reported with the stamp of the document that was loaded and
            // the next navigation version. The document stamp then moves to the current endpoint,
            // and the outcome may start a reset.
            var endpointStamp = endpoint.DocumentEndpoint ?? endpoint.Lifecycle.CurrentEndpoint;
            var outcome = endpoint.Lifecycle.ObserveRendererNavigation(
                endpointStamp,
                NextNavigationVersion(endpoint.Lifecycle.NavigationVersion));
            endpoint.DocumentEndpoint = endpoint.Lifecycle.CurrentEndpoint;
            reset = ApplyResetOutcome(endpoint, outcome);
        }

        PublishTransportReset(endpoint, reset);
    }

    private void OnNavigationCompleted(object? sender, WebViewNavigationCompletedEventArgs e)
    {
        if (!TryFindEndpoint(sender, out var endpoint))
        {
            return;
        }

        // A failed navigation is only reported; no bridge probe is scheduled for it.
        if (!e.IsSuccess)
        {
            PublishStatus($"Character renderer navigation failed: {e.Request}");
            return;
        }

        RendererEndpointLifecycleStamp endpointStamp;
        lock (_gate)
        {
            endpointStamp = endpoint.DocumentEndpoint ?? endpoint.Lifecycle.CurrentEndpoint;
            // Clears leftover expected starts so that one which never arrived cannot swallow a
            // later real navigation.
            endpoint.ExpectedNavigationStarts = 0;
        }

        ScheduleBridgeProbe(endpoint, endpointStamp, 250);
    }

    private void OnAdapterDestroyed(object? sender, WebViewAdapterEventArgs e)
    {
        if (!TryFindEndpoint(sender, out var endpoint))
        {
            return;
        }

        ObserveDisconnect(endpoint.Target);
    }

    private void OnWebMessageReceived(object? sender, WebMessageReceivedEventArgs e)
    {
        if (!TryFindEndpoint(sender, out var endpoint))
        {
            return;
        }

        try
        {
            // A null body is handled as an empty string, and exceptions become status messages
            // instead of escaping the web view event.
            HandleRendererEvent(endpoint, e.Body ?? string.Empty);
        }
        catch (Exception ex)
        {
            PublishStatus("Character renderer event failed: " + ex.Message);
        }
    }

    private bool TryFindEndpoint(object? sender, out RendererEndpoint endpoint)
    {
        endpoint = null!;
        // Linear search that matches the event sender by reference against each endpoint's web
        // view.
        foreach (var candidate in _endpoints.Values)
        {
            if (ReferenceEquals(candidate.WebView, sender))
            {
                endpoint = candidate;
                return true;
            }
        }

        return false;
    }

    private void ScheduleBridgeProbe(
        RendererEndpoint endpoint,
        RendererEndpointLifecycleStamp endpointStamp,
        int delayMilliseconds)
    {
        // Fire-and-forget work on the UI thread: it waits the given delay, then probes.
        _ = Dispatcher.UIThread.InvokeAsync(async () =>
        {
            await Task.Delay(delayMilliseconds).ConfigureAwait(true);
            await ProbeBridgeAsync(endpoint, endpointStamp).ConfigureAwait(true);
        });
    }

    private async Task ProbeBridgeAsync(
        RendererEndpoint endpoint,
        RendererEndpointLifecycleStamp endpointStamp)
    {
        NativeWebView? webView;
        RendererBridgeProbeToken probe;
        lock (_gate)
        {
            // The probe is dropped if the document stamp has changed since scheduling, the web
            // view is gone, or the lifecycle refuses to begin a probe for this stamp.
            if ((endpoint.DocumentEndpoint ?? endpoint.Lifecycle.CurrentEndpoint) != endpointStamp
                || endpoint.WebView is null
                || !endpoint.Lifecycle.TryBeginBridgeProbe(endpointStamp, out probe))
            {
                return;
            }

            webView = endpoint.WebView;
        }

        // A script failure counts as not ready, yet the probe is still completed in the lifecycle,
        // so its state is never left hanging.
        var isReady = false;
        try
        {
            var result = await webView.InvokeScript(BuildBridgeProbeScript()).ConfigureAwait(true);
            isReady = IsJavaScriptTrue(result);
        }
        catch (Exception ex)
        {
            PublishStatus("Character renderer bridge probe failed: " + ex.Message);
        }

        BridgeProbeCompletionOutcome outcome;
        lock (_gate)
        {
            outcome = endpoint.Lifecycle.CompleteBridgeProbe(probe, isReady);
        }

        // Readiness is completed with the probe's own endpoint stamp, while a retry reschedules
        // with the stamp originally captured.
        if (outcome is BridgeProbeCompletionOutcome.ProtocolReady
            or BridgeProbeCompletionOutcome.ProtocolReadyAndResetCompleted)
        {
            CompleteEndpointReady(endpoint, probe.Endpoint, waitForRuntimeInitialized: true);
        }
        else if (outcome == BridgeProbeCompletionOutcome.RetryRequired)
        {
            ScheduleBridgeProbe(endpoint, endpointStamp, 250);
        }
    }

    /// <summary>
    /// Feeds a ready signal into the lifecycle and returns its outcome. An unexpected ready starts
    /// a reset under the lock and publishes it after the lock is released, then navigates for
    /// recovery when a web view exists. Ready outcomes complete the endpoint and wait for runtime
    /// initialization.
    /// </summary>
    private RealReadyOutcome ObserveRealReady(
        RendererEndpoint endpoint,
        RendererEndpointLifecycleStamp endpointStamp)
    {
        RealReadyOutcome outcome;
        EndpointResetOperationSnapshot? reset = null;
        lock (_gate)
        {
            outcome = endpoint.Lifecycle.ObserveRealReady(endpointStamp);
            if (outcome == RealReadyOutcome.UnexpectedReadyResetStarted)
            {
                reset = ApplyResetOutcome(endpoint, EndpointResetOutcome.Started);
            }
        }

        PublishTransportReset(endpoint, reset);
        if (outcome is RealReadyOutcome.ProtocolReady
            or RealReadyOutcome.ProtocolReadyAndResetCompleted
            or RealReadyOutcome.ExpectedAcknowledgementAfterBridgeProbe)
        {
            CompleteEndpointReady(endpoint, endpointStamp, waitForRuntimeInitialized: true);
        }
        else if (outcome == RealReadyOutcome.UnexpectedReadyResetStarted && endpoint.WebView is not null)
        {
            TryNavigateRecovery(endpoint);
        }

        return outcome;
    }
}
