namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// One audio endpoint as the engine listed it. DeviceIndex is the raw engine index; DeviceId is
/// the stable selector built from the normalized name and its ordinal among equal names.
/// </summary>
internal sealed record AudioEngineDeviceSnapshot(
    int DeviceIndex,
    string DeviceId,
    string DeviceName,
    int DeviceNameOrdinal,
    bool IsDefault);
