/*
 * Holds the thread ID that comes back when a worker session starts.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed record WorkerSessionStartResult(string ThreadId);
