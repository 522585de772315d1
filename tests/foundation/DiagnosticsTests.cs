/*
 * Exercises the desktop diagnostics pipeline with fakes and temporary folders: text redaction, the
 * crash journal and crash report policy, the telemetry outbox with its retry backoff, and the
 * mapping of HTTP replies to delivery outcomes. Each test builds its own directory and services,
 * and the telemetry test drives time through a captured local clock instead of waiting.
 */
using System.Net;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Tests.Foundation;

public sealed class DiagnosticsTests
{
    [Fact]
    public void Redactor_RemovesSecretsAndPersonalTextAndCutsToLength()
    {
        // The input mixes a query value, an e-mail address, a bearer credential and a key=value
        // secret, and the asserts below expect every one of them to be gone from the output, with
        // 512 as the length cap.
        var redacted = DiagnosticRedactor.Redact(
            "GET https://api.example.com/x?code=123 failed for user@example.com with Bearer abc.def token=s3cret",
            512);

        Assert.DoesNotContain("user@example.com", redacted);
        Assert.DoesNotContain("abc.def", redacted);
        Assert.DoesNotContain("s3cret", redacted);
        Assert.DoesNotContain("code=123", redacted);
        // The second argument caps the result: a 50-character input capped at 10 must come back
        // exactly 10 long, and a null input stays null rather than becoming an empty string.
        Assert.Equal(10, DiagnosticRedactor.Redact(new string('x', 50), 10)!.Length);
        Assert.Null(DiagnosticRedactor.Redact(null, 10));
    }

    /// <summary>
    /// Throws and catches instead of only constructing the exception, because .NET fills in the
    /// stack trace only when an exception is thrown, so the journal sees one like a real runtime
    /// failure.
    /// </summary>
    private static Exception Thrown()
    {
        try
        {
            throw new InvalidOperationException("boom for user@example.com");
        }
        catch (Exception exception)
        {
            return exception;
        }
    }

    [Fact]
    public void Journal_KeepsOnlyFatalEntriesPending_AndTheirReportPassesThePolicy()
    {
        using var directory = new TemporaryDirectory();
        var journal = new DiagnosticJournal(directory.Path);
        journal.StartRun();

        // A non-fatal capture goes in first; the pending read below must return only the fatal
        // entry, so non-fatal entries must never count as pending crashes.
        journal.CaptureException("background", Thrown());
        var fatal = journal.CaptureException("app_domain", Thrown(), fatal: true)!;
        var pending = journal.ReadPendingCrashEntries();
        // The report is built from the fatal journal entry, so its crash kind must match the
        // "app_domain" source passed to the capture.
        var report = DesktopCrashReportFactory.Create(fatal, delivery: "immediate");

        Assert.Equal([fatal.EventId], pending.Select(entry => entry.EventId));
        // The thrown message contains an e-mail address, so the journal has to redact it while
        // capturing.
        Assert.DoesNotContain("user@example.com", fatal.Message);
        Assert.Equal("app_domain", report.CrashKind);
        Assert.True(DesktopCrashReportPolicy.IsAllowed(report));
        // Copies of the accepted report with one field changed check that the policy refuses the
        // "email" delivery and a frame from System.Private.CoreLib, even though everything else
        // already passed.
        Assert.False(DesktopCrashReportPolicy.IsAllowed(report with { Delivery = "email" }));
        Assert.False(DesktopCrashReportPolicy.IsAllowed(report with
        {
            Frames = [new DesktopCrashStackFrameRequest { Assembly = "System.Private.CoreLib", Type = "T", Method = "M" }]
        }));
    }

    /// <summary>
    /// Every send records the request and returns the scripted results in order, repeating the last
    /// one once the list runs out, so two results cover one failure followed by any number of
    /// successes.
    /// </summary>
    private sealed class RecordingClient(params DesktopTelemetryDeliveryResult[] results) : IDesktopObservabilityClient
    {
        private int _next;

        public List<object> Sent { get; } = [];

        private Task<DesktopTelemetryDeliveryResult> Next(object request)
        {
            Sent.Add(request);
            // _next keeps growing while Math.Min clamps the index: with RetryLater then Accepted,
            // the calls get RetryLater, Accepted, Accepted and so on.
            return Task.FromResult(results[Math.Min(_next++, results.Length - 1)]);
        }

        public Task<DesktopTelemetryDeliveryResult> SendCrashAsync(string accessToken, DesktopCrashReportV2Request request, CancellationToken cancellationToken) => Next(request);

        public Task<DesktopTelemetryDeliveryResult> SendAnalyticsAsync(string accessToken, DesktopAnalyticsEventsRequest request, CancellationToken cancellationToken) => Next(request);

        public Task<DesktopTelemetryDeliveryResult> SendDiagnosticsAsync(string accessToken, DesktopDiagnosticsBatchRequest request, CancellationToken cancellationToken) => Next(request);
    }

    [Fact]
    public async Task Telemetry_QueuesUnderTheAccount_RetriesLaterAndRemovesWhatWasAccepted()
    {
        using var directory = new TemporaryDirectory();
        // The service and the spool read the clock through lambdas that capture this local, so
        // changing it later moves both clocks together without rebuilding anything.
        var now = DateTimeOffset.UtcNow;
        var client = new RecordingClient(
            new DesktopTelemetryDeliveryResult(DesktopTelemetryDeliveryDisposition.RetryLater),
            DesktopTelemetryDeliveryResult.Accepted);
        var telemetry = new DesktopTelemetryService(
            new DiagnosticsConsentSettingsStore(Path.Combine(directory.Path, "consent.json")),
            new DesktopTelemetrySpool(Path.Combine(directory.Path, "outbox"), () => now),
            client,
            _ => Task.FromResult<string?>("token"),
            () => now);
        var analytics = DesktopTelemetryEventFactory.CreateCharacterDeleteCompleted("success");

        // With no account scope the enqueue must be skipped with SkippedNoWorkspace, so nothing is
        // written to the outbox.
        telemetry.SetAccountScope(null);
        var signedOut = await telemetry.EnqueueAnalyticsAsync(analytics, CancellationToken.None);
        telemetry.SetAccountScope(DesktopTelemetryAccountScope.Create("sub-telemetry"));
        var enqueued = await telemetry.EnqueueAnalyticsAsync(analytics, CancellationToken.None);
        // The first flush gets RetryLater and keeps the entry; the immediate second flush must
        // send nothing, because the retry time has not come yet.
        var firstFlush = await telemetry.FlushAsync(CancellationToken.None);
        var tooEarly = await telemetry.FlushAsync(CancellationToken.None);
        // Moving time forward by exactly Backoff(1), the wait after one failed attempt, makes the
        // entry due; the next flush then gets Accepted, giving two sends in total.
        now += DesktopTelemetryService.Backoff(1);
        var secondFlush = await telemetry.FlushAsync(CancellationToken.None);
        // SchemaVersion 1 must be refused at enqueue with UnsupportedSchemaVersion, so it reaches
        // neither the client nor the outbox folder.
        var rejected = await telemetry.EnqueueAnalyticsAsync(analytics with { SchemaVersion = 1 }, CancellationToken.None);
        telemetry.SetAccountScope(null);

        Assert.Equal(DesktopTelemetryEnqueueDisposition.SkippedNoWorkspace, signedOut.Disposition);
        Assert.True(enqueued.IsEnqueued);
        Assert.Equal(1, firstFlush.Retried);
        Assert.Equal(DesktopTelemetryFlushResult.Empty, tooEarly);
        Assert.Equal(1, secondFlush.Accepted);
        Assert.Equal(2, client.Sent.Count);
        Assert.Equal(DesktopTelemetryPayloadValidationFailure.UnsupportedSchemaVersion, rejected.ValidationFailure);
        // An empty outbox after the accepted send shows the delivered entry was removed from disk.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(directory.Path, "outbox")));
    }

    /// <summary>
    /// Only 200 counts as accepted; 413 has its own outcome, 429 and 502 are worth retrying, and
    /// 422 is an unexpected failure.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, DesktopTelemetryDeliveryDisposition.Accepted)]
    [InlineData(HttpStatusCode.RequestEntityTooLarge, DesktopTelemetryDeliveryDisposition.PayloadTooLarge)]
    [InlineData(HttpStatusCode.TooManyRequests, DesktopTelemetryDeliveryDisposition.RetryLater)]
    [InlineData(HttpStatusCode.BadGateway, DesktopTelemetryDeliveryDisposition.RetryLater)]
    [InlineData(HttpStatusCode.UnprocessableEntity, DesktopTelemetryDeliveryDisposition.UnexpectedFailure)]
    public void ObservabilityReplies_AreClassifiedForRetry(HttpStatusCode status, DesktopTelemetryDeliveryDisposition expected)
    {
        using var response = new HttpResponseMessage(status);

        Assert.Equal(expected, DesktopObservabilityClient.Classify(response).Disposition);
    }
}
