/*
 * Severity levels and transfer states for update status: idle, checking, downloading, ready or
 * failed.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Updates.Models;

public enum DaldalixUpdateStatusLevel
{
    Information,
    Success,
    Warning,
    Error
}

public enum DaldalixUpdateTransferState
{
    Idle,
    Checking,
    Downloading,
    Ready,
    Failed
}
