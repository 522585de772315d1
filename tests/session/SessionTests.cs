/*
 * Drives sign-in end to end through MainWindowViewModel against the harness backend and fake
 * browser: signing in and out with the toggle, cancelling a login the browser never completes, and
 * starting up with a session already on disk. In each test the harness is created before the view
 * model, and await using disposes them in reverse order.
 */
using Taldevan.Desktop.Features.Auth.Services;

namespace Taldevan.Tests.Session;

[Collection("session")]
public sealed class SessionTests
{
    [Fact]
    public async Task SignOut_ShowsSignedOutAndSigningInAgainNeedsNoRestart()
    {
        await using var harness = new SessionHarness();
        await using var viewModel = harness.CreateViewModel();

        // The first toggle signs in through the browser callback and the backend's token answer;
        // the second signs out.
        await viewModel.ToggleLoginCommand.ExecuteAsync(null);
        Assert.True(viewModel.IsAuthenticated);
        await viewModel.ToggleLoginCommand.ExecuteAsync(null);

        Assert.False(viewModel.IsAuthenticated);
        Assert.Equal("未ログイン", viewModel.AuthStatusText);
        Assert.Equal("ログイン", viewModel.AuthActionText);
        // Signing out also deletes the stored session file.
        Assert.False(File.Exists(harness.SecretsPath));
        // A third toggle signs in again on the same view model.
        await viewModel.ToggleLoginCommand.ExecuteAsync(null);
        Assert.True(viewModel.IsAuthenticated);
        // Only the logout call's method and path are checked, not its Authorization.
        Assert.Contains(harness.Backend.Requests, request => request.StartsWith("POST /api/auth/desktop/logout"));
    }

    [Fact]
    public async Task LoginCancelledFromTheMenu_EndsAtOnce()
    {
        await using var harness = new SessionHarness();
        await using var viewModel = harness.CreateViewModel();
        // With the browser silent no callback ever arrives, so the login waits until it is
        // cancelled.
        harness.Browser.Silent = true;

        // Not awaited yet, so IsLoginInProgress can be read while the login is still pending.
        var login = viewModel.ToggleLoginCommand.ExecuteAsync(null);
        Assert.True(viewModel.IsLoginInProgress);
        viewModel.CancelLoginCommand.Execute(null);
        // The 5-second bound makes a login that ignores cancellation fail instead of hang.
        await login.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.False(viewModel.IsLoginInProgress);
        Assert.False(viewModel.IsAuthenticated);
        Assert.Equal("ログイン", viewModel.AuthActionText);
        Assert.Equal("未ログイン", viewModel.AuthDisplayName);
        Assert.Equal("ログインを中断しました。", viewModel.StatusMessage);
    }

    [Fact]
    public async Task StartWithAStoredSession_RestoresItAndShowsTheGuideThatCanBeReplayed()
    {
        await using var harness = new SessionHarness();
        // StartAsync should restore this seeded session through a refresh call, which the last
        // assertion checks.
        await new FileAuthTokenSecretStore(harness.SecretsPath).SaveAsync(new AuthTokenSecrets("access-0", "refresh-0"), CancellationToken.None);
        await using var viewModel = harness.CreateViewModel();

        await viewModel.StartAsync();

        Assert.True(viewModel.IsAuthenticated);
        Assert.False(viewModel.IsAuthSessionRestoring);
        // The guide is open after the restore; after Skip closes it, Replay opens it again.
        Assert.True(viewModel.Onboarding.IsOpen);
        await viewModel.Onboarding.SkipCommand.ExecuteAsync(null);
        Assert.False(viewModel.Onboarding.IsOpen);
        await viewModel.Onboarding.ReplayCommand.ExecuteAsync(null);
        Assert.True(viewModel.Onboarding.IsOpen);
        Assert.Contains(harness.Backend.Requests, request => request.StartsWith("POST /api/auth/desktop/refresh"));
    }
}
