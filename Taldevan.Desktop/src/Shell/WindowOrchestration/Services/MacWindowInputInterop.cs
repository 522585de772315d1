/*
 * Bridges Avalonia platform handles to macOS AppKit and CoreGraphics by sending Objective-C
 * messages directly. It covers click-through, hide-on-deactivate, attention requests, user
 * notifications, mouse and window position queries, and a mode where a window follows the active
 * desktop. In that mode the source NSWindow's content view moves into a runtime-registered NSPanel
 * subclass and the source is ordered out. The shared PanelHosts registry, keyed by source handle,
 * records that pair. Later calls resolve the panel as the visible window and mirror the source
 * frame onto it, and restoring moves the view back and releases the panel. Position queries turn
 * AppKit's bottom-left points into top-left Avalonia pixels, and most public entry points report
 * native failures to diagnostics instead of throwing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Platform;
using Taldevan.Desktop.Features.Diagnostics.Services;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

public static class MacWindowInputInterop
{
    private const string ObjectiveCLibrary = "/usr/lib/libobjc.A.dylib";
    private const string CoreGraphicsLibrary = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    /// <summary>
    /// Passed as the state id to CGEventSourceCounterForEventType, so the count covers the combined
    /// session event state.
    /// </summary>
    private const int CombinedSessionEventSourceState = 0;
    private const uint LeftMouseDownEventType = 1;
    private const string TraceEnvironmentVariable = "DALDALIX_DESKTOP_TRACE_WINDOW_BEHAVIOR";
    private const string FollowActiveDesktopPanelClassName = "TaldevanFollowActiveDesktopPanel";
    /// <summary>
    /// Shared by every call in this class: each handle resolution, follow toggle, frame sync and
    /// release reads or changes this registry.
    /// </summary>
    private static readonly MacFollowActiveDesktopPanelHostRegistry PanelHosts = new();
    /// <summary>
    /// Caches the panel class once GetPanelClass finds or registers it, so later panels skip the
    /// runtime lookup.
    /// </summary>
    private static nint _panelClass;
    /// <summary>
    /// The delegate is held in a static field so the function pointer given to class_addMethod
    /// stays valid for the process lifetime; a collected delegate would leave AppKit calling freed
    /// code.
    /// </summary>
    private static readonly GetExtendedTitleBarHeightDelegate GetExtendedTitleBarHeightCallback = GetExtendedTitleBarHeight;
    /// <summary>
    /// The controller gets the native port for level reads and writes, and ReportNativeException
    /// for its own failures.
    /// </summary>
    private static readonly MacDockOverlayLevelController DockOverlayLevelController = new(
        new MacDockOverlayLevelNativePort(),
        ReportNativeException);
    /// <summary>
    /// The panel is created with only this style bit, so it is borderless and does not activate the
    /// app when clicked.
    /// </summary>
    private const ulong NonactivatingPanelStyleMask = 1UL << 7;
    private const ulong BackingStoreBuffered = 2;
    private const ulong CanJoinAllSpaces = 1UL << 0;
    private const ulong MoveToActiveSpace = 1UL << 1;
    private const ulong Stationary = 1UL << 4;
    private const ulong IgnoresCycle = 1UL << 6;
    private const ulong FullScreenPrimary = 1UL << 7;
    private const ulong FullScreenAuxiliary = 1UL << 8;
    private const ulong FullScreenNone = 1UL << 9;
    /// <summary>
    /// Bits set on the visible window when following: join all Spaces, stay stationary, skip window
    /// cycling, and act as a full-screen auxiliary; together 0x151.
    /// </summary>
    private const ulong FollowActiveDesktopMask =
        CanJoinAllSpaces | Stationary | IgnoresCycle | FullScreenAuxiliary;
    /// <summary>
    /// These bits (together 0x282) are cleared before the follow bits are set, so the requested
    /// behavior never carries both sets at once.
    /// </summary>
    private const ulong FollowActiveDesktopConflictingMask = MoveToActiveSpace | FullScreenPrimary | FullScreenNone;

    [DllImport(CoreGraphicsLibrary)]
    private static extern uint CGEventSourceCounterForEventType(int stateId, uint eventType);

    [DllImport(CoreGraphicsLibrary)]
    private static extern int CGWindowLevelForKey(CGWindowLevelKey key);

    [DllImport(ObjectiveCLibrary)]
    private static extern nint objc_getClass(string className);

    [DllImport(ObjectiveCLibrary)]
    private static extern nint objc_allocateClassPair(nint superclass, [MarshalAs(UnmanagedType.LPStr)] string name, nuint extraBytes);

    [DllImport(ObjectiveCLibrary)]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport(ObjectiveCLibrary)]
    private static extern byte class_addMethod(
        nint cls,
        nint name,
        nint imp,
        [MarshalAs(UnmanagedType.LPStr)] string types);

    [DllImport(ObjectiveCLibrary)]
    private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPStr)] string selectorName);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend(nint receiver, nint selector);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_bool(nint receiver, nint selector, byte value);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_bool_return(nint receiver, nint selector);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_IntPtr_arg(nint receiver, nint selector, nint value);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_bool_IntPtr(nint receiver, nint selector, nint value);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_IntPtr(nint receiver, nint selector);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_IntPtr_IntPtr(nint receiver, nint selector, nint value);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_IntPtr_UIntPtr(nint receiver, nint selector, nuint value);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern nuint objc_msgSend_UIntPtr(nint receiver, nint selector);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_UIntPtr_arg(nint receiver, nint selector, nuint value);

    /// <summary>
    /// Direct return of a CGRect is valid only where the ABI returns the 32-byte struct in
    /// registers; x64 callers are routed to the stret variant instead.
    /// </summary>
    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern CGRect objc_msgSend_CGRect_direct(nint receiver, nint selector);

    /// <summary>
    /// On x64 a CGRect return goes through a hidden result pointer, which is what
    /// objc_msgSend_stret expects as its first argument.
    /// </summary>
    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend_stret")]
    private static extern void objc_msgSend_stret_CGRect(out CGRect result, nint receiver, nint selector);

    /// <summary>
    /// Chooses the return convention by process architecture, so every frame read in this class
    /// goes through here rather than through either import directly.
    /// </summary>
    private static CGRect objc_msgSend_CGRect(nint receiver, nint selector)
    {
        if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
        {
            objc_msgSend_stret_CGRect(out var result, receiver, selector);
            return result;
        }

        return objc_msgSend_CGRect_direct(receiver, selector);
    }

    /// <summary>
    /// A CGPoint is two doubles and comes back in registers on both x64 and arm64, so no stret
    /// variant is needed.
    /// </summary>
    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern CGPoint objc_msgSend_CGPoint(nint receiver, nint selector);

    /// <summary>
    /// The content rect is marshaled by value, and defer is passed as an Objective-C BOOL byte from
    /// ToObjCBool.
    /// </summary>
    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_InitWithContentRect(
        nint receiver,
        nint selector,
        CGRect contentRect,
        ulong styleMask,
        ulong backing,
        byte defer);

    [DllImport(ObjectiveCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_CGRect_bool(
        nint receiver,
        nint selector,
        CGRect frame,
        byte display);

    /// <summary>
    /// Asks the shared NSApplication to request user attention. The request id AppKit returns is
    /// dropped because this import returns void, so the request cannot be cancelled from here. It
    /// does nothing off macOS or without a shared application.
    /// </summary>
    public static void RequestUserAttention()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        try
        {
            var application = objc_msgSend_IntPtr(
                objc_getClass("NSApplication"),
                sel_registerName("sharedApplication"));
            if (application == IntPtr.Zero)
            {
                return;
            }

            objc_msgSend_UIntPtr_arg(
                application,
                sel_registerName("requestUserAttention:"),
                new UIntPtr(0));
        }
        catch (Exception exception)
        {
            ReportNativeException("mac_request_user_attention", exception);
        }
    }

    /// <summary>
    /// Builds an NSUserNotification with +new, which the caller owns, sets the title, text and a
    /// hidden action button, and hands it to the default center. The owned reference is released on
    /// both paths after the center lookup. If either class is missing, nothing is allocated and the
    /// method returns.
    /// </summary>
    public static void DeliverUserNotification(string title, string body)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        try
        {
            var notificationClass = objc_getClass("NSUserNotification");
            var centerClass = objc_getClass("NSUserNotificationCenter");
            if (notificationClass == IntPtr.Zero || centerClass == IntPtr.Zero)
            {
                return;
            }

            var notification = objc_msgSend_IntPtr(notificationClass, sel_registerName("new"));
            if (notification == IntPtr.Zero)
            {
                return;
            }

            // The NSString values from CreateNSString are not owned here, so only the notification
            // itself needs a release.
            objc_msgSend_IntPtr_arg(
                notification,
                sel_registerName("setTitle:"),
                CreateNSString(title));
            objc_msgSend_IntPtr_arg(
                notification,
                sel_registerName("setInformativeText:"),
                CreateNSString(body));
            objc_msgSend_bool(
                notification,
                sel_registerName("setHasActionButton:"),
                ToObjCBool(false));

            var center = objc_msgSend_IntPtr(
                centerClass,
                sel_registerName("defaultUserNotificationCenter"));
            if (center == IntPtr.Zero)
            {
                objc_msgSend(notification, sel_registerName("release"));
                return;
            }

            objc_msgSend_IntPtr_arg(
                center,
                sel_registerName("deliverNotification:"),
                notification);
            objc_msgSend(notification, sel_registerName("release"));
        }
        catch (Exception exception)
        {
            ReportNativeException("mac_user_notification", exception);
        }
    }

    /// <summary>
    /// Copies the text into an unmanaged UTF-8 buffer for stringWithUTF8String:. That method copies
    /// the bytes, so the buffer can be freed in finally even though the returned NSString outlives
    /// this call. A null value becomes an empty string.
    /// </summary>
    private static nint CreateNSString(string value)
    {
        var utf8 = Marshal.StringToCoTaskMemUTF8(value ?? string.Empty);
        try
        {
            return objc_msgSend_IntPtr_IntPtr(
                objc_getClass("NSString"),
                sel_registerName("stringWithUTF8String:"),
                utf8);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }

    /// <summary>
    /// Acts on the visible window, which is the panel while a host exists. Off macOS, or for an
    /// unresolved handle, the resolver returns zero and nothing is sent.
    /// </summary>
    public static void SetHidesOnDeactivate(IPlatformHandle platformHandle, bool hidesOnDeactivate)
    {
        try
        {
            var windowHandle = ResolveVisibleWindowHandle(platformHandle);
            if (windowHandle == IntPtr.Zero)
            {
                return;
            }

            objc_msgSend_bool(
                windowHandle,
                sel_registerName("setHidesOnDeactivate:"),
                ToObjCBool(hidesOnDeactivate));
        }
        catch (Exception exception)
        {
            ReportNativeException("mac_set_hides_on_deactivate", exception);
        }
    }

    public static void SetIgnoresMouseEvents(IPlatformHandle platformHandle, bool ignoresMouseEvents)
    {
        try
        {
            var windowHandle = ResolveVisibleWindowHandle(platformHandle);
            if (windowHandle == IntPtr.Zero)
            {
                return;
            }

            var selector = sel_registerName("setIgnoresMouseEvents:");
            objc_msgSend_bool(windowHandle, selector, ToObjCBool(ignoresMouseEvents));
        }
        catch (Exception exception)
        {
            ReportNativeException("mac_window_click_through_apply", exception);
        }
    }

    /// <summary>
    /// Public form of the call below; the resolved source handle is discarded.
    /// </summary>
    public static bool SetFollowActiveDesktop(IPlatformHandle? platformHandle, bool followActiveDesktop)
    {
        return SetFollowActiveDesktop(platformHandle, followActiveDesktop, out _);
    }

    /// <summary>
    /// Enabling ensures a panel host, which may return the source itself if no panel could be
    /// built. Disabling removes any host and orders the source to the front. Collection behavior,
    /// hide-on-deactivate and the Dock level are then applied to whichever window that returned.
    /// The result is the level controller's IsApplied, not whether the behavior bits changed.
    /// </summary>
    internal static bool SetFollowActiveDesktop(
        IPlatformHandle? platformHandle,
        bool followActiveDesktop,
        out IntPtr sourceWindowHandle)
    {
        // Set before the try, so after a failure the out value is zero if resolution failed, or
        // the resolved source handle if a later step threw.
        sourceWindowHandle = IntPtr.Zero;
        try
        {
            sourceWindowHandle = ResolveWindowHandle(platformHandle);
            if (sourceWindowHandle == IntPtr.Zero)
            {
                return false;
            }

            var windowHandle = followActiveDesktop
                ? EnsurePanelHost(sourceWindowHandle, out _)
                : RestoreSourceWindow(sourceWindowHandle, orderSourceWindow: true);
            if (windowHandle == IntPtr.Zero)
            {
                return false;
            }

            var collectionBehaviorSelector = sel_registerName("collectionBehavior");
            var setCollectionBehaviorSelector = sel_registerName("setCollectionBehavior:");
            // Example: a current behavior of 0x2 becomes (0x2 & ~0x282) | 0x151 = 0x151 when
            // following. Disabling then clears 0x151 and yields 0x0.
            var currentBehavior = objc_msgSend_UIntPtr(windowHandle, collectionBehaviorSelector).ToUInt64();
            var requestedBehavior = followActiveDesktop
                ? (currentBehavior & ~FollowActiveDesktopConflictingMask) | FollowActiveDesktopMask
                : currentBehavior & ~FollowActiveDesktopMask;
            // The setter is sent only on a real change, so repeated calls with the same flag leave
            // AppKit untouched.
            if (requestedBehavior != currentBehavior)
            {
                objc_msgSend_UIntPtr_arg(
                    windowHandle,
                    setCollectionBehaviorSelector,
                    new UIntPtr(requestedBehavior));
            }

            // Hide-on-deactivate is switched off whether following is being enabled or disabled.
            objc_msgSend_bool(
                windowHandle,
                sel_registerName("setHidesOnDeactivate:"),
                ToObjCBool(false));

            // Collection behavior governs Space/full-screen eligibility; the Dock's
            // private AppKit level independently decides whether the overlay clears it.
            var levelResult = DockOverlayLevelController.Apply(platformHandle);
            // The trace line records the before and after behavior bits and the level controller's
            // outcome for each call.
            if (IsTraceEnabled())
            {
                Console.Error.WriteLine(
                    $"[window-behavior] descriptor={platformHandle?.HandleDescriptor ?? "(null)"} follow={followActiveDesktop} behavior=0x{currentBehavior:X}->0x{requestedBehavior:X} source=0x{levelResult.SourceWindowHandle.ToInt64():X} visible=0x{levelResult.VisibleWindowHandle.ToInt64():X} level={levelResult.RequestedLevel?.ToString() ?? "(none)"}->{levelResult.AppliedLevel?.ToString() ?? "(none)"} failure={levelResult.Failure}");
            }

            return levelResult.IsApplied;
        }
        catch (Exception exception)
        {
            ReportNativeException("mac_follow_active_desktop_apply", exception);
            return false;
        }
    }

    /// <summary>
    /// Predicts, without changing any window, whether a toggle would swap the visible window. It
    /// compares the requested flag with whether a host already exists. For example, following
    /// requested with no host gives true, and following requested with a host already present gives
    /// false. It returns false only when resolution fails or throws.
    /// </summary>
    internal static bool TryInspectFollowActiveDesktopTransition(
        IPlatformHandle? platformHandle,
        bool followActiveDesktop,
        out IntPtr sourceWindowHandle,
        out bool visibleWindowWillChange)
    {
        sourceWindowHandle = IntPtr.Zero;
        visibleWindowWillChange = false;
        try
        {
            sourceWindowHandle = ResolveWindowHandle(platformHandle);
            if (sourceWindowHandle == IntPtr.Zero)
            {
                return false;
            }

            var hostHandoffActive = PanelHosts.TryGet(sourceWindowHandle, out _);
            visibleWindowWillChange = followActiveDesktop != hostHandoffActive;
            return true;
        }
        catch (Exception exception)
        {
            ReportNativeException("mac_follow_active_desktop_transition_inspect", exception);
            sourceWindowHandle = IntPtr.Zero;
            visibleWindowWillChange = false;
            return false;
        }
    }

    /// <summary>
    /// Does nothing unless the source currently has a panel host. During a live drag the frame is
    /// set without display, so the panel is not redrawn on every move. Unlike the toggle methods,
    /// native exceptions here are not caught.
    /// </summary>
    public static void SyncFollowActiveDesktopFrame(IPlatformHandle? platformHandle, bool liveDrag)
    {
        var sourceWindowHandle = ResolveWindowHandle(platformHandle);
        if (sourceWindowHandle == IntPtr.Zero ||
            !PanelHosts.TryGet(sourceWindowHandle, out var host))
        {
            return;
        }

        MirrorPanelFrame(sourceWindowHandle, host.PanelHandle, display: !liveDrag);

        // Every accepted mutation re-asserts the hidden source.
        HideSourceWindowIfVisible(sourceWindowHandle);
    }

    public static bool TryGetVisibleWindowPosition(
        IPlatformHandle? platformHandle,
        out PixelPoint position)
    {
        return TryGetVisibleWindowPosition(platformHandle, screens: null, out position);
    }

    /// <summary>
    /// The frame is read from the visible window, so a hosted source reports the panel's position.
    /// The result is converted from AppKit's bottom-left points into top-left pixels.
    /// </summary>
    public static bool TryGetVisibleWindowPosition(
        IPlatformHandle? platformHandle,
        Screens? screens,
        out PixelPoint position)
    {
        position = default;

        var windowHandle = ResolveVisibleWindowHandle(platformHandle);
        if (windowHandle == IntPtr.Zero)
        {
            return false;
        }

        var frame = objc_msgSend_CGRect(windowHandle, sel_registerName("frame"));
        position = ConvertFrameToTopLeftPosition(windowHandle, frame, screens);
        return true;
    }

    /// <summary>
    /// Reads the CoreGraphics running count of left-mouse-down events, so only the difference
    /// between two reads shows new clicks. Off macOS it returns false with a count of 0.
    /// </summary>
    public static bool TryGetLeftMouseDownCount(out uint count)
    {
        count = 0;
        if (!OperatingSystem.IsMacOS())
        {
            return false;
        }

        count = CGEventSourceCounterForEventType(
            CombinedSessionEventSourceState,
            LeftMouseDownEventType);
        return true;
    }

    /// <summary>
    /// Returns the raw AppKit global mouse location in points with a bottom-left origin;
    /// TryGetMouseScreenPosition is the converted form.
    /// </summary>
    public static bool TryGetMouseGlobalPoint(out double x, out double y)
    {
        x = 0;
        y = 0;
        if (!OperatingSystem.IsMacOS())
        {
            return false;
        }

        var eventClass = objc_getClass("NSEvent");
        if (eventClass == IntPtr.Zero)
        {
            return false;
        }

        var mouseLocation = objc_msgSend_CGPoint(
            eventClass,
            sel_registerName("mouseLocation"));
        x = mouseLocation.X;
        y = mouseLocation.Y;
        return true;
    }

    /// <summary>
    /// Reports the visible window's raw AppKit frame in points. The out values are filled even when
    /// the result is false, which happens for a zero or negative width or height.
    /// </summary>
    public static bool TryGetVisibleWindowFramePoints(
        IPlatformHandle? platformHandle,
        out double x,
        out double y,
        out double width,
        out double height)
    {
        x = 0;
        y = 0;
        width = 0;
        height = 0;

        var windowHandle = ResolveVisibleWindowHandle(platformHandle);
        if (windowHandle == IntPtr.Zero)
        {
            return false;
        }

        var frame = objc_msgSend_CGRect(windowHandle, sel_registerName("frame"));
        x = frame.Origin.X;
        y = frame.Origin.Y;
        width = frame.Size.Width;
        height = frame.Size.Height;
        return width > 0 && height > 0;
    }

    public static bool TryGetMouseScreenPosition(out PixelPoint position)
    {
        return TryGetMouseScreenPosition(screens: null, out position);
    }

    /// <summary>
    /// Same mouse location as TryGetMouseGlobalPoint, mapped to top-left pixels against the screen
    /// that contains it, or the main screen.
    /// </summary>
    public static bool TryGetMouseScreenPosition(Screens? screens, out PixelPoint position)
    {
        position = default;
        if (!OperatingSystem.IsMacOS())
        {
            return false;
        }

        var eventClass = objc_getClass("NSEvent");
        if (eventClass == IntPtr.Zero)
        {
            return false;
        }

        var mouseLocation = objc_msgSend_CGPoint(
            eventClass,
            sel_registerName("mouseLocation"));
        position = ConvertScreenPointToTopLeftPosition(mouseLocation, screens);
        return true;
    }

    public static void ReleaseFollowActiveDesktop(IPlatformHandle? platformHandle)
    {
        ReleaseFollowActiveDesktop(platformHandle, knownSourceWindowHandle: IntPtr.Zero);
    }

    /// <summary>
    /// Resolution errors are reported and leave the resolved handle at zero, so release still
    /// proceeds with the known handle. The known handle is released first, and the resolved one
    /// only if it differs. For example, known zero and resolved X makes the first call a no-op and
    /// the second restore X. The source is not ordered to the front here.
    /// </summary>
    internal static void ReleaseFollowActiveDesktop(
        IPlatformHandle? platformHandle,
        IntPtr knownSourceWindowHandle)
    {
        IntPtr resolvedSourceWindowHandle = IntPtr.Zero;
        try
        {
            resolvedSourceWindowHandle = ResolveWindowHandle(platformHandle);
        }
        catch (Exception exception)
        {
            ReportNativeException("mac_follow_active_desktop_release_resolve", exception);
        }

        ReleaseSourceWindowHost(knownSourceWindowHandle);
        if (resolvedSourceWindowHandle != knownSourceWindowHandle)
        {
            ReleaseSourceWindowHost(resolvedSourceWindowHandle);
        }
    }

    /// <summary>
    /// Zero handles are ignored, and restore failures are reported rather than thrown so both
    /// release attempts in the caller still run.
    /// </summary>
    private static void ReleaseSourceWindowHost(IntPtr sourceWindowHandle)
    {
        if (sourceWindowHandle == IntPtr.Zero)
        {
            return;
        }

        try
        {
            RestoreSourceWindow(sourceWindowHandle, orderSourceWindow: false);
        }
        catch (Exception exception)
        {
            ReportNativeException("mac_follow_active_desktop_release_restore", exception);
        }
    }

    /// <summary>
    /// The descriptor text is checked first, with NSWindow before NSView. Only when neither matches
    /// is the object's class asked at runtime. A view resolves to its window. Every match is passed
    /// through the registry's ResolveSourceWindowHandle before it is returned, and anything else, a
    /// null or zero handle, or a non-macOS process gives zero.
    /// </summary>
    private static IntPtr ResolveWindowHandle(IPlatformHandle? platformHandle)
    {
        if (!OperatingSystem.IsMacOS() ||
            platformHandle == null ||
            platformHandle.Handle == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        var handle = platformHandle.Handle;
        var descriptor = platformHandle.HandleDescriptor ?? string.Empty;
        if (descriptor.Contains("NSWindow", StringComparison.OrdinalIgnoreCase))
        {
            return PanelHosts.ResolveSourceWindowHandle(handle);
        }

        if (descriptor.Contains("NSView", StringComparison.OrdinalIgnoreCase))
        {
            return PanelHosts.ResolveSourceWindowHandle(GetWindowForView(handle));
        }

        var nsWindowClass = objc_getClass("NSWindow");
        if (nsWindowClass != IntPtr.Zero &&
            objc_msgSend_bool_IntPtr(handle, sel_registerName("isKindOfClass:"), nsWindowClass))
        {
            return PanelHosts.ResolveSourceWindowHandle(handle);
        }

        var nsViewClass = objc_getClass("NSView");
        if (nsViewClass != IntPtr.Zero &&
            objc_msgSend_bool_IntPtr(handle, sel_registerName("isKindOfClass:"), nsViewClass))
        {
            return PanelHosts.ResolveSourceWindowHandle(GetWindowForView(handle));
        }

        return IntPtr.Zero;
    }

    private static IntPtr ResolveVisibleWindowHandle(IPlatformHandle? platformHandle)
    {
        var sourceWindowHandle = ResolveWindowHandle(platformHandle);
        return sourceWindowHandle == IntPtr.Zero
            ? IntPtr.Zero
            : ResolveVisibleWindowHandle(sourceWindowHandle);
    }

    /// <summary>
    /// Delegates to the registry, which is keyed by source handle.
    /// </summary>
    private static IntPtr ResolveVisibleWindowHandle(IntPtr sourceWindowHandle)
    {
        return PanelHosts.ResolveVisibleWindowHandle(sourceWindowHandle);
    }

    private static IntPtr GetWindowForView(IntPtr viewHandle)
    {
        return objc_msgSend_IntPtr(viewHandle, sel_registerName("window"));
    }

    /// <summary>
    /// With no existing host, the source's content view is moved into a new panel sized to the
    /// source frame, the source is ordered out, and the pair is registered. If there is no content
    /// view or the panel cannot be created, the source itself is returned and the caller styles the
    /// source instead. Registration comes after the native steps, so a failure leaves the registry
    /// unchanged. The panel frame is mirrored on every call, new host or not.
    /// </summary>
    private static IntPtr EnsurePanelHost(IntPtr sourceWindowHandle, out bool created)
    {
        created = false;
        if (!PanelHosts.TryGet(sourceWindowHandle, out var host))
        {
            var contentView = objc_msgSend_IntPtr(sourceWindowHandle, sel_registerName("contentView"));
            if (contentView == IntPtr.Zero)
            {
                return sourceWindowHandle;
            }

            var panel = CreatePanel(objc_msgSend_CGRect(sourceWindowHandle, sel_registerName("frame")));
            if (panel == IntPtr.Zero)
            {
                return sourceWindowHandle;
            }

            try
            {
                objc_msgSend_IntPtr_arg(panel, sel_registerName("setContentView:"), contentView);
                objc_msgSend_IntPtr_arg(sourceWindowHandle, sel_registerName("orderOut:"), IntPtr.Zero);
                host = new MacFollowActiveDesktopPanelHost(panel, contentView);
                PanelHosts.Add(sourceWindowHandle, host);
                created = true;
            }
            catch
            {
                CleanupUnregisteredPanel(sourceWindowHandle, panel, contentView);
                throw;
            }
        }

        MirrorPanelFrame(sourceWindowHandle, host.PanelHandle, display: true);
        return host.PanelHandle;
    }

    /// <summary>
    /// The host is removed from the registry before any native step, so it is forgotten even when
    /// restoring fails. A source with no host is returned unchanged. Each native step runs even if
    /// an earlier one threw, and the first failure is rethrown, wrapped, after all of them.
    /// </summary>
    private static IntPtr RestoreSourceWindow(IntPtr sourceWindowHandle, bool orderSourceWindow)
    {
        if (!PanelHosts.TryRemove(sourceWindowHandle, out var host))
        {
            return sourceWindowHandle;
        }

        Exception? cleanupFailure = null;
        TryNativeCleanup(
            () => objc_msgSend_IntPtr_arg(
                sourceWindowHandle,
                sel_registerName("setContentView:"),
                host.ContentViewHandle),
            ref cleanupFailure);
        TryNativeCleanup(
            () => objc_msgSend_IntPtr_arg(
                host.PanelHandle,
                sel_registerName("orderOut:"),
                IntPtr.Zero),
            ref cleanupFailure);
        // Balances the alloc/init ownership taken in CreatePanel; the panel handle must not be
        // used after this.
        TryNativeCleanup(
            () => objc_msgSend(host.PanelHandle, sel_registerName("release")),
            ref cleanupFailure);
        if (orderSourceWindow)
        {
            TryNativeCleanup(
                () => objc_msgSend(sourceWindowHandle, sel_registerName("orderFrontRegardless")),
                ref cleanupFailure);
        }

        return cleanupFailure == null
            ? sourceWindowHandle
            : throw new InvalidOperationException(
                "Failed to restore the macOS source window from its panel host.",
                cleanupFailure);
    }

    /// <summary>
    /// Runs the same native steps as RestoreSourceWindow for a panel never registered. Failures are
    /// reported instead of thrown so they do not replace the exception that EnsurePanelHost is
    /// about to rethrow.
    /// </summary>
    private static void CleanupUnregisteredPanel(
        IntPtr sourceWindowHandle,
        IntPtr panelHandle,
        IntPtr contentViewHandle)
    {
        Exception? cleanupFailure = null;
        TryNativeCleanup(
            () => objc_msgSend_IntPtr_arg(sourceWindowHandle, sel_registerName("setContentView:"), contentViewHandle),
            ref cleanupFailure);
        TryNativeCleanup(
            () => objc_msgSend_IntPtr_arg(panelHandle, sel_registerName("orderOut:"), IntPtr.Zero),
            ref cleanupFailure);
        TryNativeCleanup(
            () => objc_msgSend(panelHandle, sel_registerName("release")),
            ref cleanupFailure);
        if (cleanupFailure != null)
        {
            ReportNativeException("mac_panel_host_creation_cleanup", cleanupFailure);
        }
    }

    /// <summary>
    /// Keeps only the first exception across a sequence of cleanup steps; later failures are
    /// swallowed.
    /// </summary>
    private static void TryNativeCleanup(Action operation, ref Exception? failure)
    {
        try
        {
            operation();
        }
        catch (Exception exception)
        {
            failure ??= exception;
        }
    }

    /// <summary>
    /// Returns an owned, transparent, non-opaque panel without a shadow at the given frame. If
    /// GetPanelClass fell back to the base class, this is a plain NSPanel.
    /// </summary>
    private static IntPtr CreatePanel(CGRect frame)
    {
        var panelClass = GetPanelClass();
        if (panelClass == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        var panel = objc_msgSend_InitWithContentRect(
            objc_msgSend_IntPtr(panelClass, sel_registerName("alloc")),
            sel_registerName("initWithContentRect:styleMask:backing:defer:"),
            frame,
            NonactivatingPanelStyleMask,
            BackingStoreBuffered,
            ToObjCBool(false));
        if (panel == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        var clearColor = objc_msgSend_IntPtr(objc_getClass("NSColor"), sel_registerName("clearColor"));
        if (clearColor != IntPtr.Zero)
        {
            objc_msgSend_IntPtr_arg(panel, sel_registerName("setBackgroundColor:"), clearColor);
        }

        objc_msgSend_bool(panel, sel_registerName("setOpaque:"), ToObjCBool(false));
        objc_msgSend_bool(panel, sel_registerName("setHasShadow:"), ToObjCBool(false));
        return panel;
    }

    /// <summary>
    /// The cached class is used first, then a class already registered under the same name, then a
    /// new NSPanel subclass with an added getExtendedTitleBarHeight method. If the subclass cannot
    /// be allocated, NSPanel itself is returned without caching, so the next call tries again.
    /// </summary>
    private static IntPtr GetPanelClass()
    {
        if (_panelClass != IntPtr.Zero)
        {
            return _panelClass;
        }

        var existing = objc_getClass(FollowActiveDesktopPanelClassName);
        if (existing != IntPtr.Zero)
        {
            _panelClass = existing;
            return _panelClass;
        }

        var superclass = objc_getClass("NSPanel");
        if (superclass == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        var created = objc_allocateClassPair(
            superclass,
            FollowActiveDesktopPanelClassName,
            UIntPtr.Zero);
        if (created == IntPtr.Zero)
        {
            return superclass;
        }

        // The type encoding "d@:" declares a double return with the usual self and selector
        // arguments, matching the delegate signature.
        var function = Marshal.GetFunctionPointerForDelegate(GetExtendedTitleBarHeightCallback);
        class_addMethod(
            created,
            sel_registerName("getExtendedTitleBarHeight"),
            function,
            "d@:");
        objc_registerClassPair(created);
        _panelClass = created;
        return _panelClass;
    }

    /// <summary>
    /// Every panel of the registered class reports a height of 0 for this selector.
    /// </summary>
    private static double GetExtendedTitleBarHeight(IntPtr self, IntPtr selector)
    {
        return 0;
    }

    /// <summary>
    /// Copies the source frame onto the panel only when some edge differs by half a point or more;
    /// display controls whether AppKit redraws right away.
    /// </summary>
    private static void MirrorPanelFrame(IntPtr sourceWindowHandle, IntPtr panelHandle, bool display)
    {
        var sourceFrame = objc_msgSend_CGRect(sourceWindowHandle, sel_registerName("frame"));
        var panelFrame = objc_msgSend_CGRect(panelHandle, sel_registerName("frame"));
        if (AreFramesEqual(sourceFrame, panelFrame))
        {
            return;
        }

        objc_msgSend_CGRect_bool(
            panelHandle,
            sel_registerName("setFrame:display:"),
            sourceFrame,
            ToObjCBool(display));
    }

    /// <summary>
    /// The isVisible check means orderOut: is sent only while the source is actually on screen.
    /// </summary>
    private static void HideSourceWindowIfVisible(IntPtr sourceWindowHandle)
    {
        // Merely mirroring/displaying an AppKit child window can bring it forward.
        // Enforce hidden on every accepted follow command, not only on state change.
        if (objc_msgSend_bool_return(sourceWindowHandle, sel_registerName("isVisible")))
        {
            objc_msgSend_IntPtr_arg(sourceWindowHandle, sel_registerName("orderOut:"), IntPtr.Zero);
        }
    }

    /// <summary>
    /// Half-point tolerance per field: an origin of 100.0 against 100.4 counts as equal, and
    /// against 100.5 it does not.
    /// </summary>
    private static bool AreFramesEqual(CGRect left, CGRect right)
    {
        return Math.Abs(left.Origin.X - right.Origin.X) < 0.5 &&
               Math.Abs(left.Origin.Y - right.Origin.Y) < 0.5 &&
               Math.Abs(left.Size.Width - right.Size.Width) < 0.5 &&
               Math.Abs(left.Size.Height - right.Size.Height) < 0.5;
    }

    /// <summary>
    /// Uses the window's screen, or the main screen when the window has none. Example: screen frame
    /// (0,0,1440,900) and window frame (100,200,400,300) give local x 100 and top y 900-200-300 =
    /// 400; with Avalonia scaling 2 and bounds at 0,0 that is pixel (200,800). Without a listed
    /// screen but with a handle, only y is flipped against that screen. With no handle, the raw
    /// bottom-left values are rounded.
    /// </summary>
    private static PixelPoint ConvertFrameToTopLeftPosition(
        IntPtr windowHandle,
        CGRect frame,
        Screens? screens)
    {
        var screenHandle = objc_msgSend_IntPtr(windowHandle, sel_registerName("screen"));
        if (screenHandle == IntPtr.Zero)
        {
            var screenClass = objc_getClass("NSScreen");
            if (screenClass != IntPtr.Zero)
            {
                screenHandle = objc_msgSend_IntPtr(screenClass, sel_registerName("mainScreen"));
            }
        }

        var x = frame.Origin.X;
        var y = frame.Origin.Y;
        if (TryGetNativeScreen(screenHandle, out var nativeScreen) && nativeScreen is not null)
        {
            var screenFrame = nativeScreen.Frame;
            var windowX = frame.Origin.X - screenFrame.Origin.X;
            var windowTopY = screenFrame.Origin.Y + screenFrame.Size.Height - frame.Origin.Y - frame.Size.Height;
            // The fallback point stays global, with the top Y flipped against the primary screen.
            return ConvertNativeScreenLocalPointToAvaloniaPixels(
                nativeScreen,
                windowX,
                windowTopY,
                screens,
                x,
                GetPrimaryScreenTop(screenFrame.Origin.Y + screenFrame.Size.Height) - frame.Origin.Y - frame.Size.Height);
        }

        if (screenHandle != IntPtr.Zero)
        {
            var screenFrame = objc_msgSend_CGRect(screenHandle, sel_registerName("frame"));
            y = screenFrame.Origin.Y + screenFrame.Size.Height - frame.Origin.Y - frame.Size.Height;
        }

        return new PixelPoint((int)Math.Round(x), (int)Math.Round(y));
    }

    /// <summary>
    /// Picks the screen that contains the point, then the main screen, then none. Because
    /// ContainsPoint is half-open, a point exactly on a screen's top or right edge is not contained
    /// and falls through to the main screen. With no screen at all, the raw AppKit values are
    /// rounded without flipping.
    /// </summary>
    private static PixelPoint ConvertScreenPointToTopLeftPosition(
        CGPoint point,
        Screens? screens)
    {
        if (!TryFindScreenContainingPoint(point, out var nativeScreen))
        {
            var screenClass = objc_getClass("NSScreen");
            if (!TryGetNativeScreen(
                screenClass == IntPtr.Zero
                    ? IntPtr.Zero
                    : objc_msgSend_IntPtr(screenClass, sel_registerName("mainScreen")),
                out nativeScreen))
            {
                nativeScreen = null;
            }
        }

        var x = point.X;
        var y = point.Y;
        if (nativeScreen is not null)
        {
            var screenFrame = nativeScreen.Frame;
            var localX = point.X - screenFrame.Origin.X;
            var localTopY = screenFrame.Origin.Y + screenFrame.Size.Height - point.Y;
            return ConvertNativeScreenLocalPointToAvaloniaPixels(
                nativeScreen,
                localX,
                localTopY,
                screens,
                x,
                GetPrimaryScreenTop(screenFrame.Origin.Y + screenFrame.Size.Height) - point.Y);
        }

        return new PixelPoint((int)Math.Round(x), (int)Math.Round(y));
    }

    private static bool TryFindScreenContainingPoint(CGPoint point, out NativeScreen? nativeScreen)
    {
        nativeScreen = null;
        return EnumerateNativeScreens(screen => ContainsPoint(screen.Frame, point) ? screen : null, out nativeScreen);
    }

    /// <summary>
    /// Matching is by object handle against NSScreen.screens, so a screen missing from that array
    /// yields false even when the handle is nonzero.
    /// </summary>
    private static bool TryGetNativeScreen(IntPtr screenHandle, out NativeScreen? nativeScreen)
    {
        nativeScreen = null;
        if (screenHandle == IntPtr.Zero)
        {
            return false;
        }

        return EnumerateNativeScreens(
            screen => screen.Handle == screenHandle ? screen : null,
            out nativeScreen);
    }

    /// <summary>
    /// Walks NSScreen.screens in array order and stops at the first candidate the match returns.
    /// Zero entries are skipped but still consume an index, so Index always equals the array
    /// position.
    /// </summary>
    private static bool EnumerateNativeScreens(
        Func<NativeScreen, NativeScreen?> match,
        out NativeScreen? nativeScreen)
    {
        nativeScreen = null;
        var screenClass = objc_getClass("NSScreen");
        if (screenClass == IntPtr.Zero)
        {
            return false;
        }

        var screenArray = objc_msgSend_IntPtr(screenClass, sel_registerName("screens"));
        if (screenArray == IntPtr.Zero)
        {
            return false;
        }

        var count = objc_msgSend_UIntPtr(screenArray, sel_registerName("count")).ToUInt64();
        for (var index = 0UL; index < count; index++)
        {
            var handle = objc_msgSend_IntPtr_UIntPtr(
                screenArray,
                sel_registerName("objectAtIndex:"),
                new UIntPtr(index));
            if (handle == IntPtr.Zero)
            {
                continue;
            }

            var frame = objc_msgSend_CGRect(handle, sel_registerName("frame"));
            var candidate = new NativeScreen(handle, (int)index, frame);
            var matched = match(candidate);
            if (matched is null)
            {
                continue;
            }

            nativeScreen = matched;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Pairs the native screen with the Avalonia screen at the same index and scales the local
    /// point by that screen's Scaling, raised to at least 1. Without a screens list or a matching
    /// index, the caller's global fallback point is rounded instead and traced with scale 1.
    /// </summary>
    private static PixelPoint ConvertNativeScreenLocalPointToAvaloniaPixels(
        NativeScreen nativeScreen,
        double localX,
        double localY,
        Screens? screens,
        double fallbackX,
        double fallbackY)
    {
        var avaloniaScreen = screens?.All is { } allScreens &&
                             nativeScreen.Index >= 0 &&
                             nativeScreen.Index < allScreens.Count
            ? allScreens[nativeScreen.Index]
            : null;
        if (avaloniaScreen is not null)
        {
            var scale = Math.Max(1, avaloniaScreen.Scaling);
            var position = new PixelPoint(
                avaloniaScreen.Bounds.X + (int)Math.Round(localX * scale),
                avaloniaScreen.Bounds.Y + (int)Math.Round(localY * scale));
            TraceScreenConversion(nativeScreen, avaloniaScreen, scale, localX, localY, position);
            return position;
        }

        var fallback = new PixelPoint((int)Math.Round(fallbackX), (int)Math.Round(fallbackY));
        TraceScreenConversion(nativeScreen, null, 1, localX, localY, fallback);
        return fallback;
    }

    /// <summary>
    /// Half-open on both axes, so screens sharing an edge never both claim a point on it.
    /// </summary>
    private static bool ContainsPoint(CGRect frame, CGPoint point)
    {
        return point.X >= frame.Origin.X &&
               point.X < frame.Origin.X + frame.Size.Width &&
               point.Y >= frame.Origin.Y &&
               point.Y < frame.Origin.Y + frame.Size.Height;
    }

    /// <summary>
    /// Treats the screen at index 0 as the primary screen and returns its top edge in AppKit
    /// coordinates; if it cannot be read, the caller's own screen top is used.
    /// </summary>
    private static double GetPrimaryScreenTop(double fallbackTop)
    {
        return EnumerateNativeScreens(screen => screen.Index == 0 ? screen : null, out var primary) &&
               primary is not null
            ? primary.Frame.Origin.Y + primary.Frame.Size.Height
            : fallbackTop;
    }

    /// <summary>
    /// Objective-C BOOL is passed as a single byte, 1 or 0.
    /// </summary>
    private static byte ToObjCBool(bool value)
    {
        return value ? (byte)1 : (byte)0;
    }

    /// <summary>
    /// Read on every call, and only the exact value "1" turns tracing on; "true" or " 1" does not.
    /// </summary>
    private static bool IsTraceEnabled()
    {
        return string.Equals(
            Environment.GetEnvironmentVariable(TraceEnvironmentVariable),
            "1",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Any exception from diagnostics is swallowed, so the catch blocks that call this never throw
    /// in turn.
    /// </summary>
    private static void ReportNativeException(string source, Exception exception)
    {
        try
        {
            DiagnosticsBootstrap.CaptureHandledException(source, exception);
        }
        catch
        {
        }
    }

    private static void TraceScreenConversion(
        NativeScreen nativeScreen,
        Screen? avaloniaScreen,
        double scale,
        double localX,
        double localY,
        PixelPoint position)
    {
        if (!IsTraceEnabled())
        {
            return;
        }

        var bounds = avaloniaScreen is null
            ? "(fallback)"
            : $"{avaloniaScreen.Bounds.X},{avaloniaScreen.Bounds.Y},{avaloniaScreen.Bounds.Width},{avaloniaScreen.Bounds.Height}";
        Console.Error.WriteLine(
            $"[window-behavior] screen={nativeScreen.Index} scale={scale:0.###} bounds={bounds} local={localX:0.###},{localY:0.###} pixel={position.X},{position.Y}");
    }

    /// <summary>
    /// Two doubles in declaration order, matching CoreGraphics' 64-bit CGPoint when marshaled by
    /// value.
    /// </summary>
    private readonly struct CGPoint
    {
        public CGPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    private readonly struct CGSize
    {
        public CGSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }

        public double Height { get; }
    }

    /// <summary>
    /// Origin then size, laid out as the four doubles of a 64-bit CGRect, which is why its size
    /// drives the stret choice on x64.
    /// </summary>
    private readonly struct CGRect
    {
        public CGRect(CGPoint origin, CGSize size)
        {
            Origin = origin;
            Size = size;
        }

        public CGPoint Origin { get; }

        public CGSize Size { get; }
    }

    /// <summary>
    /// Index is the position in NSScreen.screens and is used both to find the primary screen and to
    /// pick the Avalonia screen.
    /// </summary>
    private sealed record NativeScreen(IntPtr Handle, int Index, CGRect Frame);

    /// <summary>
    /// Gives the Dock level controller native access through the same resolvers as this class. Each
    /// method returns false off macOS or for a zero handle instead of sending a message.
    /// </summary>
    private sealed class MacDockOverlayLevelNativePort : IMacDockOverlayLevelNativePort
    {
        public bool TryResolveSourceWindowHandle(IPlatformHandle? platformHandle, out IntPtr sourceWindowHandle)
        {
            sourceWindowHandle = ResolveWindowHandle(platformHandle);
            return sourceWindowHandle != IntPtr.Zero;
        }

        public bool TryResolveVisibleWindowHandle(IntPtr sourceWindowHandle, out IntPtr visibleWindowHandle)
        {
            visibleWindowHandle = sourceWindowHandle == IntPtr.Zero
                ? IntPtr.Zero
                : ResolveVisibleWindowHandle(sourceWindowHandle);
            return visibleWindowHandle != IntPtr.Zero;
        }

        public bool TryGetDockWindowLevel(out long level)
        {
            level = 0;
            if (!OperatingSystem.IsMacOS())
            {
                return false;
            }

            // The Dock's window level comes from CoreGraphics rather than a fixed number, so it
            // tracks whatever the system reports.
            level = CGWindowLevelForKey(CGWindowLevelKey.DockWindow);
            return true;
        }

        public bool TrySetWindowLevel(IntPtr windowHandle, long level)
        {
            if (!OperatingSystem.IsMacOS() || windowHandle == IntPtr.Zero)
            {
                return false;
            }

            // setLevel: takes an NSInteger, passed here as a pointer-sized value.
            objc_msgSend_IntPtr_arg(
                windowHandle,
                sel_registerName("setLevel:"),
                new IntPtr(level));
            return true;
        }

        public bool TryReadWindowLevel(IntPtr windowHandle, out long level)
        {
            level = 0;
            if (!OperatingSystem.IsMacOS() || windowHandle == IntPtr.Zero)
            {
                return false;
            }

            level = objc_msgSend_IntPtr(windowHandle, sel_registerName("level")).ToInt64();
            return true;
        }

        public bool TryOrderFrontRegardless(IntPtr windowHandle)
        {
            if (!OperatingSystem.IsMacOS() || windowHandle == IntPtr.Zero)
            {
                return false;
            }

            objc_msgSend(windowHandle, sel_registerName("orderFrontRegardless"));
            return true;
        }
    }

    /// <summary>
    /// Must match the "d@:" encoding used in class_addMethod: double return, receiver, selector.
    /// </summary>
    private delegate double GetExtendedTitleBarHeightDelegate(IntPtr self, IntPtr selector);

    /// <summary>
    /// The value is passed unchanged to CGWindowLevelForKey.
    /// </summary>
    private enum CGWindowLevelKey
    {
        DockWindow = 7
    }
}
