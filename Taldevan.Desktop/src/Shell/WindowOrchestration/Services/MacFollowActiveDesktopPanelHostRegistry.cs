/*
 * Keeps a map from source window handles to the AppKit panel host each one is shown in, and
 * translates handles in both directions. Forward lookups use the dictionary directly, while
 * reverse lookups scan every entry for a matching panel handle. Handles with no registered host
 * pass through unchanged, so callers can resolve any handle without checking registration first.
 */
using System.Collections.Generic;
using System;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>
/// Mapping between Avalonia's logical window handle and the AppKit
/// panel/content-view host it is shown in. Offers lookup in both directions.
/// </summary>
/// <param name="PanelHandle">
/// AppKit handle for the <c>NSPanel</c> host.
/// </param>
/// <param name="ContentViewHandle">
/// AppKit contentView handle of the same host.
/// </param>
internal readonly record struct MacFollowActiveDesktopPanelHost(
    nint PanelHandle,
    nint ContentViewHandle);

internal sealed class MacFollowActiveDesktopPanelHostRegistry
{
    private readonly Dictionary<nint, MacFollowActiveDesktopPanelHost> _hosts = [];

    internal int Count => _hosts.Count;

    internal bool TryGet(
        nint sourceWindowHandle,
        out MacFollowActiveDesktopPanelHost host)
    {
        return _hosts.TryGetValue(sourceWindowHandle, out host);
    }

    /// <summary>
    /// For example, a registered source 5 with panel 9 resolves to 9, while an unregistered handle
    /// 7 resolves to 7.
    /// </summary>
    internal nint ResolveVisibleWindowHandle(
        nint sourceWindowHandle)
    {
        return _hosts.TryGetValue(
            sourceWindowHandle,
            out MacFollowActiveDesktopPanelHost host)
            ? host.PanelHandle
            : sourceWindowHandle;
    }

    internal nint ResolveSourceWindowHandle(
        nint candidateWindowHandle)
    {
        // Add does not reject a repeated panel handle, so the first matching entry in enumeration
        // order is the one returned.
        foreach (KeyValuePair<
            nint,
            MacFollowActiveDesktopPanelHost> entry
            in _hosts)
        {
            if (entry.Value.PanelHandle == candidateWindowHandle)
            {
                return entry.Key;
            }
        }

        return candidateWindowHandle;
    }

    internal void Add(
        nint sourceWindowHandle,
        MacFollowActiveDesktopPanelHost host)
    {
        // All three handles must be non-zero, and a source handle that is already registered makes
        // Dictionary.Add throw ArgumentException.
        if (sourceWindowHandle == IntPtr.Zero)
        {
            throw new ArgumentException(
                "A source window handle is required.",
                nameof(sourceWindowHandle));
        }

        if (host.PanelHandle == IntPtr.Zero)
        {
            throw new ArgumentException(
                "A panel handle is required.",
                nameof(host));
        }

        if (host.ContentViewHandle == IntPtr.Zero)
        {
            throw new ArgumentException(
                "A content-view handle is required.",
                nameof(host));
        }

        _hosts.Add(sourceWindowHandle, host);
    }

    internal bool TryRemove(
        nint sourceWindowHandle,
        out MacFollowActiveDesktopPanelHost host)
    {
        // Returns false with a default host when the handle is not registered.
        return _hosts.Remove(sourceWindowHandle, out host);
    }
}
