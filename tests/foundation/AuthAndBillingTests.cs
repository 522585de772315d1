/*
 * Tests desktop sign-in session handling and premium billing state. Faked token storage, a
 * scripted HTTP handler and a manual clock control what the backend answers and how much time
 * passes. The auth tests restore a session from stored tokens, then move the clock to cover
 * refresh, rejection and outages. The billing tests refresh entitlements, read the per-user cache,
 * gate a premium feature and validate checkout URLs.
 */
using System.Net;
using System.Net.Http;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Billing.Models;
using Taldevan.Desktop.Features.Billing.Services;

namespace Taldevan.Tests.Foundation;

public sealed class AuthAndBillingTests
{
    private static readonly Guid UserId = Guid.Parse("6a1f3c2e-0d4b-4f7a-9a51-2b8c7d6e5f40");
    private static readonly Uri Backend = new("https://auth.foundation.test/");

    /// <summary>
    /// Builds a token response. `expiresIn` is in seconds and sets how long the new access token
    /// lasts.
    /// </summary>
    private static string TokenJson(int expiresIn, string accessToken = "access-2", string refreshToken = "refresh-2")
        => $$"""
           {"user":{"id":"{{UserId}}","cognitoSub":"sub-1","cognitoUsername":null,"email":"a@example.com","displayName":"A","avatarImageUrl":null},
            "tokenType":"Bearer","expiresIn":{{expiresIn}},"accessToken":"{{accessToken}}","refreshToken":"{{refreshToken}}"}
           """;

    /// <summary>
    /// Keeps token secrets in memory. Loading reports `NotFound` once they are cleared, so a test
    /// can check whether tokens were kept or erased.
    /// </summary>
    private sealed class MemorySecretStore(AuthTokenSecrets? secrets) : IAuthTokenSecretStore
    {
        public AuthTokenSecrets? Secrets { get; private set; } = secrets;

        public Task<AuthTokenSecretLoadResult> LoadAsync(CancellationToken cancellationToken)
            => Task.FromResult(Secrets is null
                ? new AuthTokenSecretLoadResult(AuthTokenSecretLoadStatus.NotFound)
                : new AuthTokenSecretLoadResult(AuthTokenSecretLoadStatus.Loaded, Secrets));

        public Task SaveAsync(AuthTokenSecrets secrets, CancellationToken cancellationToken)
        {
            Secrets = secrets;
            return Task.CompletedTask;
        }

        public Task ClearAsync(CancellationToken cancellationToken)
        {
            Secrets = null;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Any attempt to open a browser throws, so no test can fall into interactive sign-in.
    /// </summary>
    private sealed class NoBrowser : ISystemBrowserLauncher
    {
        public void Open(Uri uri) => throw new InvalidOperationException("no browser in tests");
    }

    /// <summary>
    /// The HTTP handler and the clock are injected, so each test decides the refresh answers and
    /// the passing of time.
    /// </summary>
    private static DesktopAuthService CreateAuth(MemorySecretStore store, ScriptedHandler handler, TimeProvider time)
        => new(new TaldevanAuthOptions(Backend, null), store, new NoBrowser(), NullAuthLog.Instance, handler, time);

    [Fact]
    public async Task RestoreSession_RefreshesTheStoredTokenAndKeepsTheFreshSessionWithoutAnotherCall()
    {
        var store = new MemorySecretStore(new AuthTokenSecrets("access-1", "refresh-1"));
        // Every call answers with a fresh token valid for 3600 seconds.
        var handler = new ScriptedHandler(_ => ScriptedHandler.Json(HttpStatusCode.OK, TokenJson(3600)));
        using var auth = CreateAuth(store, handler, new ManualTimeProvider(DateTimeOffset.UtcNow));

        var restored = await auth.RestoreSessionAsync();
        var current = await auth.GetValidSessionAsync(CancellationToken.None);

        Assert.NotNull(restored);
        Assert.Equal(UserId, restored.User.Id);
        // The session that the restore refreshed is returned as the same object. A single request
        // proves that the hour-long token did not trigger a second refresh.
        Assert.Same(restored, current);
        Assert.Single(handler.Requests);
        Assert.Equal("/api/auth/desktop/refresh", handler.Requests[0].RequestUri!.AbsolutePath);
        // The rotated refresh token from the response replaces the stored one.
        Assert.Equal("refresh-2", store.Secrets!.RefreshToken);
    }

    [Fact]
    public async Task ExpiringSession_WhoseRefreshIsRefused_IsLostAndItsTokensCleared()
    {
        var time = new ManualTimeProvider(DateTimeOffset.UtcNow);
        var store = new MemorySecretStore(new AuthTokenSecrets("access-1", "refresh-1"));
        // The first refresh, during restore, succeeds with a 600-second token, and the second is
        // refused with 401.
        var handler = new ScriptedHandler(
            _ => ScriptedHandler.Json(HttpStatusCode.OK, TokenJson(600)),
            _ => new HttpResponseMessage(HttpStatusCode.Unauthorized));
        using var auth = CreateAuth(store, handler, time);
        AuthSessionLostEventArgs? lost = null;
        auth.SessionLost += (_, args) => lost = args;
        await auth.RestoreSessionAsync();

        // Six minutes into a ten-minute token leaves 240 seconds. The session is then close enough
        // to expiry that getting it triggers a refresh.
        time.Now += TimeSpan.FromMinutes(6);
        var session = await auth.GetValidSessionAsync(CancellationToken.None);

        Assert.Null(session);
        // A refused refresh ends the session. The `SessionLost` event reports the reason and the
        // status, and the stored tokens are erased.
        Assert.Equal(AuthSessionLossReason.RefreshRejected, lost!.Reason);
        Assert.Equal(HttpStatusCode.Unauthorized, lost.StatusCode);
        Assert.Null(store.Secrets);
    }

    [Fact]
    public async Task RefreshOutage_KeepsTheSessionUntilItHasReallyExpired()
    {
        var time = new ManualTimeProvider(DateTimeOffset.UtcNow);
        var handler = new ScriptedHandler(
            _ => ScriptedHandler.Json(HttpStatusCode.OK, TokenJson(600)),
            _ => throw new HttpRequestException("offline"));
        using var auth = CreateAuth(new MemorySecretStore(new AuthTokenSecrets("a", "r")), handler, time);
        var restored = await auth.RestoreSessionAsync();

        // At 6 minutes the refresh fails with a network error, so the still-valid session is kept.
        // At 11 minutes the 600-second token has really expired, and no session is returned.
        time.Now += TimeSpan.FromMinutes(6);
        Assert.Same(restored, await auth.GetValidSessionAsync(CancellationToken.None));
        time.Now += TimeSpan.FromMinutes(5);
        Assert.Null(await auth.GetValidSessionAsync(CancellationToken.None));
    }

    [Fact]
    public async Task RestoreSession_WithTheBackendUnreachable_StartsSignedOutAndKeepsTheTokens()
    {
        var store = new MemorySecretStore(new AuthTokenSecrets("access-1", "refresh-1"));
        // Restoring while the backend is offline starts signed out, but the tokens are kept so
        // that a later attempt can still use them.
        var handler = new ScriptedHandler(_ => throw new HttpRequestException("offline"));
        using var auth = CreateAuth(store, handler, new ManualTimeProvider(DateTimeOffset.UtcNow));

        Assert.Null(await auth.RestoreSessionAsync());
        Assert.Equal("refresh-1", store.Secrets!.RefreshToken);
    }

    /// <summary>
    /// Builds an entitlements store whose identity is null when no user is signed in, with a cache
    /// file in a temporary folder. The caller owns that folder and disposes it.
    /// </summary>
    private static (EntitlementsStore Store, TemporaryDirectory Directory) CreateEntitlements(
        ScriptedHandler handler,
        Guid? signedInUser,
        TimeProvider? time = null)
    {
        var directory = new TemporaryDirectory();
        var client = new DesktopBillingClient(new Uri("https://billing.foundation.test/"), handler);
        var store = new EntitlementsStore(
            client,
            _ => Task.FromResult(signedInUser is { } id ? new DesktopBillingIdentity(id, "token") : null),
            new EntitlementsCacheStore(Path.Combine(directory.Path, "cache.json")),
            time);
        return (store, directory);
    }

    /// <summary>
    /// A null status is written as a JSON null, any other status as a string. The billing period
    /// ends 20 days ahead.
    /// </summary>
    private static string SubscriptionJson(bool isActive, string? status = null, string? checkoutMode = "start_now")
        => $$"""
           {"status":{{(status is null ? "null" : $"\"{status}\"")}},"isActive":{{(isActive ? "true" : "false")}},"priceId":null,
            "currentPeriodEnd":"{{DateTimeOffset.UtcNow.AddDays(20):O}}","cancelAtPeriodEnd":false,"canManageBilling":true,
            "checkoutMode":"{{checkoutMode}}"}
           """;

    [Fact]
    public async Task Refresh_ActiveSubscription_IsPremiumAndAnnouncesActivationOnce()
    {
        var handler = new ScriptedHandler(_ => ScriptedHandler.Json(HttpStatusCode.OK, SubscriptionJson(true)));
        var (store, directory) = CreateEntitlements(handler, UserId);
        using var _ = directory;
        var activations = 0;
        store.PremiumActivated += (_, _) => activations++;

        await store.RefreshAsync(CancellationToken.None);
        // Two refreshes that both see an active subscription raise the activation event only once,
        // because it fires on the change to premium.
        await store.RefreshAsync(CancellationToken.None);

        Assert.True(store.IsPremium);
        Assert.Equal(1, activations);
        // The backend's "start_now" checkout mode maps to the `StartNow` constant.
        Assert.Equal(DesktopBillingCheckoutModes.StartNow, store.CheckoutMode);
        Assert.Equal("Bearer", handler.Requests[0].Headers.Authorization!.Scheme);
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, null, EntitlementStatus.Error)]
    [InlineData(HttpStatusCode.OK, "incomplete", EntitlementStatus.Pending)]
    [InlineData(HttpStatusCode.OK, "canceled", EntitlementStatus.Inactive)]
    public async Task Refresh_WithoutAnActiveSubscription_IsNeverPremium(HttpStatusCode code, string? status, EntitlementStatus expected)
    {
        var handler = new ScriptedHandler(_ => ScriptedHandler.Json(code, SubscriptionJson(false, status)));
        var (store, directory) = CreateEntitlements(handler, UserId);
        using var _ = directory;

        await store.RefreshAsync(CancellationToken.None);

        Assert.Equal(expected, store.Status);
        Assert.False(store.IsPremium);
    }

    [Fact]
    public async Task Refresh_SignedOut_AsksNothingAndIsInactive()
    {
        // The handler throws if it is called, so an empty request list proves that the signed-out
        // refresh made no call.
        var handler = new ScriptedHandler(_ => throw new InvalidOperationException("must not be called"));
        var (store, directory) = CreateEntitlements(handler, signedInUser: null);
        using var _ = directory;

        await store.RefreshAsync(CancellationToken.None);

        Assert.Equal(EntitlementStatus.Inactive, store.Status);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task CachedGrant_AppliesOnlyToTheSameUserWhileFresh()
    {
        var handler = new ScriptedHandler(_ => ScriptedHandler.Json(HttpStatusCode.OK, SubscriptionJson(true)));
        var (writer, directory) = CreateEntitlements(handler, UserId);
        using var _ = directory;
        await writer.RefreshAsync(CancellationToken.None);
        var cachePath = Path.Combine(directory.Path, "cache.json");

        // Readers share the writer's cache file but can each have their own user and clock.
        EntitlementsStore Reader(Guid? user, TimeProvider? time = null) => new(
            new DesktopBillingClient(new Uri("https://billing.foundation.test/"), handler),
            _ => Task.FromResult(user is { } id ? new DesktopBillingIdentity(id, "token") : null),
            new EntitlementsCacheStore(cachePath),
            time);

        var sameUser = Reader(UserId);
        await sameUser.InitializeFromCacheAsync(CancellationToken.None);
        // A grant cached for one user is not applied to another user.
        var otherUser = Reader(Guid.NewGuid());
        await otherUser.InitializeFromCacheAsync(CancellationToken.None);
        // A clock 25 hours ahead makes the cached grant too old to apply.
        var dayLater = Reader(UserId, new ManualTimeProvider(DateTimeOffset.UtcNow.AddHours(25)));
        await dayLater.InitializeFromCacheAsync(CancellationToken.None);

        Assert.True(sameUser.IsPremium);
        Assert.False(otherUser.IsPremium);
        Assert.False(dayLater.IsPremium);
    }

    private sealed class RecordingDialog : IPremiumGateDialog
    {
        public List<(PremiumFeature Feature, string? Context)> Shown { get; } = [];

        public Task ShowAsync(PremiumFeature feature, string? contextName)
        {
            Shown.Add((feature, contextName));
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task PremiumGate_RefusesAndShowsThePromptUntilTheBackendGrantsPremium()
    {
        // The first subscription check is inactive, the second active.
        var handler = new ScriptedHandler(
            _ => ScriptedHandler.Json(HttpStatusCode.OK, SubscriptionJson(false)),
            _ => ScriptedHandler.Json(HttpStatusCode.OK, SubscriptionJson(true)));
        var (store, directory) = CreateEntitlements(handler, UserId);
        using var _ = directory;
        var dialog = new RecordingDialog();
        var gate = new PremiumGate(store, dialog);

        // The first call is refused and shows the prompt with the feature and the character name.
        // The second call refreshes to premium, passes and shows no prompt, so the dialog appears
        // exactly once.
        var first = await gate.EnsurePremiumAsync(PremiumFeature.CallCharacter, "ミク", CancellationToken.None);
        var second = await gate.EnsurePremiumAsync(PremiumFeature.CallCharacter, "ミク", CancellationToken.None);

        Assert.False(first);
        Assert.True(second);
        Assert.Equal([(PremiumFeature.CallCharacter, (string?)"ミク")], dialog.Shown);
    }

    [Fact]
    public async Task Checkout_AcceptsOnlyAnHttpsUrlFromTheBackend()
    {
        var handler = new ScriptedHandler(
            _ => ScriptedHandler.Json(HttpStatusCode.OK, """{"url":"https://pay.example.com/s/1"}"""),
            _ => ScriptedHandler.Json(HttpStatusCode.OK, """{"url":"javascript:alert(1)"}"""));
        using var client = new DesktopBillingClient(new Uri("https://billing.foundation.test/"), handler);

        Assert.Equal(new Uri("https://pay.example.com/s/1"), await client.CreateCheckoutSessionAsync("t", CancellationToken.None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.CreateCheckoutSessionAsync("t", CancellationToken.None));
    }
}
