/*
 * Immutable record for one audio device picker entry, holding its selection mode, display label,
 * optional device identity and availability.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public sealed record AudioDeviceOptionView(
    AudioDeviceSelectionMode SelectionMode,
    string Label,
    string DeviceId = "",
    string DeviceName = "",
    int? DeviceNameOrdinal = null,
    bool IsAvailable = true)
{
    public bool IsSystemDefault => SelectionMode == AudioDeviceSelectionMode.SystemDefault;
}
