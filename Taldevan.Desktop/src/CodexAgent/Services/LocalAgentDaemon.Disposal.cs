/*
 * Normalizes agent model option lists and resolves a requested model selection against them.
 * Builds the JSON schemas for character replies, reads values from JSON elements, and formats text
 * for display. Also holds the daemon's shutdown path. DisposeAsync cancels the shutdown token,
 * then awaits each teardown step in turn: user session stop, runtime disposal, voice input drain,
 * deferred audio routing flush, and audio service disposal. Each step is bounded by a timeout, and
 * only the first failure is kept and rethrown once every step has run. The update members report
 * whether the daemon is busy, and try to take both gates without waiting before an update restart.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Channels;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using Taldevan.Desktop.Features.Voice.Services;
using Velopack;


namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Drops options with blank ids, trims ids and keeps only the first option for each id,
    /// ignoring case. Effort ids are trimmed and deduplicated the same way. When the effort list is
    /// nonempty, the default effort is guaranteed to be in it. Example: efforts ["low","high"] with
    /// DefaultEffort "medium" become ["medium","low","high"].
    /// </summary>
    private static IReadOnlyList<AgentModelDescriptor> NormalizeWorkModelOptions(
        IReadOnlyList<AgentModelDescriptor> options)
    {
        var normalized = new List<AgentModelDescriptor>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var option in options)
        {
            if (string.IsNullOrWhiteSpace(option.Id))
            {
                continue;
            }

            var id = option.Id.Trim();
            // HashSet.Add returns false for a repeat, so a later option whose trimmed id equals an
            // earlier one ignoring case is skipped entirely.
            if (!seen.Add(id))
            {
                continue;
            }

            var efforts = option.SupportedEfforts
                .Where(effort => !string.IsNullOrWhiteSpace(effort.Id))
                .Select(effort => effort with { Id = effort.Id.Trim() })
                .DistinctBy(effort => effort.Id, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // With no usable default, this falls back to the first effort, or to "none" when the
            // option lists no efforts at all.
            var requestedDefaultEffort = !string.IsNullOrWhiteSpace(option.DefaultEffort)
                ? option.DefaultEffort.Trim()
                : efforts.FirstOrDefault()?.Id ?? "none";
            // Takes the casing from the effort list when the requested default matches one of its
            // entries ignoring case. For example, "HIGH" against an effort "high" becomes "high".
            var defaultEffort = efforts.FirstOrDefault(effort =>
                    string.Equals(effort.Id, requestedDefaultEffort, StringComparison.OrdinalIgnoreCase))?.Id
                ?? requestedDefaultEffort;

            if (efforts.Length > 0 &&
                !efforts.Any(effort => string.Equals(effort.Id, defaultEffort, StringComparison.OrdinalIgnoreCase)))
            {
                // The missing default is prepended as a new effort whose second constructor
                // argument is null, so the list always contains the default it advertises.
                efforts = [new(defaultEffort, null), .. efforts];
            }

            normalized.Add(option with
            {
                Id = id,
                DisplayName = string.IsNullOrWhiteSpace(option.DisplayName)
                    ? id
                    : option.DisplayName.Trim(),
                DefaultEffort = defaultEffort,
                SupportedEfforts = efforts
            });
        }

        return normalized;
    }

    /// <summary>
    /// The model is matched by id ignoring case; failing that, the option flagged IsDefault is
    /// used, and failing that, the first option. The effort is matched within that model's efforts,
    /// else the model's DefaultEffort is used. An empty option list returns
    /// LocalAgentDefaults.DefaultWorkModel whatever was requested.
    /// </summary>
    private static WorkModelSettings NormalizeWorkModelSelection(
        WorkModelSettings? requested,
        IReadOnlyList<AgentModelDescriptor> options)
    {
        if (options.Count == 0)
        {
            return LocalAgentDefaults.DefaultWorkModel;
        }

        var selected = requested is null
            ? null
            : options.FirstOrDefault(option => string.Equals(option.Id, requested.Model, StringComparison.OrdinalIgnoreCase));
        selected ??= options.FirstOrDefault(option => option.IsDefault) ?? options[0];

        var selectedEffort = requested is null
            ? null
            : selected.SupportedEfforts.FirstOrDefault(option => string.Equals(option.Id, requested.Effort, StringComparison.OrdinalIgnoreCase));
        // A model with no listed efforts always gets its DefaultEffort, whatever effort was
        // requested.
        var effort = selected.SupportedEfforts.Count == 0
            ? selected.DefaultEffort
            : selectedEffort?.Id ?? selected.DefaultEffort;
        // "fast" requires both model support and a request for "fast" (ignoring case); every other
        // combination, including a null request, gives "standard".
        var serviceTier = selected.SupportsFastMode &&
            string.Equals(requested?.ServiceTier, "fast", StringComparison.OrdinalIgnoreCase)
                ? "fast"
                : "standard";
        return new WorkModelSettings(selected.Id, effort, serviceTier);
    }

    /// <summary>
    /// Thresholds are powers of 1024 and the formats drop trailing zeros. For example, 1023 gives
    /// "1023 B", 1536 gives "1.5 KB" and 5242880 gives "5 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:0.#} KB";
        }

        return $"{bytes / 1024.0 / 1024.0:0.##} MB";
    }

    /// <summary>
    /// Requires exactly these five properties with the stated types and forbids any others, so a
    /// conforming reply always carries every field.
    /// </summary>
    internal static JsonObject CharacterResponseSchema()
    {
        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new JsonArray("spokenText", "shouldStartWork", "shouldPassImagesToWork", "workPrompt", "title"),
            ["properties"] = new JsonObject
            {
                ["spokenText"] = new JsonObject { ["type"] = "string" },
                ["shouldStartWork"] = new JsonObject { ["type"] = "boolean" },
                ["shouldPassImagesToWork"] = new JsonObject { ["type"] = "boolean" },
                ["workPrompt"] = new JsonObject { ["type"] = "string" },
                ["title"] = new JsonObject { ["type"] = "string" }
            }
        };
    }

    /// <summary>
    /// Same strict shape as the full character schema, reduced to one required string,
    /// assistantReply.
    /// </summary>
    private static JsonObject CharacterPreviewResponseSchema()
    {
        return new JsonObject
        {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new JsonArray("assistantReply"),
            ["properties"] = new JsonObject
            {
                ["assistantReply"] = new JsonObject { ["type"] = "string" }
            }
        };
    }

    /// <summary>
    /// Converts between the two JSON models by serializing to text and parsing it again. Clone
    /// detaches the element so it stays usable after the using disposes the document.
    /// </summary>
    private static JsonElement ToJsonElement(JsonObject node)
    {
        using var document = JsonDocument.Parse(node.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Recovers an object from text that wraps it in other content by taking the span from the
    /// first '{' to the last '}'. For example, "Here: {\"a\":1} ok" yields "{\"a\":1}". When no
    /// such pair exists in order, the trimmed text is returned unchanged.
    /// </summary>
    private static string ExtractJsonObject(string rawText)
    {
        var trimmed = rawText.Trim();
        if (trimmed.StartsWith("{", StringComparison.Ordinal) && trimmed.EndsWith("}", StringComparison.Ordinal))
        {
            return trimmed;
        }

        var start = trimmed.IndexOf('{', StringComparison.Ordinal);
        var end = trimmed.LastIndexOf('}');
        return start >= 0 && end > start
            ? trimmed[start..(end + 1)]
            : trimmed;
    }

    /// <summary>
    /// Walks nested property names and returns null as soon as a segment is missing or a non-object
    /// is reached. Numbers come back as their raw text, so 3.50 stays "3.50", and booleans as
    /// "true" or "false". Null, objects and arrays give null, and an empty path converts the
    /// element itself.
    /// </summary>
    private static string? GetString(JsonElement element, params string[] path)
    {
        var current = element;
        foreach (var segment in path)
        {
            if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(segment, out current))
            {
                return null;
            }
        }

        return current.ValueKind switch
        {
            JsonValueKind.String => current.GetString(),
            JsonValueKind.Number => current.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }

    /// <summary>
    /// The element must be an object, since TryGetProperty throws otherwise. Returns null when the
    /// property is missing or is not an array. An empty array gives an empty string, and null or
    /// blank items are skipped when joining.
    /// </summary>
    private static string? JoinStringArray(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        return string.Join(" ", array.EnumerateArray()
            .Select(item => item.GetString())
            .Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    /// <summary>
    /// String ids are unquoted and every other kind keeps its raw JSON text. So numeric 7 and
    /// string "7" both become "7", while true becomes "true".
    /// </summary>
    private static string IdToString(JsonElement id)
    {
        return id.ValueKind switch
        {
            JsonValueKind.String => id.GetString() ?? string.Empty,
            JsonValueKind.Number => id.GetRawText(),
            _ => id.GetRawText()
        };
    }

    /// <summary>
    /// The continuation runs only on fault and reads Exception, which marks the failure as observed
    /// so it is not reported later as unobserved. A null task is ignored.
    /// </summary>
    private static void ObserveLateTaskFailure(Task task)
    {
        if (task is null)
        {
            return;
        }

        _ = task.ContinueWith(
            completed => completed.Exception!,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Example: prefix "turn" gives "turn_" followed by 32 hex digits, since the N format has no
    /// hyphens.
    /// </summary>
    private static string CreateId(string prefix)
    {
        return $"{prefix}_{Guid.NewGuid():N}";
    }

    /// <summary>
    /// Every run of whitespace is collapsed to one space before measuring, so the limit applies to
    /// the normalized text. The "..." is added beyond maxLength, so the result can be up to
    /// maxLength + 3 characters.
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        var normalized = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Length <= maxLength)
        {
            return normalized;
        }

        return normalized[..maxLength] + "...";
    }

    public async ValueTask DisposeAsync()
    {
        Exception? disposeFailure = null;
        // Cancelling first signals all work tied to the shutdown token before the session and
        // runtime are torn down.
        _shutdown.Cancel();
        InvalidateRuntimeSnapshotFlush(true);
        ResetWorkerProgressAggregation();

        Task? stopTask = null;
        try
        {
            // StopUserSessionAsync may throw before returning a task, so that is caught here and
            // the remaining steps still run.
            stopTask = StopUserSessionAsync(UserSessionStopReason.ApplicationShutdown, CancellationToken.None);
        }
        catch (Exception ex)
        {
            disposeFailure = ex;
        }

        if (stopTask is not null)
        {
            // AwaitDisposalStepAsync returns failures instead of throwing, and ??= keeps only the
            // earliest, so later steps run even after one fails or times out.
            var stopFailure = await AwaitDisposalStepAsync(stopTask, "user session stop").ConfigureAwait(false);
            disposeFailure ??= stopFailure;
        }

        Task? runtimeTask = null;
        try
        {
            // Called with no arguments, so it disposes whichever runtime is current at this point,
            // if any.
            runtimeTask = DisposeRuntimeAsync();
        }
        catch (Exception ex)
        {
            disposeFailure ??= ex;
        }

        if (runtimeTask is not null)
        {
            var runtimeFailure = await AwaitDisposalStepAsync(runtimeTask, "runtime disposal").ConfigureAwait(false);
            disposeFailure ??= runtimeFailure;
        }

        var voiceInputFailure = await AwaitDisposalStepAsync(DrainVoiceInputTasksAsync(), "voice input drain").ConfigureAwait(false);
        disposeFailure ??= voiceInputFailure;

        var audioRoutingFailure = await AwaitDisposalStepAsync(CaptureDeferredAudioRoutingFlushTask(), "deferred audio routing flush").ConfigureAwait(false);
        disposeFailure ??= audioRoutingFailure;

        // Handlers are detached before the audio services are disposed, so those services cannot
        // call back into the daemon while they shut down.
        _audioDeviceService.DevicesChanged -= _audioDevicesChangedHandler;
        _audioDeviceService.RoutingStateChanged -= _audioRoutingStateChangedHandler;
        _microphoneCaptureCoordinator.StateChanged -= _microphoneCaptureStateChangedHandler;

        var audioServicesFailure = await AwaitDisposalStepAsync(EnsureAudioServicesDisposedAsync(), "audio service disposal").ConfigureAwait(false);
        disposeFailure ??= audioServicesFailure;

        try
        {
            // Retired and current session cancellation sources are disposed under the session
            // lock. The current field is set to null, so later readers under that lock see no
            // source.
            lock (_userSessionLock)
            {
                UnsubscribeVoiceCaptureEventsLocked();
                foreach (var cancellation in _retiredUserSessionCancellations)
                {
                    cancellation.Dispose();
                }

                _retiredUserSessionCancellations.Clear();
                _userSessionCancellation?.Dispose();
                _userSessionCancellation = null;
            }
        }
        catch (Exception ex)
        {
            disposeFailure ??= ex;
            Trace.TraceWarning($"[dispose] Failed to dispose user session resources: {ex.Message}");
        }

        try
        {
            lock (_characterDisplayVoiceInputLock)
            {
                foreach (var cancellation in _retiredCharacterDisplayVoiceInputCancellations)
                {
                    cancellation.Dispose();
                }

                _retiredCharacterDisplayVoiceInputCancellations.Clear();
                // Unlike the session source, this field is disposed but not cleared, so it keeps
                // referring to a disposed instance.
                _characterDisplayVoiceInputCancellation.Dispose();
            }
        }
        catch (Exception ex)
        {
            disposeFailure ??= ex;
            Trace.TraceWarning($"[dispose] Failed to dispose voice input resources: {ex.Message}");
        }

        // The shutdown source is disposed last, after every step that could use its token has
        // finished or timed out.
        DisposeBestEffort(_shutdown.Dispose, "shutdown token", ref disposeFailure);
        if (disposeFailure is not null)
        {
            // The first collected failure surfaces to the caller only after all cleanup has been
            // attempted.
            throw disposeFailure;
        }
    }

    /// <summary>
    /// Starts audio disposal at most once. The lock stops two callers from both starting it, and
    /// every caller, including DisposeAsync, gets the same cached task. Task.Run moves the
    /// synchronous disposals off the caller's thread.
    /// </summary>
    internal Task EnsureAudioServicesDisposedAsync()
    {
        lock (_audioServicesDisposalLock)
        {
            if (_audioServicesDisposalTask is null)
            {
                _audioServicesDisposalTask = Task.Run(DisposeAudioServicesInDependencyOrder);
                ObserveLateTaskFailure(_audioServicesDisposalTask);
            }

            return _audioServicesDisposalTask;
        }
    }

    /// <summary>
    /// Monitoring stops first, then the capture, playback and device services are disposed, and the
    /// optional audio host last. Each step runs even if an earlier one threw. The first failure is
    /// rethrown with its original stack trace through ExceptionDispatchInfo.
    /// </summary>
    private void DisposeAudioServicesInDependencyOrder()
    {
        Exception? failure = null;
        DisposeBestEffort(_audioDeviceService.StopMonitoring, "audio device monitor", ref failure);
        DisposeBestEffort(_voiceCaptureService.Dispose, "voice capture service", ref failure);
        DisposeBestEffort(_speechPlaybackService.Dispose, "speech playback service", ref failure);
        DisposeBestEffort(_audioDeviceService.Dispose, "audio device service", ref failure);
        if (_audioHost is not null)
        {
            DisposeBestEffort(_audioHost.Dispose, "audio engine host", ref failure);
        }

        if (failure is not null)
        {
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Waits up to UserSessionRuntimeDisposeTimeout and never throws. On timeout the task keeps
    /// running; its later fault is observed, and a TimeoutException naming the step is returned.
    /// Any other exception is logged and returned as it is.
    /// </summary>
    private async Task<Exception?> AwaitDisposalStepAsync(Task task, string stepName)
    {
        try
        {
            await task.WaitAsync(UserSessionRuntimeDisposeTimeout).ConfigureAwait(false);
            return null;
        }
        catch (TimeoutException ex)
        {
            ObserveLateTaskFailure(task);
            var timeout = new TimeoutException($"Application shutdown timed out while waiting for {stepName}.", ex);
            Trace.TraceWarning($"[dispose] {timeout.Message}");
            return timeout;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"[dispose] {stepName} failed: {ex.Message}");
            return ex;
        }
    }

    /// <summary>
    /// Runs one cleanup action and records only the first exception into the shared ref, logging
    /// each one. This lets callers chain several calls and keep going after a failure.
    /// </summary>
    private static void DisposeBestEffort(Action dispose, string resourceName, ref Exception? firstFailure)
    {
        try
        {
            dispose();
        }
        catch (Exception ex)
        {
            firstFailure ??= ex;
            Trace.TraceWarning($"[dispose] Failed to dispose {resourceName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Disposes the given runtime, or the current one, while holding _runtimeDisposeLock, so
    /// concurrent calls run one at a time. A runtime already in _disposedRuntimes returns at once.
    /// Handlers passed in are detached; otherwise the stored handlers are detached only when the
    /// runtime is the current one.
    /// </summary>
    private async Task DisposeRuntimeAsync(
        IAgentRuntime? expectedRuntime = null,
        Action<AgentRuntimeEvent>? expectedRuntimeEventHandler = null,
        Action<string>? expectedRuntimeStatusHandler = null,
        Action<AgentRuntimeApprovalRequest>? expectedRuntimeApprovalHandler = null)
    {
        await _runtimeDisposeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var runtime = expectedRuntime ?? _runtime;
            if (runtime is null)
            {
                return;
            }

            if (_disposedRuntimes.Contains(runtime))
            {
                return;
            }

            var isCurrentRuntime = ReferenceEquals(_runtime, runtime);
            var runtimeEventHandler = expectedRuntimeEventHandler ?? (isCurrentRuntime ? _runtimeEventHandler : null);
            var runtimeStatusHandler = expectedRuntimeStatusHandler ?? (isCurrentRuntime ? _runtimeStatusHandler : null);
            var runtimeApprovalHandler = expectedRuntimeApprovalHandler ?? (isCurrentRuntime ? _runtimeApprovalHandler : null);

            if (runtimeStatusHandler is not null)
            {
                runtime.StatusChanged -= runtimeStatusHandler;
            }

            if (runtimeEventHandler is not null)
            {
                runtime.EventReceived -= runtimeEventHandler;
            }

            if (runtimeApprovalHandler is not null)
            {
                runtime.ApprovalRequested -= runtimeApprovalHandler;
            }

            if (isCurrentRuntime)
            {
                // Event intake stops before draining, so no new event tasks are queued during the
                // wait. The drain is bounded by UserSessionWorkerInterruptTimeout, and a timeout
                // only logs a warning before disposal proceeds.
                StopAcceptingRuntimeEvents();
                using var drainTimeout = new CancellationTokenSource(UserSessionWorkerInterruptTimeout);
                try
                {
                    await DrainRuntimeEventTasksAsync().WaitAsync(drainTimeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (drainTimeout.IsCancellationRequested)
                {
                    Trace.TraceWarning("[user-session] Timed out while draining runtime events.");
                }
            }

            // A disposal task still stored from an earlier call is reused, so DisposeAsync is not
            // called twice on the same runtime.
            if (!_runtimeDisposalTasks.TryGetValue(runtime, out var disposalTask))
            {
                try
                {
                    disposalTask = runtime.DisposeAsync().AsTask();
                }
                catch (Exception ex)
                {
                    // A synchronous throw is wrapped as a faulted task, so it goes through the
                    // same wait and cleanup path.
                    disposalTask = Task.FromException(ex);
                }

                ObserveLateTaskFailure(disposalTask);
                _runtimeDisposalTasks[runtime] = disposalTask;
            }

            using var runtimeDisposeTimeout = new CancellationTokenSource(UserSessionRuntimeDisposeTimeout);
            try
            {
                await disposalTask.WaitAsync(runtimeDisposeTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (runtimeDisposeTimeout.IsCancellationRequested)
            {
                // This throw is not caught by the catch below, so on timeout the entry stays in
                // _runtimeDisposalTasks and the next call awaits that same disposal.
                throw new TimeoutException("Agent runtime disposal did not complete within the session shutdown timeout.");
            }
            catch
            {
                // A failed disposal is forgotten, so a later call will invoke DisposeAsync afresh.
                _runtimeDisposalTasks.Remove(runtime);
                throw;
            }

            _runtimeDisposalTasks.Remove(runtime);
            _disposedRuntimes.Add(runtime);

            // Fields are cleared only if they still hold these exact references, since they may
            // have been replaced while this method was awaiting.
            if (isCurrentRuntime && ReferenceEquals(_runtime, runtime))
            {
                _runtime = null;
            }

            if (isCurrentRuntime && ReferenceEquals(_runtimeEventHandler, runtimeEventHandler))
            {
                _runtimeEventHandler = null;
            }

            if (isCurrentRuntime && ReferenceEquals(_runtimeStatusHandler, runtimeStatusHandler))
            {
                _runtimeStatusHandler = null;
            }

            if (isCurrentRuntime && ReferenceEquals(_runtimeApprovalHandler, runtimeApprovalHandler))
            {
                _runtimeApprovalHandler = null;
            }

            if (isCurrentRuntime)
            {
                _codexConnected = false;
            }
        }
        finally
        {
            _runtimeDisposeLock.Release();
        }
    }

    /// <summary>
    /// The flag change, generation increment and throttle invalidation are applied together under
    /// _runtimeEventTasksLock. The returned ticket is cancelled only after the lock is released.
    /// </summary>
    private void StopAcceptingRuntimeEvents()
    {
        RuntimeSnapshotThrottleTicket? pendingTicket;
        lock (_runtimeEventTasksLock)
        {
            _runtimeEventsAccepting = false;
            _runtimeEventGeneration++;
            pendingTicket = _runtimeSnapshotThrottle.Invalidate(true);
        }

        pendingTicket?.Cancel();
        ResetWorkerProgressAggregation();
    }

    /// <summary>
    /// Both update flags read false when no update context exists.
    /// </summary>
    public bool IsUpdateRestricted => _updateContext?.IsRestricted ?? false;

    public bool IsUpdateRequired => _updateContext?.IsRequired ?? false;

    /// <summary>
    /// True while work, a character reply, a worker turn start or a finalization is active, or
    /// while either gate has no free slot.
    /// </summary>
    public bool IsBusyForUpdate =>
        _isWorkRunning ||
        _isCharacterResponding ||
        Volatile.Read(ref _workerTurnStartInProgress) > 0 ||
        Volatile.Read(ref _workerRunFinalizationCount) > 0 ||
        _turnLock.CurrentCount == 0 ||
        _workerControlGate.CurrentCount == 0;

    /// <summary>
    /// Marks the context as preparing to restart, then tries the turn lock and the worker gate, in
    /// that order, with zero wait. It returns false immediately if either gate is taken or any
    /// activity is recorded. Both gates are released before returning, and the preparing flag stays
    /// set even when the result is false.
    /// </summary>
    public async Task<bool> TryPrepareUpdateRestartAsync(CancellationToken cancellationToken)
    {
        _updateContext?.SetPreparingRestart(true);
        if (!await _turnLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        try
        {
            if (!await _workerControlGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            {
                return false;
            }

            try
            {
                return !_isWorkRunning &&
                    !_isCharacterResponding &&
                    Volatile.Read(ref _workerTurnStartInProgress) == 0 &&
                    Volatile.Read(ref _workerRunFinalizationCount) == 0;
            }
            finally
            {
                _workerControlGate.Release();
            }
        }
        finally
        {
            _turnLock.Release();
        }
    }
}
