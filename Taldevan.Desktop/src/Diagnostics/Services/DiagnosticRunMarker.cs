/*
 * Defines the run-marker record the journal persists and the state names it moves through. Only
 * clean_exit and expected_exit count as expected termination, so a run left in starting, ready or
 * fatal_exit is reported as abnormal on the next start.
 */
namespace Taldevan.Desktop.Features.Diagnostics.Services;

internal static class DiagnosticRunStates
{
    public const string Starting = "starting";
    public const string Ready = "ready";
    public const string CleanExit = "clean_exit";
    public const string ExpectedExit = "expected_exit";
    public const string FatalExit = "fatal_exit";

    public static bool IsExpectedTermination(string state)
    {
        return string.Equals(state, CleanExit, StringComparison.Ordinal)
            || string.Equals(state, ExpectedExit, StringComparison.Ordinal);
    }
}

internal sealed record DiagnosticRunMarker(
    string RunId,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt,
    string State,
    string Stage,
    string Version,
    string Os,
    string ProcessArchitecture,
    string HostArchitecture);
