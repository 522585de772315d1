/*
 * Holds the thread ID that comes back from resuming a worker session.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record WorkerSessionResumeResult(string ThreadId);
