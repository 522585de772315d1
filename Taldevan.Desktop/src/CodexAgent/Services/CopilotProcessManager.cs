/*
 * Launches and supervises one GitHub Copilot CLI child process in ACP stdio mode, and hands
 * callers its stdout and stdin as an AcpStdioConnection. StartAsync runs starts one at a time,
 * reuses a live child, replaces an exited one and publishes progress text through StatusChanged.
 * Stop, the Exited handler and health snapshots share the process slot and exit state under one
 * lock. DisposeAsync raises a flag, cancels the token that aborts pending starts and the stderr
 * drain, and stops the child. It then waits for any running start to finish and stops again.
 * Static helpers locate the binary from COPILOT_BIN, known install folders and PATH, and report
 * whether it is available.
 */
using System.Diagnostics;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Both streams belong to the managed process, and this record neither owns nor disposes them.
/// </summary>
public sealed record AcpStdioConnection(TextReader StandardOutput, TextWriter StandardInput);

public sealed class CopilotProcessManager : IAsyncDisposable
{
    private readonly IAgentProcessLauncher _processLauncher;
    /// <summary>
    /// Guards _process, _lastExitCategory and _lastExitCode. It is never held while a process is
    /// being killed or disposed; that work always happens after the lock is released.
    /// </summary>
    private readonly object _healthGate = new();
    private readonly AgentChildProcessHealthTracker _healthTracker = new();
    /// <summary>
    /// Lets only one StartAsync run at a time, so two callers cannot each launch a child.
    /// DisposeAsync also takes this gate to wait out a start that is already running.
    /// </summary>
    private readonly SemaphoreSlim _startGate = new(1, 1);
    /// <summary>
    /// Cancelled by the first DisposeAsync call. Its token ends waits on the start gate and stops
    /// the stderr pump.
    /// </summary>
    private readonly CancellationTokenSource _disposeCancellation = new();

    // Guarded by _healthGate. All exit transitions derive from IAgentManagedProcess.Exited so
    // shelled copilot.cmd shims and native delegates never drive crash detection off stderr text.
    private IAgentManagedProcess? _process;
    /// <summary>
    /// Moves between NotStarted, Running, Stopped, LaunchFailed, CleanExit, NonZeroExit and
    /// Unknown, and is reported by CaptureHealthSnapshot.
    /// </summary>
    private AgentProcessExitCategory _lastExitCategory = AgentProcessExitCategory.NotStarted;
    private int? _lastExitCode;
    /// <summary>
    /// Stays 0 until DisposeAsync sets it to 1 with Interlocked.Exchange. It is read through
    /// Volatile.Read because the flag is set without taking _healthGate.
    /// </summary>
    private int _disposeRequested;

    public CopilotProcessManager()
        : this(SystemAgentProcessLauncher.Instance) { }

    /// <summary>
    /// The launcher is the only place a child process is created, so another implementation passed
    /// here decides what Start returns.
    /// </summary>
    internal CopilotProcessManager(IAgentProcessLauncher processLauncher) =>
        _processLauncher = processLauncher ?? throw new ArgumentNullException(nameof(processLauncher));

    public event Action<string>? StatusChanged;

    /// <summary>
    /// Cancellation through the caller's token surfaces as OperationCanceledException. Cancellation
    /// caused by disposal is turned into ObjectDisposedException, so callers can tell the two
    /// apart.
    /// </summary>
    public async Task<AcpStdioConnection> StartAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposeRequested();
        // Linking the tokens lets either the caller or disposal abandon the wait for the start
        // gate.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposeCancellation.Token);
        try
        {
            await _startGate.WaitAsync(linkedCancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (IsDisposeRequested)
        {
            throw new ObjectDisposedException(nameof(CopilotProcessManager));
        }

        try
        {
            // Checked again after the gate is acquired, because disposal may have begun while this
            // call was waiting.
            ThrowIfDisposeRequested();
            // The linked token aborts startup, but the stderr pump gets only the dispose token,
            // so the pump is not cut short by the caller's token or because the linked source is
            // disposed when this method returns.
            return StartCore(linkedCancellation.Token, _disposeCancellation.Token);
        }
        catch (OperationCanceledException) when (IsDisposeRequested)
        {
            throw new ObjectDisposedException(nameof(CopilotProcessManager));
        }
        finally
        {
            // Released on every path, so a later start or the wait in DisposeAsync can proceed.
            _startGate.Release();
        }
    }

    /// <summary>
    /// Decides under the lock whether to reuse, discard or launch. The slow work of killing and
    /// launching runs outside the lock, and the lock is taken again to store the new child only if
    /// disposal has not begun.
    /// </summary>
    private AcpStdioConnection StartCore(
        CancellationToken startupCancellationToken,
        CancellationToken logCancellationToken)
    {
        IAgentManagedProcess? staleProcess = null;
        AcpStdioConnection? existingConnection = null;
        lock (_healthGate)
        {
            ThrowIfDisposeRequested();
            // A running child is reused, and the new connection wraps the same streams, so
            // repeated starts share one process. SafeHasExited counts an unreadable state as
            // exited, which makes such a child get replaced instead of reused.
            if (_process is not null && !SafeHasExited(_process))
            {
                existingConnection = new AcpStdioConnection(_process.StandardOutput, _process.StandardInput);
            }
            else if (_process is not null)
            {
                // An exited child is detached while locked, then killed and disposed after the
                // lock is released.
                staleProcess = _process;
                _process = null;
            }
        }

        if (existingConnection is not null)
        {
            ThrowIfDisposeRequested();
            return existingConnection;
        }

        if (staleProcess is not null)
        {
            StopAndDispose(staleProcess);
        }

        startupCancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposeRequested();

        // The binary is resolved again on every launch, so a changed COPILOT_BIN or a newly
        // installed CLI is picked up.
        var copilotBin = ResolveCopilotBinary();
        Publish($"Copilot ACP Serverを起動しています: {copilotBin}");
        var startInfo = CreateCopilotStartInfo(copilotBin);
        IAgentManagedProcess process;
        try
        {
            process = _processLauncher.Start(startInfo)
                ?? throw new InvalidOperationException("Copilot ACP process could not be started.");
        }
        catch (Exception exception) when (IsCopilotLaunchFailure(exception))
        {
            // Win32Exception and FileNotFoundException are wrapped in a message naming the path
            // that was tried. Any other failure is rethrown as it is, and both paths record
            // LaunchFailed.
            RecordLaunchFailure();
            throw new InvalidOperationException(CreateCopilotLaunchFailureMessage(copilotBin), exception);
        }
        catch
        {
            RecordLaunchFailure();
            throw;
        }

        AcpStdioConnection? connection = null;
        TextReader? stderr = null;
        var exposed = false;
        try
        {
            lock (_healthGate)
            {
                if (!IsDisposeRequested)
                {
                    // The handler records the exit, and RecordProcessExit ignores it unless this
                    // child is still current. A stopped or replaced child therefore cannot
                    // overwrite newer state, though its status message is still published.
                    process.Exited += (_, _) =>
                    {
                        var exitCode = TryReadExitCode(process);
                        RecordProcessExit(process, exitCode);
                        Publish(exitCode == 0 ? "Copilot ACP Server stopped." : $"Copilot ACP Server exited: {exitCode}");
                    };
                    process.EnableRaisingEvents = true;
                    connection = new AcpStdioConnection(process.StandardOutput, process.StandardInput);
                    stderr = process.StandardError;
                    // Rechecked because DisposeAsync sets the flag without taking this lock, so
                    // the flag can change during the setup above.
                    if (!IsDisposeRequested)
                    {
                        _process = process;
                        _lastExitCategory = AgentProcessExitCategory.Running;
                        _lastExitCode = null;
                        // Marks that _process now owns the child. If this is not reached, nothing
                        // else refers to the child, so it is killed just below.
                        exposed = true;
                    }
                }
            }
        }
        catch
        {
            StopAndDispose(process);
            throw;
        }

        // Disposal began before the child could be stored, so it is killed here and the start
        // fails as disposed.
        if (!exposed)
        {
            StopAndDispose(process);
            throw new ObjectDisposedException(nameof(CopilotProcessManager));
        }

        try
        {
            // The pump is not awaited and only gets the dispose token. It catches all of its own
            // exceptions.
            _ = PumpLogAsync(stderr!, logCancellationToken);
            // Stop or DisposeAsync may have cleared _process after the lock above was released. In
            // that case this throws instead of returning streams of a child that is being killed.
            EnsureProcessIsCurrent(process);
            Publish("Copilot ACP Serverに接続できます。");
            return connection!;
        }
        catch (Exception) when (IsDisposeRequested)
        {
            // StopIfCurrent only kills the child if it is still current, because Stop may already
            // have taken it and be killing it.
            StopIfCurrent(process);
            throw new ObjectDisposedException(nameof(CopilotProcessManager));
        }
        catch
        {
            StopIfCurrent(process);
            throw;
        }
    }

    /// <summary>
    /// Detaches the current child and marks it Stopped under the lock, then kills its process tree
    /// and disposes it outside the lock. With no child it does nothing, and the last exit state is
    /// kept. Because _process is cleared first, the Exited handler fired by the kill finds no
    /// matching child and leaves Stopped in place.
    /// </summary>
    public void Stop()
    {
        IAgentManagedProcess? process;
        lock (_healthGate)
        {
            process = _process;
            _process = null;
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
    /// Copies the state under the lock and runs the tracker outside it. With no current child, the
    /// tracker gets null together with the last recorded category and code, for example Stopped
    /// with no code after Stop.
    /// </summary>
    internal AgentChildProcessHealthSnapshot CaptureHealthSnapshot(DateTimeOffset timestamp)
    {
        Process? childProcess;
        AgentProcessExitCategory exitCategory;
        int? exitCode;
        lock (_healthGate)
        {
            childProcess = _process?.NativeProcess;
            exitCategory = _lastExitCategory;
            exitCode = _lastExitCode;
        }

        return _healthTracker.Capture(childProcess, timestamp, exitCategory, exitCode);
    }

    public ValueTask DisposeAsync()
    {
        // Only the first call cancels the token, but every call stops the child and waits on the
        // start gate, so repeated calls are allowed.
        if (Interlocked.Exchange(ref _disposeRequested, 1) == 0)
        {
            try
            {
                // Cancel runs registered callbacks and can throw from them. That exception is
                // ignored so that Stop still runs.
                _disposeCancellation.Cancel();
            }
            catch
            {
            }
        }

        Stop();
        // Stop runs at once, and the returned task completes only after any running start has
        // released the gate and a second Stop has run.
        return new ValueTask(WaitForStartCompletionAsync());
    }

    /// <summary>
    /// A non-blank COPILOT_BIN is used without checking that the file exists, after it is trimmed
    /// of whitespace and then of surrounding quotes. For example, ` "copilot.cmd" ` becomes
    /// copilot.cmd. Otherwise the first existing candidate is used. If none exists, the bare first
    /// name is returned, which is copilot.exe on Windows and copilot elsewhere.
    /// </summary>
    public static string ResolveCopilotBinary()
    {
        var override_ = Environment.GetEnvironmentVariable("COPILOT_BIN");
        if (!string.IsNullOrWhiteSpace(override_))
        {
            return override_.Trim().Trim('"');
        }

        var firstExisting = ResolveCopilotBinaryCandidates()
            .FirstOrDefault(File.Exists);
        return firstExisting ?? ResolveCopilotExecutableNames()[0];
    }

    public static AgentAvailabilityProbe ProbeAvailability()
    {
        var envBin = Environment.GetEnvironmentVariable("COPILOT_BIN");
        var candidates = ResolveCopilotBinaryCandidates();
        return ProbeAvailability(envBin, candidates, File.Exists);
    }

    internal static AgentAvailabilityProbe ProbeAvailability(
        IReadOnlyList<string> candidates,
        Func<string, bool> fileExists)
    {
        // Passes no explicit path, so only the candidate list is probed.
        return ProbeAvailability(envBin: null, candidates, fileExists);
    }

    internal static AgentAvailabilityProbe ProbeAvailability(
        string? envBin,
        IReadOnlyList<string> candidates,
        Func<string, bool> fileExists)
    {
        // Unlike ResolveCopilotBinary, an explicit path is checked here. If COPILOT_BIN is set but
        // the file is missing, the result is InvalidExplicitPath and the candidates are not tried.
        if (!string.IsNullOrWhiteSpace(envBin))
        {
            var resolved = envBin.Trim().Trim('"');
            if (fileExists(resolved))
            {
                return new AgentAvailabilityProbe(
                    AgentAvailabilityStatus.Available,
                    $"GitHub Copilot CLI を利用します: {resolved}",
                    ResolvedPath: resolved,
                    CandidatePaths: [resolved]);
            }

            return new AgentAvailabilityProbe(
                AgentAvailabilityStatus.InvalidExplicitPath,
                "GitHub Copilot CLI が見つかりません。copilot コマンドをインストールしてから再確認してください。",
                ResolvedPath: resolved,
                CandidatePaths: [resolved]);
        }

        // Without an explicit path, the first existing candidate gives Available. If none exists,
        // the result is Missing, and the full candidate list is reported either way.
        var firstExisting = candidates.FirstOrDefault(fileExists);
        if (!string.IsNullOrWhiteSpace(firstExisting))
        {
            return new AgentAvailabilityProbe(
                AgentAvailabilityStatus.Available,
                $"GitHub Copilot CLI を利用します: {firstExisting}",
                ResolvedPath: firstExisting,
                CandidatePaths: candidates);
        }

        return new AgentAvailabilityProbe(
            AgentAvailabilityStatus.Missing,
            "GitHub Copilot CLI が見つかりません。copilot コマンドをインストールしてから再確認してください。",
            ResolvedPath: null,
            CandidatePaths: candidates);
    }

    /// <summary>
    /// Install folders are listed before PATH entries. Blank paths are dropped and duplicates are
    /// removed, ignoring case.
    /// </summary>
    public static IReadOnlyList<string> ResolveCopilotBinaryCandidates()
    {
        var executableNames = ResolveCopilotExecutableNames();
        var candidates = new List<string>();
        candidates.AddRange(ResolveInstalledCopilotBinaryCandidates(executableNames));
        candidates.AddRange(ResolvePathCopilotBinaryCandidates(executableNames));
        return candidates
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Candidates are built folder by folder in a fixed order: WinGet Links, WindowsApps, Volta,
    /// npm, .local\bin, scoop shims, then Program Files. A folder whose root is blank is skipped.
    /// Each folder adds four paths, one for each Windows name.
    /// </summary>
    public static IReadOnlyList<string> ResolveWindowsCopilotBinaryCandidates(
        string? localAppData,
        string? appData,
        string? userProfile,
        string? programFiles)
    {
        var executableNames = ResolveWindowsCopilotExecutableNames();
        var candidates = new List<string>();

        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            AddNameCandidates(candidates, Path.Combine(localAppData, "Microsoft", "WinGet", "Links"), executableNames);
            AddNameCandidates(candidates, Path.Combine(localAppData, "Microsoft", "WindowsApps"), executableNames);
            AddNameCandidates(candidates, Path.Combine(localAppData, "Volta", "bin"), executableNames);
        }

        if (!string.IsNullOrWhiteSpace(appData))
        {
            AddNameCandidates(candidates, Path.Combine(appData, "npm"), executableNames);
        }

        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            AddNameCandidates(candidates, Path.Combine(userProfile, ".local", "bin"), executableNames);
            AddNameCandidates(candidates, Path.Combine(userProfile, "scoop", "shims"), executableNames);
        }

        if (!string.IsNullOrWhiteSpace(programFiles))
        {
            AddNameCandidates(candidates, Path.Combine(programFiles, "GitHub Copilot"), executableNames);
        }

        return candidates
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static ProcessStartInfo CreateCopilotStartInfo(string copilotBin)
    {
        // On Windows a .cmd or .bat file is run as cmd.exe /d /c call <path>, where /d skips cmd
        // AutoRun commands. Any other binary starts directly.
        var startInfo = IsWindowsCommandShim(copilotBin)
            ? new ProcessStartInfo
            {
                FileName = "cmd.exe",
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }
            : new ProcessStartInfo
            {
                FileName = copilotBin,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

        if (IsWindowsCommandShim(copilotBin))
        {
            startInfo.ArgumentList.Add("/d");
            startInfo.ArgumentList.Add("/c");
            startInfo.ArgumentList.Add("call");
            startInfo.ArgumentList.Add(copilotBin);
        }

        // The ACP flags follow the shim prefix, so cmd passes them on to the script. NO_COLOR=1
        // asks the child to keep its output free of color codes.
        startInfo.ArgumentList.Add("--acp");
        startInfo.ArgumentList.Add("--stdio");
        startInfo.Environment["NO_COLOR"] = "1";
        return startInfo;
    }

    private static IEnumerable<string> ResolveInstalledCopilotBinaryCandidates(IReadOnlyList<string> executableNames)
    {
        // On Windows only the fixed Windows folders are yielded. Elsewhere each name is tried
        // under /opt/homebrew/bin, /usr/local/bin and the home .local/bin, the last only when a
        // home folder is known.
        if (OperatingSystem.IsWindows())
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            foreach (var candidate in ResolveWindowsCopilotBinaryCandidates(localAppData, appData, userProfile, programFiles))
            {
                yield return candidate;
            }

            yield break;
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var executableName in executableNames)
        {
            yield return Path.Combine(
                Path.DirectorySeparatorChar.ToString(),
                "opt",
                "homebrew",
                "bin",
                executableName);
            yield return Path.Combine(
                Path.DirectorySeparatorChar.ToString(),
                "usr",
                "local",
                "bin",
                executableName);
            if (!string.IsNullOrWhiteSpace(home))
            {
                yield return Path.Combine(home, ".local", "bin", executableName);
            }
        }
    }

    private static IEnumerable<string> ResolvePathCopilotBinaryCandidates(IReadOnlyList<string> executableNames)
    {
        // An unset or blank PATH yields nothing.
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path))
        {
            yield break;
        }

        // Each entry is trimmed of spaces and then quotes, and is paired with every executable
        // name in PATH order.
        foreach (var directory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var trimmedDirectory = directory.Trim('"');
            if (string.IsNullOrWhiteSpace(trimmedDirectory))
            {
                continue;
            }

            foreach (var executableName in executableNames)
            {
                yield return Path.Combine(trimmedDirectory, executableName);
            }
        }
    }

    private static IReadOnlyList<string> ResolveCopilotExecutableNames()
    {
        return OperatingSystem.IsWindows()
            ? ResolveWindowsCopilotExecutableNames()
            : ["copilot"];
    }

    private static IReadOnlyList<string> ResolveWindowsCopilotExecutableNames()
    {
        // Within one folder this order decides the pick: .exe, then .cmd, then .bat, then the
        // extensionless name.
        return ["copilot.exe", "copilot.cmd", "copilot.bat", "copilot"];
    }

    private static void AddNameCandidates(List<string> candidates, string directory, IReadOnlyList<string> executableNames)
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

    private static bool IsWindowsCommandShim(string copilotBin)
    {
        // Only .cmd and .bat files on Windows count as shims. A file with the same name elsewhere
        // starts directly.
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return copilotBin.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
            || copilotBin.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCopilotLaunchFailure(Exception exception)
    {
        return exception is System.ComponentModel.Win32Exception or FileNotFoundException;
    }

    private static string CreateCopilotLaunchFailureMessage(string copilotBin)
    {
        return $"Copilot ACP Serverを起動できませんでした。GitHub Copilot CLIが見つからない可能性があります。 COPILOT_BINにcopilot実行ファイルを指定するか、GitHub Copilot CLIをインストールして認証してください。試行した起動パス: {copilotBin}";
    }

    /// <summary>
    /// Lines are read and dropped until end of stream or cancellation, which keeps the redirected
    /// stderr drained. Any read failure ends the loop silently.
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

                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
            }
        }
        catch
        {
        }
    }

    private void RecordLaunchFailure()
    {
        lock (_healthGate)
        {
            // Only the exit state changes here. _process is not touched, so a slot emptied earlier
            // stays empty.
            _lastExitCategory = AgentProcessExitCategory.LaunchFailed;
            _lastExitCode = null;
        }
    }

    private void RecordProcessExit(IAgentManagedProcess process, int? exitCode)
    {
        lock (_healthGate)
        {
            // Exits of a child that is no longer current are ignored, so Stop's Stopped mark or a
            // newer child's Running mark survives.
            if (!ReferenceEquals(_process, process))
            {
                return;
            }

            _lastExitCode = exitCode;
            // An exit code of 0 maps to CleanExit, 1 or -1 to NonZeroExit, and an unreadable code
            // (null) to Unknown.
            _lastExitCategory = exitCode switch
            {
                0 => AgentProcessExitCategory.CleanExit,
                not null => AgentProcessExitCategory.NonZeroExit,
                _ => AgentProcessExitCategory.Unknown
            };
        }
    }

    /// <summary>
    /// Any failure while reading ExitCode becomes null, which RecordProcessExit records as Unknown.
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

    /// <summary>
    /// Publish is never called while _healthGate is held.
    /// </summary>
    private void Publish(string message)
        => StatusChanged?.Invoke(message);

    private bool IsDisposeRequested => Volatile.Read(ref _disposeRequested) != 0;

    private void ThrowIfDisposeRequested()
        => ObjectDisposedException.ThrowIf(IsDisposeRequested, this);

    private async Task WaitForStartCompletionAsync()
    {
        // Waits without a token, so disposal always lets a running start finish. Stop then runs
        // again while the gate is held.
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
    /// Throws if disposal has begun, or if _process was cleared or replaced after this child was
    /// stored.
    /// </summary>
    private void EnsureProcessIsCurrent(IAgentManagedProcess process)
    {
        lock (_healthGate)
        {
            ThrowIfDisposeRequested();
            if (!ReferenceEquals(_process, process))
            {
                throw new InvalidOperationException("Copilot ACP Server was stopped during startup.");
            }
        }
    }

    /// <summary>
    /// Detaches and kills the child only while it is still current. Otherwise whoever cleared the
    /// slot is responsible for killing it.
    /// </summary>
    private void StopIfCurrent(IAgentManagedProcess process)
    {
        var shouldStop = false;
        lock (_healthGate)
        {
            if (ReferenceEquals(_process, process))
            {
                _process = null;
                _lastExitCategory = AgentProcessExitCategory.Stopped;
                _lastExitCode = null;
                shouldStop = true;
            }
        }

        if (shouldStop)
        {
            StopAndDispose(process);
        }
    }

    private static bool SafeHasExited(IAgentManagedProcess process)
    {
        try
        {
            // A failing HasExited query is treated as exited, so StartCore replaces the child.
            return process.HasExited;
        }
        catch
        {
            return true;
        }
    }

    private static void StopAndDispose(IAgentManagedProcess process)
    {
        try
        {
            if (!process.HasExited)
            {
                // Killing the whole tree also reaches the copilot process that runs under a
                // cmd.exe shim. Failures in Kill and Dispose are swallowed, so this method never
                // throws.
                process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }

        try
        {
            process.Dispose();
        }
        catch
        {
        }
    }
}
