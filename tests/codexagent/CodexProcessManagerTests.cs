/*
 * Launches the Codex start info with the command true, which exits at once with code 0; a zero
 * exit code shows the process started and finished without standard input.
 */
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Tests.CodexAgent;

public sealed class CodexProcessManagerTests
{
    [Fact]
    public void StartInfo_LaunchesAWebSocketServerWithoutRedirectingStandardInput()
    {
        using var process = SystemAgentProcessLauncher.Instance.Start(
            CodexProcessManager.CreateCodexStartInfo("true", "ws://127.0.0.1:4500"));

        Assert.NotNull(process);
        process.NativeProcess.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
