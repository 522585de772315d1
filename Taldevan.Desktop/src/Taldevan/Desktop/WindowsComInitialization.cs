using System;
using System.Runtime.InteropServices;

namespace Taldevan.Desktop;

// This is the only Windows-specific COM bootstrap for the desktop process.
//
// Avalonia's Win32 window path takes ownership of OLE drag/drop with
// OleInitialize on the UI thread. Initializing COM earlier with
// CoInitializeEx(COINIT_MULTITHREADED) can make that OLE call fail. WebView2
// needs STA COM ownership while its controller, rasterization scale callbacks,
// and UI callbacks are alive, also on the UI thread.
//
// Therefore this helper deliberately does not call CoInitializeEx. It only
// participates in the COM STA that Avalonia/WebView2 need, and leaves ordinary
// worker threads free to initialize their own apartment.
internal static class WindowsComInitialization {
    private const int SOk = 0;

    private const int SFalse = 1;

    /// <summary>
    /// RPC_E_CHANGED_MODE: the thread already joined a multithreaded apartment, so OLE cannot make
    /// it STA.
    /// </summary>
    private const int RpcEChangedMode = unchecked((int)0x80010106);

    /// <summary>
    /// Must run on the UI thread; the returned object should be disposed on that same thread to
    /// balance the OleInitialize call.
    /// </summary>
    public static IDisposable InitializeForWebView() {
        if (!OperatingSystem.IsWindows()) {
            return NoopDisposable.Instance;
        }

        int hr = OleInitialize(nint.Zero);
        // S_FALSE means OLE was already initialized on this thread, but it still needs its own
        // matching OleUninitialize, so both codes get one.
        if (hr is SOk or SFalse) {
            return new WindowsComInitialization.OleUninitializeDisposable();
        }

        if (hr == RpcEChangedMode) {
            throw new InvalidOperationException(
                "Windows WebView2 requires the desktop UI thread to use STA COM initialization."
            );
        }

        // Any other failure HRESULT throws here; the fallback return only keeps the compiler
        // satisfied for codes ThrowExceptionForHR ignores.
        Marshal.ThrowExceptionForHR(hr);
        return NoopDisposable.Instance;
    }

    private sealed class OleUninitializeDisposable : IDisposable {
        public void Dispose() => OleUninitialize();
    }

    private sealed class NoopDisposable : IDisposable {
        public static NoopDisposable Instance { get; } = new();

        public void Dispose() {}
    }

    [DllImport("ole32.dll", SetLastError = false)]
    private static extern int OleInitialize(nint pvReserved);

    [DllImport("ole32.dll", SetLastError = false)]
    private static extern void OleUninitialize();
}
