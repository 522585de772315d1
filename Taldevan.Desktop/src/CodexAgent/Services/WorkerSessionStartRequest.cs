/*
 * Carries what starting a worker session needs; SourceThreadId can be null, and the permission
 * mode is Standard when it is omitted.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record WorkerSessionStartRequest(
    string Workspace,
    WorkModelSettings Model,
    string ServiceName,
    string DeveloperInstructions,
    string? SourceThreadId,
    CodexPermissionMode PermissionMode = CodexPermissionMode.Standard);
