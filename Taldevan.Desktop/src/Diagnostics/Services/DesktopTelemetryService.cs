using System.Text.Json;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// Accepts diagnostics and analytics batches, checks them against the payload policy and the
/// user's consent, queues them in the spool under the signed-in account, and delivers the queue.
/// </summary>
internal sealed class DesktopTelemetryService
{
    /// <summary>
    /// A failed send that would bring AttemptCount to this value removes the envelope instead of
    /// storing it.
    /// </summary>
    internal const int MaximumAttempts = 20;
    private static readonly TimeSpan MaximumBackoff = TimeSpan.FromHours(1);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly DiagnosticsConsentSettingsStore _consentStore;
    private readonly DesktopTelemetrySpool _spool;
    private readonly IDesktopObservabilityClient _client;
    private readonly Func<CancellationToken, Task<string?>> _accessTokenProvider;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Lets only one flush run at a time, and makes ClearQueueAsync wait for a running flush to
    /// finish.
    /// </summary>
    private readonly SemaphoreSlim _flushGate = new(1, 1);

    public DesktopTelemetryService(
        DiagnosticsConsentSettingsStore consentStore,
        DesktopTelemetrySpool spool,
        IDesktopObservabilityClient client,
        Func<CancellationToken, Task<string?>> accessTokenProvider,
        Func<DateTimeOffset>? clock = null)
    {
        _consentStore = consentStore;
        _spool = spool;
        _client = client;
        _accessTokenProvider = accessTokenProvider;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The account new telemetry is queued under; null (signed out) stops new writes.
    /// </summary>
    public void SetAccountScope(string? accountScope) => DesktopTelemetryRuntimeState.SetAccountScope(accountScope);

    public async Task<DesktopTelemetryEnqueueResult> EnqueueDiagnosticsAsync(
        DesktopDiagnosticsBatchRequest request,
        CancellationToken cancellationToken)
    {
        // Consent is checked before the payload policy, so a batch with consent off is reported as
        // SkippedDisabled even if the policy would reject it.
        var consent = await _consentStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (!consent.AllowsBasicDiagnostics)
        {
            return new DesktopTelemetryEnqueueResult(DesktopTelemetryEnqueueDisposition.SkippedDisabled);
        }

        if (!DesktopTelemetryPayloadPolicy.IsAllowed(request, out var failure))
        {
            return new DesktopTelemetryEnqueueResult(DesktopTelemetryEnqueueDisposition.Rejected, failure);
        }

        return await EnqueueAsync(DesktopTelemetryKind.Diagnostics, request.BatchId, request, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<DesktopTelemetryEnqueueResult> EnqueueAnalyticsAsync(
        DesktopAnalyticsEventsRequest request,
        CancellationToken cancellationToken)
    {
        var consent = await _consentStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (!consent.AllowsProductAnalytics)
        {
            return new DesktopTelemetryEnqueueResult(DesktopTelemetryEnqueueDisposition.SkippedDisabled);
        }

        if (!DesktopTelemetryPayloadPolicy.IsAllowed(request, out var failure))
        {
            return new DesktopTelemetryEnqueueResult(DesktopTelemetryEnqueueDisposition.Rejected, failure);
        }

        return await EnqueueAsync(DesktopTelemetryKind.Analytics, request.BatchId, request, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the signed-in account's due envelopes. Accepted and too-large ones leave the queue;
    /// others wait with a growing delay and are dropped after MaximumAttempts tries. Without a
    /// token nothing is sent.
    /// </summary>
    public async Task<DesktopTelemetryFlushResult> FlushAsync(CancellationToken cancellationToken)
    {
        await _flushGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var accountScope = DesktopTelemetryRuntimeState.AccountScope;
            // While signed out nothing is sent, and envelopes queued under other accounts are
            // never touched.
            if (string.IsNullOrWhiteSpace(accountScope))
            {
                return DesktopTelemetryFlushResult.Empty;
            }

            var now = _clock();
            // The time is read once for the due check. ToArray takes a snapshot, so removing
            // envelopes during the loop does not change what is iterated.
            var due = _spool.ReadAll(accountScope).Where(envelope => envelope.NextAttemptAt <= now).ToArray();
            if (due.Length == 0)
            {
                return DesktopTelemetryFlushResult.Empty;
            }

            // The token is only requested when something is due. Without one, envelopes keep their
            // attempt count and schedule.
            var accessToken = await _accessTokenProvider(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return DesktopTelemetryFlushResult.Empty with { WaitingForAuthentication = due.Length };
            }

            // Consent is read again because it may have been withdrawn after queuing. Envelopes of
            // a withdrawn kind are deleted rather than kept.
            var consent = await _consentStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            int accepted = 0, retried = 0, discarded = 0, skippedForConsent = 0;
            foreach (var envelope in due)
            {
                if (!IsConsented(envelope.Kind, consent))
                {
                    _spool.Remove(envelope.EntryId);
                    skippedForConsent++;
                    continue;
                }

                var result = await SendAsync(envelope, accessToken, cancellationToken).ConfigureAwait(false);
                switch (result.Disposition)
                {
                    case DesktopTelemetryDeliveryDisposition.Accepted:
                        _spool.Remove(envelope.EntryId);
                        accepted++;
                        break;
                    case DesktopTelemetryDeliveryDisposition.PayloadTooLarge:
                        _spool.Remove(envelope.EntryId);
                        discarded++;
                        break;
                    default:
                        // An envelope dropped here is counted as discarded, the same as an
                        // oversized one.
                        if (envelope.AttemptCount + 1 >= MaximumAttempts)
                        {
                            _spool.Remove(envelope.EntryId);
                            discarded++;
                            break;
                        }

                        // The clock is read again so the delay starts after this send. A server
                        // RetryAfter replaces the backoff; for example, AttemptCount 0 with no
                        // RetryAfter waits Backoff(1), which is 30 s.
                        await _spool.ReplaceAsync(
                                envelope with
                                {
                                    AttemptCount = envelope.AttemptCount + 1,
                                    NextAttemptAt = _clock() + (result.RetryAfter ?? Backoff(envelope.AttemptCount + 1))
                                },
                                cancellationToken)
                            .ConfigureAwait(false);
                        retried++;
                        break;
                }
            }

            // The third count is always 0 on this path; only the no-token return sets
            // WaitingForAuthentication.
            return new DesktopTelemetryFlushResult(accepted, retried, 0, discarded, skippedForConsent);
        }
        finally
        {
            _flushGate.Release();
        }
    }

    internal int QueuedCount => _spool.CountQueued();

    /// <summary>
    /// Empties the queue between deliveries, so a running flush cannot write an envelope back.
    /// </summary>
    internal async Task ClearQueueAsync(CancellationToken cancellationToken)
    {
        await _flushGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _spool.Clear();
        }
        finally
        {
            _flushGate.Release();
        }
    }

    /// <summary>
    /// 30 s after the first failure, doubling up to one hour.
    /// </summary>
    internal static TimeSpan Backoff(int attemptCount)
    {
        // Counts of 1 or less give 30 s, then 60, 120 and so on; 7 gives 1920 s, and 8 would give
        // 3840 s, so it is capped at 3600. Very large counts reach the cap before
        // TimeSpan.FromSeconds can overflow.
        var seconds = 30d * Math.Pow(2, Math.Max(0, attemptCount - 1));
        return seconds >= MaximumBackoff.TotalSeconds ? MaximumBackoff : TimeSpan.FromSeconds(seconds);
    }

    private async Task<DesktopTelemetryEnqueueResult> EnqueueAsync<TPayload>(
        DesktopTelemetryKind kind,
        Guid batchId,
        TPayload payload,
        CancellationToken cancellationToken)
    {
        var envelope = await _spool.EnqueueAsync(kind, batchId, payload, cancellationToken).ConfigureAwait(false);
        // The full-store result passes through unchanged; every other result that is not Persisted
        // is reported as SkippedNoWorkspace.
        return new DesktopTelemetryEnqueueResult(envelope.PersistenceDisposition switch
        {
            DesktopTelemetryPersistenceDisposition.Persisted => DesktopTelemetryEnqueueDisposition.Enqueued,
            DesktopTelemetryPersistenceDisposition.SkippedStoreFull => DesktopTelemetryEnqueueDisposition.SkippedStoreFull,
            _ => DesktopTelemetryEnqueueDisposition.SkippedNoWorkspace
        });
    }

    private static bool IsConsented(DesktopTelemetryKind kind, DiagnosticsConsentSettingsState consent)
        => kind == DesktopTelemetryKind.Analytics ? consent.AllowsProductAnalytics : consent.AllowsBasicDiagnostics;

    private Task<DesktopTelemetryDeliveryResult> SendAsync(
        DesktopTelemetryEnvelope envelope,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // Only the synchronous deserialization is covered here; faults from the task the client
        // returns reach FlushAsync.
        try
        {
            // The default arm also handles Diagnostics and any unnamed kind value.
            return envelope.Kind switch
            {
                DesktopTelemetryKind.Crash => _client.SendCrashAsync(
                    accessToken,
                    JsonSerializer.Deserialize<DesktopCrashReportV2Request>(envelope.PayloadJson, JsonOptions)!,
                    cancellationToken),
                DesktopTelemetryKind.Analytics => _client.SendAnalyticsAsync(
                    accessToken,
                    JsonSerializer.Deserialize<DesktopAnalyticsEventsRequest>(envelope.PayloadJson, JsonOptions)!,
                    cancellationToken),
                _ => _client.SendDiagnosticsAsync(
                    accessToken,
                    JsonSerializer.Deserialize<DesktopDiagnosticsBatchRequest>(envelope.PayloadJson, JsonOptions)!,
                    cancellationToken)
            };
        }
        catch (JsonException)
        {
            // A payload that no longer reads is dropped like an oversized one.
            return Task.FromResult(new DesktopTelemetryDeliveryResult(
                DesktopTelemetryDeliveryDisposition.PayloadTooLarge,
                ErrorCode: "unreadable_payload"));
        }
    }
}
