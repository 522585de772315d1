/*
 * Runs OpenCode through the shared Copilot ACP runtime, passing the OpenCode profile, an adapted
 * process manager and an ACP client factory; configuration resolution reuses the ACP resolver with
 * OpenCode's name and default model.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed class OpenCodeAgentRuntime : CopilotAgentRuntime
{
    public OpenCodeAgentRuntime(OpenCodeProcessManager? processManager = null)
        : this(processManager, () => new AcpClient())
    {
    }

    /// <summary>
    /// A null process manager falls back to a new OpenCodeProcessManager.
    /// </summary>
    internal OpenCodeAgentRuntime(OpenCodeProcessManager? processManager, Func<AcpClient> clientFactory)
        : base(AcpAgentRuntimeProfile.OpenCode, AcpProcessManagerAdapter.From(processManager ?? new OpenCodeProcessManager()), clientFactory)
    {
    }

    internal static AgentConfigurationSnapshot ResolveOpenCodeConfiguration(IReadOnlyList<JsonElement> configOptions)
    {
        return ResolveAcpConfiguration(configOptions, "OpenCode", LocalAgentDefaults.OpenCodeWorkModel);
    }
}
