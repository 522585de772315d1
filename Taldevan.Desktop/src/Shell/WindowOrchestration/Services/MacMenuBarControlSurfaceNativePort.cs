/*
 * Builds and drives a macOS menu-bar status item through raw Objective-C runtime calls. In the
 * full layout a logo button opens a popover with microphone, chat and restore-dock buttons; in the
 * other layout a single button asks for the dock directly. A runtime-registered NSObject subclass
 * is the target of every button and tracking area, and its static callbacks find the owning port
 * through a weak map keyed by the native target pointer. Create, update, validate and destroy are
 * meant for the UI thread. Creation ends by queuing timed readbacks that raise
 * RevalidationRequested, and clicks surface as ActionRequested events stamped with the session
 * generation.
 */
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Taldevan.Desktop.Features.Shell.WindowOrchestration.Services;

/// <summary>Bounded native AppKit port for the optional macOS Status Item.  Managed state remains accessible from UI-affined lifecycle and Dispatcher APIs.</summary>
internal sealed class MacMenuBarControlSurfaceNativePort : IMacMenuBarControlSurfaceNativePort
{
    /// <summary>
    /// Holds the two doubles of a CGPoint in field order, so NativeRect has the same by-value
    /// layout as the CGRect that AppKit selectors take and return.
    /// </summary>
    private readonly struct NativePoint
    {
        public NativePoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }

        public double Y { get; }
    }

    /// <summary>
    /// Holds the two doubles of a CGSize. It is passed by value to setContentSize: on the popover
    /// and setSize: on the logo image.
    /// </summary>
    private readonly struct NativeSize
    {
        public NativeSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }

        public double Height { get; }
    }

    /// <summary>
    /// Holds four doubles in CGRect order (x, y, width, height), 32 bytes in all. That size is why
    /// SendRect has to use the stret entry point on x64 when a selector returns a rect.
    /// </summary>
    private readonly struct NativeRect
    {
        public NativeRect(double x, double y, double width, double height)
        {
            Origin = new NativePoint(x, y);
            Size = new NativeSize(width, height);
        }

        public NativePoint Origin { get; }

        public NativeSize Size { get; }
    }

    /// <summary>
    /// Matches an Objective-C method that takes one object argument after self and _cmd. The third
    /// pointer is the clicking control for button actions and the NSEvent for mouseEntered: and
    /// mouseExited:.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeCallbackDelegate(IntPtr self, IntPtr selector, IntPtr sender);

    /// <summary>
    /// Looks up a class by name and yields zero when the runtime has no such class. Every caller
    /// treats zero as "unavailable" instead of failing.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_getClass")]
    private static extern IntPtr objc_getClass(string className);

    /// <summary>
    /// The next three imports create a class pair, register it, or dispose of it if setup fails.
    /// GetTargetClass uses them to build the callback target class at run time.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_allocateClassPair")]
    private static extern IntPtr objc_allocateClassPair(IntPtr superclass, string name, nuint extraBytes);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_registerClassPair")]
    private static extern void objc_registerClassPair(IntPtr cls);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_disposeClassPair")]
    private static extern void objc_disposeClassPair(IntPtr cls);

    /// <summary>
    /// Attaches a native function pointer as a method implementation. A nonzero byte means the
    /// method was added.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "class_addMethod")]
    private static extern byte class_addMethod(IntPtr cls, IntPtr name, IntPtr implementation, string types);

    /// <summary>
    /// Interns a selector name. The same name always yields the same selector, so selectors read
    /// back from buttons can be compared by value with freshly registered ones.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    private static extern IntPtr sel_registerName(string selectorName);

    /// <summary>
    /// objc_msgSend has no fixed prototype. Each binding below fixes one argument and return shape,
    /// and its C# signature decides how values are placed in registers. A binding must match the
    /// real signature of every selector sent through it.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend(IntPtr receiver, IntPtr selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_IntPtr_IntPtr(IntPtr receiver, IntPtr selector, IntPtr value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_IntPtr_IntPtr_UIntPtr(IntPtr receiver, IntPtr selector, IntPtr first, nuint second);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_IntPtr_Double(IntPtr receiver, IntPtr selector, double value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_IntPtr_2Double(IntPtr receiver, IntPtr selector, double first, double second);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_IntPtr_2IntPtr(IntPtr receiver, IntPtr selector, IntPtr first, IntPtr second);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_IntPtr_3IntPtr(IntPtr receiver, IntPtr selector, IntPtr first, IntPtr second, IntPtr third);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_IntPtr_Rect(IntPtr receiver, IntPtr selector, NativeRect value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr objc_msgSend_IntPtr_Rect_UIntPtr_2IntPtr(IntPtr receiver, IntPtr selector, NativeRect rect, nuint options, IntPtr owner, IntPtr userInfo);

    /// <summary>
    /// Void-returning sends used for setters. The receiver is always checked for zero by the Send*
    /// wrappers first.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_IntPtr(IntPtr receiver, IntPtr selector, IntPtr value);

    /// <summary>
    /// Objective-C BOOL arguments travel as a single byte, so SendBoolArgument converts true and
    /// false to 1 and 0 before calling this.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_bool(IntPtr receiver, IntPtr selector, byte value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_UIntPtr(IntPtr receiver, IntPtr selector, nuint value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_Double(IntPtr receiver, IntPtr selector, double value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_Rect(IntPtr receiver, IntPtr selector, NativeRect value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_Size(IntPtr receiver, IntPtr selector, NativeSize value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_void_Rect_IntPtr_UIntPtr(IntPtr receiver, IntPtr selector, NativeRect positioningRect, IntPtr positioningView, nuint preferredEdge);

    /// <summary>
    /// The bool-returning bindings marshal a one-byte BOOL result. This matches predicates such as
    /// isShown, isVisible and respondsToSelector:.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_bool(IntPtr receiver, IntPtr selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_bool_IntPtr(IntPtr receiver, IntPtr selector, IntPtr value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_bool_UIntPtr(IntPtr receiver, IntPtr selector, nuint value);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool objc_msgSend_bool_IntPtr_UIntPtr(IntPtr receiver, IntPtr selector, IntPtr first, nuint second);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern double objc_msgSend_Double(IntPtr receiver, IntPtr selector);

    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern nuint objc_msgSend_UIntPtr(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// Plain struct-return binding, used by SendRect on every architecture except x64.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    private static extern NativeRect objc_msgSend_Rect(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// Struct-return entry point that writes the rect through a hidden out pointer. SendRect uses
    /// it only when the process runs on x64.
    /// </summary>
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend_stret")]
    private static extern void objc_msgSend_stret(out NativeRect result, IntPtr receiver, IntPtr selector);

    private const string ObjectiveCLibrary = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// The runtime-created class name. The runtime keeps one class per name for the life of the
    /// process, so GetTargetClass looks it up before trying to allocate it again.
    /// </summary>
    private const string TargetClassName = "DaldalixMenuBarControlSurfaceTarget";
    /// <summary>
    /// Avalonia asset URIs for the two template logos. The microphone-on variant is loaded while
    /// the microphone is listening.
    /// </summary>
    private const string StatusBarLogoAssetUri = "avares://daldalix-desktop/Assets/Icons/daldalix-menu-bar-template@2x.png";
    private const string StatusBarMicrophoneOnLogoAssetUri = "avares://daldalix-desktop/Assets/Icons/daldalix-menu-bar-template-mic-on@2x.png";
    /// <summary>
    /// Tooltip and accessibility label for the full-layout status button, one string for each
    /// microphone-listening state.
    /// </summary>
    private const string FullStatusItemMicrophoneOffDescription = "キャラクター操作を表示（マイク オフ）";
    private const string FullStatusItemMicrophoneOnDescription = "キャラクター操作を表示（マイク オン）";
    /// <summary>
    /// -2 is the square status-item length in AppKit: the item is as wide as the bar is tall.
    /// Validation reads this length back and compares it within FrameTolerance.
    /// </summary>
    private const double SquareStatusItemLength = -2;
    /// <summary>
    /// The logo is drawn at 18 by 18 points, whatever the pixel size of the asset.
    /// </summary>
    private const double StatusBarLogoSize = 18;
    /// <summary>
    /// AppKit enum values for image-only buttons, proportional down-scaling and the regular control
    /// size. They are sent as pointer-sized unsigned integers.
    /// </summary>
    private const ulong ImageOnly = 1;
    private const ulong ImageScaleProportionallyDown = 0;
    private const ulong RegularControlSize = 0;
    /// <summary>
    /// Tracking option bits. They combine to 0x281: entered and exited events, delivered whether or
    /// not the app is active, over the view's visible rect. With that last bit the rect given at
    /// creation is ignored.
    /// </summary>
    private const ulong TrackingMouseEnteredAndExited = 0x01;
    private const ulong TrackingActiveAlways = 0x80;
    private const ulong TrackingInVisibleRect = 0x200;
    private const ulong HoverTrackingOptions =
        TrackingMouseEnteredAndExited | TrackingActiveAlways | TrackingInVisibleRect;

    // NSPopoverBehaviorTransient is the explicit native dismissal behavior for the full control
    // surface instead of relying on AppKit's default.
    private const ulong TransientPopoverBehavior = 1;
    /// <summary>
    /// Preferred-edge argument for showRelativeToRect:ofView:preferredEdge:, applied to the status
    /// button's bounds.
    /// </summary>
    private const ulong MinimumYEdge = 1;
    /// <summary>
    /// Window collection-behavior bits. CanJoinAllSpaces and FullScreenAuxiliary are the ones kept;
    /// the other three are cleared.
    /// </summary>
    private const ulong CanJoinAllSpaces = 0x1;
    private const ulong MoveToActiveSpace = 0x2;
    private const ulong FullScreenPrimary = 0x80;
    private const ulong FullScreenAuxiliary = 0x100;
    private const ulong FullScreenNone = 0x200;
    /// <summary>
    /// Non-activating panel style bit. It is OR-ed into the popover window's style mask and read
    /// back in TryConfigurePopoverWindowForAllSpaces.
    /// </summary>
    private const ulong NonactivatingPanelStyleMask = 0x0080;

    // The popover window joins every Space and may appear beside fullscreen windows.
    // MoveToActiveSpace, FullScreenPrimary and FullScreenNone must not be combined with it.
    private const ulong PopoverSpaceBehaviorMask =
        CanJoinAllSpaces | FullScreenAuxiliary;
    /// <summary>
    /// Combines to 0x282. These bits are masked off before PopoverSpaceBehaviorMask (0x101) is
    /// OR-ed in, and must read back as zero for the configuration to count as done.
    /// </summary>
    private const ulong PopoverSpaceConflictingMask =
        MoveToActiveSpace | FullScreenPrimary | FullScreenNone;

    /// <summary>
    /// Delay before each placement readback. With the limit of four attempts, the pending phase
    /// ends after at most four 50 ms timers, about 200 ms.
    /// </summary>
    private static readonly TimeSpan ValidationRetryDelay = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Popover geometry: the width 136 is 9 + 3×36 + 2×5 + 9, three buttons with two gaps and an
    /// inset on each side. The height 54 is 9 + 36 + 9.
    /// </summary>
    private const double PopoverContentWidth = 136;
    private const double PopoverContentHeight = 54;
    private const double PopoverButtonWidth = 36;
    private const double PopoverButtonHeight = 36;
    /// <summary>
    /// The restore-dock arrow symbol uses the smaller 13.5 point size. The microphone and chat
    /// symbols use 15.
    /// </summary>
    private const double PopoverSymbolPointSize = 15;
    private const double PopoverWideSymbolPointSize = 13.5;
    private const double RegularFontWeight = 0;
    private const double PopoverButtonInset = 9;
    private const double PopoverButtonSpacing = 5;
    /// <summary>
    /// Allowed difference when comparing the read-back status item length with the requested -2.
    /// </summary>
    private const double FrameTolerance = 0.5;
    /// <summary>
    /// Number of timer passes the initial placement readback may take before RevalidationRequested
    /// is raised anyway.
    /// </summary>
    private const int InitialValidationAttemptLimit = 4;

    /// <summary>
    /// The target class and the target map are static and shared by every port instance. These
    /// locks guard them even though each instance otherwise works on the UI thread.
    /// </summary>
    private static readonly object TargetClassLock = new();
    private static readonly object TargetMapLock = new();
    /// <summary>
    /// Cached pointer to the registered target class. It is read without the lock on the fast path
    /// and written only under TargetClassLock.
    /// </summary>
    private static IntPtr _targetClass;
    /// <summary>
    /// Maps each native target object to its port. Static callbacks use it to reach the instance;
    /// the weak references keep the map from holding a port alive.
    /// </summary>
    private static readonly Dictionary<IntPtr, WeakReference<MacMenuBarControlSurfaceNativePort>> TargetMap = new();
    /// <summary>
    /// These delegates sit in static fields because class_addMethod is given their function
    /// pointers. The registered class outlives any one port, so the delegates must never be
    /// collected.
    /// </summary>
    private static readonly NativeCallbackDelegate ToggleControlPopoverCallback = OnToggleControlPopover;
    private static readonly NativeCallbackDelegate ToggleMicrophoneCallback = OnToggleMicrophone;
    private static readonly NativeCallbackDelegate ToggleChatCallback = OnToggleChat;
    private static readonly NativeCallbackDelegate RestoreDockCallback = OnRestoreDock;
    private static readonly NativeCallbackDelegate PointerEnteredCallback = OnPointerEntered;
    private static readonly NativeCallbackDelegate PointerExitedCallback = OnPointerExited;

    /// <summary>
    /// Checked at every public entry except Destroy. Create, update and validate return false when
    /// it reports the wrong thread.
    /// </summary>
    private readonly Func<bool> _checkUiThread;
    private readonly Action<string, Exception>? _reportException;
    /// <summary>
    /// Status items this port has retained. Destroy removes each one from the status bar and
    /// releases it, and Validate requires exactly one entry.
    /// </summary>
    private readonly List<IntPtr> _ownedStatusItems = new();
    /// <summary>
    /// Tracking area to button, filled in TryAddHoverTracking. Hover callbacks use it to find the
    /// button to tint, and Destroy uses it to detach each area.
    /// </summary>
    private readonly Dictionary<IntPtr, IntPtr> _hoverButtonsByTrackingArea = new();
    private IntPtr _statusBar;
    private IntPtr _target;
    private IntPtr _statusItem;
    private IntPtr _statusButton;
    private IntPtr _popover;
    private IntPtr _popoverViewController;
    private IntPtr _popoverContentView;
    private IntPtr _microphoneButton;
    private IntPtr _chatButton;
    private IntPtr _restoreButton;
    /// <summary>
    /// Status bar thickness, read once at creation and required to be finite and positive.
    /// </summary>
    private double _thickness;
    /// <summary>
    /// Session generation taken from the caller on create and incremented on destroy. It is stamped
    /// on every action request and revalidation so consumers can drop events from an old session.
    /// </summary>
    private long _sessionGeneration;
    /// <summary>
    /// Incremented on every Destroy and never reset. Deferred timers and posts from an earlier
    /// creation fail their comparison even when the caller reuses the same session generation.
    /// </summary>
    private long _creationEpoch;
    private MacMenuBarControlSurfaceLayout _layout = MacMenuBarControlSurfaceLayout.Unavailable;
    private bool _created;
    /// <summary>
    /// True from a successful create until the queued readback phase ends. While it is true,
    /// Validate returns false.
    /// </summary>
    private bool _initialValidationPending;
    private int _initialValidationAttempt;
    /// <summary>
    /// Keeps QueueRevalidation to one outstanding timer at a time.
    /// </summary>
    private bool _revalidationQueued;
    /// <summary>
    /// Set when the popover window cannot be configured for all Spaces. Until ResetManagedState
    /// clears it, toggling is disabled and ValidateControlPopover fails.
    /// </summary>
    private bool _popoverWindowConfigurationFailed;
    /// <summary>
    /// Incremented on every show and every close. A window-configuration retry queued for one
    /// presentation is ignored after a later close or show.
    /// </summary>
    private long _popoverPresentationEpoch;
    /// <summary>
    /// Retained running application that was in front when the popover opened. It is released by
    /// ClearPreviousFrontmostApplication or RestorePreviousFrontmostApplication.
    /// </summary>
    private IntPtr _previousFrontmostApplication;
    /// <summary>
    /// Which logo variant is on the status button. Null means unknown, which forces the next update
    /// to load an image.
    /// </summary>
    private bool? _statusLogoIsMicrophoneListening;

    /// <summary>
    /// Throws for a null UI-thread check. The exception sink is optional, and failures of the sink
    /// itself are swallowed in Report.
    /// </summary>
    internal MacMenuBarControlSurfaceNativePort(
        Func<bool> checkUiThread,
        Action<string, Exception>? reportException = null)
    {
        _checkUiThread = checkUiThread ?? throw new ArgumentNullException(nameof(checkUiThread));
        _reportException = reportException;
    }

    /// <summary>
    /// Raised from native button callbacks through DispatchAction, on whatever thread AppKit
    /// delivers the action.
    /// </summary>
    public event Action<MacMenuBarControlSurfaceActionRequest>? ActionRequested;

    /// <summary>
    /// Carries the session generation. It is raised after the initial readback phase and after the
    /// popover window configuration fails.
    /// </summary>
    public event Action<long>? RevalidationRequested;

    /// <summary>
    /// True only between a successful create and the end of the timed readback phase.
    /// </summary>
    public bool IsValidationPending => _created && _initialValidationPending;

    /// <summary>
    /// Rebuilds the whole native surface for the given layout and returns true only when every
    /// object was created and the first update succeeded. Every failure after the guard goes
    /// through FailCreate, so a false result leaves no native objects behind.
    /// </summary>
    public bool TryCreate(
        MacMenuBarControlSurfaceLayout layout,
        long sessionGeneration,
        MacMenuBarControlSurfaceSnapshot snapshot)
    {
        // Refuses off macOS, off the UI thread, or for the Unavailable layout, without touching
        // any surface that already exists.
        if (!OperatingSystem.IsMacOS() || !_checkUiThread() || layout == MacMenuBarControlSurfaceLayout.Unavailable)
        {
            return false;
        }

        // Tears down any earlier surface first and bumps both epochs, so timers queued by it stop
        // matching.
        Destroy();
        try
        {
            _layout = layout;
            _sessionGeneration = sessionGeneration;
            // A missing class yields zero here. RespondsToSelector returns false for zero without
            // messaging it, so the next check fails creation.
            var statusBarClass = objc_getClass("NSStatusBar");
            if (!RespondsToSelector(statusBarClass, "systemStatusBar"))
            {
                return FailCreate();
            }
            _statusBar = SendIntPtr(statusBarClass, "systemStatusBar");
            if (_statusBar == IntPtr.Zero)
            {
                return FailCreate();
            }
            if (!HasRequiredSelectors(_statusBar, "thickness", "statusItemWithLength:", "removeStatusItem:"))
            {
                return FailCreate();
            }
            // A non-finite or non-positive thickness is taken as a sign that the status bar cannot
            // host an item.
            _thickness = SendDouble(_statusBar, "thickness");
            if (!double.IsFinite(_thickness) || _thickness <= 0)
            {
                return FailCreate();
            }

            var targetClass = GetTargetClass();
            if (targetClass == IntPtr.Zero)
            {
                return FailCreate();
            }
            // Alloc then init. The port owns this reference and releases it last in Destroy. A
            // zero class or alloc result flows through as zero.
            _target = SendIntPtr(SendIntPtr(targetClass, "alloc"), "init");
            if (_target == IntPtr.Zero)
            {
                return FailCreate();
            }
            // Registered before any button points at the target, so a click delivered during setup
            // already resolves to this port.
            RegisterTarget(_target, this);

            // The full layout shows the logo and toggles the popover. Otherwise the button shows
            // an arrow symbol and its click asks for the dock directly; the null symbol name in
            // the full case is never used.
            var useDaldalixLogo = layout == MacMenuBarControlSurfaceLayout.Full;
            var action = useDaldalixLogo ? "daldalixToggleControlPopover:" : "daldalixRestoreDock:";
            if (!TryCreateStatusItem(
                    action,
                    useDaldalixLogo,
                    snapshot.IsMicrophoneListening,
                    useDaldalixLogo ? null : "arrow.up.and.down.and.arrow.left.and.right",
                    useDaldalixLogo
                        ? GetFullStatusItemDescription(snapshot.IsMicrophoneListening)
                        : "操作Dockを表示",
                    out _statusItem,
                    out _statusButton))
            {
                return FailCreate();
            }
            // Only the full layout builds the popover. The compact layout has no popover objects
            // at all.
            if (layout == MacMenuBarControlSurfaceLayout.Full && !TryCreateControlPopover(snapshot))
            {
                return FailCreate();
            }

            // Set before TryUpdate because TryUpdate returns false while _created is false.
            _created = true;
            // Pushes the snapshot's images and labels a second time. A failure here still fails
            // the whole creation.
            if (!TryUpdate(snapshot))
            {
                return FailCreate();
            }
            // Validate returns false until the queued readback phase clears this flag.
            _initialValidationPending = true;
            _initialValidationAttempt = 0;
            QueueRevalidation();
            return true;
        }
        catch (Exception exception)
        {
            Report("mac_menu_bar_native_create", exception);
            return FailCreate();
        }
    }

    /// <summary>
    /// Rewrites images, tooltips and accessibility labels from the snapshot. The &amp;&amp; chain
    /// stops at the first button that cannot be updated, and a native exception is reported and
    /// turns into false.
    /// </summary>
    public bool TryUpdate(MacMenuBarControlSurfaceSnapshot snapshot)
    {
        if (!_created || !_checkUiThread())
        {
            return false;
        }
        try
        {
            // The status button reloads its logo only when the listening state changed or it has
            // no image. The popover buttons get fresh symbols on every call.
            if (_layout == MacMenuBarControlSurfaceLayout.Full)
            {
                return SetDaldalixLogoAndDescription(
                           _statusButton,
                           snapshot.IsMicrophoneListening,
                           GetFullStatusItemDescription(snapshot.IsMicrophoneListening))
                    && SetButtonImageAndDescription(
                           _microphoneButton,
                           snapshot.IsMicrophoneActive ? "mic.fill" : "mic",
                           snapshot.MicrophoneAccessibilityLabel)
                    && SetButtonImageAndDescription(
                           _chatButton,
                           snapshot.IsChatActive ? "bubble.left.fill" : "bubble.left",
                           "チャットを開閉")
                    && SetButtonImageAndDescription(
                           _restoreButton,
                           "arrow.up.and.down.and.arrow.left.and.right",
                           "操作Dockを表示");
            }
            else
            {
                // The compact layout has only the status button, always with the same arrow symbol
                // and label.
                return SetButtonImageAndDescription(
                    _statusButton,
                    "arrow.up.and.down.and.arrow.left.and.right",
                    "操作Dockを表示");
            }
        }
        catch (Exception exception)
        {
            Report("mac_menu_bar_native_update", exception);
            return false;
        }
    }

    /// <summary>
    /// Reads public properties back from AppKit to confirm the surface is still as built. It
    /// returns false while the initial readback phase is pending, off the UI thread, or after
    /// Destroy.
    /// </summary>
    public bool Validate()
    {
        if (!_created || _initialValidationPending || !_checkUiThread())
        {
            return false;
        }
        try
        {
            // Exactly one owned status item is expected, and its button must still be wired to the
            // action that matches the layout.
            if (_statusBar == IntPtr.Zero || _target == IntPtr.Zero || _ownedStatusItems.Count != 1
                || !ValidateStatusItem(
                    _statusItem,
                    _statusButton,
                    _layout == MacMenuBarControlSurfaceLayout.Full ? "daldalixToggleControlPopover:" : "daldalixRestoreDock:"))
            {
                return ValidationFailed("status item public-property readback");
            }
            // The compact layout passes once the status item checks succeed. The full layout also
            // needs the popover readback.
            return _layout != MacMenuBarControlSurfaceLayout.Full || ValidateControlPopover()
                ? true
                : ValidationFailed("full-layout popover public-property readback");
        }
        catch (Exception exception)
        {
            Report("mac_menu_bar_native_validate", exception);
            return false;
        }
    }

    /// <summary>
    /// Releases everything the port owns, and can be called repeatedly because each step skips zero
    /// pointers. Each step runs even if an earlier one threw, and only the first failure is
    /// reported after state is reset.
    /// </summary>
    public void Destroy()
    {
        // Off macOS no native object can exist, so only managed fields are cleared. The epochs are
        // not advanced on this path.
        if (!OperatingSystem.IsMacOS())
        {
            ResetManagedState();
            return;
        }

        // Copied before the reset so it can still be unregistered and released below.
        var target = _target;
        // Clearing _created first makes DispatchAction, the popover toggle, hover handling and
        // queued timers return early. The incremented epochs invalidate deferred retries that
        // compare captured values.
        _created = false;
        _creationEpoch++;
        _sessionGeneration++;
        if (target != IntPtr.Zero)
        {
            // Unregistered before release, so a callback arriving during teardown resolves to null
            // instead of this half-cleared port.
            UnregisterTarget(target);
        }
        Exception? cleanupFailure = null;
        // Closing also bumps the presentation epoch and resets tints. The captured application is
        // then released without being reactivated.
        TryCleanup(ClosePopover, ref cleanupFailure);
        TryCleanup(ClearPreviousFrontmostApplication, ref cleanupFailure);
        TryCleanup(ClearHoverTrackingAreas, ref cleanupFailure);
        // Buttons lose their target and action before the target object is released at the end, so
        // no button keeps pointing at a freed target.
        TryCleanup(() => ClearButtonAction(_statusButton), ref cleanupFailure);
        TryCleanup(() => ClearButtonAction(_microphoneButton), ref cleanupFailure);
        TryCleanup(() => ClearButtonAction(_chatButton), ref cleanupFailure);
        TryCleanup(() => ClearButtonAction(_restoreButton), ref cleanupFailure);
        // Each status item is removed from the bar, when the bar still answers removeStatusItem:,
        // and then the retain taken in TryCreateStatusItem is dropped.
        foreach (var statusItem in _ownedStatusItems)
        {
            if (_statusBar != IntPtr.Zero && statusItem != IntPtr.Zero
                && RespondsToSelector(_statusBar, "removeStatusItem:"))
            {
                TryCleanup(() => SendIntPtrArgument(
                    _statusBar, "removeStatusItem:", statusItem), ref cleanupFailure);
            }
            if (statusItem != IntPtr.Zero)
            {
                TryCleanup(() => SendVoid(statusItem, "release"), ref cleanupFailure);
            }
        }
        // The popover is detached from its view controller and the controller from its view before
        // each is released. The alloc references taken in TryCreateControlPopover are dropped in
        // that order.
        if (_popover != IntPtr.Zero)
        {
            TryCleanup(() => SendIntPtrArgument(_popover, "setContentViewController:", IntPtr.Zero), ref cleanupFailure);
            TryCleanup(() => SendVoid(_popover, "release"), ref cleanupFailure);
        }
        if (_popoverViewController != IntPtr.Zero)
        {
            TryCleanup(() => SendIntPtrArgument(_popoverViewController, "setView:", IntPtr.Zero), ref cleanupFailure);
            TryCleanup(() => SendVoid(_popoverViewController, "release"), ref cleanupFailure);
        }
        if (_popoverContentView != IntPtr.Zero)
        {
            TryCleanup(() => SendVoid(_popoverContentView, "release"), ref cleanupFailure);
        }
        // The target goes last because buttons and tracking areas referred to it until the steps
        // above cleared them.
        if (target != IntPtr.Zero)
        {
            TryCleanup(() => SendVoid(target, "release"), ref cleanupFailure);
        }
        // Zeroes every native pointer and flag but leaves _sessionGeneration and _creationEpoch at
        // their incremented values.
        ResetManagedState();
        if (cleanupFailure is not null)
        {
            Report("mac_menu_bar_native_destroy", cleanupFailure);
        }
    }

    /// <summary>
    /// Asks the status bar for a square item, retains it and wires its button to the target with
    /// the given action. It returns false at the first missing selector or failed step, leaving the
    /// outputs for Destroy to clean up.
    /// </summary>
    private bool TryCreateStatusItem(
        string actionSelector,
        bool useDaldalixLogo,
        bool isMicrophoneListening,
        string? symbolName,
        string accessibilityLabel,
        out IntPtr statusItem,
        out IntPtr button)
    {
        statusItem = SendIntPtrDouble(_statusBar, "statusItemWithLength:", SquareStatusItemLength);
        button = IntPtr.Zero;
        if (statusItem == IntPtr.Zero)
        {
            return false;
        }
        // Retained and recorded immediately, so Destroy releases it even if a later check in this
        // method fails.
        SendVoid(statusItem, "retain");
        _ownedStatusItems.Add(statusItem);
        // These selectors are needed both for setup here and for the property readbacks in
        // ValidateStatusItem.
        if (!HasRequiredSelectors(
                statusItem,
                "setLength:", "length", "setAutosaveName:", "setBehavior:", "setVisible:",
                "isVisible", "setMenu:", "menu", "button", "statusBar"))
        {
            return false;
        }

        var autosaveName = CreateNSString("daldalix-desktop.character-control.popover");
        if (autosaveName == IntPtr.Zero)
        {
            return false;
        }
        // The length is set again after creation, and validation later reads it back as -2 within
        // the tolerance.
        SendDoubleArgument(statusItem, "setLength:", SquareStatusItemLength);
        SendIntPtrArgument(statusItem, "setAutosaveName:", autosaveName);
        // Zero behavior flags and no menu. A click then goes straight to the button action, and
        // ValidateStatusItem requires the menu to read back as nil.
        SendUIntPtrArgument(statusItem, "setBehavior:", UIntPtr.Zero);
        SendIntPtrArgument(statusItem, "setMenu:", IntPtr.Zero);
        SendBoolArgument(statusItem, "setVisible:", true);

        // The button selectors cover every setter used here and every getter that ValidateButton
        // reads back.
        button = SendIntPtr(statusItem, "button");
        if (button == IntPtr.Zero || !HasRequiredSelectors(
                button,
                "setImagePosition:", "setImageScaling:", "setEnabled:", "isEnabled", "setTarget:", "target",
                "setAction:", "action", "setImage:", "image", "setToolTip:", "toolTip",
                "setAccessibilityLabel:", "accessibilityLabel", "setAccessibilityIdentifier:", "accessibilityIdentifier"))
        {
            return false;
        }
        SendUIntPtrArgument(button, "setImagePosition:", new UIntPtr(ImageOnly));
        SendUIntPtrArgument(button, "setImageScaling:", new UIntPtr(ImageScaleProportionallyDown));
        SendBoolArgument(button, "setEnabled:", true);
        SendIntPtrArgument(button, "setTarget:", _target);
        // The selector must be one of those added to the target class in GetTargetClass, or AppKit
        // would send the target a message it cannot handle.
        SendIntPtrArgument(button, "setAction:", sel_registerName(actionSelector));
        // Both layouts use the same accessibility identifier for the status button. ValidateButton
        // only requires that one is set.
        var identifier = CreateNSString("Daldalix.CharacterControl.Popover");
        if (identifier == IntPtr.Zero)
        {
            return false;
        }
        SendIntPtrArgument(button, "setAccessibilityIdentifier:", identifier);

        // The full layout gets the logo. The compact layout needs a symbol name and otherwise
        // fails.
        return useDaldalixLogo
            ? SetDaldalixLogoAndDescription(button, isMicrophoneListening, accessibilityLabel)
            : symbolName is not null && SetButtonImageAndDescription(button, symbolName, accessibilityLabel);
    }

    /// <summary>
    /// Builds the popover, its view controller and a 136×54 content view, then adds the three
    /// action buttons. The three objects come from alloc and init and stay in fields even on
    /// failure, so Destroy releases them.
    /// </summary>
    private bool TryCreateControlPopover(MacMenuBarControlSurfaceSnapshot snapshot)
    {
        var popoverClass = objc_getClass("NSPopover");
        var viewControllerClass = objc_getClass("NSViewController");
        var viewClass = objc_getClass("NSView");
        if (!RespondsToSelector(popoverClass, "alloc")
            || !RespondsToSelector(viewControllerClass, "alloc")
            || !RespondsToSelector(viewClass, "alloc"))
        {
            return false;
        }
        _popover = SendIntPtr(SendIntPtr(popoverClass, "alloc"), "init");
        _popoverViewController = SendIntPtr(SendIntPtr(viewControllerClass, "alloc"), "init");
        // A zero class or zero alloc result passes through the Send* wrappers as zero, which the
        // combined check below rejects.
        _popoverContentView = SendIntPtrRect(
            SendIntPtr(viewClass, "alloc"),
            "initWithFrame:",
            new NativeRect(0, 0, PopoverContentWidth, PopoverContentHeight));

        if (_popover == IntPtr.Zero || _popoverViewController == IntPtr.Zero
            || _popoverContentView == IntPtr.Zero
            || !HasRequiredSelectors(
                _popover,
                "setBehavior:", "behavior", "setAnimates:", "setContentViewController:",
                "contentViewController", "setContentSize:", "isShown",
                "showRelativeToRect:ofView:preferredEdge:", "close")
            || !HasRequiredSelectors(_popoverViewController, "setView:", "view")
            || !HasRequiredSelectors(
                _popoverContentView, "addSubview:"))
        {
            return false;
        }
        // Transient behavior is set explicitly, and ValidateControlPopover reads it back.
        SendUIntPtrArgument(_popover, "setBehavior:", new UIntPtr(TransientPopoverBehavior));
        SendBoolArgument(_popover, "setAnimates:", true);
        // The content view becomes the controller's view, and the popover presents that
        // controller. Destroy undoes both links in reverse before releasing.
        SendIntPtrArgument(_popoverViewController, "setView:", _popoverContentView);
        SendIntPtrArgument(_popover, "setContentViewController:", _popoverViewController);
        SendSizeArgument(_popover, "setContentSize:", new NativeSize(PopoverContentWidth, PopoverContentHeight));
        // Buttons are laid out at indices 0, 1 and 2. The && chain stops at the first button that
        // fails, and earlier buttons stay in the content view until Destroy.
        return TryCreatePopoverButton(0, "daldalixToggleMicrophone:",
                snapshot.IsMicrophoneActive ? "mic.fill" : "mic",
                snapshot.MicrophoneAccessibilityLabel, out _microphoneButton)
            && TryCreatePopoverButton(1, "daldalixToggleChat:",
                snapshot.IsChatActive ? "bubble.left.fill" : "bubble.left",
                "チャットを開閉", out _chatButton)
            && TryCreatePopoverButton(2, "daldalixRestoreDock:",
                "arrow.up.and.down.and.arrow.left.and.right",
                "操作Dockを表示", out _restoreButton);
    }

    /// <summary>
    /// Creates one borderless symbol button at a slot in the content view, wired to the target. It
    /// adds hover tracking and sets its labels, and returns false at the first missing piece.
    /// </summary>
    private bool TryCreatePopoverButton(
        int index, string actionSelector, string symbolName, string accessibilityLabel,
        out IntPtr button)
    {
        button = IntPtr.Zero;
        // Symbol images come from a class factory, so this method does not release them.
        var symbol = CreateSymbolImage(symbolName, accessibilityLabel);
        var buttonClass = objc_getClass("NSButton");
        if (symbol == IntPtr.Zero || !RespondsToSelector(buttonClass, "buttonWithImage:target:action:"))
        {
            return false;
        }
        // Factory-created, so Destroy does not release it. The content view holds it once
        // addSubview: runs below.
        button = SendIntPtr3IntPtr(buttonClass, "buttonWithImage:target:action:",
            symbol, _target, sel_registerName(actionSelector));
        // Only the restore-dock button gets the smaller point size, matched by its action
        // selector.
        var symbolConfiguration = CreatePopoverSymbolConfiguration(
            actionSelector == "daldalixRestoreDock:"
                ? PopoverWideSymbolPointSize
                : PopoverSymbolPointSize);
        if (button == IntPtr.Zero || symbolConfiguration == IntPtr.Zero
            || !HasRequiredSelectors(
                button,
                "setFrame:", "setBordered:", "isBordered", "setControlSize:",
                "setSymbolConfiguration:", "symbolConfiguration", "setContentTintColor:",
                "contentTintColor", "addTrackingArea:", "removeTrackingArea:", "trackingAreas",
                "setImagePosition:", "setImageScaling:", "setEnabled:", "isEnabled", "setTarget:", "target",
                "setAction:", "action", "setImage:", "image", "setToolTip:", "toolTip",
                "setAccessibilityLabel:", "accessibilityLabel", "setAccessibilityIdentifier:", "accessibilityIdentifier", "superview"))
        {
            return false;
        }
        // Example: index 0 gives x = 9, index 1 gives 9 + 41 = 50, and index 2 gives 91. The last
        // button ends at 127, leaving the 9-point inset to the 136 width. y = 9 leaves 9 points
        // above a 36-point button in the 54 height.
        var x = PopoverButtonInset + index
            * (PopoverButtonWidth + PopoverButtonSpacing);
        SendRectArgument(button, "setFrame:", new NativeRect(
            x, PopoverButtonInset, PopoverButtonWidth, PopoverButtonHeight));
        SendBoolArgument(button, "setBordered:", false);
        SendUIntPtrArgument(button, "setControlSize:", new UIntPtr(RegularControlSize));
        SendIntPtrArgument(button, "setSymbolConfiguration:", symbolConfiguration);
        SendUIntPtrArgument(button, "setImagePosition:", new UIntPtr(ImageOnly));
        SendUIntPtrArgument(button, "setImageScaling:", new UIntPtr(ImageScaleProportionallyDown));
        SendBoolArgument(button, "setEnabled:", true);
        // Buttons start with the unhovered tint, and creation fails if no tint color reads back.
        if (!SetPopoverButtonHoverTint(button, false))
        {
            return false;
        }
        // An unknown selector throws ArgumentOutOfRangeException. The catch in TryCreate reports
        // it and fails creation.
        var identifier = CreateNSString(GetAccessibilityIdentifier(actionSelector));
        if (identifier == IntPtr.Zero)
        {
            return false;
        }
        SendIntPtrArgument(button, "setAccessibilityIdentifier:", identifier);
        // Added to the content view before the final steps, so the superview readback in
        // ValidatePopoverButton can match.
        SendIntPtrArgument(_popoverContentView, "addSubview:", button);
        return TryAddHoverTracking(button)
            && SetButtonImageAndDescription(button, symbolName, accessibilityLabel);
    }

    /// <summary>
    /// Attaches an enter/exit tracking area, owned by the target, to a popover button and records
    /// which button it belongs to. The target's mouseEntered: and mouseExited: callbacks can then
    /// tint that button.
    /// </summary>
    private bool TryAddHoverTracking(IntPtr button)
    {
        var trackingAreaClass = objc_getClass("NSTrackingArea");
        if (button == IntPtr.Zero || !RespondsToSelector(trackingAreaClass, "alloc"))
        {
            return false;
        }
        var allocated = SendIntPtr(trackingAreaClass, "alloc");
        if (!RespondsToSelector(allocated, "initWithRect:options:owner:userInfo:"))
        {
            // If init is missing, the allocated object is released here because it will never be
            // handed to the button.
            SendVoid(allocated, "release");
            return false;
        }
        // The zero rect is harmless because the visible-rect option makes AppKit track the
        // button's visible bounds. The owner is the target, which implements mouseEntered: and
        // mouseExited:.
        var trackingArea = SendIntPtrRectUIntPtr2IntPtr(
            allocated, "initWithRect:options:owner:userInfo:", new NativeRect(0, 0, 0, 0),
            new UIntPtr(HoverTrackingOptions), _target, IntPtr.Zero);
        if (trackingArea == IntPtr.Zero)
        {
            return false;
        }
        SendIntPtrArgument(button, "addTrackingArea:", trackingArea);
        // Recorded before the alloc reference is dropped, so hover events and Destroy can find the
        // button.
        _hoverButtonsByTrackingArea[trackingArea] = button;
        // The button holds the tracking area after addTrackingArea:, so the reference from alloc
        // is released here.
        SendVoid(trackingArea, "release");
        return true;
    }

    /// <summary>
    /// Applies the accent color when hovered and the secondary label color otherwise. It returns
    /// true only if a tint color reads back, and a zero button or missing color class yields false.
    /// </summary>
    private static bool SetPopoverButtonHoverTint(IntPtr button, bool hovered)
    {
        var colorClass = objc_getClass("NSColor");
        var selector = hovered ? "controlAccentColor" : "secondaryLabelColor";
        var color = RespondsToSelector(colorClass, selector) ? SendIntPtr(colorClass, selector) : IntPtr.Zero;
        if (button == IntPtr.Zero || color == IntPtr.Zero)
        {
            return false;
        }
        SendIntPtrArgument(button, "setContentTintColor:", color);
        return SendIntPtr(button, "contentTintColor") != IntPtr.Zero;
    }

    /// <summary>
    /// Puts one string in three places: the symbol's accessibility description, the tooltip and the
    /// accessibility label. It returns false for a zero button or when the symbol or string cannot
    /// be created.
    /// </summary>
    private bool SetButtonImageAndDescription(IntPtr button, string symbolName, string accessibilityLabel)
    {
        if (button == IntPtr.Zero)
        {
            return false;
        }
        var image = CreateSymbolImage(symbolName, accessibilityLabel);
        if (image == IntPtr.Zero)
        {
            return false;
        }
        var description = CreateNSString(accessibilityLabel);
        if (description == IntPtr.Zero)
        {
            return false;
        }
        SendIntPtrArgument(button, "setImage:", image);
        SendIntPtrArgument(button, "setToolTip:", description);
        SendIntPtrArgument(button, "setAccessibilityLabel:", description);
        return true;
    }

    /// <summary>
    /// Sets the status logo only when needed and always refreshes the text. For example, the first
    /// call has a null cache, so it loads an image. A later call with the same listening state and
    /// an image already present only rewrites the tooltip and label.
    /// </summary>
    private bool SetDaldalixLogoAndDescription(IntPtr button, bool isMicrophoneListening, string accessibilityLabel)
    {
        if (button == IntPtr.Zero)
        {
            return false;
        }
        var needsLogoImage = _statusLogoIsMicrophoneListening != isMicrophoneListening
            || SendIntPtr(button, "image") == IntPtr.Zero;
        // No image is created when it is not needed, so the finally block below has nothing to
        // release in that case.
        var image = needsLogoImage ? CreateDaldalixStatusBarImage(isMicrophoneListening) : IntPtr.Zero;
        if (needsLogoImage && image == IntPtr.Zero)
        {
            return false;
        }
        try
        {
            var description = CreateNSString(accessibilityLabel);
            if (description == IntPtr.Zero)
            {
                return false;
            }
            if (needsLogoImage)
            {
                SendIntPtrArgument(button, "setImage:", image);
                // The cache is updated only after the image is actually set. A failed string
                // creation above leaves the old cached state in place.
                _statusLogoIsMicrophoneListening = isMicrophoneListening;
            }
            SendIntPtrArgument(button, "setToolTip:", description);
            SendIntPtrArgument(button, "setAccessibilityLabel:", description);
            return true;
        }
        finally
        {
            // The logo image came from alloc and init and belongs to this method. The button keeps
            // its own reference after setImage:.
            if (image != IntPtr.Zero)
            {
                SendVoid(image, "release");
            }
        }
    }

    /// <summary>
    /// Picks the microphone-on or microphone-off description constant from the listening state.
    /// </summary>
    private static string GetFullStatusItemDescription(bool isMicrophoneListening)
        => isMicrophoneListening
            ? FullStatusItemMicrophoneOnDescription
            : FullStatusItemMicrophoneOffDescription;

    [SuppressMessage(
        "Reliability",
        "CA1416",
        Justification = "This native initializer is created only after the menu-bar surface has confirmed the macOS target.")]
    private static IntPtr CreateDaldalixStatusBarImage(bool isMicrophoneListening)
    {
        // AssetLoader throws for a missing asset. TryCreate and TryUpdate catch and report that.
        using var asset = AssetLoader.Open(new Uri(isMicrophoneListening
            ? StatusBarMicrophoneOnLogoAssetUri
            : StatusBarLogoAssetUri));
        using var memory = new MemoryStream();
        asset.CopyTo(memory);
        var bytes = memory.ToArray();
        if (bytes.Length == 0)
        {
            return IntPtr.Zero;
        }
        // The bytes are copied into unmanaged memory for dataWithBytes:length:. That call copies
        // them into the NSData, so the buffer is freed in finally however this method exits.
        var data = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, data, bytes.Length);
            var dataClass = objc_getClass("NSData");
            if (!RespondsToSelector(dataClass, "dataWithBytes:length:"))
            {
                return IntPtr.Zero;
            }
            var nsData = SendIntPtrIntPtrUIntPtr(dataClass, "dataWithBytes:length:", data, (nuint)bytes.Length);
            var imageClass = objc_getClass("NSImage");
            if (nsData == IntPtr.Zero || !RespondsToSelector(imageClass, "alloc"))
            {
                return IntPtr.Zero;
            }
            var image = SendIntPtrWithIntPtrArgument(SendIntPtr(imageClass, "alloc"), "initWithData:", nsData);
            // An image that failed to decode or lacks these setters is released here, so nothing
            // owned leaks on the zero return.
            if (image == IntPtr.Zero || !HasRequiredSelectors(image, "setSize:", "setTemplate:"))
            {
                if (image != IntPtr.Zero)
                {
                    SendVoid(image, "release");
                }
                return IntPtr.Zero;
            }
            // The 18×18 point size is set explicitly. The asset's pixel dimensions do not decide
            // the menu-bar size.
            SendSizeArgument(image, "setSize:", new NativeSize(StatusBarLogoSize, StatusBarLogoSize));
            // Marked as a template so AppKit draws it for the menu-bar appearance. ValidateButton
            // requires isTemplate to read back true.
            SendBoolArgument(image, "setTemplate:", true);
            return image;
        }
        finally
        {
            Marshal.FreeHGlobal(data);
        }
    }

    /// <summary>
    /// Builds a system symbol image with an accessibility description and marks it as a template.
    /// It returns zero when the strings, the selector or the symbol itself are unavailable.
    /// </summary>
    private static IntPtr CreateSymbolImage(string symbolName, string accessibilityLabel)
    {
        var name = CreateNSString(symbolName);
        var description = CreateNSString(accessibilityLabel);
        if (name == IntPtr.Zero || description == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }
        var imageClass = objc_getClass("NSImage");
        if (!RespondsToSelector(imageClass, "imageWithSystemSymbolName:accessibilityDescription:"))
        {
            return IntPtr.Zero;
        }
        var image = SendIntPtr2IntPtr(imageClass, "imageWithSystemSymbolName:accessibilityDescription:", name, description);
        if (image != IntPtr.Zero)
        {
            SendBoolArgument(image, "setTemplate:", true);
        }
        return image;
    }

    /// <summary>
    /// Returns a symbol configuration at the given point size with regular weight, or zero when the
    /// class or selector is missing. That zero makes TryCreatePopoverButton fail.
    /// </summary>
    private static IntPtr CreatePopoverSymbolConfiguration(double pointSize)
    {
        var configurationClass = objc_getClass("NSImageSymbolConfiguration");
        return RespondsToSelector(configurationClass, "configurationWithPointSize:weight:")
            ? SendIntPtr2Double(
                configurationClass,
                "configurationWithPointSize:weight:",
                pointSize,
                RegularFontWeight)
            : IntPtr.Zero;
    }

    /// <summary>
    /// Checks that the item still belongs to the system bar, still owns this button, has no menu
    /// and is visible. It also checks the length: a readback of -2.0 differs from -2 by 0, within
    /// the 0.5 tolerance. Finally the button itself must pass ValidateButton.
    /// </summary>
    private bool ValidateStatusItem(IntPtr statusItem, IntPtr button, string actionSelector)
    {
        return statusItem != IntPtr.Zero && button != IntPtr.Zero
            && SendIntPtr(statusItem, "statusBar") == _statusBar
            && SendIntPtr(statusItem, "button") == button
            && SendIntPtr(statusItem, "menu") == IntPtr.Zero
            && SendBool(statusItem, "isVisible")
            && Math.Abs(SendDouble(statusItem, "length") - SquareStatusItemLength) <= FrameTolerance
            && ValidateButton(button, actionSelector);
    }

    private bool ValidateButton(IntPtr button, string actionSelector)
    {
        // Read before the zero check, but SendIntPtr yields zero for a zero button without
        // messaging, and the first clause then fails.
        var image = SendIntPtr(button, "image");
        return button != IntPtr.Zero
            && SendIntPtr(button, "target") == _target
            && SendIntPtr(button, "action") == sel_registerName(actionSelector)
            && SendBool(button, "isEnabled")
            && image != IntPtr.Zero
            && RespondsToSelector(image, "isTemplate")
            && SendBool(image, "isTemplate")
            && SendIntPtr(button, "toolTip") != IntPtr.Zero
            && SendIntPtr(button, "accessibilityLabel") != IntPtr.Zero
            && SendIntPtr(button, "accessibilityIdentifier") != IntPtr.Zero;
    }

    /// <summary>
    /// The popover must not be marked failed, its controller and view links must still hold, the
    /// behavior must read back as transient, and each button must match its own action.
    /// </summary>
    private bool ValidateControlPopover()
    {
        return !_popoverWindowConfigurationFailed
            && _popover != IntPtr.Zero && _popoverViewController != IntPtr.Zero && _popoverContentView != IntPtr.Zero
            && SendIntPtr(_popover, "contentViewController") == _popoverViewController
            && SendIntPtr(_popoverViewController, "view") == _popoverContentView
            && SendUIntPtr(_popover, "behavior") == new UIntPtr(TransientPopoverBehavior)
            && ValidatePopoverButton(_microphoneButton, "daldalixToggleMicrophone:")
            && ValidatePopoverButton(_chatButton, "daldalixToggleChat:")
            && ValidatePopoverButton(_restoreButton, "daldalixRestoreDock:");
    }

    /// <summary>
    /// A button passes only when it is still in the content view, borderless, tinted, tracked and
    /// known to the hover map. ContainsValue scans at most three entries here.
    /// </summary>
    private bool ValidatePopoverButton(IntPtr button, string actionSelector)
    {
        return SendIntPtr(button, "superview") == _popoverContentView
            && !SendBool(button, "isBordered")
            && SendIntPtr(button, "contentTintColor") != IntPtr.Zero
            && SendIntPtr(button, "trackingAreas") != IntPtr.Zero
            && _hoverButtonsByTrackingArea.ContainsValue(button)
            && SendIntPtr(button, "symbolConfiguration") != IntPtr.Zero
            && ValidateButton(button, actionSelector);
    }

    /// <summary>
    /// Detaches every recorded tracking area from its button, then forgets them all. Areas whose
    /// button no longer answers removeTrackingArea: are just dropped from the map.
    /// </summary>
    private void ClearHoverTrackingAreas()
    {
        foreach (var trackingArea in _hoverButtonsByTrackingArea)
        {
            var button = trackingArea.Value;
            if (trackingArea.Key != IntPtr.Zero && RespondsToSelector(button, "removeTrackingArea:"))
            {
                SendIntPtrArgument(button, "removeTrackingArea:", trackingArea.Key);
            }
        }
        _hoverButtonsByTrackingArea.Clear();
    }

    /// <summary>
    /// Maps each popover action selector to the accessibility identifier stored on its button.
    /// </summary>
    private static string GetAccessibilityIdentifier(string actionSelector) => actionSelector switch
    {
        "daldalixToggleMicrophone:" => "Daldalix.CharacterControl.Microphone",
        "daldalixToggleChat:" => "Daldalix.CharacterControl.Chat",
        "daldalixRestoreDock:" => "Daldalix.CharacterControl.RestoreDock",
        _ => throw new ArgumentOutOfRangeException(nameof(actionSelector), actionSelector, null)
    };

    /// <summary>
    /// Clears the action before the target, and does nothing for a zero button.
    /// </summary>
    private void ClearButtonAction(IntPtr button)
    {
        if (button == IntPtr.Zero)
        {
            return;
        }
        SendIntPtrArgument(button, "setAction:", IntPtr.Zero);
        SendIntPtrArgument(button, "setTarget:", IntPtr.Zero);
    }

    /// <summary>
    /// Destroys whatever was built and returns false, so every failure in TryCreate can be written
    /// as a single return.
    /// </summary>
    private bool FailCreate()
    {
        Destroy();
        return false;
    }

    /// <summary>
    /// Returns false so each readback failure in Validate can be expressed as a return value.
    /// </summary>
    private static bool ValidationFailed(string reason)
    {
        return false;
    }

    /// <summary>
    /// Forgets every native pointer without sending anything to AppKit. Callers release objects
    /// first. _sessionGeneration and _creationEpoch are left alone so stale deferred work keeps
    /// failing its comparison.
    /// </summary>
    private void ResetManagedState()
    {
        _statusBar = IntPtr.Zero;
        _target = IntPtr.Zero;
        _statusItem = IntPtr.Zero;
        _statusButton = IntPtr.Zero;
        _popover = IntPtr.Zero;
        _popoverViewController = IntPtr.Zero;
        _popoverContentView = IntPtr.Zero;
        _microphoneButton = IntPtr.Zero;
        _chatButton = IntPtr.Zero;
        _restoreButton = IntPtr.Zero;
        _ownedStatusItems.Clear();
        _hoverButtonsByTrackingArea.Clear();
        _thickness = 0;
        _layout = MacMenuBarControlSurfaceLayout.Unavailable;
        _initialValidationPending = false;
        _initialValidationAttempt = 0;
        _revalidationQueued = false;
        _popoverWindowConfigurationFailed = false;
        _popoverPresentationEpoch = 0;
        _previousFrontmostApplication = IntPtr.Zero;
        _statusLogoIsMicrophoneListening = null;
    }

    /// <summary>
    /// Raises ActionRequested with the current session generation, and only while the surface
    /// exists.
    /// </summary>
    private void DispatchAction(MacMenuBarControlSurfaceAction action)
    {
        if (!_created)
        {
            return;
        }
        try
        {
            // Handler exceptions are caught and reported because this runs inside a native AppKit
            // callback.
            ActionRequested?.Invoke(new MacMenuBarControlSurfaceActionRequest(_sessionGeneration, action));
        }
        catch (Exception exception)
        {
            Report("mac_menu_bar_native_action_callback", exception);
        }
    }

    /// <summary>
    /// Opens or closes the full-layout popover from the status button's action. Opening captures
    /// the frontmost application, shows the popover under the status button and configures its
    /// window for all Spaces. If that configuration fails, one retry is queued.
    /// </summary>
    private void ToggleControlPopover()
    {
        if (!_created || _layout != MacMenuBarControlSurfaceLayout.Full || _popoverWindowConfigurationFailed
            || _popover == IntPtr.Zero || _statusButton == IntPtr.Zero)
        {
            return;
        }
        try
        {
            // A second click closes the popover and drops the captured application without
            // reactivating it.
            if (SendBool(_popover, "isShown"))
            {
                ClosePopover();
                ClearPreviousFrontmostApplication();
            }
            else
            {
                // The status button's bounds are the positioning rect for the popover.
                var bounds = SendRect(_statusButton, "bounds");
                // A tint reset failure is reported but does not stop the popover from opening.
                if (!ResetPopoverButtonHoverTints())
                {
                    Report(
                        "mac_menu_bar_native_hover_tint_reset",
                        new InvalidOperationException(
                            "The popover button tints could not be reset before display."));
                }
                // Captured before showing, so the application that was in front at the click is
                // the one restored after an action.
                CapturePreviousFrontmostApplication();
                // This presentation's epoch. The queued retry compares it, and ClosePopover
                // increments it again.
                var presentationEpoch = ++_popoverPresentationEpoch;
                SendShowPopover(_popover, "showRelativeToRect:ofView:preferredEdge:", bounds, _statusButton, new UIntPtr(MinimumYEdge));
                // If the popover window cannot be configured for all Spaces right
                // away, queue one more attempt on the UI dispatcher.
                if (!TryConfigurePopoverWindowForAllSpacesSafely(
                        "mac_menu_bar_native_popover_space_behavior_initial"))
                {
                    QueuePopoverWindowConfigurationRetry(presentationEpoch);
                }
            }
        }
        catch (Exception exception)
        {
            Report("mac_menu_bar_native_popover_toggle", exception);
        }
    }

    /// <summary>
    /// Wraps the window configuration so a native exception is reported under the given source and
    /// counts as a failed attempt.
    /// </summary>
    private bool TryConfigurePopoverWindowForAllSpacesSafely(string operation)
    {
        try
        {
            return TryConfigurePopoverWindowForAllSpaces();
        }
        catch (Exception exception)
        {
            Report(operation, exception);
            return false;
        }
    }

    /// <summary>
    /// Captures the current generation and epoch and posts one retry at background priority. If
    /// posting throws, the failure path runs at once.
    /// </summary>
    private void QueuePopoverWindowConfigurationRetry(long presentationEpoch)
    {
        var sessionGeneration = _sessionGeneration;
        var creationEpoch = _creationEpoch;
        try
        {
            Dispatcher.UIThread.Post(
                () => RetryPopoverWindowConfiguration(
                    sessionGeneration, creationEpoch, presentationEpoch),
                DispatcherPriority.Background);
        }
        catch (Exception exception)
        {
            Report("mac_menu_bar_native_popover_space_behavior_dispatch", exception);
            FailPopoverWindowConfiguration(sessionGeneration, creationEpoch, presentationEpoch);
        }
    }

    /// <summary>
    /// Runs the single deferred configuration attempt. It returns early when the surface, session,
    /// creation or presentation no longer matches what was captured at posting time.
    /// </summary>
    private void RetryPopoverWindowConfiguration(
        long sessionGeneration, long creationEpoch, long presentationEpoch)
    {
        if (!_created || _layout != MacMenuBarControlSurfaceLayout.Full
            || sessionGeneration != _sessionGeneration || creationEpoch != _creationEpoch
            || presentationEpoch != _popoverPresentationEpoch || _popover == IntPtr.Zero)
        {
            return;
        }
        try
        {
            // ClosePopover bumps the epoch, so a popover that is hidden here went away by some
            // route other than ClosePopover. That is treated as a failed configuration.
            if (!SendBool(_popover, "isShown"))
            {
                FailPopoverWindowConfiguration(
                    sessionGeneration, creationEpoch, presentationEpoch);
                return;
            }
        }
        catch (Exception exception)
        {
            Report("mac_menu_bar_native_popover_space_behavior_readback", exception);
            FailPopoverWindowConfiguration(sessionGeneration, creationEpoch, presentationEpoch);
            return;
        }
        // Window visibility may occur after the action callback that requested
        // presentation. A bounded retry removes that timing gap.
        if (TryConfigurePopoverWindowForAllSpacesSafely(
                "mac_menu_bar_native_popover_space_behavior_retry"))
        {
            return;
        }
        FailPopoverWindowConfiguration(
            sessionGeneration, creationEpoch, presentationEpoch);
    }

    /// <summary>
    /// Marks the popover window configuration as failed for this presentation, closes the popover
    /// and restores the earlier application. It reports the failure and raises
    /// RevalidationRequested. Stale calls return without changing anything.
    /// </summary>
    private void FailPopoverWindowConfiguration(
        long sessionGeneration, long creationEpoch, long presentationEpoch)
    {
        if (!_created || _layout != MacMenuBarControlSurfaceLayout.Full
            || sessionGeneration != _sessionGeneration || creationEpoch != _creationEpoch
            || presentationEpoch != _popoverPresentationEpoch)
        {
            return;
        }
        // After this flag is set, ToggleControlPopover does nothing and ValidateControlPopover
        // fails until the surface is destroyed and recreated.
        _popoverWindowConfigurationFailed = true;
        Exception? cleanupFailure = null;
        TryCleanup(ClosePopover, ref cleanupFailure);
        // The captured application is reactivated here, not merely released, because the popover
        // was closed without any action being taken.
        TryCleanup(RestorePreviousFrontmostApplication, ref cleanupFailure);
        if (cleanupFailure is not null)
        {
            Report("mac_menu_bar_native_popover_space_behavior_cleanup", cleanupFailure);
        }
        Report(
            "mac_menu_bar_native_popover_space_behavior",
            new InvalidOperationException(
                "The popover window could not be configured for fullscreen Spaces."));
        try
        {
            // Uses the generation captured with the retry. The owner's next Validate call then
            // sees the failed popover.
            RevalidationRequested?.Invoke(sessionGeneration);
        }
        catch (Exception exception)
        {
            Report("mac_menu_bar_native_revalidation_callback", exception);
        }
    }

    /// <summary>
    /// Handles a popover button click or the compact status button's click. It closes the popover,
    /// raises the action, then reactivates the application captured when the popover opened. In the
    /// compact layout there is no popover and nothing captured, so only the action is raised.
    /// </summary>
    private void DispatchPopoverAction(MacMenuBarControlSurfaceAction action)
    {
        try
        {
            ClosePopover();
        }
        catch (Exception exception)
        {
            Report("mac_menu_bar_native_popover_close", exception);
        }
        // The action is raised before the earlier application is reactivated.
        DispatchAction(action);
        RestorePreviousFrontmostApplication();
    }

    /// <summary>
    /// Makes the popover's window join every Space, appear beside fullscreen windows and act as a
    /// non-activating panel. It returns true only when a readback confirms the collection behavior
    /// and style mask. A window that is not available yet yields false.
    /// </summary>
    private bool TryConfigurePopoverWindowForAllSpaces()
    {
        var window = SendIntPtr(_popoverContentView, "window");
        if (window == IntPtr.Zero || !HasRequiredSelectors(
                window,
                "collectionBehavior", "setCollectionBehavior:", "styleMask", "setStyleMask:",
                "setBecomesKeyOnlyIfNeeded:", "setHidesOnDeactivate:", "orderFrontRegardless"))
        {
            return false;
        }
        // Example: a behavior of 0x82 becomes (0x82 & ~0x282) | 0x101 = 0x101 and is written back.
        // A window already at 0x101 is left untouched.
        var collectionBehavior = SendUIntPtr(window, "collectionBehavior").ToUInt64();
        var updatedBehavior = (collectionBehavior & ~PopoverSpaceConflictingMask)
            | PopoverSpaceBehaviorMask;
        if (updatedBehavior != collectionBehavior)
        {
            // Preserve unrelated bits, but clear the conflicting choices so the
            // popover joins every Space and may appear beside fullscreen windows.
            SendUIntPtrArgument(window, "setCollectionBehavior:", new UIntPtr(updatedBehavior));
        }
        var styleMask = SendUIntPtr(window, "styleMask").ToUInt64();
        // For example, a style mask of 0x1 becomes 0x81. The setter is skipped when the bit is
        // already present.
        var updatedStyleMask = styleMask | NonactivatingPanelStyleMask;
        if (updatedStyleMask != styleMask)
        {
            SendUIntPtrArgument(window, "setStyleMask:", new UIntPtr(updatedStyleMask));
        }
        // The window becomes key only when needed, stays visible when the app deactivates, and is
        // brought to the front without activating the app.
        SendBoolArgument(window, "setBecomesKeyOnlyIfNeeded:", true);
        SendBoolArgument(window, "setHidesOnDeactivate:", false);
        SendVoid(window, "orderFrontRegardless");
        // Read the completed policy back instead of inferring success from the
        // selector sends above.
        var configuredBehavior = SendUIntPtr(window, "collectionBehavior").ToUInt64();
        // For example, a readback of 0x001 is missing FullScreenAuxiliary, so this is false and
        // the retry or failure path follows.
        var hasRequiredBehavior = (configuredBehavior & PopoverSpaceBehaviorMask)
            == PopoverSpaceBehaviorMask
            && (configuredBehavior & PopoverSpaceConflictingMask) == 0;
        return hasRequiredBehavior
            && (SendUIntPtr(window, "styleMask").ToUInt64()
                & NonactivatingPanelStyleMask) != 0;
    }

    /// <summary>
    /// Records the frontmost application, retained, unless it is this process or cannot be queried.
    /// Any earlier capture is released first.
    /// </summary>
    private void CapturePreviousFrontmostApplication()
    {
        ClearPreviousFrontmostApplication();
        var workspaceClass = objc_getClass("NSWorkspace");
        var runningApplicationClass = objc_getClass("NSRunningApplication");
        if (!RespondsToSelector(workspaceClass, "sharedWorkspace")
            || !RespondsToSelector(runningApplicationClass, "currentApplication"))
        {
            return;
        }

        var workspace = SendIntPtr(workspaceClass, "sharedWorkspace");
        if (!RespondsToSelector(workspace, "frontmostApplication"))
        {
            return;
        }

        var frontmost = SendIntPtr(workspace, "frontmostApplication");
        var current = SendIntPtr(runningApplicationClass, "currentApplication");
        // Nothing is recorded when this app is already in front, because there is nothing to hand
        // activation back to.
        if (frontmost == IntPtr.Zero || frontmost == current)
        {
            return;
        }

        // Retained because the workspace returns a reference the port does not own.
        // ClearPreviousFrontmostApplication or RestorePreviousFrontmostApplication drops it.
        SendVoid(frontmost, "retain");
        _previousFrontmostApplication = frontmost;
    }

    /// <summary>
    /// Hands activation back to the recorded application and always releases it. The field is
    /// cleared first, so a second call or a later Destroy cannot release it twice.
    /// </summary>
    private void RestorePreviousFrontmostApplication()
    {
        var previous = _previousFrontmostApplication;
        _previousFrontmostApplication = IntPtr.Zero;
        if (previous == IntPtr.Zero)
        {
            return;
        }
        try
        {
            var applicationClass = objc_getClass("NSApplication");
            var runningApplicationClass = objc_getClass("NSRunningApplication");
            var sharedApplication = RespondsToSelector(applicationClass, "sharedApplication")
                ? SendIntPtr(applicationClass, "sharedApplication") : IntPtr.Zero;
            var currentApplication = RespondsToSelector(runningApplicationClass, "currentApplication")
                ? SendIntPtr(runningApplicationClass, "currentApplication") : IntPtr.Zero;
            // On macOS 14 and later, when every piece answers, this app yields activation and the
            // recorded application activates from the current one.
            if (OperatingSystem.IsMacOSVersionAtLeast(14) && sharedApplication != IntPtr.Zero
                && currentApplication != IntPtr.Zero
                && RespondsToSelector(sharedApplication, "yieldActivationToApplication:")
                && RespondsToSelector(previous, "activateFromApplication:options:"))
            {
                // Forward the current activation to the previously recorded application.
                SendIntPtrArgument(
                    sharedApplication, "yieldActivationToApplication:", previous);
                SendBoolIntPtrUIntPtr(
                    previous,
                    "activateFromApplication:options:",
                    currentApplication,
                    UIntPtr.Zero);
            }
            else if (RespondsToSelector(previous, "activateWithOptions:"))
            {
                // Otherwise the recorded application is asked to activate itself with the option
                // bits passed here. If neither path is available, it is only released.
                SendBoolUIntPtr(previous, "activateWithOptions:", new UIntPtr(2));
            }
        }
        finally
        {
            SendVoid(previous, "release");
        }
    }

    /// <summary>
    /// Drops the retained application without activating it, and clears the field before releasing.
    /// </summary>
    private void ClearPreviousFrontmostApplication()
    {
        var previousFrontmostApplication = _previousFrontmostApplication;
        _previousFrontmostApplication = IntPtr.Zero;
        if (previousFrontmostApplication != IntPtr.Zero)
        {
            SendVoid(previousFrontmostApplication, "release");
        }
    }

    /// <summary>
    /// Increments the presentation epoch even when nothing is shown, so any pending
    /// window-configuration retry becomes stale. It then closes a visible popover and resets the
    /// hover tints.
    /// </summary>
    private void ClosePopover()
    {
        _popoverPresentationEpoch++;
        if (_popover != IntPtr.Zero && SendBool(_popover, "isShown"))
        {
            SendVoid(_popover, "close");
        }
        _ = ResetPopoverButtonHoverTints();
    }

    /// <summary>
    /// Resets each existing popover button to the unhovered tint. Zero buttons count as success, so
    /// in the compact layout this is always true.
    /// </summary>
    private bool ResetPopoverButtonHoverTints()
    {
        return (_microphoneButton == IntPtr.Zero || SetPopoverButtonHoverTint(_microphoneButton, false))
            && (_chatButton == IntPtr.Zero || SetPopoverButtonHoverTint(_chatButton, false))
            && (_restoreButton == IntPtr.Zero || SetPopoverButtonHoverTint(_restoreButton, false));
    }

    /// <summary>
    /// Starts one background timer that, after 50 ms, either retries the placement readback or
    /// raises RevalidationRequested. It does nothing when the surface is gone or a timer is already
    /// queued.
    /// </summary>
    private void QueueRevalidation()
    {
        if (!_created || _revalidationQueued)
        {
            return;
        }
        _revalidationQueued = true;
        var generation = _sessionGeneration;
        var creationEpoch = _creationEpoch;
        DispatcherTimer.RunOnce(() =>
        {
            // A timer from a destroyed or recreated surface exits here. ResetManagedState has
            // already cleared the flag it set.
            if (!_created || generation != _sessionGeneration || creationEpoch != _creationEpoch)
            {
                return;
            }
            // Cleared before the readback so the retry below can queue the next timer.
            _revalidationQueued = false;
            if (_initialValidationPending)
            {
                // Trace: attempt 1 fails and requeues, and attempt 2 succeeds, ends the pending
                // phase and raises the event. If every readback fails, attempt 4 ends the phase
                // anyway and Validate makes the final judgement.
                _initialValidationAttempt++;
                // A transient AppKit/WindowServer readback can briefly reject a
                // correctly published item. Keep retrying until the readback
                // succeeds or the attempt limit is reached.
                if (!HasReadyPlacementReadback()
                    && _initialValidationAttempt < InitialValidationAttemptLimit)
                {
                    QueueRevalidation();
                    return;
                }
                _initialValidationPending = false;
            }
            try
            {
                // Raised with the generation captured when the timer was queued. Handler
                // exceptions are reported and not passed back to the dispatcher.
                RevalidationRequested?.Invoke(generation);
            }
            catch (Exception exception)
            {
                Report("mac_menu_bar_native_revalidation_callback", exception);
            }
        }, ValidationRetryDelay, DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs the same readbacks as Validate, except the status item count check, but counts an
    /// exception as not ready so the timed retry can try again.
    /// </summary>
    private bool HasReadyPlacementReadback()
    {
        try
        {
            return _statusBar != IntPtr.Zero
                && _target != IntPtr.Zero
                && ValidateStatusItem(
                    _statusItem,
                    _statusButton,
                    _layout == MacMenuBarControlSurfaceLayout.Full
                        ? "daldalixToggleControlPopover:"
                        : "daldalixRestoreDock:")
                && (_layout != MacMenuBarControlSurfaceLayout.Full || ValidateControlPopover());
        }
        catch (Exception exception)
        {
            Report("mac_menu_bar_native_initial_readback", exception);
            return false;
        }
    }

    /// <summary>
    /// True only when the receiver answers every selector. A zero receiver fails on the first name,
    /// and an empty list passes.
    /// </summary>
    private static bool HasRequiredSelectors(IntPtr receiver, params string[] selectors)
    {
        foreach (var selector in selectors)
        {
            if (!RespondsToSelector(receiver, selector))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A zero receiver is rejected without messaging. Class pointers work too, in which case class
    /// methods such as alloc are checked.
    /// </summary>
    private static bool RespondsToSelector(IntPtr receiver, string selector)
        => receiver != IntPtr.Zero
            && objc_msgSend_bool_IntPtr(receiver, sel_registerName("respondsToSelector:"), sel_registerName(selector));

    /// <summary>
    /// Returns the target class, creating and registering it on first use. A zero result means the
    /// runtime could not provide it, and creation fails.
    /// </summary>
    private static IntPtr GetTargetClass()
    {
        // Fast path without the lock. The second check under the lock covers two callers racing to
        // create the class.
        if (_targetClass != IntPtr.Zero)
        {
            return _targetClass;
        }
        lock (TargetClassLock)
        {
            if (_targetClass != IntPtr.Zero)
            {
                return _targetClass;
            }
            // Reused when the runtime already has a class by this name, since a second class
            // cannot be registered under the same name.
            var existing = objc_getClass(TargetClassName);
            if (existing != IntPtr.Zero)
            {
                _targetClass = existing;
                return existing;
            }
            var nsObject = objc_getClass("NSObject");
            if (nsObject == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            var allocatedClass = objc_allocateClassPair(nsObject, TargetClassName, UIntPtr.Zero);
            if (allocatedClass == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            // Every action selector used by the buttons, plus the two hover selectors, must
            // attach. Otherwise the unregistered class is disposed and _targetClass stays zero, so
            // a later call tries again.
            if (!AddCallbackMethod(
                    allocatedClass, "daldalixToggleControlPopover:", ToggleControlPopoverCallback)
                || !AddCallbackMethod(allocatedClass, "daldalixToggleMicrophone:", ToggleMicrophoneCallback)
                || !AddCallbackMethod(allocatedClass, "daldalixToggleChat:", ToggleChatCallback)
                || !AddCallbackMethod(allocatedClass, "daldalixRestoreDock:", RestoreDockCallback)
                || !AddCallbackMethod(allocatedClass, "mouseEntered:", PointerEnteredCallback)
                || !AddCallbackMethod(allocatedClass, "mouseExited:", PointerExitedCallback))
            {
                objc_disposeClassPair(allocatedClass);
                return IntPtr.Zero;
            }
            objc_registerClassPair(allocatedClass);
            _targetClass = allocatedClass;
            return allocatedClass;
        }
    }

    private static bool AddCallbackMethod(IntPtr targetClass, string selector, NativeCallbackDelegate callback)
    {
        // The type encoding "v@:@" means a void return with self, _cmd and one object argument,
        // matching NativeCallbackDelegate.
        return class_addMethod(
                   targetClass,
                   sel_registerName(selector),
                   Marshal.GetFunctionPointerForDelegate(callback),
                   "v@:@")
            != 0;
    }

    private static void RegisterTarget(IntPtr target, MacMenuBarControlSurfaceNativePort owner)
    {
        lock (TargetMapLock)
        {
            // An existing entry for the same pointer is replaced.
            TargetMap[target] = new WeakReference<MacMenuBarControlSurfaceNativePort>(owner);
        }
    }

    private static void UnregisterTarget(IntPtr target)
    {
        lock (TargetMapLock)
        {
            TargetMap.Remove(target);
        }
    }

    /// <summary>
    /// Finds the live port for a native target. An entry that is missing or whose port was
    /// collected is removed, and null is returned, which makes every callback a no-op.
    /// </summary>
    private static MacMenuBarControlSurfaceNativePort? ResolveTarget(IntPtr target)
    {
        lock (TargetMapLock)
        {
            if (TargetMap.TryGetValue(target, out var reference) && reference.TryGetTarget(out var owner))
            {
                return owner;
            }
            TargetMap.Remove(target);
            return null;
        }
    }

    /// <summary>
    /// Popover button callbacks, and the compact status button's restore action, all go through
    /// DispatchPopoverAction.
    /// </summary>
    private static void OnToggleMicrophone(IntPtr self, IntPtr selector, IntPtr sender)
        => ResolveTarget(self)?.DispatchPopoverAction(MacMenuBarControlSurfaceAction.ToggleMicrophone);

    private static void OnToggleChat(IntPtr self, IntPtr selector, IntPtr sender)
        => ResolveTarget(self)?.DispatchPopoverAction(MacMenuBarControlSurfaceAction.ToggleChat);

    private static void OnRestoreDock(IntPtr self, IntPtr selector, IntPtr sender)
        => ResolveTarget(self)?.DispatchPopoverAction(MacMenuBarControlSurfaceAction.RestoreDock);
    /// <summary>
    /// Only the full-layout status button uses this action.
    /// </summary>
    private static void OnToggleControlPopover(IntPtr self, IntPtr selector, IntPtr sender)
        => ResolveTarget(self)?.ToggleControlPopover();

    /// <summary>
    /// For tracking areas the third argument is the NSEvent, which carries the tracking area that
    /// fired.
    /// </summary>
    private static void OnPointerEntered(IntPtr self, IntPtr selector, IntPtr nativeEvent)
        => ResolveTarget(self)?.UpdatePopoverButtonHover(nativeEvent, true);

    private static void OnPointerExited(IntPtr self, IntPtr selector, IntPtr nativeEvent)
        => ResolveTarget(self)?.UpdatePopoverButtonHover(nativeEvent, false);

    /// <summary>
    /// Tints the button whose tracking area produced the event. Events for unknown areas are
    /// ignored, and a failed tint or native exception is reported.
    /// </summary>
    private void UpdatePopoverButtonHover(
        IntPtr nativeEvent,
        bool hovered)
    {
        // A zero event fails the selector check and is ignored, as is any event after Destroy.
        if (!_created || !RespondsToSelector(nativeEvent, "trackingArea"))
        {
            return;
        }
        try
        {
            var trackingArea = SendIntPtr(nativeEvent, "trackingArea");
            if (trackingArea != IntPtr.Zero
                && _hoverButtonsByTrackingArea.TryGetValue(trackingArea, out var button)
                && !SetPopoverButtonHoverTint(button, hovered))
            {
                Report(
                    "mac_menu_bar_native_hover_tint",
                    new InvalidOperationException("The popover button tint could not be updated."));
            }
        }
        catch (Exception exception)
        {
            Report("mac_menu_bar_native_hover_tint", exception);
        }
    }

    /// <summary>
    /// Runs one cleanup step and keeps only the first exception, so later steps still run and one
    /// failure is reported.
    /// </summary>
    private static void TryCleanup(Action cleanup, ref Exception? failure)
    {
        try
        {
            cleanup();
        }
        catch (Exception exception)
        {
            failure ??= exception;
        }
    }

    /// <summary>
    /// Forwards to the optional sink and swallows anything the sink throws.
    /// </summary>
    private void Report(string source, Exception exception)
    {
        try
        {
            _reportException?.Invoke(source, exception);
        }
        catch
        {
            // The native surface must remain recoverable even if an optional sink throws.
        }
    }

    /// <summary>
    /// Marshals the string into UTF-8 and builds an NSString from it. The NSString holds its own
    /// copy, so the unmanaged buffer is freed in finally. The returned string comes from a factory
    /// method and is not released by callers.
    /// </summary>
    private static IntPtr CreateNSString(string value)
    {
        var utf8 = Marshal.StringToCoTaskMemUTF8(value);
        try
        {
            return objc_msgSend_IntPtr_IntPtr(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), utf8);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }

    /// <summary>
    /// Each Send wrapper returns zero, false or a default value for a zero receiver without
    /// touching the runtime. That is what lets chains such as SendIntPtr(SendIntPtr(cls, "alloc"),
    /// "init") fall through to a single zero check.
    /// </summary>
    private static IntPtr SendIntPtr(IntPtr receiver, string selector)
        => receiver == IntPtr.Zero ? IntPtr.Zero : objc_msgSend_IntPtr(receiver, sel_registerName(selector));

    private static IntPtr SendIntPtrDouble(IntPtr receiver, string selector, double value)
        => receiver == IntPtr.Zero ? IntPtr.Zero : objc_msgSend_IntPtr_Double(receiver, sel_registerName(selector), value);

    private static IntPtr SendIntPtr2Double(IntPtr receiver, string selector, double first, double second)
        => receiver == IntPtr.Zero
            ? IntPtr.Zero
            : objc_msgSend_IntPtr_2Double(receiver, sel_registerName(selector), first, second);

    private static IntPtr SendIntPtr2IntPtr(IntPtr receiver, string selector, IntPtr first, IntPtr second)
        => receiver == IntPtr.Zero ? IntPtr.Zero : objc_msgSend_IntPtr_2IntPtr(receiver, sel_registerName(selector), first, second);

    private static IntPtr SendIntPtrWithIntPtrArgument(IntPtr receiver, string selector, IntPtr value)
        => receiver == IntPtr.Zero ? IntPtr.Zero : objc_msgSend_IntPtr_IntPtr(receiver, sel_registerName(selector), value);

    private static IntPtr SendIntPtrIntPtrUIntPtr(IntPtr receiver, string selector, IntPtr first, nuint second)
        => receiver == IntPtr.Zero ? IntPtr.Zero : objc_msgSend_IntPtr_IntPtr_UIntPtr(receiver, sel_registerName(selector), first, second);

    private static IntPtr SendIntPtr3IntPtr(IntPtr receiver, string selector, IntPtr first, IntPtr second, IntPtr third)
        => receiver == IntPtr.Zero
            ? IntPtr.Zero
            : objc_msgSend_IntPtr_3IntPtr(receiver, sel_registerName(selector), first, second, third);

    private static IntPtr SendIntPtrRect(IntPtr receiver, string selector, NativeRect value)
        => receiver == IntPtr.Zero ? IntPtr.Zero : objc_msgSend_IntPtr_Rect(receiver, sel_registerName(selector), value);

    private static IntPtr SendIntPtrRectUIntPtr2IntPtr(
        IntPtr receiver, string selector, NativeRect rect, nuint options, IntPtr owner, IntPtr userInfo)
        => receiver == IntPtr.Zero
            ? IntPtr.Zero
            : objc_msgSend_IntPtr_Rect_UIntPtr_2IntPtr(
                receiver, sel_registerName(selector), rect, options, owner, userInfo);

    /// <summary>
    /// Each void wrapper silently skips a zero receiver, so cleanup and setup code can send to
    /// fields that were never filled.
    /// </summary>
    private static void SendVoid(IntPtr receiver, string selector)
    {
        if (receiver != IntPtr.Zero)
        {
            objc_msgSend(receiver, sel_registerName(selector));
        }
    }

    private static void SendIntPtrArgument(IntPtr receiver, string selector, IntPtr value)
    {
        if (receiver != IntPtr.Zero)
        {
            objc_msgSend_void_IntPtr(receiver, sel_registerName(selector), value);
        }
    }

    /// <summary>
    /// Converts the managed bool to the single byte that the BOOL binding expects.
    /// </summary>
    private static void SendBoolArgument(IntPtr receiver, string selector, bool value)
    {
        if (receiver != IntPtr.Zero)
        {
            objc_msgSend_void_bool(receiver, sel_registerName(selector), value ? (byte)1 : (byte)0);
        }
    }

    private static void SendUIntPtrArgument(IntPtr receiver, string selector, nuint value)
    {
        if (receiver != IntPtr.Zero)
        {
            objc_msgSend_void_UIntPtr(receiver, sel_registerName(selector), value);
        }
    }

    private static void SendDoubleArgument(IntPtr receiver, string selector, double value)
    {
        if (receiver != IntPtr.Zero)
        {
            objc_msgSend_void_Double(receiver, sel_registerName(selector), value);
        }
    }

    private static void SendRectArgument(IntPtr receiver, string selector, NativeRect value)
    {
        if (receiver != IntPtr.Zero)
        {
            objc_msgSend_void_Rect(receiver, sel_registerName(selector), value);
        }
    }

    private static void SendSizeArgument(IntPtr receiver, string selector, NativeSize value)
    {
        if (receiver != IntPtr.Zero)
        {
            objc_msgSend_void_Size(receiver, sel_registerName(selector), value);
        }
    }

    /// <summary>
    /// Passes the rect by value, then the view and the edge, in the order
    /// showRelativeToRect:ofView:preferredEdge: declares.
    /// </summary>
    private static void SendShowPopover(
        IntPtr receiver, string selector, NativeRect positioningRect, IntPtr positioningView, nuint preferredEdge)
    {
        if (receiver != IntPtr.Zero)
        {
            objc_msgSend_void_Rect_IntPtr_UIntPtr(
                receiver, sel_registerName(selector), positioningRect, positioningView, preferredEdge);
        }
    }

    private static bool SendBool(IntPtr receiver, string selector)
        => receiver != IntPtr.Zero && objc_msgSend_bool(receiver, sel_registerName(selector));

    private static bool SendBoolUIntPtr(IntPtr receiver, string selector, nuint value)
        => receiver != IntPtr.Zero && objc_msgSend_bool_UIntPtr(receiver, sel_registerName(selector), value);

    private static bool SendBoolIntPtrUIntPtr(IntPtr receiver, string selector, IntPtr first, nuint second)
        => receiver != IntPtr.Zero && objc_msgSend_bool_IntPtr_UIntPtr(receiver, sel_registerName(selector), first, second);

    /// <summary>
    /// A zero receiver reads as 0, which TryCreate rejects as an invalid thickness.
    /// </summary>
    private static double SendDouble(IntPtr receiver, string selector)
        => receiver == IntPtr.Zero ? 0 : objc_msgSend_Double(receiver, sel_registerName(selector));

    private static nuint SendUIntPtr(IntPtr receiver, string selector)
        => receiver == IntPtr.Zero ? UIntPtr.Zero : objc_msgSend_UIntPtr(receiver, sel_registerName(selector));

    /// <summary>
    /// Returns a rect-valued property, or a zero rect for a zero receiver.
    /// </summary>
    private static NativeRect SendRect(IntPtr receiver, string selector)
    {
        if (receiver == IntPtr.Zero)
        {
            return default;
        }

        var nativeSelector = sel_registerName(selector);
        // On x64 a 32-byte struct comes back through the stret entry point's hidden out pointer.
        // Other architectures return it from plain objc_msgSend.
        if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
        {
            objc_msgSend_stret(out var result, receiver, nativeSelector);
            return result;
        }
        return objc_msgSend_Rect(receiver, nativeSelector);
    }
}
