/*
 * Severity levels for worker runtime notices, and the kinds of messages shown in the worker chat
 * panel: user, worker, progress and error.
 */
using Avalonia.Threading;
using Taldevan.Desktop.Features.WorkChat.Markdown;
using Taldevan.Desktop.Features.WorkChat.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.WorkChat.Markdown.Images;

namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public enum WorkerRuntimeNoticeSeverity
{
    Warning,
    Error
}

public enum WorkerPanelMessageKind
{
    User,
    Worker,
    Progress,
    Error
}
