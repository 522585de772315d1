/*
 * Checks two diagnostics behaviours. Clearing the telemetry queue removes envelopes of every
 * account scope, and the payload policy accepts the heartbeat and HTTP health snapshots built by
 * the program's own factories.
 */
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Tests.Foundation;

namespace Taldevan.Tests.DiagSettings;

public sealed class DiagnosticsSettingsTests
{
    [Fact]
    public async Task ClearQueue_DeletesEveryAccountsQueuedEnvelopes()
    {
        using var directory = new TemporaryDirectory();
        // The spool and the telemetry service share one outbox directory, so envelopes written
        // straight to the spool count towards the service's QueuedCount.
        var spool = new DesktopTelemetrySpool(Directory.CreateDirectory(Path.Combine(directory.Path, "outbox")).FullName);
        var telemetry = new DesktopTelemetryService(
            new DiagnosticsConsentSettingsStore(Path.Combine(directory.Path, "consent.json")),
            spool,
            null!,
            _ => Task.FromResult<string?>(null));
        // The two envelopes carry different AccountScope values, so the clear must not be limited
        // to a single account.
        foreach (var account in new[] { "account-a", "account-b" })
        {
            await spool.ReplaceAsync(
                new DesktopTelemetryEnvelope(Guid.NewGuid(), default, Guid.NewGuid(), DateTimeOffset.UtcNow, 0, DateTimeOffset.UtcNow, "{}", AccountScope: account),
                CancellationToken.None);
        }
        Assert.Equal(2, telemetry.QueuedCount);

        await telemetry.ClearQueueAsync(CancellationToken.None);

        Assert.Equal(0, telemetry.QueuedCount);
    }

    [Fact]
    public void PayloadPolicy_AcceptsTheHealthBatchesTheProgramBuilds()
    {
        var heartbeat = DesktopUiHeartbeatTelemetryFactory.CreateSnapshot(
            DateTimeOffset.UtcNow, new DesktopUiHeartbeatSnapshot(3, 2, 0, 1, 12, null));
        var http = DesktopTelemetryEventFactory.CreateHttpHealthSnapshot(
            DateTimeOffset.UtcNow, [new DesktopHttpHealthAggregate("characters", "get", "2xx", "success", 4, 35.5, 80, 0, 0, 0)]);

        // The failure reason from IsAllowed is passed as the assertion message, so a rejection
        // names what the policy refused.
        Assert.True(DesktopTelemetryPayloadPolicy.IsAllowed(heartbeat, out var heartbeatFailure), heartbeatFailure.ToString());
        Assert.True(DesktopTelemetryPayloadPolicy.IsAllowed(http, out var httpFailure), httpFailure.ToString());
    }
}
