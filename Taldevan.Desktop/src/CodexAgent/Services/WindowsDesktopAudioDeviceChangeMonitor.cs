/*
 * Watches Windows audio endpoints and raises DevicesChanged when a device is added or removed, or
 * changes state or a property, and when the console default render or capture device changes. The
 * constructor creates the enumerator and registers the notification client inside the invoke
 * delegate. Dispose disables the client immediately, then queues unregistration and release
 * through tryEnqueue. The port interface holds all the COM calls. The notification client sends
 * each callback through one enabled flag, so nothing is forwarded once teardown starts.
 */
using System.Runtime.InteropServices;
using System.Threading;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

internal sealed class WindowsDesktopAudioDeviceChangeMonitor : IDesktopAudioDeviceChangeMonitor
{
    private const string RegistrationFailureSource = "desktop_audio_device_monitor_initialize";
    private const string DisposalFailureSource = "desktop_audio_device_monitor_dispose";
    /// <summary>
    /// Must run the action before it returns; otherwise the enumerator is still null when the
    /// constructor checks it, and construction fails.
    /// </summary>
    private readonly Action<Action> _invoke;
    /// <summary>
    /// Returns false when the cleanup action could not be queued, and Dispose reports that as a
    /// failure.
    /// </summary>
    private readonly Func<Action, bool> _tryEnqueue;
    private readonly IWindowsDesktopAudioDeviceNotificationPort _port;
    private readonly Action<string, Exception>? _reportException;
    private readonly WindowsAudioEndpointNotificationClient _notificationClient;
    /// <summary>
    /// Holds the registered enumerator. It is cleared only after FinalRelease succeeds, so a failed
    /// cleanup leaves it set.
    /// </summary>
    private object? _enumerator;
    /// <summary>
    /// Stays 0 until the first Dispose call atomically sets it to 1.
    /// </summary>
    private int _disposed;

    public WindowsDesktopAudioDeviceChangeMonitor(
        Action<Action> invoke,
        Func<Action, bool> tryEnqueue,
        Action<string, Exception>? reportException = null)
        : this(invoke, tryEnqueue, new WindowsDesktopAudioDeviceNotificationPort(), reportException)
    {
    }

    /// <summary>
    /// For callers that supply only invoke: enqueueing runs the action at once through invoke and
    /// always reports success.
    /// </summary>
    internal WindowsDesktopAudioDeviceChangeMonitor(
        Action<Action> invoke,
        IWindowsDesktopAudioDeviceNotificationPort port,
        Action<string, Exception>? reportException = null)
        : this(
            invoke,
            action =>
            {
                invoke(action);
                return true;
            },
            port,
            reportException)
    {
    }

    internal WindowsDesktopAudioDeviceChangeMonitor(
        Action<Action> invoke,
        Func<Action, bool> tryEnqueue,
        IWindowsDesktopAudioDeviceNotificationPort port,
        Action<string, Exception>? reportException = null)
    {
        ArgumentNullException.ThrowIfNull(invoke);
        ArgumentNullException.ThrowIfNull(tryEnqueue);
        ArgumentNullException.ThrowIfNull(port);
        _invoke = invoke;
        _tryEnqueue = tryEnqueue;
        _port = port;
        _reportException = reportException;
        _notificationClient = new WindowsAudioEndpointNotificationClient(RaiseDevicesChanged);
        object? enumerator = null;
        try
        {
            // Creation and registration run together inside one invoke call, so both happen on
            // whatever context invoke provides.
            _invoke(() =>
            {
                enumerator = _port.CreateEnumerator();
                try
                {
                    _port.RegisterEndpointNotificationCallback(enumerator, _notificationClient);
                }
                catch
                {
                    // A failed registration releases the new enumerator before rethrowing. If that
                    // release also fails, its error is reported separately and the original
                    // exception is still rethrown.
                    try
                    {
                        _port.FinalRelease(enumerator);
                    }
                    catch (Exception cleanupException)
                    {
                        Report(RegistrationFailureSource, cleanupException);
                    }

                    throw;
                }
            });
        }
        catch (Exception exception)
        {
            // Disabling before the rethrow makes the client ignore any callback that arrives after
            // a partial registration.
            _notificationClient.Disable();
            Report(RegistrationFailureSource, exception);
            throw;
        }

        _enumerator = enumerator ?? throw new InvalidOperationException("Windows audio device enumerator could not be created.");
    }

    public event Action? DevicesChanged;

    internal bool HasRetainedRegistration => Volatile.Read(ref _enumerator) is not null;

    public void Dispose()
    {
        // Only the first call continues; any later or concurrent call returns immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Disabling first drops callbacks that arrive before the queued unregistration runs.
        _notificationClient.Disable();
        object? enumerator = Volatile.Read(ref _enumerator);
        if (enumerator is null)
        {
            return;
        }

        try
        {
            bool queued = _tryEnqueue(() =>
            {
                try
                {
                    _port.UnregisterEndpointNotificationCallback(enumerator, _notificationClient);
                }
                catch (Exception exception)
                {
                    Report(DisposalFailureSource, exception);
                    // After a failed unregistration, FinalRelease is skipped, so the enumerator
                    // stays referenced and HasRetainedRegistration stays true.
                    return;
                }

                try
                {
                    _port.FinalRelease(enumerator);
                    // The compare-exchange clears the field only if it still holds this same
                    // enumerator.
                    Interlocked.CompareExchange(ref _enumerator, null, enumerator);
                }
                catch (Exception exception)
                {
                    Report(DisposalFailureSource, exception);
                }
            });
            if (!queued)
            {
                Report(DisposalFailureSource, new InvalidOperationException("Windows audio device monitor cleanup could not be queued."));
            }
        }
        catch (Exception exception)
        {
            Report(DisposalFailureSource, exception);
        }
    }

    private void RaiseDevicesChanged()
    {
        // Events are dropped once Dispose has started, even if a callback got past the client's
        // own flag.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Exceptions from handlers are swallowed so they never propagate into the notification
        // client.
        try
        {
            DevicesChanged?.Invoke();
        }
        catch
        {
        }
    }

    private void Report(string source, Exception exception)
    {
        // Exceptions thrown by the reporter are swallowed, so reporting cannot interrupt the
        // constructor's cleanup or Dispose.
        try
        {
            _reportException?.Invoke(source, exception);
        }
        catch
        {
        }
    }
}

internal sealed class WindowsDesktopAudioDeviceNotificationPort : IWindowsDesktopAudioDeviceNotificationPort
{
    public object CreateEnumerator()
    {
        // The check runs before the COM class is created, so non-Windows platforms get a
        // PlatformNotSupportedException instead.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows audio endpoint notifications require Windows.");
        }

        return new MMDeviceEnumeratorComObject();
    }

    public void RegisterEndpointNotificationCallback(
        object enumerator,
        IWindowsAudioEndpointNotificationClient notificationClient)
    {
        // ThrowExceptionForHR throws for a failing HRESULT and does nothing on success.
        Marshal.ThrowExceptionForHR(GetEnumerator(enumerator).RegisterEndpointNotificationCallback(notificationClient));
    }

    public void UnregisterEndpointNotificationCallback(
        object enumerator,
        IWindowsAudioEndpointNotificationClient notificationClient)
    {
        Marshal.ThrowExceptionForHR(GetEnumerator(enumerator).UnregisterEndpointNotificationCallback(notificationClient));
    }

    public void FinalRelease(object enumerator)
    {
        // Objects that are not COM wrappers are left as they are.
        if (OperatingSystem.IsWindows() && Marshal.IsComObject(enumerator))
        {
            Marshal.FinalReleaseComObject(enumerator);
        }
    }

    /// <summary>
    /// Throws ArgumentException for any object that does not implement the enumerator interface,
    /// instead of returning null.
    /// </summary>
    private static IWindowsMMDeviceEnumerator GetEnumerator(object enumerator)
        => enumerator as IWindowsMMDeviceEnumerator
           ?? throw new ArgumentException("The object is not an IMMDeviceEnumerator.", nameof(enumerator));
}

/// <summary>
/// ClassInterfaceType.None exposes only the implemented callback interface to COM.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
internal sealed class WindowsAudioEndpointNotificationClient : IWindowsAudioEndpointNotificationClient
{
    private const int SOk = 0;
    private readonly Action _devicesChanged;
    /// <summary>
    /// Is 1 while callbacks may be forwarded. Disable sets it to 0, and nothing sets it back.
    /// </summary>
    private int _enabled;

    public WindowsAudioEndpointNotificationClient(Action devicesChanged)
    {
        _devicesChanged = devicesChanged ?? throw new ArgumentNullException(nameof(devicesChanged));
        _enabled = 1;
    }

    public int OnDeviceStateChanged(string deviceId, uint newState)
    {
        Notify();
        return SOk;
    }

    public int OnDeviceAdded(string deviceId)
    {
        Notify();
        return SOk;
    }

    public int OnDeviceRemoved(string deviceId)
    {
        Notify();
        return SOk;
    }

    public int OnDefaultDeviceChanged(
        WindowsAudioDataFlow flow,
        WindowsAudioRole role,
        string defaultDeviceId)
    {
        // Only console-role changes of the render or capture default trigger a notification. A
        // change for any other role returns S_OK without notifying.
        bool shouldNotify = role == WindowsAudioRole.Console &&
                            flow is WindowsAudioDataFlow.Render or WindowsAudioDataFlow.Capture;
        if (shouldNotify)
        {
            Notify();
        }

        return SOk;
    }

    public int OnPropertyValueChanged(string deviceId, WindowsPropertyKey propertyKey)
    {
        Notify();
        return SOk;
    }

    /// <summary>
    /// This Interlocked write pairs with the Volatile read in Notify, so callbacks on other threads
    /// see the disable.
    /// </summary>
    internal void Disable() => Interlocked.Exchange(ref _enabled, 0);

    private void Notify()
    {
        if (Volatile.Read(ref _enabled) == 0)
        {
            return;
        }

        try
        {
            // Exceptions are swallowed so that each callback still returns S_OK.
            _devicesChanged();
        }
        catch
        {
        }
    }
}

/// <summary>
/// Mirrors the Windows PROPERTYKEY layout: a format GUID followed by a 32-bit property id, in that
/// field order.
/// </summary>
internal readonly struct WindowsPropertyKey
{
    public readonly Guid FormatId;
    public readonly uint PropertyId;

    public WindowsPropertyKey(Guid formatId, uint propertyId)
    {
        FormatId = formatId;
        PropertyId = propertyId;
    }
}
