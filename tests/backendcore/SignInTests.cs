using System.Net.Http;
using Taldevan.Desktop.Features.Auth.Services;

namespace Taldevan.Tests.BackendCore;

public sealed class SignInTests
{
    /// <summary>The system browser's part: fetch the sign-in page and follow its redirect to the loopback callback.</summary>
    private sealed class FetchingBrowser : ISystemBrowserLauncher
    {
        /// <summary>
        /// Open returns at once and fetches in the background, so LoginAsync has to wait for the
        /// loopback callback and not for this call. The response is disposed unread.
        /// </summary>
        public void Open(Uri uri) => _ = Task.Run(async () =>
        {
            using var browser = new HttpClient();
            using var _ = await browser.GetAsync(uri);
        });
    }

    [Fact]
    public async Task SignInInTheBrowser_GivesTheLocalAccountsSession_WhichTheNextStartRestoresAndLogoutEnds()
    {
        await using var backend = await BackendStandIn.StartAsync();
        var secrets = new FileAuthTokenSecretStore(Path.Combine(backend.DataDirectory, "desktop-session.json"));
        // Each call builds a fresh service over the same secret file, which stands in for a new
        // start of the app.
        DesktopAuthService Start() => new(new TaldevanAuthOptions(backend.BaseUri, null), secrets, new FetchingBrowser(), NullAuthLog.Instance);

        using var first = Start();
        var login = await first.LoginAsync(CancellationToken.None);
        using var next = Start();
        var restored = await next.RestoreSessionAsync();
        await next.LogoutAsync();
        // The revoked tokens, put back as if the logout had not reached this machine.
        await secrets.SaveAsync(new AuthTokenSecrets(restored!.AccessToken, restored.RefreshToken), CancellationToken.None);
        using var afterLogout = Start();

        Assert.False(string.IsNullOrEmpty(login.Session.User.DisplayName));
        Assert.Equal(login.Session.User.Id, restored.User.Id);
        // Restoring the session handed out a different refresh token from the one login returned.
        Assert.NotEqual(login.Session.RefreshToken, restored.RefreshToken);
        Assert.Null(await afterLogout.RestoreSessionAsync());
    }
}
