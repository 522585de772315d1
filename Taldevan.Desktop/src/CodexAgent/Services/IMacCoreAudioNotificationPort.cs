/*
 * Wraps adding and removing a Core Audio property listener for an object id, property address,
 * listener and client data. The address is passed by read-only reference, and both calls return an
 * int result.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

    internal interface IMacCoreAudioNotificationPort
    {
        int AddPropertyListener(
            uint objectId,
            in MacAudioObjectPropertyAddress address,
            MacAudioObjectPropertyListener listener,
            nint clientData);

        int RemovePropertyListener(
            uint objectId,
            in MacAudioObjectPropertyAddress address,
            MacAudioObjectPropertyListener listener,
            nint clientData);
    }
