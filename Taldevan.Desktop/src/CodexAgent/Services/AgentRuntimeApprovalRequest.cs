/*
 * Pairs an approval request's display view with its untyped raw request.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record AgentRuntimeApprovalRequest(
    ApprovalRequestView View,
    object RawRequest);
