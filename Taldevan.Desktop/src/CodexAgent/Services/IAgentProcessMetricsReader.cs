/*
 * Reads raw health figures for a given System.Diagnostics.Process.
 */
using System.Diagnostics;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

    internal interface IAgentProcessMetricsReader
    {
        AgentProcessRawHealth Read(Process process);
    }
