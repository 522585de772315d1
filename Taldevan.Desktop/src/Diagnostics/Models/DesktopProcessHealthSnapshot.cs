/*
 * Holds one point-in-time sample of the process's health: CPU use, memory and GC heap sizes, GC
 * collection counts, thread-pool load, thread count and handle count.
 */
namespace Taldevan.Desktop.Features.Diagnostics.Models;

/// <summary>
/// The three CPU fields and the handle count are nullable, so a snapshot can leave them unset;
/// sizes are in bytes and CPU times in milliseconds.
/// </summary>
internal sealed record DesktopProcessHealthSnapshot(
    DateTimeOffset Timestamp,
    double? CpuTimeDeltaMilliseconds,
    double? CpuSamplingIntervalMilliseconds,
    double? CpuUtilizationPercent,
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
