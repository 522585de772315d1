/*
 * Carries what resuming an existing worker thread needs; the permission mode is Standard when it
 * is omitted.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record WorkerSessionResumeRequest(
    string ThreadId,
    string Workspace,
    WorkModelSettings Model,
    string DeveloperInstructions,
    CodexPermissionMode PermissionMode = CodexPermissionMode.Standard);
