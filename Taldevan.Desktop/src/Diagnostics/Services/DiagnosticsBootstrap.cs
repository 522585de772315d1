/*
 * Installs process-wide exception capture into one shared journal and decides which run lifecycle
 * markers are still recorded. InitializeEarly starts the journal run, keeps its start result and
 * hooks runtime-level handlers, while InitializeAvalonia later hooks the UI dispatcher. Handled
 * and non-terminating exceptions are only journaled. Terminating and dispatcher exceptions go
 * through a one-shot fatal path that marks the fatal exit, journals the exception and launches an
 * immediate upload. After that path starts, ready, clean-exit and expected-exit marks are skipped.
 */
using System.Collections;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// Holds the outcome of StartRun; Unavailable (false, null) stays in LastRunStartResult whenever
/// StartRun never ran or threw.
/// </summary>
internal sealed record DiagnosticRunStartResult(
    bool PreviousRunWasAbnormal,
    DiagnosticRunMarker? PreviousRun)
{
    public static DiagnosticRunStartResult Unavailable { get; } = new(false, null);
}

internal sealed record DiagnosticJournalEntry(
    string EventId,
    DateTimeOffset Timestamp,
    string Kind,
    string Severity,
    string Source,
    string RunId,
    string? PreviousRunId,
    string Version,
    string Os,
    string ProcessArchitecture,
    string HostArchitecture,
    string Stage,
    bool IsFatal,
    string? ExceptionType,
    string? Message,
    string? Stack,
    IReadOnlyList<DiagnosticStackFrame>? Frames = null,
    string? ErrorFingerprint = null,
    string? ActiveScreen = null,
    bool DisplaySessionActive = false,
    string? AccountScope = null);

internal static class DiagnosticsBootstrap
{
    private static readonly DiagnosticJournal JournalInstance = new();
    /// <summary>
    /// These are ints so Interlocked.Exchange can flip each from 0 to 1 exactly once; the first
    /// caller wins.
    /// </summary>
    private static int _earlyInitialized;
    private static int _avaloniaInitialized;
    private static int _fatalCaptureStarted;

    internal static DiagnosticJournal Journal => JournalInstance;
    internal static DiagnosticRunStartResult LastRunStartResult { get; private set; } = DiagnosticRunStartResult.Unavailable;

    public static void InitializeEarly()
    {
        // Exchange returns the old value, so any call after the first returns here and handlers
        // are never subscribed twice.
        if (Interlocked.Exchange(ref _earlyInitialized, 1) != 0)
            return;

        // Failures are swallowed so diagnostics cannot stop startup; if StartRun throws, no
        // handlers are hooked.
        try
        {
            LastRunStartResult = JournalInstance.StartRun();
            DesktopTelemetryIdentityContext.Initialize(JournalInstance.CurrentRunId);
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }
        catch
        {
        }
    }

    public static void InitializeAvalonia()
    {
        if (Interlocked.Exchange(ref _avaloniaInitialized, 1) != 0)
            return;

        try
        {
            Avalonia.Threading.Dispatcher.UIThread.UnhandledException += OnDispatcherUnhandledException;
        }
        catch
        {
        }
    }

    public static void MarkReady()
    {
        // Volatile read sees a fatal flag set by another thread.
        if (Volatile.Read(in _fatalCaptureStarted) != 0)
            return;

        JournalInstance.MarkReady("app_ready");
    }

    public static void MarkCleanExit()
    {
        if (Volatile.Read(in _fatalCaptureStarted) != 0)
            return;

        JournalInstance.MarkCleanExit();
    }

    public static void MarkExpectedExit(string stage)
    {
        if (Volatile.Read(in _fatalCaptureStarted) != 0)
            return;

        JournalInstance.MarkExpectedExit(stage);
    }

    public static void CaptureHandledException(string source, Exception exception)
    {
        JournalInstance.CaptureException(source, exception);
    }

    public static void CaptureFatalException(string source, Exception exception)
    {
        CaptureAndUploadFatal(source, exception);
    }

    private static void OnAppDomainUnhandledException(object? sender, UnhandledExceptionEventArgs eventArgs)
    {
        // ExceptionObject need not be an Exception, so a substitute keeps the journal fed with
        // one.
        var exception = eventArgs.ExceptionObject as Exception
            ?? new InvalidOperationException("The runtime raised a non-Exception unhandled object.");

        if (eventArgs.IsTerminating)
        {
            CaptureAndUploadFatal("app_domain", exception);
            return;
        }

        JournalInstance.CaptureException("app_domain", exception);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs eventArgs)
    {
        // Marking the exception observed after journaling stops the runtime from treating it as
        // unobserved.
        JournalInstance.CaptureException("task_scheduler", eventArgs.Exception);
        eventArgs.SetObserved();
    }

    private static void OnDispatcherUnhandledException(object? sender, Avalonia.Threading.DispatcherUnhandledExceptionEventArgs eventArgs)
    {
        // Every dispatcher exception is treated as fatal here.
        CaptureAndUploadFatal("avalonia_dispatcher", eventArgs.Exception);

        // Keep the default path intact after the journal has captured the crash.
        eventArgs.Handled = false;
    }

    private static void CaptureAndUploadFatal(string source, Exception exception)
    {
        // If the dispatcher handler and a terminating app-domain event both report one crash, only
        // the first is recorded and uploaded.
        if (Interlocked.Exchange(ref _fatalCaptureStarted, 1) != 0)
            return;

        JournalInstance.MarkFatalExit(source);
        // The upload runs only when the journal returns a fatal entry.
        var fatal = JournalInstance.CaptureException(source, exception, fatal: true);
        if (fatal is not null)
            DesktopCrashImmediateUploader.TryLaunch(fatal);
    }
}
