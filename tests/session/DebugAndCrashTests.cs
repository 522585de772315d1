/*
 * Runs two checks that share the "session" harness. The first turns the debug-tools environment
 * variable on around a view model, then checks that the debug tools are shown and that their
 * system prompt can be saved. The second stores tokens on disk and records a fatal exception in
 * the diagnostics journal under the harness HOME. It then starts the built desktop program as a
 * child dotnet process with the crash-upload switch and that event id, and checks which requests
 * reached the test backend. Both join the non-parallel collection because the harness changes
 * process-wide environment variables.
 */
using System.Diagnostics;
using Taldevan.Desktop;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Diagnostics.Services;

namespace Taldevan.Tests.Session;

[Collection("session")]
public sealed class DebugAndCrashTests
{
    [Fact]
    public async Task DebugToolsVariable_ShowsTheDebugToolsWhoseSystemPromptCanBeSaved()
    {
        await using var harness = new SessionHarness();
        // Set before the view model is built, and cleared in the finally block so that a failed
        // assertion does not leave debug tools on for later tests in the same process.
        Environment.SetEnvironmentVariable(DaldalixDesktopProduct.DebugToolsEnvironmentVariable, "true");
        try
        {
            await using var viewModel = harness.CreateViewModel();
            // The draft is filled in before CanExecute is asked.
            viewModel.Debug.CharacterSystemPromptDraft = "あなたは猫です。";

            Assert.True(viewModel.IsDebugToolsVisible);
            Assert.True(viewModel.Debug.SaveCharacterSystemPromptCommand.CanExecute(null));
        }
        finally
        {
            Environment.SetEnvironmentVariable(DaldalixDesktopProduct.DebugToolsEnvironmentVariable, null);
        }

        // Once the variable is cleared, the product check reports debug tools off again.
        Assert.False(DaldalixDesktopProduct.AreDebugToolsEnabled());
    }

    [Fact]
    public async Task CrashUploadCommandLine_SendsTheFatalEntryWithTheStoredSession()
    {
        await using var harness = new SessionHarness();
        // Seeds a stored session with access-0 and refresh-0, which the child process has to
        // refresh before it can upload.
        await new FileAuthTokenSecretStore(harness.SecretsPath).SaveAsync(new AuthTokenSecrets("access-0", "refresh-0"), CancellationToken.None);
        // The journal lives under the redirected HOME, in the same .local/share tree the harness
        // uses for SecretsPath.
        var journal = new DiagnosticJournal(Path.Combine(harness.Home, ".local", "share", "daldalix-desktop", "Diagnostics"));
        // The capture call returns a nullable entry, hence the null-forgiving operator.
        var entry = journal.CaptureException("session_test", new InvalidOperationException("落ちました"), fatal: true)!;
        // Without the shell, the child gets a copy of this process's environment, including the
        // HOME and backend URL the harness set.
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        // The arguments are the app assembly in the test output folder, the crash-upload switch,
        // then the event id, each added as its own argument.
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "daldalix-desktop.dll"), DesktopCrashImmediateUploader.CommandLineSwitch, entry.EventId })
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        // The 60-second bound turns a hung child into a test failure instead of a stuck run.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal(0, process.ExitCode);
        // The backend's counter makes the refresh the first answered request, so it returns
        // access-1, which the crash post then carries. The refresh line ends in a space because it
        // had no Authorization.
        Assert.Equal(
            ["POST /api/auth/desktop/refresh ", "POST /api/observability/crashes Bearer access-1"],
            harness.Backend.Requests);
    }
}
