/*
 * Starts and supervises one OpenCode CLI child process running in "acp" mode, and hands out
 * AcpStdioConnection objects built over its redirected stdout and stdin. StartAsync lets only one
 * start run at a time, and StartCore either reuses a live process, or discards an exited one and
 * launches a fresh binary. The binary is found from OPENCODE_BIN, then per-OS install folders,
 * then PATH. The current process and its last exit category and code are shared state guarded by
 * _healthGate, and CaptureHealthSnapshot reads them. DisposeAsync sets a flag, cancels waiting
 * starts, stops the process and then waits for any start still in progress.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed class OpenCodeProcessManager : IAsyncDisposable
{
    /// <summary>
    /// Guards _process, _lastExitCategory and _lastExitCode; launching, killing and disposing
    /// processes all happen outside this lock.
    /// </summary>
    private readonly object _healthGate = new();
    private readonly AgentChildProcessHealthTracker _healthTracker = new();
    private readonly IAgentProcessLauncher _processLauncher;
    /// <summary>
    /// Lets one start run at a time; WaitForStartCompletionAsync also takes it so disposal can wait
    /// for an in-flight start.
    /// </summary>
    private readonly SemaphoreSlim _startGate = new(1, 1);
    /// <summary>
    /// Cancelled once by DisposeAsync so a StartAsync still waiting on _startGate gives up.
    /// </summary>
    private readonly CancellationTokenSource _disposeCancellation = new();
    /// <summary>
    /// The process this manager owns; null before the first start, after Stop, or after a stale
    /// process was detached.
    /// </summary>
    private IAgentManagedProcess? _process;
    /// <summary>
    /// Reported by health snapshots; set to Running on a successful start, LaunchFailed, Stopped,
    /// or an exit category from the Exited handler.
    /// </summary>
    private AgentProcessExitCategory _lastExitCategory;
    private int? _lastExitCode;
    /// <summary>
    /// 0 or 1; written only by Interlocked.Exchange and read through Volatile.Read in
    /// IsDisposeRequested.
    /// </summary>
    private int _disposeRequested;
    /// <summary>
    /// Raised synchronously on the calling thread, which for exit messages is whatever thread
    /// raises the process Exited event.
    /// </summary>
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Uses the launcher singleton that starts real OS processes.
    /// </summary>
    public OpenCodeProcessManager()
        : this(SystemAgentProcessLauncher.Instance)
    {
    }

    /// <summary>
    /// Lets another launcher be injected; a null launcher is rejected at once.
    /// </summary>
    internal OpenCodeProcessManager(IAgentProcessLauncher processLauncher)
    {
        _processLauncher = processLauncher ?? throw new ArgumentNullException(nameof(processLauncher));
    }

    /// <summary>
    /// The token only bounds the wait for _startGate and a check just before launch, not the life
    /// of the process. A caller cancellation surfaces as OperationCanceledException, while one
    /// caused by disposal becomes ObjectDisposedException.
    /// </summary>
    public async Task<AcpStdioConnection> StartAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposeRequested();
        // Linking lets either the caller or DisposeAsync interrupt the wait on _startGate.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _disposeCancellation.Token);
        try
        {
            await _startGate.WaitAsync(linkedCancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (IsDisposeRequested)
        {
            throw new ObjectDisposedException(nameof(OpenCodeProcessManager));
        }

        try
        {
            ThrowIfDisposeRequested();
            // StartCore runs synchronously under the gate; the log token is None so the stderr
            // pump outlives this call and ends only at end of stream.
            return StartCore(linkedCancellation.Token, CancellationToken.None);
        }
        catch (OperationCanceledException) when (IsDisposeRequested)
        {
            throw new ObjectDisposedException(nameof(OpenCodeProcessManager));
        }
        finally
        {
            // Released in finally so a failed start never blocks later starts or the wait in
            // DisposeAsync.
            _startGate.Release();
        }
    }

    /// <summary>
    /// Decides under _healthGate whether to reuse, discard or launch, then launches, wires the
    /// Exited handler and takes ownership under the lock again. A process started after disposal
    /// began is killed rather than kept.
    /// </summary>
    private AcpStdioConnection StartCore(
        CancellationToken startupCancellationToken,
        CancellationToken logCancellationToken)
    {
        IAgentManagedProcess? process;
        IAgentManagedProcess? staleProcess = null;
        AcpStdioConnection? existingConnection = null;
        lock (_healthGate)
        {
            ThrowIfDisposeRequested();
            if (_process is not null && !SafeHasExited(_process))
            {
                // Each reuse wraps the same stdout and stdin in a new connection object, so
                // callers share one pipe pair.
                existingConnection = new AcpStdioConnection(_process.StandardOutput, _process.StandardInput);
            }
            else if (_process is not null)
            {
                // SafeHasExited also answers true when the state cannot be read, so such a process
                // is detached here and killed after the lock is released.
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

        // This is the last point where the caller's token can abort; once launched, the process is
        // kept even if the token is later cancelled.
        startupCancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposeRequested();
        var openCodeBin = ResolveOpenCodeBinary();
        Publish($"OpenCode ACP Serverを起動しています: {openCodeBin}");

        var startInfo = CreateOpenCodeStartInfo(openCodeBin);
        try
        {
            // A null from the launcher becomes an InvalidOperationException, which the general
            // catch below records as LaunchFailed and rethrows unchanged.
            process = _processLauncher.Start(startInfo)
                ?? throw new InvalidOperationException("OpenCode ACPプロセスを起動できませんでした。");
        }
        catch (Exception exception) when (IsOpenCodeLaunchFailure(exception))
        {
            RecordLaunchFailure();
            throw new InvalidOperationException(
                CreateOpenCodeLaunchFailureMessage(openCodeBin),
                exception);
        }
        catch
        {
            RecordLaunchFailure();
            throw;
        }

        AcpStdioConnection? connection = null;
        TextReader? errorStream = null;
        // Becomes true only once the process is stored in _process; until then this method alone
        // is responsible for killing it.
        var ownsProcess = false;
        try
        {
            lock (_healthGate)
            {
                if (!IsDisposeRequested)
                {
                    // Runs on another thread when the process ends. For example, exit code 1
                    // publishes the message carrying code 1, 0 publishes the stopped message, and
                    // an unreadable code (null) also takes the non-zero branch, shown as unknown.
                    process.Exited += (_, _) =>
                    {
                        var exitCode = TryReadExitCode(process);
                        RecordProcessExit(process, exitCode);
                        Publish(exitCode != 0
                            ? $"OpenCode ACP Serverが終了しました（終了コード: {exitCode?.ToString() ?? "不明"}）。"
                            : "OpenCode ACP Serverが停止しました。");
                    };
                    process.EnableRaisingEvents = true;
                    connection = new AcpStdioConnection(process.StandardOutput, process.StandardInput);
                    errorStream = process.StandardError;
                    // Checked again because DisposeAsync sets the flag without taking _healthGate,
                    // so it can change after the first check.
                    if (!IsDisposeRequested)
                    {
                        _process = process;
                        _lastExitCategory = AgentProcessExitCategory.Running;
                        _lastExitCode = null;
                        ownsProcess = true;
                    }
                }
            }
        }
        catch
        {
            // If wiring the handler or streams throws, the new process is killed so it is not left
            // running unowned.
            StopAndDispose(process);
            throw;
        }

        // Disposal started before ownership was taken, so the new process is discarded and the
        // caller sees ObjectDisposedException.
        if (!ownsProcess)
        {
            StopAndDispose(process);
            throw new ObjectDisposedException(nameof(OpenCodeProcessManager));
        }

        try
        {
            // Continuously reading stderr keeps the child from blocking on a full error pipe. The
            // log loop gets no token, so neither the caller's token nor disposal cancels it;
            // disposal stops it through stream closure.
            _ = PumpLogAsync(errorStream!, logCancellationToken);
            // Stop or DisposeAsync may have detached the process between storing it and here;
            // returning its connection would hand out a dead pipe.
            EnsureProcessIsCurrent(process);
            Publish("OpenCode ACP Serverに接続できます。");
            return connection!;
        }
        catch (Exception) when (IsDisposeRequested)
        {
            StopIfCurrent(process);
            throw new ObjectDisposedException(nameof(OpenCodeProcessManager));
        }
        catch
        {
            StopIfCurrent(process);
            throw;
        }
    }

    /// <summary>
    /// Detaches the process under the lock and marks it Stopped, then kills and disposes it outside
    /// the lock. With no process it returns and leaves the recorded category untouched.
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
    /// Copies the three shared values under the lock and lets the tracker inspect the native
    /// process outside it; the process is null when none is running.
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
    /// Only the first call cancels _disposeCancellation, but every call stops the current process
    /// at once. The returned task then waits for _startGate so a start already past the gate
    /// finishes, then stops again to catch a process it stored just before the flag was set.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposeRequested, 1) == 0)
        {
            try
            {
                // Failures from Cancel are swallowed so disposal still reaches Stop.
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
    /// A non-blank OPENCODE_BIN wins even if no file exists there. Otherwise the first existing
    /// candidate is used, or, when none exists, the bare first executable name ("opencode.exe" on
    /// Windows, "opencode" elsewhere).
    /// </summary>
    public static string ResolveOpenCodeBinary()
    {
        var configured = Environment.GetEnvironmentVariable("OPENCODE_BIN");
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return NormalizeExplicitPath(configured);
        }

        return ResolveOpenCodeBinaryCandidates().FirstOrDefault(File.Exists)
            ?? ResolveOpenCodeExecutableNames()[0];
    }

    /// <summary>
    /// Reports availability from the real environment without launching anything.
    /// </summary>
    public static AgentAvailabilityProbe ProbeAvailability()
    {
        var envBin = Environment.GetEnvironmentVariable("OPENCODE_BIN");
        var candidates = ResolveOpenCodeBinaryCandidates();
        return ProbeAvailability(envBin, candidates, File.Exists);
    }

    /// <summary>
    /// Same check with OPENCODE_BIN ignored and an injectable file-existence test.
    /// </summary>
    internal static AgentAvailabilityProbe ProbeAvailability(
        IReadOnlyList<string> candidates,
        Func<string, bool> fileExists)
    {
        return ProbeAvailability(null, candidates, fileExists);
    }

    /// <summary>
    /// Unlike ResolveOpenCodeBinary, a set but missing OPENCODE_BIN is reported as
    /// InvalidExplicitPath instead of falling back to candidates. For example, the value "
    /// "/x/opencode" " is checked as /x/opencode.
    /// </summary>
    internal static AgentAvailabilityProbe ProbeAvailability(
        string? envBin,
        IReadOnlyList<string> candidates,
        Func<string, bool> fileExists)
    {
        if (!string.IsNullOrWhiteSpace(envBin))
        {
            var normalizedEnv = NormalizeExplicitPath(envBin);
            return fileExists(normalizedEnv)
                ? new AgentAvailabilityProbe(
                    AgentAvailabilityStatus.Available,
                    $"OpenCode CLIを利用します: {normalizedEnv}",
                    normalizedEnv,
                    [normalizedEnv])
                : new AgentAvailabilityProbe(
                    AgentAvailabilityStatus.InvalidExplicitPath,
                    "OpenCode CLIが見つかりません。opencodeコマンドをインストールしてから再確認してください。",
                    normalizedEnv,
                    [normalizedEnv]);
        }

        // Null when no candidate exists; the full candidate list is still returned so the caller
        // can show where it looked.
        var resolved = candidates.FirstOrDefault(fileExists);
        return string.IsNullOrWhiteSpace(resolved)
            ? new AgentAvailabilityProbe(
                AgentAvailabilityStatus.Missing,
                "OpenCode CLIが見つかりません。opencodeコマンドをインストールしてから再確認してください。",
                null,
                candidates)
            : new AgentAvailabilityProbe(
                AgentAvailabilityStatus.Available,
                $"OpenCode CLIを利用します: {resolved}",
                resolved,
                candidates);
    }

    /// <summary>
    /// Install folders come before PATH entries, so an installed copy wins over one found on PATH;
    /// duplicates keep their first position.
    /// </summary>
    public static IReadOnlyList<string> ResolveOpenCodeBinaryCandidates()
    {
        var executableNames = ResolveOpenCodeExecutableNames();
        var candidates = new List<string>();
        candidates.AddRange(ResolveInstalledOpenCodeBinaryCandidates(executableNames));
        candidates.AddRange(ResolvePathOpenCodeBinaryCandidates(executableNames));
        return NormalizeCandidates(candidates);
    }

    /// <summary>
    /// User-profile folders are tried before system folders; with '/' as separator the second group
    /// yields paths like /opt/homebrew/bin/opencode.
    /// </summary>
    internal static IReadOnlyList<string> ResolveUnixOpenCodeBinaryCandidates(string? userProfile)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            candidates.Add(Path.Combine(userProfile, ".opencode", "bin", "opencode"));
            candidates.Add(Path.Combine(userProfile, ".local", "bin", "opencode"));
            candidates.Add(Path.Combine(userProfile, ".bun", "bin", "opencode"));
            candidates.Add(Path.Combine(userProfile, ".npm-global", "bin", "opencode"));
        }
        candidates.Add(Path.Combine(Path.DirectorySeparatorChar.ToString(), "opt", "homebrew", "bin", "opencode"));
        candidates.Add(Path.Combine(Path.DirectorySeparatorChar.ToString(), "usr", "local", "bin", "opencode"));
        candidates.Add(Path.Combine(Path.DirectorySeparatorChar.ToString(), "usr", "bin", "opencode"));
        candidates.Add(Path.Combine(
            Path.DirectorySeparatorChar.ToString(),
            "home",
            "linuxbrew",
            ".linuxbrew",
            "bin",
            "opencode"));
        return NormalizeCandidates(candidates);
    }

    /// <summary>
    /// Each folder expands to all four names in the order exe, cmd, bat, bare, so a .exe wins
    /// within one folder. For example, localAppData C:\L gives
    /// C:\L\Microsoft\WinGet\Links\opencode.exe first. Blank inputs skip their folders.
    /// </summary>
    public static IReadOnlyList<string> ResolveWindowsOpenCodeBinaryCandidates(
        string? localAppData,
        string? appData,
        string? userProfile,
        string? programFiles,
        string? programData = null)
    {
        var executableNames = ResolveWindowsOpenCodeExecutableNames();
        var candidates = new List<string>();

        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            AddNameCandidates(candidates, Path.Combine(localAppData, "Microsoft", "WinGet", "Links"), executableNames);
            AddNameCandidates(candidates, Path.Combine(localAppData, "Microsoft", "WindowsApps"), executableNames);
            AddNameCandidates(candidates, Path.Combine(localAppData, "Volta", "bin"), executableNames);
            AddNameCandidates(candidates, Path.Combine(localAppData, "Programs", "opencode"), executableNames);
        }

        if (!string.IsNullOrWhiteSpace(appData))
        {
            AddNameCandidates(candidates, Path.Combine(appData, "npm"), executableNames);
        }

        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            AddNameCandidates(candidates, Path.Combine(userProfile, ".opencode", "bin"), executableNames);
            AddNameCandidates(candidates, Path.Combine(userProfile, ".local", "bin"), executableNames);
            AddNameCandidates(candidates, Path.Combine(userProfile, ".bun", "bin"), executableNames);
            AddNameCandidates(candidates, Path.Combine(userProfile, "scoop", "shims"), executableNames);
        }

        if (!string.IsNullOrWhiteSpace(programFiles))
        {
            AddNameCandidates(candidates, Path.Combine(programFiles, "OpenCode"), executableNames);
        }

        if (!string.IsNullOrWhiteSpace(programData))
        {
            AddNameCandidates(candidates, Path.Combine(programData, "chocolatey", "bin"), executableNames);
        }
        return NormalizeCandidates(candidates);
    }

    internal static ProcessStartInfo CreateOpenCodeStartInfo(string openCodeBin)
    {
        return CreateOpenCodeStartInfo(openCodeBin, OperatingSystem.IsWindows());
    }

    /// <summary>
    /// Paths ending in .cmd or .bat on Windows run through cmd.exe; other paths are started
    /// directly. All three streams use UTF-8 without a byte order mark.
    /// </summary>
    internal static ProcessStartInfo CreateOpenCodeStartInfo(string openCodeBin, bool isWindows)
    {
        var startInfo = IsWindowsCommandShim(openCodeBin, isWindows)
            ? new ProcessStartInfo
            {
                FileName = "cmd.exe",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            }
            : new ProcessStartInfo
            {
                FileName = openCodeBin,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            };

        if (IsWindowsCommandShim(openCodeBin, isWindows))
        {
            // For C:\n\opencode.cmd the arguments become "/d /c call C:\n\opencode.cmd acp"; /d
            // skips cmd AutoRun commands.
            startInfo.ArgumentList.Add("/d");
            startInfo.ArgumentList.Add("/c");
            startInfo.ArgumentList.Add("call");
            startInfo.ArgumentList.Add(openCodeBin);
        }

        startInfo.ArgumentList.Add("acp");
        // The environment starts as a copy of this process's environment; NO_COLOR asks the CLI
        // not to emit color codes.
        startInfo.Environment["NO_COLOR"] = "1";
        return startInfo;
    }

    /// <summary>
    /// On Windows the ChocolateyInstall folder is added after the standard folders; if it matches
    /// the ProgramData path, NormalizeCandidates drops the repeat.
    /// </summary>
    private static IEnumerable<string> ResolveInstalledOpenCodeBinaryCandidates(IReadOnlyList<string> executableNames)
    {
        if (OperatingSystem.IsWindows())
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            foreach (var candidate in ResolveWindowsOpenCodeBinaryCandidates(localAppData, appData, userProfile, programFiles, programData))
            {
                yield return candidate;
            }
            var chocolateyInstall = Environment.GetEnvironmentVariable("ChocolateyInstall");
            if (!string.IsNullOrWhiteSpace(chocolateyInstall))
            {
                foreach (var executableName in executableNames)
                {
                    yield return Path.Combine(chocolateyInstall, "bin", executableName);
                }
            }
        }
        else
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var candidate in ResolveUnixOpenCodeBinaryCandidates(userProfile))
            {
                yield return candidate;
            }
        }
    }

    private static IEnumerable<string> ResolvePathOpenCodeBinaryCandidates(IReadOnlyList<string> executableNames)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrWhiteSpace(path))
        {
            yield break;
        }

        // For a PATH entry written as "C:\Tools" with quotes, trimming gives C:\Tools; entries
        // that are empty after unquoting are skipped.
        foreach (var rawDirectory in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var directory = rawDirectory.Trim('"');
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

    private static IReadOnlyList<string> ResolveOpenCodeExecutableNames()
    {
        return OperatingSystem.IsWindows()
            ? ResolveWindowsOpenCodeExecutableNames()
            : ["opencode"];
    }

    private static IReadOnlyList<string> ResolveWindowsOpenCodeExecutableNames()
    {
        return ["opencode.exe", "opencode.cmd", "opencode.bat", "opencode"];
    }

    /// <summary>
    /// Drops blank paths and keeps the first of any paths equal ignoring case, on every OS.
    /// </summary>
    private static IReadOnlyList<string> NormalizeCandidates(IEnumerable<string> candidates)
    {
        return candidates
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Whitespace is trimmed before quotes, so a quoted path with surrounding spaces becomes the
    /// bare path.
    /// </summary>
    private static string NormalizeExplicitPath(string path)
    {
        return path.Trim().Trim('"');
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

    /// <summary>
    /// Decided by file extension only, and never on non-Windows.
    /// </summary>
    private static bool IsWindowsCommandShim(string openCodeBin, bool isWindows)
    {
        return isWindows
            && (openCodeBin.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                || openCodeBin.EndsWith(".bat", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsOpenCodeLaunchFailure(Exception exception)
    {
        return exception is Win32Exception
            or FileNotFoundException;
    }

    private static string CreateOpenCodeLaunchFailureMessage(string openCodeBin)
    {
        return "OpenCode ACP Serverを起動できませんでした。OpenCode CLIが見つからない可能性があります。 " +
            "OPENCODE_BINにopencode実行ファイルを指定するか、OpenCode CLIをインストールしてください。" +
            $"試行した起動パス: {openCodeBin}";
    }

    /// <summary>
    /// Reads stderr line by line until end of stream or cancellation and keeps no line. Every
    /// exception is swallowed, so the discarded task never faults.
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

                _ = string.IsNullOrWhiteSpace(line);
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
            _lastExitCategory = AgentProcessExitCategory.LaunchFailed;
            _lastExitCode = null;
        }
    }

    /// <summary>
    /// Exits of a process that is no longer current are ignored, so a Stopped category set by Stop
    /// is not overwritten. Code 0 maps to CleanExit, any other number to NonZeroExit, and null to
    /// Unknown.
    /// </summary>
    private void RecordProcessExit(IAgentManagedProcess process, int? exitCode)
    {
        lock (_healthGate)
        {
            if (!ReferenceEquals(_process, process))
            {
                return;
            }

            _lastExitCode = exitCode;
            _lastExitCategory = exitCode switch
            {
                0 => AgentProcessExitCategory.CleanExit,
                { } => AgentProcessExitCategory.NonZeroExit,
                null => AgentProcessExitCategory.Unknown
            };
        }
    }

    /// <summary>
    /// An exit code that cannot be read becomes null instead of an exception inside the Exited
    /// handler.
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

    /// <summary>
    /// Volatile read pairs with the Interlocked write so other threads see the flag promptly.
    /// </summary>
    private bool IsDisposeRequested => Volatile.Read(ref _disposeRequested) != 0;

    private void ThrowIfDisposeRequested()
    {
        ObjectDisposedException.ThrowIf(IsDisposeRequested, this);
    }

    /// <summary>
    /// Waits without a token so disposal cannot finish while a start still holds the gate.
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
    /// Reports disposal first; otherwise a process that was detached after being stored gives
    /// InvalidOperationException.
    /// </summary>
    private void EnsureProcessIsCurrent(IAgentManagedProcess process)
    {
        lock (_healthGate)
        {
            ThrowIfDisposeRequested();
            if (!ReferenceEquals(_process, process))
            {
                throw new InvalidOperationException("OpenCode ACP Serverは起動中に停止しました。");
            }
        }
    }

    /// <summary>
    /// When another path has already detached the process, that path owns its disposal, so nothing
    /// is done here.
    /// </summary>
    private void StopIfCurrent(IAgentManagedProcess process)
    {
        var current = false;
        lock (_healthGate)
        {
            if (ReferenceEquals(_process, process))
            {
                _process = null;
                _lastExitCategory = AgentProcessExitCategory.Stopped;
                _lastExitCode = null;
                current = true;
            }
        }

        if (current)
        {
            StopAndDispose(process);
        }
    }

    /// <summary>
    /// Unreadable state counts as exited so the process gets replaced rather than reused.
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
    /// Failures in Kill and Dispose are each swallowed, so Dispose still runs after a failed Kill
    /// and cleanup never throws.
    /// </summary>
    private static void StopAndDispose(IAgentManagedProcess process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(true);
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
