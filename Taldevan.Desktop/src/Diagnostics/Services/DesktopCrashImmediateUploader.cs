/*
 * Uploads a fatal crash report straight after a crash by starting the same executable as a
 * short-lived helper process, passing a switch and the crash event id. The crashing process calls
 * TryLaunch, which builds the start info and waits for a bounded time. On Unix the helper can be
 * wrapped in a /bin/sh and nohup launcher that ignores hangup. The helper is recognised by
 * TryHandleCommandLine, looks up the crash entry in the diagnostic journal, restores the stored
 * sign-in session and sends the report within an 8-second budget. If sending fails, times out or
 * the account does not match, the report is spooled locally as a "retry" delivery instead. After
 * an accepted report, any character display session still recorded in the lease store is reported
 * as stopped.
 */
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

internal static class DesktopCrashImmediateUploader
{
    internal const string CommandLineSwitch = "--daldalix-crash-upload";
    internal const string UnixNoHangupLauncherPath = "/bin/sh";
    /// <summary>
    /// Run with sh -c: it ignores SIGHUP, sends stdin, stdout and stderr to /dev/null, then
    /// replaces the shell with nohup running "$@", which holds the arguments that follow $0.
    /// </summary>
    internal const string UnixNoHangupLauncherScript =
        "trap '' HUP; exec </dev/null >/dev/null 2>&1; exec /usr/bin/nohup \"$@\"";
    internal static readonly TimeSpan UploadBudget = TimeSpan.FromSeconds(8);
    internal static readonly TimeSpan LocalPersistenceBudget = TimeSpan.FromMilliseconds(1500);
    internal static readonly TimeSpan DirectHelperCompletionMargin = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan DetachedHelperStartupGracePeriod = TimeSpan.FromSeconds(2);
    /// <summary>
    /// 8 s + 1.5 s + 1 s = 10.5 s: the time the crashing parent waits for a directly started
    /// helper.
    /// </summary>
    internal static readonly TimeSpan DirectHelperCompletionBudget =
        UploadBudget + LocalPersistenceBudget + DirectHelperCompletionMargin;

    internal static bool TryHandleCommandLine(string[] args, out int exitCode)
    {
        exitCode = 0;
        // Exactly two arguments are required: the switch, matched ordinally, and a GUID. Anything
        // else is ordinary startup, and the method returns false.
        if (args.Length != 2 ||
            !string.Equals(args[0], CommandLineSwitch, StringComparison.Ordinal) ||
            !Guid.TryParse(args[1], out _))
        {
            return false;
        }

        try
        {
            // Blocks until the upload ends. RunAsync returns 0 when sent, 2 when there is no
            // journal entry, 3 when policy rejects the report, 4 when there is no session, 5 when
            // the report is not accepted or times out, 6 on an account mismatch, and 1 on other
            // failures. Any exception escaping here also becomes 1.
            exitCode = RunAsync(args[1]).GetAwaiter().GetResult();
        }
        catch
        {
            exitCode = 1;
        }

        return true;
    }

    internal static void TryLaunch(DiagnosticJournalEntry entry)
    {
        if (!entry.IsFatal || !Guid.TryParse(entry.EventId, out _))
        {
            return;
        }

        try
        {
            var processPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(processPath))
            {
                return;
            }

            var assemblyPath = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            // The detached launcher is used only off Windows and only when both /bin/sh and
            // /usr/bin/nohup exist. Otherwise the helper is started directly.
            var useDetachedUnixLauncher = !OperatingSystem.IsWindows() &&
                                          File.Exists(UnixNoHangupLauncherPath) &&
                                          File.Exists("/usr/bin/nohup");
            var startInfo = CreateLaunchStartInfo(
                processPath,
                assemblyPath,
                entry.EventId,
                AppContext.BaseDirectory,
                useDetachedUnixLauncher);
            if (startInfo is null)
            {
                return;
            }

            // Disposing the Process object releases its handle; it does not stop the helper.
            using var process = System.Diagnostics.Process.Start(startInfo);
            if (process is not null)
            {
                var parentExitGracePeriod =
                    ResolveParentExitGracePeriod(useDetachedUnixLauncher);
                // WaitForExit returns early if the helper exits first. Otherwise the parent waits
                // 2 s for a detached helper or 10.5 s for a direct one.
                process.WaitForExit((int)parentExitGracePeriod.TotalMilliseconds);
            }
        }
        catch
        {
            // The journal remains local when the process cannot be started.
        }
    }

    internal static System.Diagnostics.ProcessStartInfo? CreateLaunchStartInfo(
        string processPath,
        string? assemblyPath,
        string eventId,
        string workingDirectory,
        bool useUnixNoHangupLauncher)
    {
        if (string.IsNullOrWhiteSpace(processPath) ||
            string.IsNullOrWhiteSpace(workingDirectory) ||
            !Guid.TryParse(eventId, out _))
        {
            return null;
        }

        // A host process named "dotnet" (for example dotnet.exe) runs the app through the runtime
        // host, so the entry assembly path must come first in the arguments. Without that path, no
        // start info is built.
        var runsOnDotnetRuntime = string.Equals(
            Path.GetFileNameWithoutExtension(processPath),
            "dotnet",
            StringComparison.OrdinalIgnoreCase);
        if (runsOnDotnetRuntime && string.IsNullOrWhiteSpace(assemblyPath))
        {
            return null;
        }

        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = useUnixNoHangupLauncher ? UnixNoHangupLauncherPath : processPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory
        };
        // With the launcher, the arguments are: /bin/sh -c <script> daldalix-crash-upload
        // <processPath> [assemblyPath] --daldalix-crash-upload <eventId>. sh assigns the third
        // argument to $0, so "$@" starts at the process path. Without the launcher, the same list
        // begins at [assemblyPath] and runs under processPath.
        if (useUnixNoHangupLauncher)
        {
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(UnixNoHangupLauncherScript);
            startInfo.ArgumentList.Add("daldalix-crash-upload");
            startInfo.ArgumentList.Add(processPath);
        }
        if (runsOnDotnetRuntime)
        {
            startInfo.ArgumentList.Add(assemblyPath!);
        }
        startInfo.ArgumentList.Add(CommandLineSwitch);
        startInfo.ArgumentList.Add(eventId);
        return startInfo;
    }

    internal static TimeSpan ResolveParentExitGracePeriod(
        bool useUnixNoHangupLauncher)
    {
        return useUnixNoHangupLauncher
            ? DetachedHelperStartupGracePeriod
            : DirectHelperCompletionBudget;
    }

    private static async Task<int> RunAsync(string eventId)
    {
        var journal = new DiagnosticJournal();
        var entry = journal.FindCrashEntry(eventId);
        if (entry is null)
        {
            return 2;
        }
        // Telemetry identity is initialised with the crashed run's id before the report is built
        // or anything is spooled.
        DesktopTelemetryIdentityContext.Initialize(entry.RunId);

        var request = DesktopCrashReportFactory.Create(entry, delivery: "immediate");
        if (!DesktopCrashReportPolicy.IsAllowed(request))
        {
            return 3;
        }

        // This starts as the scope recorded at crash time and is used for spooling until a
        // restored session supplies its own. A null scope makes TryPersistCrashForRetryAsync
        // decline to spool.
        var accountScope = entry.AccountScope;
        try
        {
            // One token bounds the session restore, the crash send and the display-stop send
            // together.
            using var timeout = new CancellationTokenSource(UploadBudget);
            using var auth = new DesktopAuthService();
            // A fresh process holds no session in memory, so the stored one is restored.
            var session = await auth.RestoreSessionAsync().WaitAsync(timeout.Token).ConfigureAwait(false);
            if (session is null)
            {
                await TryPersistCrashForRetryAsync(journal, entry, request, accountScope)
                    .ConfigureAwait(false);
                return 4;
            }

            var sessionScope = DesktopTelemetryAccountScope.Create(session.User.CognitoSub);
            // A crash recorded under a different account is spooled under its own scope and is not
            // sent with this session. An entry with no scope takes on the session's scope.
            if (entry.AccountScope is not null &&
                !string.Equals(entry.AccountScope, sessionScope, StringComparison.Ordinal))
            {
                await TryPersistCrashForRetryAsync(
                        journal,
                        entry,
                        request,
                        entry.AccountScope)
                    .ConfigureAwait(false);
                return 6;
            }
            accountScope = sessionScope;
            DesktopTelemetryRuntimeState.SetAccountScope(accountScope);

            using var client = new DesktopObservabilityClient(auth.BackendBaseUri);
            var result = await client.SendCrashAsync(
                    session.AccessToken,
                    request,
                    timeout.Token)
                .ConfigureAwait(false);
            if (result.Disposition != DesktopTelemetryDeliveryDisposition.Accepted)
            {
                await TryPersistCrashForRetryAsync(journal, entry, request, accountScope)
                    .ConfigureAwait(false);
                return 5;
            }

            // The journal entry is marked queued only after the backend accepts the report. The
            // display-stop result below does not change the exit code.
            journal.MarkCrashEntryQueued(entry.EventId);
            await TrySendCharacterDisplayCrashStopAsync(
                    client,
                    session.AccessToken,
                    accountScope,
                    entry.Timestamp,
                    timeout.Token)
                .ConfigureAwait(false);
            return 0;
        }
        catch (OperationCanceledException)
        {
            await TryPersistCrashForRetryAsync(journal, entry, request, accountScope)
                .ConfigureAwait(false);
            return 5;
        }
        catch
        {
            await TryPersistCrashForRetryAsync(journal, entry, request, accountScope)
                .ConfigureAwait(false);
            return 1;
        }
    }

    internal static async Task<bool> TryPersistCrashForRetryAsync(
        DiagnosticJournal journal,
        DiagnosticJournalEntry entry,
        DesktopCrashReportV2Request request,
        string? accountScope,
        DesktopTelemetrySpool? spool = null)
    {
        // With no account scope nothing is spooled and the journal entry stays unmarked.
        if (string.IsNullOrWhiteSpace(accountScope))
        {
            return false;
        }

        // The with-expression makes a copy whose delivery is "retry", and the policy is checked
        // again on that changed copy.
        var retryRequest = request with { Delivery = "retry" };
        if (!DesktopCrashReportPolicy.IsAllowed(retryRequest))
        {
            return false;
        }

        var persisted = await TryPersistAsync(
                DesktopTelemetryKind.Crash,
                retryRequest.EventId,
                retryRequest,
                accountScope,
                spool)
            .ConfigureAwait(false);
        if (persisted)
        {
            journal.MarkCrashEntryQueued(entry.EventId);
        }
        return persisted;
    }

    internal static async Task<bool> TrySendCharacterDisplayCrashStopAsync(
        IDesktopObservabilityClient client,
        string accessToken,
        string? accountScope,
        DateTimeOffset crashedAt,
        CancellationToken cancellationToken,
        CharacterDisplaySessionLeaseStore? leaseStore = null,
        DesktopTelemetrySpool? spool = null)
    {
        DesktopAnalyticsEventsRequest? analytics = null;
        CharacterDisplaySessionLeaseStore? resolvedLeaseStore = null;
        try
        {
            resolvedLeaseStore = leaseStore ?? new CharacterDisplaySessionLeaseStore();
            var lease = resolvedLeaseStore.Read();
            // If there is no lease, or the lease is tagged with a different account, no event is
            // sent. A lease without an account scope is used.
            if (lease is null ||
                (lease.AccountScope is not null &&
                 !string.Equals(lease.AccountScope, accountScope, StringComparison.Ordinal)))
            {
                return false;
            }

            // A lease that starts after the crash time gives a duration of 0. A lease started
            // 2.5004 s before the crash gives 2500 ms after rounding.
            var duration = crashedAt - lease.StartedAt;
            if (duration < TimeSpan.Zero)
            {
                duration = TimeSpan.Zero;
            }
            var durationMilliseconds = Math.Max(0, (long)Math.Round(duration.TotalMilliseconds));
            analytics = DesktopTelemetryEventFactory.CreateCharacterDisplayStopped(
                lease.DisplaySessionId,
                "crash",
                durationMilliseconds,
                CharacterDisplayDurationBuckets.Resolve(duration),
                durationKnown: true,
                occurredAt: crashedAt);
            if (!DesktopTelemetryPayloadPolicy.IsAllowed(
                    analytics,
                    out _))
            {
                return false;
            }

            var result = await client.SendAnalyticsAsync(
                    accessToken,
                    analytics,
                    cancellationToken)
                .ConfigureAwait(false);
            if (result.Disposition == DesktopTelemetryDeliveryDisposition.Accepted)
            {
                resolvedLeaseStore.Clear();
                return true;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The caller owns the crash-helper timeout.
        }
        catch
        {
            // The final client event remains locally spoolable.
        }

        // analytics is still null when the failure came before the payload was built, so there is
        // nothing to spool.
        if (analytics is null || resolvedLeaseStore is null)
        {
            return false;
        }

        var persisted = await TryPersistAsync(
                DesktopTelemetryKind.Analytics,
                analytics.BatchId,
                analytics,
                accountScope,
                spool)
            .ConfigureAwait(false);
        // The lease is cleared only after the stop event has been sent or spooled; otherwise it
        // stays in place.
        if (persisted)
        {
            resolvedLeaseStore.Clear();
        }
        return persisted;
    }

    private static async Task<bool> TryPersistAsync<TPayload>(
        DesktopTelemetryKind kind,
        Guid batchId,
        TPayload payload,
        string? accountScope,
        DesktopTelemetrySpool? spool)
    {
        try
        {
            // The account scope is set in runtime state before the spool is created or used.
            DesktopTelemetryRuntimeState.SetAccountScope(accountScope);
            // This is a fresh 1.5 s token, independent of any caller token, so spooling still gets
            // its budget after the upload timeout has expired.
            using var timeout = new CancellationTokenSource(LocalPersistenceBudget);
            var result = await (spool ?? new DesktopTelemetrySpool())
                .EnqueueAsync(kind, batchId, payload, timeout.Token)
                .ConfigureAwait(false);
            return result.IsPersisted;
        }
        catch
        {
            // Local persistence is best-effort within a bounded budget.
            return false;
        }
    }
}
