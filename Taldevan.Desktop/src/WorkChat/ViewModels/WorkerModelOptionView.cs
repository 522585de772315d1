/*
 * Pairs an agent model descriptor with a label, which ToString returns.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.WorkChat.ViewModels;

public sealed record WorkerModelOptionView(
    string Label,
    AgentModelDescriptor Model)
{
    public override string ToString() => Label;
}
