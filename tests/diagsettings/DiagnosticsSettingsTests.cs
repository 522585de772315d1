using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Tests.Foundation;

namespace Taldevan.Tests.DiagSettings;

public sealed class DiagnosticsSettingsTests
{
    [Fact]
    public async Task ClearQueue_DeletesEveryAccountsQueuedEnvelopes()
    {
        using var directory = new TemporaryDirectory();
        var spool = new DesktopTelemetrySpool(Directory.CreateDirectory(Path.Combine(directory.Path, "outbox")).FullName);
        // The observability client is null! because nothing is flushed; only the queue is touched.
        var telemetry = new DesktopTelemetryService(
            new DiagnosticsConsentSettingsStore(Path.Combine(directory.Path, "consent.json")),
            spool,
            null!,
            _ => Task.FromResult<string?>(null));
        // Two envelopes under different account scopes; clearing must drop both, not only one
        // account's.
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
}
