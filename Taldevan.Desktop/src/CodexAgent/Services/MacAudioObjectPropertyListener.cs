using System.Runtime.InteropServices;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// CoreAudio's AudioObjectPropertyListenerProc: the object, the changed property addresses and the
/// client data given at registration. Returns an OSStatus.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate int MacAudioObjectPropertyListener(
    uint objectId,
    uint addressCount,
    nint addresses,
    nint clientData);
