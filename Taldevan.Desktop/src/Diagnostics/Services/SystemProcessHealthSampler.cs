/*
 * Captures resource metrics for the running process and turns each pair of consecutive samples
 * into a CPU utilization figure. SampleAsync asks a metrics source for a raw capture and hands it
 * to CalculateCpuMeasurement, which compares it with the baseline left by the previous call under
 * a lock. It then copies the remaining raw values unchanged into a snapshot. The first sample, and
 * any pair whose clock did not advance or whose processor time fell, gets null CPU fields. The
 * runtime source reads the current Process, GC and ThreadPool, and reads handle count only on
 * Windows.
 */
using System.Diagnostics;
using Taldevan.Desktop.Features.Diagnostics.Models;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// Raw point-in-time resource metrics captured for the current Desktop UI process.
/// </summary>
internal sealed record DesktopProcessHealthRawMetrics(
    DateTimeOffset Timestamp,
    long MonotonicTimestamp,
    TimeSpan TotalProcessorTime,
    long WorkingSetBytes,
    long PrivateMemoryBytes,
    long GcHeapSizeBytes,
    long GcFragmentedBytes,
    long TotalAllocatedBytes,
    int GcGen0CollectionCount,
    int GcGen1CollectionCount,
    int GcGen2CollectionCount,
    int ThreadPoolThreadCount,
    int ThreadPoolAvailableWorkerThreadCount,
    int ThreadPoolAvailableCompletionPortThreadCount,
    long ThreadPoolPendingWorkItemCount,
    int ProcessThreadCount,
    int? WindowsHandleCount);

/// <summary>
/// Collects point-in-time resource metrics for the current Desktop UI process.
/// </summary>
internal sealed class SystemProcessHealthSampler : IDesktopProcessHealthSampler
{
    /// <summary>
    /// Serializes reading and replacing _previousCpuBaseline so concurrent samples each see one
    /// consistent predecessor.
    /// </summary>
    private readonly object _gate = new();
    private readonly IDesktopProcessHealthMetricsSource _metricsSource;
    private readonly int _processorCount;
    /// <summary>
    /// Stays null until the first sample, then is replaced by every sample whatever its outcome.
    /// </summary>
    private CpuBaseline? _previousCpuBaseline;

    public SystemProcessHealthSampler()
        : this(new RuntimeDesktopProcessHealthMetricsSource(), Environment.ProcessorCount)
    {
    }

    internal SystemProcessHealthSampler(
        IDesktopProcessHealthMetricsSource metricsSource,
        int processorCount)
    {
        _metricsSource = metricsSource ?? throw new ArgumentNullException(nameof(metricsSource));

        // The frequency is the divisor that turns elapsed ticks into milliseconds, so zero or a
        // negative value would make every interval meaningless.
        if (metricsSource.MonotonicTimestampFrequency <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(metricsSource),
                "The monotonic timestamp frequency must be positive.");
        }

        // Flooring at 1 keeps the utilization division defined even if zero or a negative count is
        // passed.
        _processorCount = Math.Max(1, processorCount);
    }

    /// <summary>
    /// Cancellation is checked once before capture, and the result is returned as an already
    /// completed ValueTask.
    /// </summary>
    public ValueTask<DesktopProcessHealthSnapshot> SampleAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The capture happens outside the lock. A capture taken earlier but locked later sees a
        // newer baseline, gets non-positive elapsed ticks and reports Unavailable.
        DesktopProcessHealthRawMetrics current = _metricsSource.Capture();
        CpuMeasurement cpu = CalculateCpuMeasurement(current);

        var snapshot = new DesktopProcessHealthSnapshot(
            current.Timestamp,
            cpu.CpuTimeDeltaMilliseconds,
            cpu.SamplingIntervalMilliseconds,
            cpu.UtilizationPercent,
            current.WorkingSetBytes,
            current.PrivateMemoryBytes,
            current.GcHeapSizeBytes,
            current.GcFragmentedBytes,
            current.TotalAllocatedBytes,
            current.GcGen0CollectionCount,
            current.GcGen1CollectionCount,
            current.GcGen2CollectionCount,
            current.ThreadPoolThreadCount,
            current.ThreadPoolAvailableWorkerThreadCount,
            current.ThreadPoolAvailableCompletionPortThreadCount,
            current.ThreadPoolPendingWorkItemCount,
            current.ProcessThreadCount,
            current.WindowsHandleCount);

        return ValueTask.FromResult(snapshot);
    }

    private CpuMeasurement CalculateCpuMeasurement(DesktopProcessHealthRawMetrics current)
    {
        lock (_gate)
        {
            CpuBaseline? previous = _previousCpuBaseline;
            // The baseline moves forward before validation, so even a rejected pair makes this
            // sample the reference for the next one.
            _previousCpuBaseline = new CpuBaseline(current.MonotonicTimestamp, current.TotalProcessorTime);

            if (previous is null)
            {
                return CpuMeasurement.Unavailable;
            }

            long elapsedTicks = current.MonotonicTimestamp - previous.MonotonicTimestamp;
            TimeSpan cpuTimeDelta = current.TotalProcessorTime - previous.TotalProcessorTime;

            if (elapsedTicks <= 0 || cpuTimeDelta < TimeSpan.Zero)
            {
                return CpuMeasurement.Unavailable;
            }

            // Converts ticks to milliseconds. For example, 2,000,000 ticks at a frequency of
            // 10,000,000 gives 200 ms.
            double samplingIntervalMilliseconds =
                elapsedTicks * 1000d / _metricsSource.MonotonicTimestampFrequency;
            double cpuTimeDeltaMilliseconds = cpuTimeDelta.TotalMilliseconds;

            if (samplingIntervalMilliseconds <= 0 || cpuTimeDeltaMilliseconds < 0)
            {
                return CpuMeasurement.Unavailable;
            }

            // Normalizes to all processors. For example, 100 ms of CPU over 200 ms on 4 processors
            // gives 0.5 / 4 * 100 = 12.5%, and the clamp then bounds the result to 0–100.
            double utilization =
                (cpuTimeDeltaMilliseconds / samplingIntervalMilliseconds) /
                _processorCount * 100d;

            return new CpuMeasurement(
                cpuTimeDeltaMilliseconds,
                samplingIntervalMilliseconds,
                Math.Clamp(utilization, 0d, 100d));
        }
    }

    private sealed record CpuBaseline(
        long MonotonicTimestamp,
        TimeSpan TotalProcessorTime);

    private sealed record CpuMeasurement(
        double? CpuTimeDeltaMilliseconds,
        double? SamplingIntervalMilliseconds,
        double? UtilizationPercent)
    {
        /// <summary>
        /// All-null fields mark a sample with no CPU measurement.
        /// </summary>
        public static CpuMeasurement Unavailable { get; } = new(null, null, null);
    }
}

internal sealed class RuntimeDesktopProcessHealthMetricsSource : IDesktopProcessHealthMetricsSource
{
    public long MonotonicTimestampFrequency => Stopwatch.Frequency;

    public DesktopProcessHealthRawMetrics Capture()
    {
        // Wall-clock time is kept for display, while the Stopwatch timestamp feeds interval math
        // and does not jump when the system clock is changed.
        DateTimeOffset timestamp = DateTimeOffset.UtcNow;
        long monotonicTimestamp = Stopwatch.GetTimestamp();

        using Process process = Process.GetCurrentProcess();
        // Discards cached process information so the properties read below reflect the process
        // now.
        process.Refresh();

        GCMemoryInfo gcMemory = GC.GetGCMemoryInfo();
        ThreadPool.GetAvailableThreads(
            out int workerThreads,
            out int completionPortThreads);

        // Total allocated bytes use precise: false, which returns an approximate running total.
        return new DesktopProcessHealthRawMetrics(
            timestamp,
            monotonicTimestamp,
            process.TotalProcessorTime,
            process.WorkingSet64,
            process.PrivateMemorySize64,
            gcMemory.HeapSizeBytes,
            gcMemory.FragmentedBytes,
            GC.GetTotalAllocatedBytes(precise: false),
            GC.CollectionCount(0),
            GC.CollectionCount(1),
            GC.CollectionCount(2),
            ThreadPool.ThreadCount,
            workerThreads,
            completionPortThreads,
            ThreadPool.PendingWorkItemCount,
            process.Threads.Count,
            ReadWindowsHandleCount(process));
    }

    private static int? ReadWindowsHandleCount(Process process)
    {
        // Handle count is reported only on Windows, and every other platform yields null.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // Any exception while reading the count becomes null instead of failing the whole capture.
        try
        {
            return process.HandleCount;
        }
        catch
        {
            return null;
        }
    }
}
