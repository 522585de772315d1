/*
 * Puts System.Diagnostics.Process behind the agent process interfaces. The singleton launcher
 * starts a process and wraps it, and the wrapper passes exit state, standard streams, the exit
 * event, kill and dispose straight through to that process.
 */
using System.Diagnostics;
using System.IO;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>System process adapter used by every agent runtime through the normal port.</summary>
internal sealed class SystemAgentProcessLauncher : IAgentProcessLauncher
{
    public static SystemAgentProcessLauncher Instance { get; } = new();

    private SystemAgentProcessLauncher() { }

    public IAgentManagedProcess? Start(ProcessStartInfo startInfo)
    {
        var process = Process.Start(startInfo);
        // Process.Start can return null without throwing; the caller then gets null instead of a
        // wrapper.
        return process is null ? null : new SystemAgentManagedProcess(process);
    }
}

internal sealed class SystemAgentManagedProcess : IAgentManagedProcess
{
    private readonly Process _process;
    public SystemAgentManagedProcess(Process process) { _process = process; }
    public Process NativeProcess => _process;

    public bool HasExited => _process.HasExited;
    public int ExitCode => _process.ExitCode;
    public TextReader StandardOutput => _process.StandardOutput;
    public TextWriter StandardInput => _process.StandardInput;
    public TextReader StandardError => _process.StandardError;
    public event EventHandler? Exited { add => _process.Exited += value; remove => _process.Exited -= value; }
    /// <summary>
    /// This is write-only. The Process class raises Exited only after it has been set to true.
    /// </summary>
    public bool EnableRaisingEvents { set => _process.EnableRaisingEvents = value; }
    public void Kill(bool entireProcessTree) => _process.Kill(entireProcessTree: entireProcessTree);
    public void Dispose() => _process.Dispose();
}
