/*
 * Counts and times the desktop's HTTP calls to the configured backend and groups them by endpoint
 * group and method for periodic collection. Requests are found through two paths: an activity
 * listener on the "System.Net.Http" source, and a subscription to the HTTP handler's diagnostic
 * listener whose request-start events also register the current activity. Registering a request
 * stores its route in a weak table keyed by the activity and raises that route's in-flight count.
 * When the activity stops, that entry is removed and the count lowered, and the call is classified
 * into a per-route, status-class and result bucket. Drain reads and resets every bucket; after
 * Dispose it returns nothing.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Net.Http;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// The constructor registers process-wide listeners, so Dispose must be called to detach them;
/// until then callbacks can arrive on any thread.
/// </summary>
internal sealed class DesktopHttpHealthTracker : IDisposable
{
    /// <summary>
    /// Only activities from this source name, compared ordinally, reach OnActivityStarted and
    /// OnActivityStopped.
    /// </summary>
    private const string HttpActivitySourceName = "System.Net.Http";
    private const string HttpMethodTag = "http.request.method";
    private const string FullUrlTag = "url.full";
    private const string ResponseStatusCodeTag = "http.response.status_code";
    /// <summary>
    /// Read only when the newer status code tag is absent, so either tag name is accepted.
    /// </summary>
    private const string LegacyResponseStatusCodeTag = "http.status_code";
    private const string ErrorTypeTag = "error.type";
    /// <summary>
    /// Fallback for ErrorTypeTag, read in the same way as the legacy status code tag.
    /// </summary>
    private const string LegacyErrorTypeTag = "exception.type";
    private const string HttpHandlerDiagnosticListenerName = "HttpHandlerDiagnosticListener";
    /// <summary>
    /// Matched with EndsWith, so any event key with this ending counts as a request start.
    /// </summary>
    private const string HttpRequestStartEventSuffix = "HttpRequestOut.Start";

    private readonly Uri _backendBaseUri;
    private readonly ActivityListener _listener;
    private readonly IDisposable _allDiagnosticListenersSubscription;
    /// <summary>
    /// Holds at most one handler subscription; a later subscription is disposed if this slot is
    /// already filled.
    /// </summary>
    private IDisposable? _httpDiagnosticSubscription;
    /// <summary>
    /// One counter per route; entries are not removed on drain, only cleared on Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<HttpRouteKey, InFlightCounter> _inFlight = new();
    /// <summary>
    /// Buckets stay in the map after Drain and are reset to zero instead; Drain skips buckets whose
    /// count is zero.
    /// </summary>
    private readonly ConcurrentDictionary<HttpCompletedKey, HttpCompletedBucket> _completed = new();
    /// <summary>
    /// Marks which activities were registered, so a stop is matched to its start and the second
    /// path cannot count the same activity twice; the weak table does not keep an activity alive.
    /// </summary>
    private readonly ConditionalWeakTable<Activity, PendingHttpRequest> _pendingRequests = new();
    /// <summary>
    /// 0 while active, 1 once Dispose has run; read with Volatile and set with Interlocked.
    /// </summary>
    private int _disposed;

    internal DesktopHttpHealthTracker(Uri backendBaseUri)
    {
        ArgumentNullException.ThrowIfNull(backendBaseUri);
        // Must be absolute because HasSameBackendOrigin compares its scheme, host and port.
        if (!backendBaseUri.IsAbsoluteUri)
            throw new ArgumentException("The backend base URI must be absolute.", nameof(backendBaseUri));

        _backendBaseUri = backendBaseUri;
        // Sampling returns AllData so activities from the HTTP source are created with their tags
        // even when no other listener asks for them.
        _listener = new ActivityListener
        {
            ShouldListenTo = source => string.Equals(
                source.Name,
                HttpActivitySourceName,
                StringComparison.Ordinal),
            Sample = static (ref ActivityCreationOptions<ActivityContext> _) =>
                ActivitySamplingResult.AllData,
            ActivityStarted = OnActivityStarted,
            ActivityStopped = OnActivityStopped
        };
        ActivitySource.AddActivityListener(_listener);
        // AllListeners reports listeners that already exist as well as ones created later, so the
        // handler listener is found whenever it appears.
        _allDiagnosticListenersSubscription = DiagnosticListener.AllListeners.Subscribe(new DiagnosticListenerObserver(this));
    }

    /// <summary>
    /// Returns one row per non-empty bucket, plus a placeholder row for each route that has
    /// requests in flight but no completions in this window.
    /// </summary>
    internal IReadOnlyList<DesktopHttpHealthAggregate> Drain()
    {
        if (Volatile.Read(ref _disposed) != 0)
            return [];

        // In-flight counts are copied first and already floored at zero by InFlightCounter.Value.
        var inFlightByRoute = _inFlight.ToDictionary(static item => item.Key, static item => item.Value.Value);
        var aggregates = new List<DesktopHttpHealthAggregate>();
        var emittedRoutes = new HashSet<HttpRouteKey>();

        // Enumerating the concurrent map is allowed while callbacks add buckets, but it is not a
        // point-in-time snapshot; a bucket added during the loop may wait until the next drain.
        foreach (var completed in _completed)
        {
            var values = completed.Value.Drain();
            if (values.RequestCount == 0)
                continue;

            // Remembered so the second loop does not add an in-flight row for a route that already
            // has completed rows.
            emittedRoutes.Add(completed.Key.Route);

            // Every completed row of a route carries the same in-flight count; a route with no
            // counter gets 0.
            inFlightByRoute.TryGetValue(completed.Key.Route, out var inFlightCount);
            aggregates.Add(new DesktopHttpHealthAggregate(
                completed.Key.Route.EndpointGroup,
                completed.Key.Route.Method,
                completed.Key.StatusClass,
                completed.Key.Result,
                values.RequestCount,
                values.LatencyAverageMilliseconds,
                values.LatencyMaximumMilliseconds,
                values.NetworkErrorCount,
                values.TimeoutCount,
                inFlightCount));
        }

        foreach (var inFlight in inFlightByRoute)
        {
            // Routes at zero, or already reported above, are skipped.
            if (inFlight.Value <= 0 || emittedRoutes.Contains(inFlight.Key))
                continue;

            // Placeholder row with status class "none", result "in_flight" and zero counts and
            // latencies.
            aggregates.Add(new DesktopHttpHealthAggregate(
                inFlight.Key.EndpointGroup,
                inFlight.Key.Method,
                "none",
                "in_flight",
                0,
                0,
                0,
                0,
                0,
                inFlight.Value));
        }

        // Ordinal sorting on all four keys gives the same order for the same data.
        return aggregates
            .OrderBy(static item => item.EndpointGroup, StringComparer.Ordinal)
            .ThenBy(static item => item.Method, StringComparer.Ordinal)
            .ThenBy(static item => item.StatusClass, StringComparer.Ordinal)
            .ThenBy(static item => item.Result, StringComparer.Ordinal)
            .ToArray();
    }

    public void Dispose()
    {
        // Only the first call goes on; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _listener.Dispose();
        _allDiagnosticListenersSubscription.Dispose();
        // Taking the subscription out atomically means only one caller can dispose it.
        var httpDiagnosticSubscription = Interlocked.Exchange(ref _httpDiagnosticSubscription, null);
        httpDiagnosticSubscription?.Dispose();
        // Counters and buckets are cleared; callbacks still running check _disposed before
        // touching them again.
        _inFlight.Clear();
        _completed.Clear();
    }

    /// <summary>
    /// Reads the route from the activity's tags; activities without a usable URL, method or known
    /// endpoint group are ignored.
    /// </summary>
    private void OnActivityStarted(Activity activity)
    {
        try
        {
            if (Volatile.Read(ref _disposed) != 0 || !TryGetRoute(activity, out var route))
                return;

            RegisterPendingRequest(activity, route);
        }
        catch
        {
            // Diagnostics capture must never affect the desktop HTTP request path.
        }
    }

    /// <summary>
    /// Completes one request: looks up and removes its registration, lowers the in-flight count,
    /// classifies the outcome and adds its duration to the matching bucket.
    /// </summary>
    private void OnActivityStopped(Activity activity)
    {
        try
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;

            _pendingRequests.TryGetValue(activity, out var started);
            // Removing the entry means a second stop for the same activity finds no registration.
            _pendingRequests.Remove(activity);

            var route = default(HttpRouteKey);
            // A stop without a registration is still recorded if its tags classify, but the
            // in-flight count is left alone because it was never raised.
            if (started is null && !TryGetRoute(activity, out route))
                return;

            var routeKey = started?.Route ?? route;
            // The stored route is preferred over re-reading tags, so the decrement hits the
            // counter that the start raised.
            if (started is not null &&
                _inFlight.TryGetValue(routeKey, out var inFlight))
                inFlight.Decrement();

            var statusCode = GetStatusCode(activity);
            var errorType = GetErrorType(activity);
            // For example, status 503 gives result "http_error" and class "5xx"; no status with
            // error type "System.Threading.Tasks.TaskCanceledException" gives "timeout", class
            // "none" and a timeout count of 1.
            var result = ResolveResult(statusCode, errorType);
            var statusClass = GetStatusClass(statusCode);
            var isTimeout = string.Equals(result, "timeout", StringComparison.Ordinal) ||
                statusCode is 408 or 504;
            // Set only when there is no status code and the error type matched neither timeout nor
            // cancellation, including when the error type is missing.
            var isNetworkError = string.Equals(result, "network_error", StringComparison.Ordinal);

            var key = new HttpCompletedKey(routeKey, statusClass, result);
            var bucket = _completed.GetOrAdd(key, static _ => new HttpCompletedBucket());
            bucket.Add(activity.Duration, isNetworkError ? 1 : 0, isTimeout ? 1 : 0);
        }
        catch
        {
            // Diagnostics capture must never affect the desktop HTTP request path.
        }
    }

    /// <summary>
    /// Subscribes only to the listener with the handler's name; a second listener with that name is
    /// subscribed and then disposed straight away.
    /// </summary>
    private void OnDiagnosticListener(DiagnosticListener listener)
    {
        try
        {
            if (Volatile.Read(ref _disposed) != 0 ||
                !string.Equals(listener.Name, HttpHandlerDiagnosticListenerName, StringComparison.Ordinal))
                return;

            var subscription = listener.Subscribe(new HttpDiagnosticEventObserver(this));
            if (Interlocked.CompareExchange(ref _httpDiagnosticSubscription, subscription, null) is not null)
                subscription.Dispose();
        }
        catch
        {
            // Diagnostics capture must never affect the desktop HTTP request path.
        }
    }

    /// <summary>
    /// Handles only request-start events whose payload has a Request with a URI and a method that
    /// classify to a route.
    /// </summary>
    private void OnHttpDiagnosticEvent(KeyValuePair<string, object?> diagnosticEvent)
    {
        try
        {
            if (Volatile.Read(ref _disposed) != 0 ||
                !diagnosticEvent.Key.EndsWith(HttpRequestStartEventSuffix, StringComparison.Ordinal) ||
                !TryGetRequest(diagnosticEvent.Value, out var request) ||
                request.RequestUri is null ||
                !TryClassifyRequest(request.RequestUri, request.Method.Method, out var route))
                return;

            // Uses the payload's Activity property when it has one, otherwise whatever activity is
            // current on this thread.
            var activity = TryGetActivity(diagnosticEvent.Value) ?? Activity.Current;
            if (activity is not null)
                RegisterPendingRequest(activity, route);
        }
        catch
        {
            // Diagnostics capture must never affect the desktop HTTP request path.
        }
    }

    /// <summary>
    /// Add runs before Increment, so when this activity is already registered Add throws and the
    /// count is not raised a second time.
    /// </summary>
    private void RegisterPendingRequest(Activity activity, HttpRouteKey route)
    {
        try
        {
            _pendingRequests.Add(activity, new PendingHttpRequest(route));
            _inFlight.GetOrAdd(route, static _ => new InFlightCounter()).Increment();
        }
        catch (ArgumentException)
        {
            // Another callback already registered this activity.
        }
    }

    /// <summary>
    /// Needs the full URL tag to parse as an absolute URI; the method tag may be missing, and
    /// NormalizeMethod then rejects it.
    /// </summary>
    private bool TryGetRoute(Activity activity, out HttpRouteKey route)
    {
        route = default;

        var url = activity.GetTagItem(FullUrlTag) as string;
        var method = activity.GetTagItem(HttpMethodTag) as string;
        if (string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var requestUri))
        {
            return false;
        }

        return TryClassifyRequest(requestUri, method, out route);
    }

    /// <summary>
    /// A route needs an allowed method, a URI that is not excluded and a recognised endpoint group;
    /// failing any of them leaves the request untracked.
    /// </summary>
    private bool TryClassifyRequest(Uri requestUri, string? requestMethod, out HttpRouteKey route)
    {
        route = default;

        var method = NormalizeMethod(requestMethod);
        if (method is null || IsExcluded(requestUri) || !TryClassifyEndpointGroup(requestUri, out var endpointGroup))
            return false;

        route = new HttpRouteKey(endpointGroup, method);
        return true;
    }

    /// <summary>
    /// Excludes other origins, any loopback host and the backend's own observability endpoints;
    /// with a loopback backend base URI every request is excluded.
    /// </summary>
    private bool IsExcluded(Uri requestUri)
    {
        if (!HasSameBackendOrigin(requestUri) || requestUri.IsLoopback)
            return true;

        return requestUri.AbsolutePath.StartsWith("/api/observability/", StringComparison.OrdinalIgnoreCase);
    }

    private bool HasSameBackendOrigin(Uri requestUri)
    {
        return string.Equals(requestUri.Scheme, _backendBaseUri.Scheme, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(requestUri.IdnHost, _backendBaseUri.IdnHost, StringComparison.OrdinalIgnoreCase) &&
            requestUri.Port == _backendBaseUri.Port;
    }

    /// <summary>
    /// Checks run in order and the first match wins; for example
    /// "/api/characters/{guid}/memory/turns" is character_memory, while "/api/characters/{guid}" is
    /// characters.
    /// </summary>
    private static bool TryClassifyEndpointGroup(Uri requestUri, out string endpointGroup)
    {
        endpointGroup = string.Empty;

        // Empty segments are dropped, so "/api//characters/" splits to "api" and "characters";
        // AbsolutePath holds no query string.
        var segments = requestUri.AbsolutePath.Split(
            '/',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length < 2 || !string.Equals(segments[0], "api", StringComparison.OrdinalIgnoreCase))
            return false;

        if (IsExact(segments, "api", "auth", "config"))
            return Assign("auth_config", out endpointGroup);

        if (IsExact(segments, "api", "auth", "token"))
            return Assign("auth_token", out endpointGroup);

        if (IsExact(segments, "api", "auth", "refresh"))
            return Assign("auth_refresh", out endpointGroup);

        if (IsExact(segments, "api", "users", "me"))
            return Assign("auth_user", out endpointGroup);

        if (IsExact(segments, "api", "characters"))
            return Assign("characters", out endpointGroup);

        if (IsCharacterMemoryPath(segments))
            return Assign("character_memory", out endpointGroup);

        if (IsItemPath(segments, "characters"))
            return Assign("characters", out endpointGroup);

        if (IsExact(segments, "api", "user-data", "assets", "upload-target") ||
            IsAssetReadUrlPath(segments))
        {
            return Assign("character_assets", out endpointGroup);
        }

        if (IsExact(segments, "api", "motions") ||
            IsItemPath(segments, "motions"))
        {
            return Assign("motions", out endpointGroup);
        }

        // Comes after the motions item check, which already failed for "upload-target" because
        // that segment is not a GUID.
        if (IsExact(segments, "api", "motions", "upload-target") ||
            IsMotionReadUrlPath(segments))
        {
            return Assign("motions", out endpointGroup);
        }

        if (IsExact(segments, "api", "motion-sets") ||
            IsItemPath(segments, "motion-sets"))
        {
            return Assign("motion_sets", out endpointGroup);
        }

        if (IsExact(segments, "api", "voice", "voicepackets") ||
            IsItemPath(segments, "voice", "voicepackets") ||
            IsExact(segments, "api", "voice", "tts-kinds"))
        {
            return Assign("voice_catalog", out endpointGroup);
        }

        if (IsExact(segments, "api", "voice", "voicepacket-sources", "upload-target"))
            return Assign("voice_upload", out endpointGroup);

        if (IsExact(segments, "api", "voice", "voicepacket-jobs") ||
            IsItemPath(segments, "voice", "voicepacket-jobs"))
        {
            return Assign("voice_jobs", out endpointGroup);
        }

        if (IsExact(segments, "api", "voice", "tts", "speak") ||
            IsExact(segments, "api", "voice", "tts", "speak", "stream"))
        {
            return Assign("voice_tts", out endpointGroup);
        }

        if (IsExact(segments, "api", "voice", "stt", "transcribe"))
            return Assign("voice_stt", out endpointGroup);

        if (IsExact(segments, "api", "llm", "chat", "completions") ||
            IsExact(segments, "api", "llm", "chat", "completions", "stream"))
        {
            return Assign("llm_chat", out endpointGroup);
        }

        if (IsExact(segments, "api", "emotions", "analyze"))
            return Assign("emotion_analysis", out endpointGroup);

        return false;
    }

    private static bool Assign(string group, out string endpointGroup)
    {
        endpointGroup = group;
        return true;
    }

    /// <summary>
    /// True only when lengths are equal and each segment matches ignoring case.
    /// </summary>
    private static bool IsExact(string[] segments, params string[] expected)
    {
        if (segments.Length != expected.Length)
            return false;

        for (var index = 0; index < expected.Length; index++)
        {
            if (!string.Equals(segments[index], expected[index], StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Matches "api", then the prefix, then one GUID; for example prefix "voice", "voicepackets"
    /// needs four segments ending in a GUID.
    /// </summary>
    private static bool IsItemPath(string[] segments, params string[] resourcePrefix)
    {
        var expectedLength = resourcePrefix.Length + 2;
        if (segments.Length != expectedLength ||
            !string.Equals(segments[0], "api", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        for (var index = 0; index < resourcePrefix.Length; index++)
        {
            if (!string.Equals(segments[index + 1], resourcePrefix[index], StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // An id that is not a GUID fails the match, so such paths are not tracked.
        return Guid.TryParse(segments[^1], out _);
    }

    private static bool IsCharacterMemoryPath(string[] segments)
    {
        return segments.Length == 5 &&
            string.Equals(segments[0], "api", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(segments[1], "characters", StringComparison.OrdinalIgnoreCase) &&
            Guid.TryParse(segments[2], out _) &&
            string.Equals(segments[3], "memory", StringComparison.OrdinalIgnoreCase) &&
            (string.Equals(segments[4], "context", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(segments[4], "turns", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(segments[4], "settings", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsAssetReadUrlPath(string[] segments)
    {
        return segments.Length == 5 &&
            string.Equals(segments[0], "api", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(segments[1], "user-data", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(segments[2], "assets", StringComparison.OrdinalIgnoreCase) &&
            Guid.TryParse(segments[3], out _) &&
            string.Equals(segments[4], "read-url", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMotionReadUrlPath(string[] segments)
    {
        return segments.Length == 4 &&
            string.Equals(segments[0], "api", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(segments[1], "motions", StringComparison.OrdinalIgnoreCase) &&
            Guid.TryParse(segments[2], out _) &&
            string.Equals(segments[3], "read-url", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lowercases the method, for example "GET" to "get", and keeps it only if the contract allows
    /// it.
    /// </summary>
    private static string? NormalizeMethod(string? method)
    {
        if (string.IsNullOrWhiteSpace(method))
            return null;

        var normalized = method.ToLowerInvariant();
        return DesktopHttpHealthContract.IsAllowedMethod(normalized)
            ? normalized
            : null;
    }

    /// <summary>
    /// The payload type is only known at run time, so its public Request property is read by
    /// reflection.
    /// </summary>
    private static bool TryGetRequest(object? payload, out HttpRequestMessage request)
    {
        if (GetPayloadProperty(payload, "Request") is HttpRequestMessage requestMessage)
        {
            request = requestMessage;
            return true;
        }

        request = null!;
        return false;
    }

    private static Activity? TryGetActivity(object? payload)
    {
        return GetPayloadProperty(payload, "Activity") as Activity;
    }

    /// <summary>
    /// Returns null when the payload is null, has no such public instance property, or the
    /// property's value is null.
    /// </summary>
    private static object? GetPayloadProperty(object? payload, string propertyName)
    {
        if (payload is null)
            return null;

        return payload.GetType()
            .GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            ?.GetValue(payload);
    }

    private static int? GetStatusCode(Activity activity)
    {
        return TryGetStatusCode(activity.GetTagItem(ResponseStatusCodeTag)) ??
            TryGetStatusCode(activity.GetTagItem(LegacyResponseStatusCodeTag));
    }

    /// <summary>
    /// Byte, short and int values pass through unchecked; long and string values must fall within
    /// 100 to 599, and NumberStyles.None rejects signs and whitespace, so "204" gives 204 but
    /// "+204" gives null.
    /// </summary>
    private static int? TryGetStatusCode(object? value)
    {
        switch (value)
        {
            case byte number:
                return number;
            case short number:
                return number;
            case int number:
                return number;
            case long number when number is >= 100 and <= 599:
                return (int)number;
            case string text when int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var number) &&
                number is >= 100 and <= 599:
                return number;
            default:
                return null;
        }
    }

    /// <summary>
    /// Only string tag values count; a value of any other type is treated as missing.
    /// </summary>
    private static string? GetErrorType(Activity activity)
    {
        return activity.GetTagItem(ErrorTypeTag) as string ??
            activity.GetTagItem(LegacyErrorTypeTag) as string;
    }

    /// <summary>
    /// Status codes win over error types: 408 and 504 are timeouts, below 400 is success, 400 and
    /// above is an HTTP error; without a status, the error type picks timeout, canceled or network
    /// error, in that order.
    /// </summary>
    private static string ResolveResult(int? statusCode, string? errorType)
    {
        if (statusCode is 408 or 504)
            return "timeout";
        if (statusCode is < 400)
            return "success";
        if (statusCode is >= 400)
            return "http_error";
        if (!string.IsNullOrWhiteSpace(errorType) &&
            (errorType.Contains("Timeout", StringComparison.Ordinal) ||
             errorType.Contains("TaskCanceled", StringComparison.Ordinal)))
            return "timeout";
        if (!string.IsNullOrWhiteSpace(errorType) &&
            errorType.Contains("OperationCanceled", StringComparison.Ordinal))
            return "canceled";

        return "network_error";
    }

    /// <summary>
    /// A null code or one outside 100 to 599 gives "none".
    /// </summary>
    private static string GetStatusClass(int? statusCode)
    {
        return statusCode switch
        {
            >= 100 and <= 199 => "1xx",
            >= 200 and <= 299 => "2xx",
            >= 300 and <= 399 => "3xx",
            >= 400 and <= 499 => "4xx",
            >= 500 and <= 599 => "5xx",
            _ => "none"
        };
    }

    /// <summary>
    /// Record struct so dictionary lookups compare group and method by value.
    /// </summary>
    private readonly record struct HttpRouteKey(
        string EndpointGroup,
        string Method);

    private readonly record struct HttpCompletedKey(
        HttpRouteKey Route,
        string StatusClass,
        string Result);

    /// <summary>
    /// A class because ConditionalWeakTable values must be reference types.
    /// </summary>
    private sealed record PendingHttpRequest(HttpRouteKey Route);

    /// <summary>
    /// Counter that never reports or drops below zero.
    /// </summary>
    private sealed class InFlightCounter
    {
        private int _value;

        public int Value => Math.Max(0, Volatile.Read(ref _value));

        public void Increment() => Interlocked.Increment(ref _value);

        /// <summary>
        /// The compare-exchange loop retries under contention and does nothing at zero, so a
        /// surplus stop cannot push the count negative.
        /// </summary>
        public void Decrement()
        {
            while (true)
            {
                var current = Volatile.Read(ref _value);
                if (current <= 0)
                    return;

                if (Interlocked.CompareExchange(ref _value, current - 1, current) == current)
                    return;
            }
        }
    }

    /// <summary>
    /// All fields change together under one lock so Drain reads a consistent set.
    /// </summary>
    private sealed class HttpCompletedBucket
    {
        private readonly object _gate = new();
        private long _requestCount;
        private long _totalLatencyTicks;
        private long _maximumLatencyTicks;
        private long _networkErrorCount;
        private long _timeoutCount;

        public void Add(TimeSpan duration, long networkErrorCount, long timeoutCount)
        {
            // Negative durations are counted as zero.
            var ticks = Math.Max(0, duration.Ticks);

            lock (_gate)
            {
                _requestCount++;
                _totalLatencyTicks = SaturatingAdd(_totalLatencyTicks, ticks);
                _maximumLatencyTicks = Math.Max(_maximumLatencyTicks, ticks);
                _networkErrorCount = SaturatingAdd(_networkErrorCount, networkErrorCount);
                _timeoutCount = SaturatingAdd(_timeoutCount, timeoutCount);
            }
        }

        public CompletedBucketValues Drain()
        {
            lock (_gate)
            {
                var requestCount = _requestCount;
                // For example, requests of 150 ms and 250 ms give 4,000,000 total ticks, which is
                // 400 ms over 2 requests, an average of 200 and a maximum of 250.
                var average = requestCount == 0
                    ? 0
                    : _totalLatencyTicks / (double)TimeSpan.TicksPerMillisecond / requestCount;
                var maximum = _maximumLatencyTicks / (double)TimeSpan.TicksPerMillisecond;
                var values = new CompletedBucketValues(
                    requestCount,
                    average,
                    maximum,
                    _networkErrorCount,
                    _timeoutCount);

                // Reset inside the same lock as the read, so an Add cannot slip in between and be
                // lost.
                _requestCount = 0;
                _totalLatencyTicks = 0;
                _maximumLatencyTicks = 0;
                _networkErrorCount = 0;
                _timeoutCount = 0;

                return values;
            }
        }

        /// <summary>
        /// Adds normally when right is zero or negative or the sum fits; otherwise caps at
        /// long.MaxValue instead of wrapping.
        /// </summary>
        private static long SaturatingAdd(long left, long right)
        {
            return right <= 0 || left <= long.MaxValue - right
                ? left + right
                : long.MaxValue;
        }
    }

    /// <summary>
    /// Passes each listener to the tracker; completion and errors are ignored.
    /// </summary>
    private sealed class DiagnosticListenerObserver(DesktopHttpHealthTracker tracker) :
        IObserver<DiagnosticListener>
    {
        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(DiagnosticListener value)
        {
            tracker.OnDiagnosticListener(value);
        }
    }

    /// <summary>
    /// Passes each handler event to the tracker; completion and errors are ignored.
    /// </summary>
    private sealed class HttpDiagnosticEventObserver(DesktopHttpHealthTracker tracker) :
        IObserver<KeyValuePair<string, object?>>
    {
        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(KeyValuePair<string, object?> value)
        {
            tracker.OnHttpDiagnosticEvent(value);
        }
    }

    /// <summary>
    /// Values read from one bucket, with latencies already converted from ticks to milliseconds.
    /// </summary>
    private readonly record struct CompletedBucketValues(
        long RequestCount,
        double LatencyAverageMilliseconds,
        double LatencyMaximumMilliseconds,
        long NetworkErrorCount,
        long TimeoutCount);
}
