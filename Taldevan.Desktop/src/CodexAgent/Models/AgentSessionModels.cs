/*
 * Holds the enumerations shared by agent sessions and chat: connection, authentication and
 * installation states, provider, chat source, approval decisions and kinds, audio device
 * selection, conversation kind and lifecycle, permission mode, transcript roles, and user session
 * state and stop reasons. It also covers agent configuration scope, option types, publication
 * state, and the string ids of the options.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Models;

public enum WorkChatSubmissionState
{
    Sending,
    NotAccepted,
    Accepted,
    ProcessingFailed,
    Interrupted
}

public enum AgentConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Failed
}

public enum AgentAuthenticationState
{
    Unknown,
    Authenticated,
    Required,
    Failed
}

public enum AgentInstallationState
{
    Unknown,
    Available,
    Missing,
    Invalid
}

public enum AgentProviderKind
{
    Codex,
    Copilot
}

public enum ChatSourceKind
{
    NormalChat,
    WorkChat
}

/// <summary>
/// AcceptForSession is a member of its own next to Accept, and Cancel is separate from Decline.
/// </summary>
public enum ApprovalDecision
{
    Accept,
    AcceptForSession,
    Decline,
    Cancel
}

public enum ApprovalKind
{
    Command,
    FileChange,
    Permissions,
    Tool,
    Legacy
}

public enum AudioDeviceSelectionMode
{
    SystemDefault,
    SpecificDevice
}

public enum CharacterConversationKind
{
    ProjectChat,
    InstantChat,
    NormalChat
}

public enum CharacterConversationLifecycleState
{
    Active,
    Archiving,
    Archived
}

public enum CodexPermissionMode
{
    Standard,
    FullAccess
}

public enum TranscriptRole
{
    System,
    User,
    Assistant,
    Error,
    Troubleshooting
}

public enum UserSessionState
{
    Stopped,
    Starting,
    Active,
    Stopping
}

public enum UserSessionStopReason
{
    Logout,
    AuthenticationExpired,
    ApplicationShutdown,
    StartFailed
}

public enum AgentConfigurationScope
{
    Session,
    RuntimeLaunch
}

/// <summary>
/// Unsupported gives an option that is neither Select nor Boolean a member of its own.
/// </summary>
public enum AgentConfigurationOptionType
{
    Select,
    Boolean,
    Unsupported
}

public enum AgentConfigurationPublicationState
{
    NotRequested,
    Available,
    NotPublished,
    Failed
}

/// <summary>
/// ReasoningEffort, ThoughtLevel and Effort are three distinct ids, so each one must be matched by
/// its own string.
/// </summary>
public static class AgentConfigurationIds
{
    public const string Model = "model";
    public const string ReasoningEffort = "reasoning_effort";
    public const string ThoughtLevel = "thought_level";
    public const string Effort = "effort";
    public const string ServiceTier = "service_tier";
    public const string FastMode = "fast_mode";
    public const string PermissionMode = "permission_mode";
}
