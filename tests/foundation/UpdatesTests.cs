/*
 * Checks the update context shared per backend root, the backend HTTP client that sends the app
 * version and learns the update policy from replies, and the update service's version gate. Every
 * test uses a random backend host, so no shared context carries state from one test into another.
 */
using System.Net;
using Taldevan.Desktop.Features.Updates.Services;
using Taldevan.Shared.BackendDesktop.Updates;

namespace Taldevan.Tests.Foundation;

public sealed class UpdatesTests
{
    private static Uri UniqueBackend() => new($"https://{Guid.NewGuid():N}.updates.test/some/path");

    private static DesktopUpdatePolicy Policy(long revision, string? minimum = "999.0.0")
        => new("stable", minimum, "更新してください", revision, DateTimeOffset.UtcNow, "/download");

    [Fact]
    public void Context_IsSharedPerBackendRoot_AndTakesOnlyNewerValidPolicies()
    {
        var backend = UniqueBackend();
        var context = DesktopUpdateContext.For(backend);
        var changes = 0;
        context.Changed += () => changes++;

        // The lookup ignores the path: scheme, host and port alone must give back the same
        // context.
        Assert.Same(context, DesktopUpdateContext.For(new Uri(backend.GetLeftPart(UriPartial.Authority))));
        Assert.True(context.ApplyPolicy(Policy(2)));
        // The same revision, an older one and a different channel are all refused even with other
        // fields changed, so Changed fires once and the minimum stays 999.0.0.
        Assert.False(context.ApplyPolicy(Policy(2, minimum: "0.0.1")));
        Assert.False(context.ApplyPolicy(Policy(1, minimum: "0.0.1")));
        Assert.False(context.ApplyPolicy(Policy(3) with { Channel = "preview" }));

        Assert.Equal(1, changes);
        Assert.Equal("999.0.0", context.PolicyVersion);
        Assert.True(context.IsRequired);
        Assert.True(context.IsRestricted);
        Assert.Throws<InvalidOperationException>(context.ThrowIfRestricted);
    }

    [Fact]
    public void PreparingRestart_RestrictsWithoutRequiringAnUpdate()
    {
        var context = DesktopUpdateContext.For(UniqueBackend());

        // Preparing a restart restricts the app without any policy; clearing it lifts the
        // restriction, so ThrowIfRestricted no longer throws.
        context.SetPreparingRestart(true);

        Assert.False(context.IsRequired);
        Assert.True(context.IsRestricted);
        context.SetPreparingRestart(false);
        context.ThrowIfRestricted();
    }

    [Fact]
    public async Task BackendClient_SendsTheVersionAndLearnsThePolicyFromAnUpdateRequiredReply()
    {
        var backend = UniqueBackend();
        // The $$$ raw string needs three braces for interpolation, so the JSON's single braces
        // stay literal.
        var body = $$$"""
                   {"error":"{{{DesktopUpdateContract.RequiredError}}}",
                    "policy":{"channel":"stable","minimumSupportedVersion":"999.0.0","message":null,"revision":7,"updatedAt":null,"downloadPageUrl":null}}
                   """;
        // A 426 Upgrade Required reply carrying the policy; the client must copy revision 7 into
        // the shared context and still hand the body to the caller.
        var handler = new ScriptedHandler(_ => ScriptedHandler.Json(HttpStatusCode.UpgradeRequired, body));
        using var client = DesktopBackendHttpClient.Create(backend, handler);

        using var response = await client.GetAsync("api/characters");

        var context = DesktopUpdateContext.For(backend);
        // The relative path resolves against the backend root, so the /some/path part of the
        // backend address is dropped.
        Assert.Equal(new Uri(backend, "/api/characters"), handler.Requests[0].RequestUri);
        Assert.Equal(context.CurrentVersion, handler.Requests[0].Headers.GetValues(DesktopUpdateContract.VersionHeader).Single());
        Assert.Equal(7, context.Policy!.Revision);
        Assert.Contains(DesktopUpdateContract.RequiredError, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public void UpdateService_AppliesOnlyVersionsNewerThanTheRunningOneAndAtTheMinimum()
    {
        using var directory = new TemporaryDirectory();
        var context = DesktopUpdateContext.For(UniqueBackend());
        context.ApplyPolicy(Policy(1, minimum: "999.0.0"));
        using var service = new DaldalixDesktopUpdateService(
            new UpdateSettingsStore(Path.Combine(directory.Path, "update.json")),
            context: context);

        // 999.1.0 is newer than the running version and at least the minimum; 998.9.0 is below the
        // minimum, the running version is not newer, and unparsable text is refused.
        Assert.True(service.CanApplyVersion("999.1.0"));
        Assert.False(service.CanApplyVersion("998.9.0"));
        Assert.False(service.CanApplyVersion(context.CurrentVersion));
        Assert.False(service.CanApplyVersion("not a version"));
        Assert.True(service.CurrentSnapshot.IsRestricted);
    }
}
