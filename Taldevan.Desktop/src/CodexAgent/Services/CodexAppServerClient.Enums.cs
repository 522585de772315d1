/*
 * Holds the enumerations for app-server notifications, settings load status, agent availability,
 * and runtime event kinds.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Services;

    /// <summary>
    /// Unknown is the first member, so it is also the enum's default value.
    /// </summary>
    internal enum CodexAppServerNotificationKind
    {
        Unknown,
        TurnStarted,
        AgentMessageDelta,
        ItemCompleted,
        TurnCompleted,
        PlanUpdated,
        DiffUpdated,
        CommandOutputDelta,
        Error,
    }

    /// <summary>
    /// RecoveredFromError is kept separate from Loaded, so callers can tell a clean load from a
    /// recovered one.
    /// </summary>
    internal enum AgentSettingsLoadStatus
    {
        Missing,
        Loaded,
        RecoveredFromError
    }

    public enum AgentAvailabilityStatus
    {
        Available,
        Missing,
        InvalidExplicitPath
    }

    public enum AgentRuntimeEventKind
    {
        TurnStarted,
        MessageDelta,
        MessageCompleted,
        TurnCompleted,
        Progress,
        ConfigurationChanged,
        Error,
        Disconnected,
    }
