using System;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// Live desktop state pumped into the telemetry heartbeat. Only reviewed low-cardinality values
/// (allowlisted screen names, a boolean display-session flag, and the signed-in account id) are
/// stored — never file paths, titles, queries, or raw window content.
/// </summary>
internal static class DesktopTelemetryRuntimeState
{
    /// <summary>
    /// One lock guards all three fields, so each read or write is atomic on its own, but reading
    /// several properties in a row can see values from different updates.
    /// </summary>
    private static readonly object Gate = new();
    private static string? _activeScreen;
    private static bool _displaySessionActive;
    private static string? _accountScope;

    internal static string? ActiveScreen
    {
        get { lock (Gate) { return _activeScreen; } }
    }

    internal static bool DisplaySessionActive
    {
        get { lock (Gate) { return _displaySessionActive; } }
    }

    internal static string? AccountScope
    {
        get { lock (Gate) { return _accountScope; } }
    }

    internal static void SetActiveScreen(string? screenName)
    {
        // Null skips the allowlist check and clears the active screen; any other name must pass
        // the allowlist or the call throws before the lock, leaving the previous value in place.
        if (screenName is not null && !DesktopProductAnalyticsContract.IsAllowedScreenName(screenName))
        {
            throw new ArgumentOutOfRangeException(nameof(screenName), "Screen name is not in the reviewed analytics allowlist.");
        }

        lock (Gate)
        {
            _activeScreen = screenName;
        }
    }

    internal static void SetDisplaySessionActive(bool active)
    {
        lock (Gate)
        {
            _displaySessionActive = active;
        }
    }

    /// <summary>
    /// Stored as given, with no allowlist check; null clears it.
    /// </summary>
    internal static void SetAccountScope(string? accountScope)
    {
        lock (Gate)
        {
            _accountScope = accountScope;
        }
    }
}
