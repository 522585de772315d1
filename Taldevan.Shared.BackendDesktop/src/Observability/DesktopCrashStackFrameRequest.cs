/*
 * Holds one crash stack frame's assembly, type and method; unknown JSON properties are rejected,
 * and absent ones read as empty strings.
 */
using System.Text.Json.Serialization;

namespace Taldevan.Shared.BackendDesktop.Observability;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DesktopCrashStackFrameRequest
{
    public string Assembly { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string Method { get; init; } = string.Empty;
}
