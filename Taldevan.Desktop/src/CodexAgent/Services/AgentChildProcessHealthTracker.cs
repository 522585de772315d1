/*
 * Samples a child process's runtime metrics and turns them into a health snapshot with CPU
 * percentage, memory, thread and handle counts, age and an exit category. The reader refreshes the
 * Process and reads each property on its own, swallowing failures, so a process that exits partway
 * through yields partial data instead of an exception. The tracker works out CPU utilisation by
 * comparing total processor time with the previous sample, which it keeps under a lock. It takes
 * the exit category from the live state, the exit code it read and fallbacks supplied by the
 * caller. CPU utilisation needs two successive captures of the same running process, so the first
 * capture reports null.
 */
using System.Diagnostics;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal sealed record AgentProcessRawHealth(
    int? ProcessId,
    bool IsRunning,
    TimeSpan? TotalProcessorTime,
    long? WorkingSetBytes,
    int? ThreadCount,
    int? HandleCount,
    DateTimeOffset? StartedAt,
    int? ExitCode);

internal sealed class RuntimeAgentProcessMetricsReader : IAgentProcessMetricsReader
{
    /// <summary>
    /// Returned for a null process: not running, and every metric unknown.
    /// </summary>
    private static AgentProcessRawHealth Empty { get; } = new(null, false, null, null, null, null, null, null);

    public AgentProcessRawHealth Read(Process? process)
    {
        if (process is null)
        {
            return Empty;
        }

        // Refresh drops cached property values so the reads below reflect current state; a failure
        // here is ignored.
        TryRun(process.Refresh);
        // If HasExited cannot be read, the process is treated as not running.
        var isRunning = TryRead(static candidate => !candidate.HasExited, process, out var runningKnown) && runningKnown;
        var processId = TryRead(static candidate => candidate.Id, process, out var identifier)
            ? (int?)identifier
            : null;
        // ExitCode is read only once the process is known to have stopped, because reading it on a
        // live process throws.
        var exitCode = !isRunning && TryRead(
            static candidate => candidate.ExitCode,
            process,
            out var capturedExitCode)
            ? (int?)capturedExitCode
            : null;
        // For a stopped process only the id and exit code are reported; resource metrics stay
        // null.
        if (!isRunning)
        {
            return new AgentProcessRawHealth(processId, false, null, null, null, null, null, exitCode);
        }

        var cpu = TryRead(static candidate => candidate.TotalProcessorTime, process, out var processorTime)
            ? (TimeSpan?)processorTime
            : null;
        var memory = TryRead(static candidate => candidate.WorkingSet64, process, out var workingSet)
            ? (long?)Math.Max(0L, workingSet)
            : null;
        var threadCount = TryRead(static candidate => candidate.Threads.Count, process, out var threads)
            ? (int?)Math.Max(0, threads)
            : null;
        var handleCount = TryRead(static candidate => candidate.HandleCount, process, out var handles)
            ? (int?)Math.Max(0, handles)
            : null;
        DateTimeOffset? startedAt = null;
        // StartTime is local time; it is converted to UTC, and any conversion failure leaves the
        // start time unknown.
        if (TryRead(static candidate => candidate.StartTime, process, out var localStart))
        {
            try
            {
                startedAt = new DateTimeOffset(localStart).ToUniversalTime();
            }
            catch
            {
                startedAt = null;
            }
        }

        return new AgentProcessRawHealth(
            processId,
            true,
            cpu,
            memory,
            threadCount,
            handleCount,
            startedAt,
            null);
    }

    private static void TryRun(Action action)
    {
        try
        {
            action();
        }
        catch
        {
            // The referenced process may already have crossed the exit boundary.
        }
    }

    /// <summary>
    /// Any exception yields false and a default value, so one unreadable property does not stop the
    /// others from being read.
    /// </summary>
    private static bool TryRead<T>(Func<Process, T> read, Process process, out T value)
    {
        try
        {
            value = read(process);
            return true;
        }
        catch
        {
            value = default!;
            return false;
        }
    }
}

internal sealed class AgentChildProcessHealthTracker
{
    private readonly IAgentProcessMetricsReader _reader;
    private readonly int _processorCount;
    private readonly object _gate = new();
    /// <summary>
    /// Last CPU sample, replaced on every capture and cleared whenever a capture has no running
    /// process, id or CPU time.
    /// </summary>
    private PreviousCpuSample? _previousCpu;

    internal AgentChildProcessHealthTracker(
        IAgentProcessMetricsReader? reader = null,
        int? processorCount = null)
    {
        _reader = reader ?? new RuntimeAgentProcessMetricsReader();
        // Kept at 1 or more so the utilisation division never divides by zero or a negative count.
        _processorCount = Math.Max(1, processorCount ?? Environment.ProcessorCount);
    }

    internal AgentChildProcessHealthSnapshot Capture(
        Process? process,
        DateTimeOffset timestamp,
        AgentProcessExitCategory fallbackExitCategory,
        int? fallbackExitCode)
    {
        AgentProcessRawHealth raw;
        try
        {
            raw = _reader.Read(process);
        }
        catch
        {
            // A reader that throws is handled like a missing process: not running, with no
            // metrics.
            raw = new AgentProcessRawHealth(null, false, null, null, null, null, null, null);
        }

        var cpu = CalculateCpuUtilization(raw, timestamp);
        // The exit code read from the process wins over the caller's fallback, and running
        // processes report none.
        var exitCode = !raw.IsRunning ? raw.ExitCode ?? fallbackExitCode : null;
        var category = ResolveExitCategory(raw.IsRunning, exitCode, fallbackExitCategory);
        // Age is reported only while running with a known start time, and a start time in the
        // future gives 0.
        var age = raw.IsRunning && raw.StartedAt is { } startedAt
            ? ToNonNegativeMilliseconds(timestamp - startedAt)
            : null;

        return new AgentChildProcessHealthSnapshot(
            raw.IsRunning,
            cpu,
            raw.WorkingSetBytes,
            raw.ThreadCount,
            raw.HandleCount,
            age,
            category,
            exitCode);
    }

    private double? CalculateCpuUtilization(AgentProcessRawHealth raw, DateTimeOffset timestamp)
    {
        lock (_gate)
        {
            if (!raw.IsRunning || raw.ProcessId is not { } processId || raw.TotalProcessorTime is not { } totalCpu)
            {
                // Clearing the sample means a later run never computes a delta against a stale
                // sample.
                _previousCpu = null;
                return null;
            }

            var current = new PreviousCpuSample(processId, timestamp, totalCpu);
            var previous = _previousCpu;
            // The new sample is stored even when it is rejected below, so the next capture can
            // compare against it.
            _previousCpu = current;
            // A different process id, a clock that did not move forward, or CPU time that went
            // backwards all report null.
            if (previous is null ||
                previous.ProcessId != current.ProcessId ||
                current.Timestamp <= previous.Timestamp ||
                current.TotalProcessorTime < previous.TotalProcessorTime)
            {
                return null;
            }

            var elapsedMilliseconds = (current.Timestamp - previous.Timestamp).TotalMilliseconds;
            if (!double.IsFinite(elapsedMilliseconds) || elapsedMilliseconds <= 0)
            {
                return null;
            }

            // Example: 500 ms of CPU over 1000 ms of wall time on 4 processors gives 500 / 1000 /
            // 4 * 100 = 12.5, which is then clamped to 0–100.
            var utilization = (current.TotalProcessorTime - previous.TotalProcessorTime).TotalMilliseconds
                / elapsedMilliseconds
                / _processorCount
                * 100D;
            return double.IsFinite(utilization) ? Math.Clamp(utilization, 0D, 100D) : null;
        }
    }

    private static AgentProcessExitCategory ResolveExitCategory(
        bool isRunning,
        int? exitCode,
        AgentProcessExitCategory fallback)
    {
        if (isRunning)
        {
            return AgentProcessExitCategory.Running;
        }

        // LaunchFailed and Stopped fallbacks take precedence over any exit code.
        if (fallback is AgentProcessExitCategory.LaunchFailed or AgentProcessExitCategory.Stopped)
        {
            return fallback;
        }

        // Exit code 0 gives CleanExit and 3 gives NonZeroExit; with no code, a Running fallback
        // becomes Unknown because the process is no longer running, and any other fallback is
        // kept.
        return exitCode switch
        {
            0 => AgentProcessExitCategory.CleanExit,
            not null => AgentProcessExitCategory.NonZeroExit,
            _ when fallback == AgentProcessExitCategory.Running => AgentProcessExitCategory.Unknown,
            _ => fallback
        };
    }

    private static long? ToNonNegativeMilliseconds(TimeSpan duration)
    {
        var milliseconds = duration.TotalMilliseconds;
        if (!double.IsFinite(milliseconds))
        {
            return null;
        }

        if (milliseconds <= 0)
        {
            return 0L;
        }

        // The fractional part is dropped by the cast, and the result is capped at long.MaxValue.
        return milliseconds >= long.MaxValue ? long.MaxValue : (long)milliseconds;
    }

    private sealed record PreviousCpuSample(
        int ProcessId,
        DateTimeOffset Timestamp,
        TimeSpan TotalProcessorTime);
}
