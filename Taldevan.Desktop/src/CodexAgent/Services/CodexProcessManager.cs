/*
 * Starts and supervises a single app-server child process and hands callers a connection to it:
 * stdio streams when the transport is stdio, otherwise only the endpoint string. The executable
 * comes from the CODEX_BIN variable, then from fixed install locations and PATH entries, then from
 * a bare executable name. StartAsync lets one start run at a time through a semaphore and reuses a
 * live process. Otherwise it picks an endpoint, launches the process, publishes it under a lock,
 * drains its output and, for ws/wss endpoints, polls a readiness URL. The lock guards the current
 * process, its endpoint and the last-exit fields, which the exit handler, Stop, disposal and
 * health snapshots share.
 */
using System.Diagnostics;
using System.Globalization;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Runtime.CompilerServices;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Holds at most one current process. A replaced or stopped process is killed and disposed once, by
/// whichever path detached it from _process.
/// </summary>
public sealed class CodexProcessManager : IAsyncDisposable
{
    private readonly IAgentProcessLauncher _processLauncher;
    /// <summary>
    /// Guards _process, _endpoint, _lastExitCategory and _lastExitCode. It is held only for short
    /// reads and writes and never across an await.
    /// </summary>
    private readonly object _healthGate = new();
    private readonly AgentChildProcessHealthTracker _healthTracker = new();
    /// <summary>
    /// Lets only one StartAsync run at a time. DisposeAsync also waits on it, so disposal finishes
    /// only after any start in progress has released it.
    /// </summary>
    private readonly SemaphoreSlim _startGate = new(1, 1);
    /// <summary>
    /// Cancelled once by the first DisposeAsync and linked into every startup token, so waits in
    /// progress stop when disposal begins.
    /// </summary>
    private readonly CancellationTokenSource _disposeCancellation = new();
    private IAgentManagedProcess? _process;
    private string? _endpoint;
    /// <summary>
    /// Last known state reported in health snapshots. It is Running while a started process is
    /// current, and set to Stopped, LaunchFailed or an exit category otherwise.
    /// </summary>
    private AgentProcessExitCategory _lastExitCategory;
    private int? _lastExitCode;
    /// <summary>
    /// Set from 0 to 1 by Interlocked.Exchange in DisposeAsync and read through Volatile.Read in
    /// IsDisposeRequested; it is never reset.
    /// </summary>
    private int _disposeRequested;

    public CodexProcessManager()
        : this(SystemAgentProcessLauncher.Instance)
    {
    }

    /// <summary>
    /// Accepts any launcher so process creation can be replaced; a null launcher throws at
    /// construction.
    /// </summary>
    internal CodexProcessManager(IAgentProcessLauncher processLauncher)
    {
        _processLauncher = processLauncher ?? throw new ArgumentNullException(nameof(processLauncher));
    }

    /// <summary>
    /// Raised synchronously by whichever thread publishes. Exit messages come from the thread that
    /// runs the process Exited handler, not from a StartAsync caller.
    /// </summary>
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Returns the connection for the current process and starts one only when none is usable.
    /// Callers queue on _startGate, so a second caller usually gets a connection to the process the
    /// first one started. Cancellation caused by disposal is rethrown as ObjectDisposedException,
    /// while cancellation by the caller stays an OperationCanceledException.
    /// </summary>
    public async Task<CodexAppServerConnection> StartAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposeRequested();
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _disposeCancellation.Token);
        try
        {
            // If disposal cancels this wait, the gate was never taken, so the exception is thrown
            // before the try that would release it.
            await _startGate.WaitAsync(linkedCancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (IsDisposeRequested)
        {
            throw new ObjectDisposedException(nameof(CodexProcessManager));
        }

        try
        {
            ThrowIfDisposeRequested();
            // The linked token cancels the startup steps when the caller cancels or dispose
            // starts, while log pumping gets no token so neither the caller nor dispose alone ends
            // the log readers.
            return await StartCoreAsync(linkedCancellation.Token, CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (IsDisposeRequested)
        {
            throw new ObjectDisposedException(nameof(CodexProcessManager));
        }
        finally
        {
            // The gate is released only after StartCoreAsync has finished.
            // WaitForStartCompletionAsync relies on this to wait out a start that is still in
            // progress.
            _startGate.Release();
        }
    }

    /// <summary>
    /// Runs in four phases: reuse or detach the existing process under the lock, resolve the
    /// endpoint and launch, publish the new process under the lock, then drain logs and wait for
    /// readiness. If a later phase fails, the process is stopped only when it is still the current
    /// one.
    /// </summary>
    private async Task<CodexAppServerConnection> StartCoreAsync(
        CancellationToken startupCancellationToken,
        CancellationToken logCancellationToken)
    {
        IAgentManagedProcess? previousProcess = null;
        CodexAppServerConnection? existingConnection = null;
        // Checking and detaching in one lock stops the Exited handler or Stop from changing
        // _process between the check and the read.
        lock (_healthGate)
        {
            ThrowIfDisposeRequested();
            // A process is reusable only if it is running and still has an endpoint.
            // RecordProcessExit clears _endpoint, so a process that has exited fails here even
            // before HasExited turns true.
            if (_process is not null && !SafeHasExited(_process) && !string.IsNullOrWhiteSpace(_endpoint))
            {
                // Reuse builds a new connection object over the same process, so in stdio mode
                // every returned connection shares one pair of process streams.
                existingConnection = CreateConnection(_endpoint, _process);
            }
            else
            {
                // The dead or endpoint-less process is detached here and killed after the lock is
                // released, so the lock is never held while a process tree is killed.
                previousProcess = _process;
                if (previousProcess is not null)
                {
                    _process = null;
                    _endpoint = null;
                }
            }
        }
        if (existingConnection is not null)
        {
            ThrowIfDisposeRequested();
            return existingConnection;
        }
        if (previousProcess is not null)
        {
            StopAndDispose(previousProcess);
        }

        // Resolving the endpoint can await a free-port lookup, so the disposal check is repeated
        // once that await completes.
        var endpoint = await ResolveListenEndpointAsync(startupCancellationToken).ConfigureAwait(false);
        ThrowIfDisposeRequested();
        var codexBin = ResolveCodexBinary();
        Publish($"Codex App Serverを起動しています: {codexBin} ({endpoint})");

        var startInfo = CreateCodexStartInfo(codexBin, endpoint);

        IAgentManagedProcess process;
        try
        {
            // A launcher that returns null counts as a failed launch. Both catch paths record
            // LaunchFailed before rethrowing, so the health snapshot shows the failure.
            process = _processLauncher.Start(startInfo)
                ?? throw new InvalidOperationException("Codex App Server process could not be started.");
        }
        catch (Exception exception) when (IsCodexLaunchFailure(exception))
        {
            RecordLaunchFailure();
            throw new InvalidOperationException(CreateCodexLaunchFailureMessage(codexBin), exception);
        }
        catch
        {
            RecordLaunchFailure();
            throw;
        }

        CodexAppServerConnection? connection = null;
        TextReader? logReader = null;
        TextReader? errorReader = null;
        var startupState = false;
        // The handler, the captured streams and publication happen under one lock. startupState
        // becomes true only when disposal was not requested at either check, and only then does
        // the process become current.
        lock (_healthGate)
        {
            try
            {
                if (!IsDisposeRequested)
                {
                    // Each handler captures its own process. RecordProcessExit ignores a process
                    // that is no longer current, so a replaced process exiting late cannot
                    // overwrite the state of its successor, though its message is still published.
                    process.Exited += (_, _) =>
                    {
                        var exitCode = TryReadExitCode(process);
                        RecordProcessExit(process, exitCode);
                        Publish(exitCode == 0
                            ? "Codex App Server stopped."
                            : $"Codex App Server exited: {exitCode}");
                    };
                    process.EnableRaisingEvents = true;

                    connection = CreateConnection(endpoint, process);
                    // Both readers are captured while the lock is held, before a concurrent Stop
                    // can detach and dispose the process.
                    logReader = process.StandardOutput;
                    errorReader = process.StandardError;

                    if (!IsDisposeRequested)
                    {
                        _process = process;
                        _endpoint = endpoint;
                        _lastExitCategory = AgentProcessExitCategory.Running;
                        _lastExitCode = null;
                        startupState = true;
                    }
                }
            }
            catch
            {
                // If wiring fails, the new process was not published, so it is killed and disposed
                // here before the exception propagates.
                StopAndDispose(process);
                throw;
            }
        }

        // Disposal began before publication, so this method alone owns the process and must
        // dispose it.
        if (!startupState)
        {
            StopAndDispose(process);
            throw new ObjectDisposedException(nameof(CodexProcessManager));
        }

        try
        {
            // In stdio mode, standard output carries the protocol and belongs to the connection,
            // so only standard error is drained. For other endpoints both streams are drained, so
            // neither redirected pipe is left unread.
            if (!string.Equals(endpoint, "stdio://", StringComparison.OrdinalIgnoreCase))
            {
                // The pumps are not awaited and run in the background. Because they get
                // CancellationToken.None, they end only at end of stream or on a read error.
                PumpLogAsync(logReader!, logCancellationToken);
            }

            PumpLogAsync(errorReader!, logCancellationToken);

            // Only ws/wss endpoints with a positive port are polled. Stdio and other endpoints go
            // straight to the current-process check.
            if (TryGetWebSocketPort(endpoint, out var port))
            {
                await WaitForReadyAsync(port, startupCancellationToken).ConfigureAwait(false);
            }

            // This catches a Stop or a disposal that happened while the pumps were started or the
            // readiness wait ran; the process must still be current when it is handed out.
            EnsureProcessIsCurrent(process);

            Publish("Codex App Serverに接続できます: " + endpoint);
            return connection!;
        }
        catch (Exception) when (IsDisposeRequested)
        {
            StopIfCurrent(process);
            throw new ObjectDisposedException(nameof(CodexProcessManager));
        }
        catch
        {
            StopIfCurrent(process);
            throw;
        }
    }

    /// <summary>
    /// Detaches the current process under the lock and kills it outside the lock. The category
    /// becomes Stopped only when there was a process; with none, the earlier state is kept and
    /// nothing else happens. The Exited handler that follows sees a non-current process and leaves
    /// Stopped in place.
    /// </summary>
    public void Stop()
    {
        IAgentManagedProcess? process;
        lock (_healthGate)
        {
            process = _process;
            _process = null;
            _endpoint = null;
            if (process is not null)
            {
                _lastExitCategory = AgentProcessExitCategory.Stopped;
                _lastExitCode = null;
            }
        }

        if (process is null)
        {
            return;
        }

        StopAndDispose(process);
    }

    /// <summary>
    /// Copies the shared fields under the lock and builds the snapshot outside it, so the tracker
    /// never runs while the lock is held.
    /// </summary>
    internal AgentChildProcessHealthSnapshot CaptureHealthSnapshot(DateTimeOffset timestamp)
    {
        Process? process;
        AgentProcessExitCategory category;
        int? exitCode;

        lock (_healthGate)
        {
            process = _process?.NativeProcess;
            category = _lastExitCategory;
            exitCode = _lastExitCode;
        }

        return _healthTracker.Capture(process, timestamp, category, exitCode);
    }

    /// <summary>
    /// Only the first call cancels pending startup work, but every call stops the current process
    /// and waits for an in-flight start. The returned task completes once
    /// WaitForStartCompletionAsync has taken and released the gate.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposeRequested, 1) == 0)
        {
            try
            {
                // Cancel can throw from registered callbacks. The exception is swallowed so that
                // Stop and the wait still run.
                _disposeCancellation.Cancel();
            }
            catch
            {
            }
        }

        Stop();
        return new ValueTask(WaitForStartCompletionAsync());
    }

    /// <summary>
    /// An explicit CODEX_BIN value is trimmed of whitespace and surrounding quotes and returned
    /// without any existence check. Otherwise the first candidate that exists on disk wins. If none
    /// exists, the first executable name is returned ("codex" off Windows, "codex.exe" on Windows),
    /// and the launcher resolves it.
    /// </summary>
    public static string ResolveCodexBinary()
    {
        var explicitPath = Environment.GetEnvironmentVariable("CODEX_BIN");
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            return explicitPath.Trim().Trim('"');
        }

        return ResolveCodexBinaryCandidates()
            .FirstOrDefault(File.Exists)
            ?? ResolveCodexExecutableNames()[0];
    }

    /// <summary>
    /// Reads the same inputs as ResolveCodexBinary but reports the outcome instead of returning a
    /// path to run.
    /// </summary>
    public static AgentAvailabilityProbe ProbeAvailability()
    {
        var envBin = Environment.GetEnvironmentVariable("CODEX_BIN");
        var candidates = ResolveCodexBinaryCandidates();
        return ProbeAvailability(envBin, candidates, File.Exists);
    }

    /// <summary>
    /// An explicit path takes precedence even when it does not exist: the result is then
    /// InvalidExplicitPath and the candidates are never checked. For example, envBin "
    /// \"C:\\x\\codex.exe\" " is trimmed to C:\x\codex.exe, and the probe lists only that path.
    /// </summary>
    internal static AgentAvailabilityProbe ProbeAvailability(
        string? envBin,
        IReadOnlyList<string> candidates,
        Func<string, bool> fileExists)
    {
        if (!string.IsNullOrWhiteSpace(envBin))
        {
            var trimmed = envBin.Trim().Trim('"');
            if (fileExists(trimmed))
            {
                return new AgentAvailabilityProbe(
                    AgentAvailabilityStatus.Available,
                    "Codex を利用します: " + trimmed,
                    trimmed,
                    [trimmed]);
            }

            return new AgentAvailabilityProbe(
                AgentAvailabilityStatus.InvalidExplicitPath,
                "Codex が見つかりません。Codex アプリまたは Codex CLI をインストールしてから再確認してください。",
                trimmed,
                [trimmed]);
        }

        // Candidate order sets priority, because FirstOrDefault returns the earliest path that
        // fileExists accepts.
        var resolved = candidates.FirstOrDefault(fileExists);
        if (!string.IsNullOrWhiteSpace(resolved))
        {
            return new AgentAvailabilityProbe(
                AgentAvailabilityStatus.Available,
                "Codex を利用します: " + resolved,
                resolved,
                candidates);
        }

        return new AgentAvailabilityProbe(
            AgentAvailabilityStatus.Missing,
            "Codex が見つかりません。Codex アプリまたは Codex CLI をインストールしてから再確認してください。",
            null,
            candidates);
    }

    /// <summary>
    /// Installed locations come before PATH directories. After normalization, a path found in both
    /// places keeps its earlier, installed-location position.
    /// </summary>
    public static IReadOnlyList<string> ResolveCodexBinaryCandidates()
    {
        var executableNames = ResolveCodexExecutableNames();
        var candidates = new List<string>();

        candidates.AddRange(ResolveInstalledCodexBinaryCandidates(executableNames));
        candidates.AddRange(ResolvePathCodexBinaryCandidates(executableNames));

        return NormalizeCandidates(candidates);
    }

    /// <summary>
    /// Order: app bundles in the system Applications folder, then app bundles in the user's
    /// Applications folder, two per-user bin paths, then two system bin paths. A blank userProfile
    /// skips the three user-based groups. For example, "/Users/a" contributes
    /// "/Users/a/.local/bin/codex".
    /// </summary>
    internal static IReadOnlyList<string> ResolveMacOSCodexBinaryCandidates(string userProfile)
    {
        var candidates = new List<string>();
        // Combining the separator with a name gives a rooted path such as "/Applications" on
        // macOS.
        var applicationsDirectory = Path.Combine(Path.DirectorySeparatorChar.ToString(), "Applications");

        AddMacOSCodexAppCandidates(candidates, applicationsDirectory);
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            AddMacOSCodexAppCandidates(candidates, Path.Combine(userProfile, "Applications"));

            candidates.Add(Path.Combine(userProfile, ".local", "bin", "codex"));
            candidates.Add(Path.Combine(userProfile, ".npm-global", "bin", "codex"));
        }

        candidates.Add(Path.Combine(Path.DirectorySeparatorChar.ToString(), "opt", "homebrew", "bin", "codex"));
        candidates.Add(Path.Combine(Path.DirectorySeparatorChar.ToString(), "usr", "local", "bin", "codex"));

        return NormalizeCandidates(candidates);
    }

    /// <summary>
    /// Each root is skipped when blank. Every directory contributes one path per executable name,
    /// in the order .exe, .cmd, .bat, no extension, so within a directory the native executable
    /// comes before script shims.
    /// </summary>
    public static IReadOnlyList<string> ResolveWindowsCodexBinaryCandidates(
        string localAppData,
        string appData,
        string userProfile,
        string programFiles,
        string programFilesX86)
    {
        var executableNames = ResolveWindowsCodexExecutableNames();
        var candidates = new List<string>();

        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            AddWindowsOpenAiCodexBinCandidates(candidates, localAppData, executableNames);
            AddWindowsCodexAppLayoutCandidates(candidates, Path.Combine(localAppData, "Programs", "Codex"), executableNames);
            AddWindowsCodexAppLayoutCandidates(candidates, Path.Combine(localAppData, "Codex"), executableNames);
            AddWindowsCodexNameCandidates(candidates, Path.Combine(localAppData, "Volta", "bin"), executableNames);
            AddWindowsCodexNameCandidates(candidates, Path.Combine(localAppData, "Microsoft", "WinGet", "Links"), executableNames);
            AddWindowsCodexNameCandidates(candidates, Path.Combine(localAppData, "Microsoft", "WindowsApps"), executableNames);
        }

        if (!string.IsNullOrWhiteSpace(appData))
        {
            AddWindowsCodexNameCandidates(candidates, Path.Combine(appData, "npm"), executableNames);
            AddWindowsCodexAppLayoutCandidates(candidates, Path.Combine(appData, "Codex"), executableNames);
        }

        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            AddWindowsCodexNameCandidates(candidates, Path.Combine(userProfile, ".local", "bin"), executableNames);
            AddWindowsCodexNameCandidates(candidates, Path.Combine(userProfile, ".cargo", "bin"), executableNames);
            AddWindowsCodexNameCandidates(candidates, Path.Combine(userProfile, "scoop", "shims"), executableNames);
            AddWindowsCodexAppLayoutCandidates(candidates, Path.Combine(userProfile, "scoop", "apps", "codex", "current"), executableNames);
        }

        if (!string.IsNullOrWhiteSpace(programFiles))
        {
            AddWindowsCodexDesktopPackageCandidates(candidates, programFiles, executableNames);
            AddWindowsCodexAppLayoutCandidates(candidates, Path.Combine(programFiles, "Codex"), executableNames);
        }

        if (!string.IsNullOrWhiteSpace(programFilesX86))
        {
            AddWindowsCodexAppLayoutCandidates(candidates, Path.Combine(programFilesX86, "Codex"), executableNames);
        }

        return NormalizeCandidates(candidates);
    }

    internal static ProcessStartInfo CreateCodexStartInfo(string codexBin, string endpoint)
    {
        var startInfo = IsWindowsCommandShim(codexBin)
            ? new ProcessStartInfo
            {
                FileName = "cmd.exe",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = string.Equals(endpoint, "stdio://", StringComparison.OrdinalIgnoreCase),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = string.Equals(endpoint, "stdio://", StringComparison.OrdinalIgnoreCase) ? new UTF8Encoding(false) : null,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            }
            : new ProcessStartInfo
            {
                FileName = codexBin,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = string.Equals(endpoint, "stdio://", StringComparison.OrdinalIgnoreCase),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = string.Equals(endpoint, "stdio://", StringComparison.OrdinalIgnoreCase) ? new UTF8Encoding(false) : null,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            };

        if (IsWindowsCommandShim(codexBin))
        {
            startInfo.ArgumentList.Add("/d");
            startInfo.ArgumentList.Add("/c");
            startInfo.ArgumentList.Add("call");
            startInfo.ArgumentList.Add(codexBin);
        }

        startInfo.ArgumentList.Add("app-server");
        startInfo.ArgumentList.Add("--listen");
        startInfo.ArgumentList.Add(endpoint);
        // The child sees NO_COLOR=1 in its environment.
        startInfo.Environment["NO_COLOR"] = "1";
        return startInfo;
    }

    /// <summary>
    /// Returns macOS bundle and bin paths on macOS, Windows paths on Windows, and nothing on other
    /// systems. Missing ProgramFiles variables become empty strings, which the Windows resolver
    /// skips.
    /// </summary>
    private static IEnumerable<string> ResolveInstalledCodexBinaryCandidates(IReadOnlyList<string> executableNames)
    {
        if (OperatingSystem.IsMacOS())
        {
            var macUserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var candidate in ResolveMacOSCodexBinaryCandidates(macUserProfile))
            {
                yield return candidate;
            }
        }

        if (!OperatingSystem.IsWindows())
        {
            yield break;
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
        var programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

        foreach (var candidate in ResolveWindowsCodexBinaryCandidates(
                     localAppData,
                     appData,
                     userProfile,
                     programFiles ?? string.Empty,
                     programFilesX86 ?? string.Empty))
        {
            yield return candidate;
        }
    }

    private static void AddMacOSCodexAppCandidates(
        List<string> candidates,
        string applicationsDirectory)
    {
        candidates.Add(Path.Combine(applicationsDirectory, "ChatGPT.app", "Contents", "Resources", "codex"));
        candidates.Add(Path.Combine(applicationsDirectory, "Codex.app", "Contents", "Resources", "codex"));
    }

    /// <summary>
    /// Evaluated lazily. Each PATH entry is trimmed of whitespace and quotes and combined with
    /// every executable name; for example "/a:/b" on Linux yields "/a/codex" and "/b/codex".
    /// </summary>
    private static IEnumerable<string> ResolvePathCodexBinaryCandidates(IReadOnlyList<string> executableNames)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path))
        {
            yield break;
        }

        var pathDirectories = path.Split(
            Path.PathSeparator,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var pathDirectory in pathDirectories)
        {
            var directory = pathDirectory.Trim('"');
            if (string.IsNullOrWhiteSpace(directory))
            {
                continue;
            }

            foreach (var executableName in executableNames)
            {
                yield return Path.Combine(directory, executableName);
            }
        }
    }

    private static IReadOnlyList<string> ResolveCodexExecutableNames()
    {
        if (!OperatingSystem.IsWindows())
        {
            IReadOnlyList<string> execNames = ["codex"];
            return execNames;
        }

        return ResolveWindowsCodexExecutableNames();
    }

    private static IReadOnlyList<string> ResolveWindowsCodexExecutableNames()
    {
        return ["codex.exe", "codex.cmd", "codex.bat", "codex"];
    }

    /// <summary>
    /// Checks the bin directory itself first, then each of its subdirectories, with the most
    /// recently written first.
    /// </summary>
    private static void AddWindowsOpenAiCodexBinCandidates(
        List<string> candidates,
        string localAppData,
        IReadOnlyList<string> executableNames)
    {
        var codexBinDirectory = Path.Combine(localAppData, "OpenAI", "Codex", "bin");
        AddWindowsCodexNameCandidates(candidates, codexBinDirectory, executableNames);

        foreach (var directory in EnumerateDirectories(codexBinDirectory))
        {
            AddWindowsCodexNameCandidates(candidates, directory, executableNames);
        }
    }

    /// <summary>
    /// Checks only package folders that match the pattern, newest first. If the folder cannot be
    /// enumerated, for example because access is denied, it contributes no candidates.
    /// </summary>
    private static void AddWindowsCodexDesktopPackageCandidates(
        List<string> candidates,
        string programFiles,
        IReadOnlyList<string> executableNames)
    {
        var windowsAppsDirectory = Path.Combine(programFiles, "WindowsApps");
        foreach (var directory in EnumerateDirectories(windowsAppsDirectory, "OpenAI.Codex_*"))
        {
            AddWindowsCodexAppLayoutCandidates(candidates, Path.Combine(directory, "app"), executableNames);
        }
    }

    /// <summary>
    /// Four layouts are checked per install directory: resources, resources/app/bin,
    /// resources/app.asar.unpacked/bin, and finally the install root.
    /// </summary>
    private static void AddWindowsCodexAppLayoutCandidates(
        List<string> candidates,
        string installDirectory,
        IReadOnlyList<string> executableNames)
    {
        if (string.IsNullOrWhiteSpace(installDirectory))
        {
            return;
        }

        AddWindowsCodexNameCandidates(candidates, Path.Combine(installDirectory, "resources"), executableNames);
        AddWindowsCodexNameCandidates(candidates, Path.Combine(installDirectory, "resources", "app", "bin"), executableNames);
        AddWindowsCodexNameCandidates(candidates, Path.Combine(installDirectory, "resources", "app.asar.unpacked", "bin"), executableNames);
        AddWindowsCodexNameCandidates(candidates, installDirectory, executableNames);
    }

    private static void AddWindowsCodexNameCandidates(
        List<string> candidates,
        string directory,
        IReadOnlyList<string> executableNames)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        foreach (var executableName in executableNames)
        {
            candidates.Add(Path.Combine(directory, executableName));
        }
    }

    /// <summary>
    /// The listing is materialized inside the try because C# allows no yield return inside a try
    /// that has a catch. Errors from enumeration or from reading write times then end the sequence
    /// empty instead of failing the caller.
    /// </summary>
    private static IEnumerable<string> EnumerateDirectories(string directory, string searchPattern = "*")
    {
        if (!Directory.Exists(directory))
        {
            yield break;
        }

        IEnumerable<string> directories;
        try
        {
            directories = Directory
                .EnumerateDirectories(directory, searchPattern, SearchOption.TopDirectoryOnly)
                .OrderByDescending(Directory.GetLastWriteTimeUtc)
                .ToArray();
        }
        catch
        {
            yield break;
        }

        foreach (var item in directories)
        {
            yield return item;
        }
    }

    /// <summary>
    /// Drops blank and excluded paths, then removes case-insensitive duplicates while keeping the
    /// first occurrence, so priority order survives.
    /// </summary>
    private static IReadOnlyList<string> NormalizeCandidates(IEnumerable<string> candidates)
    {
        return candidates
            .Where(path => !string.IsNullOrWhiteSpace(path) && !IsDisallowedCodexCandidate(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// This is a substring test built with the platform separator, so any path containing a
    /// Tools/Codex or node_modules/.bin segment pair is rejected, including one whose first segment
    /// merely ends in "Tools".
    /// </summary>
    private static bool IsDisallowedCodexCandidate(string path)
    {
        return path.Contains(Path.Combine("Tools", "Codex"), StringComparison.OrdinalIgnoreCase)
               || path.Contains(Path.Combine("node_modules", ".bin"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Always false off Windows, so script files there are started directly.
    /// </summary>
    private static bool IsWindowsCommandShim(string codexBin)
    {
        return OperatingSystem.IsWindows() &&
               (codexBin.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ||
                codexBin.EndsWith(".bat", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// These exception types signal that the file could not be found or executed, which gets its
    /// own message.
    /// </summary>
    private static bool IsCodexLaunchFailure(Exception exception)
    {
        return exception is Win32Exception or FileNotFoundException;
    }

    /// <summary>
    /// The message has three parts: fixed text, installation guidance, and a label followed by
    /// codexBin.
    /// </summary>
    private static string CreateCodexLaunchFailureMessage(string codexBin)
    {
        var attempted = "\u8a66\u884c\u3057\u305f\u8d77\u52d5\u30d1\u30b9: " + codexBin;
        var installGuidance = " Codex \u30a2\u30d7\u30ea\u307e\u305f\u306f Codex CLI \u3092\u30a4\u30f3\u30b9\u30c8\u30fc\u30eb\u3057\u3066\u304b\u3089\u518d\u78ba\u8a8d\u3057\u3066\u304f\u3060\u3055\u3044\u3002";
        return "Codex App Server \u3092\u8d77\u52d5\u3067\u304d\u307e\u305b\u3093\u3067\u3057\u305f\u3002" + installGuidance + attempted;
    }

    private static async Task<string> ResolveListenEndpointAsync(CancellationToken cancellationToken)
    {
        var configured = Environment.GetEnvironmentVariable("CODEX_APP_SERVER_LISTEN");
        if (string.IsNullOrWhiteSpace(configured))
        {
            return "stdio://";
        }

        configured = configured.Trim();
        if (configured.Contains("{port}", StringComparison.OrdinalIgnoreCase))
        {
            var port = await FindFreePortAsync(cancellationToken).ConfigureAwait(false);
            return configured.Replace("{port}", port.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        if (configured.EndsWith(":0", StringComparison.Ordinal))
        {
            var port = await FindFreePortAsync(cancellationToken).ConfigureAwait(false);
            return configured[..^2] + ":" + port.ToString(CultureInfo.InvariantCulture);
        }

        return configured;
    }

    private static async Task<int> FindFreePortAsync(CancellationToken cancellationToken)
    {
        // Binding to port 0 makes the OS choose a port; the listener is stopped right away so the
        // child can bind the same number.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The delay gives a cancellation point: a cancelled token throws here instead of returning
        // a port.
        await Task.Delay(1, cancellationToken).ConfigureAwait(false);
        return port;
    }

    private static async Task WaitForReadyAsync(int port, CancellationToken cancellationToken)
    {
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(1)
        };
        var deadline = DateTimeOffset.UtcNow.AddSeconds(12);
        var url = $"http://127.0.0.1:{port}/readyz";

        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var response = await httpClient.GetAsync(url, cancellationToken).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    return;
                }
            }
            catch
            {
                // The server may still be binding the loopback port.
            }

            await Task.Delay(180, cancellationToken).ConfigureAwait(false);
        }

        throw new TimeoutException("Codex App Server startup timed out.");
    }

    private static bool TryGetWebSocketPort(string endpoint, out int port)
    {
        port = 0;
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme is not ("ws" or "wss"))
        {
            return false;
        }

        port = uri.Port;
        return port > 0;
    }

    /// <summary>
    /// For stdio the connection reads the child's standard output and writes to its standard input;
    /// any other endpoint gets a connection without streams.
    /// </summary>
    private static CodexAppServerConnection CreateConnection(string endpoint, IAgentManagedProcess process)
    {
        if (string.Equals(endpoint, "stdio://", StringComparison.OrdinalIgnoreCase))
        {
            return new CodexAppServerConnection(endpoint, process.StandardOutput, process.StandardInput);
        }

        return new CodexAppServerConnection(endpoint, null, null);
    }

    /// <summary>
    /// Reads and discards lines until end of stream or an exception. Only the pipe is kept drained;
    /// nothing is logged.
    /// </summary>
    private async Task PumpLogAsync(TextReader reader, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
                if (line is null)
                {
                    break;
                }
            }
        }
        catch
        {
            // Process shutdown normally closes this stream.
        }
    }

    private void RecordLaunchFailure()
    {
        lock (_healthGate)
        {
            _lastExitCategory = AgentProcessExitCategory.LaunchFailed;
            _lastExitCode = null;
        }
    }

    /// <summary>
    /// Ignored unless the process is still current. Only the endpoint is cleared, so the next
    /// StartAsync sees a process without an endpoint and replaces it. Exit code 0 gives CleanExit,
    /// 3 gives NonZeroExit, and an unreadable code gives Unknown.
    /// </summary>
    private void RecordProcessExit(IAgentManagedProcess process, int? exitCode)
    {
        lock (_healthGate)
        {
            if (!ReferenceEquals(_process, process))
            {
                return;
            }

            _endpoint = null;
            _lastExitCode = exitCode;
            _lastExitCategory = exitCode.HasValue
                ? exitCode.Value == 0 ? AgentProcessExitCategory.CleanExit : AgentProcessExitCategory.NonZeroExit
                : AgentProcessExitCategory.Unknown;
        }
    }

    /// <summary>
    /// Reading ExitCode can throw, for example when the process has not exited or has been
    /// disposed; such failures map to null.
    /// </summary>
    private static int? TryReadExitCode(IAgentManagedProcess process)
    {
        try
        {
            return process.ExitCode;
        }
        catch
        {
            return null;
        }
    }

    private void Publish(string message)
    {
        StatusChanged?.Invoke(message);
    }

    private bool IsDisposeRequested => Volatile.Read(ref _disposeRequested) != 0;

    private void ThrowIfDisposeRequested()
    {
        ObjectDisposedException.ThrowIf(IsDisposeRequested, this);
    }

    /// <summary>
    /// Uses CancellationToken.None so disposal cannot give up waiting. The Stop afterwards detaches
    /// any process that a finished start left current.
    /// </summary>
    private async Task WaitForStartCompletionAsync()
    {
        await _startGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            Stop();
        }
        finally
        {
            _startGate.Release();
        }
    }

    /// <summary>
    /// Checks disposal first and then identity, so a disposal during startup reports
    /// ObjectDisposedException instead of the stopped-during-startup error.
    /// </summary>
    private void EnsureProcessIsCurrent(IAgentManagedProcess process)
    {
        lock (_healthGate)
        {
            ThrowIfDisposeRequested();
            if (!ReferenceEquals(_process, process))
            {
                throw new InvalidOperationException("Codex App Server was stopped during startup.");
            }
        }
    }

    /// <summary>
    /// Detaches and marks Stopped only while this process is current; only the caller that detached
    /// it kills and disposes it.
    /// </summary>
    private void StopIfCurrent(IAgentManagedProcess process)
    {
        bool ownsProcess = false;
        lock (_healthGate)
        {
            if (ReferenceEquals(_process, process))
            {
                _process = null;
                _endpoint = null;
                _lastExitCategory = AgentProcessExitCategory.Stopped;
                _lastExitCode = null;
                ownsProcess = true;
            }
        }

        if (ownsProcess)
        {
            StopAndDispose(process);
        }
    }

    /// <summary>
    /// A process whose state cannot be read counts as exited, so StartCoreAsync replaces it instead
    /// of reusing it.
    /// </summary>
    private static bool SafeHasExited(IAgentManagedProcess process)
    {
        try
        {
            return process.HasExited;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Kills the whole process tree, which also ends a binary started under the cmd.exe shim. Kill
    /// failures are swallowed, and Dispose is still attempted in finally.
    /// </summary>
    private static void StopAndDispose(IAgentManagedProcess process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // Process may already be gone.
        }
        finally
        {
            try
            {
                process.Dispose();
            }
            catch
            {
            }
        }
    }
}
