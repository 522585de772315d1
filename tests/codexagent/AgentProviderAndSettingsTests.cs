/*
 * Tests agent provider ids, the provider registry, settings lookups, the configuration catalog,
 * the settings store and the child process health tracker. Provider ids are trimmed and compared
 * without regard to case, and legacy names are mapped to current ids. The registry and the
 * settings both look providers up by that normalized form.
 */
using System.Diagnostics;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Tests.CodexAgent;

public sealed class AgentProviderAndSettingsTests
{
    [Fact]
    public void ProviderIds_NormalizeLegacyNamesAndMapBackOnlyWhereALegacyKindExists()
    {
        // " Codex " is trimmed and mapped to "openai-codex". "opencode" has no legacy kind, so
        // ToLegacy gives null for it.
        Assert.Equal("openai-codex", WorkerAgentProviderIds.Normalize(" Codex "));
        Assert.Equal("github-copilot", WorkerAgentProviderIds.FromLegacy(AgentProviderKind.Copilot));
        Assert.Equal(AgentProviderKind.Codex, WorkerAgentProviderIds.ToLegacy("OPENAI-CODEX"));
        Assert.Null(WorkerAgentProviderIds.ToLegacy("opencode"));
    }

    [Fact]
    public void Registry_RejectsIdsThatNormalizeToTheSameProvider()
    {
        // A minimal definition whose probe reports missing and whose factory throws, since only
        // the ids matter here.
        static WorkerAgentProviderDefinition Definition(string id) => new(
            id,
            id,
            () => new AgentAvailabilityProbe(AgentAvailabilityStatus.Missing, "missing", null!, []),
            () => throw new NotSupportedException(),
            "install",
            id);

        // "codex" and "openai-codex" normalize to the same provider, so registering both throws an
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => new WorkerAgentProviderRegistry([Definition("codex"), Definition("openai-codex")]));
        // A definition registered as "Copilot" is stored and found under its normalized id
        // "github-copilot".
        var registry = new WorkerAgentProviderRegistry([Definition("Copilot")]);
        Assert.True(registry.TryGet("github-copilot", out var definition));
        Assert.Equal("github-copilot", definition!.Id);
    }

    [Fact]
    public void Settings_ResolveTheCodexRuntimeAndProviderConfigurationByNormalizedId()
    {
        // The configuration is keyed "Codex" yet found under "openai-codex", so settings normalize
        // keys when looking them up.
        var settings = AgentSettings.Default("/work") with
        {
            ProviderSettings = new Dictionary<string, AgentProviderConfiguration>
            {
                ["Codex"] = new AgentProviderConfiguration()
            }
        };

        Assert.Equal("openai-codex", settings.ResolvedRuntime.ProviderId);
        Assert.True(settings.TryGetProviderConfiguration("openai-codex", out _));
        Assert.False(settings.TryGetProviderConfiguration("opencode", out _));
    }

    [Fact]
    public void ConfigurationCatalog_RunsOnProviderDefaultsWhenNothingIsPublished()
    {
        // With no published models the snapshot is NotPublished but still runnable on provider
        // defaults, while NotRequested is not runnable.
        var snapshot = AgentConfigurationCatalog.FromModels(Array.Empty<AgentModelDescriptor>());

        Assert.Equal(AgentConfigurationPublicationState.NotPublished, snapshot.State);
        Assert.True(snapshot.IsRunnable);
        Assert.False(AgentConfigurationSnapshot.NotRequested.IsRunnable);
    }

    [Fact]
    public async Task SettingsStore_ReportsMissingAndRecoversFromACorruptFile()
    {
        var path = Path.Combine(Path.GetTempPath(), "agent-settings-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            // One store reads a missing file and then a broken one. The missing file reports
            // Missing; the broken one falls back to defaults, with SelectedCharacterId "default",
            // and reports RecoveredFromError instead of throwing.
            var store = new AgentSettingsStore(path);
            var missing = await store.LoadWithStatusAsync(CancellationToken.None);
            await File.WriteAllTextAsync(path, "{ not json");
            var corrupt = await store.LoadWithStatusAsync(CancellationToken.None);

            Assert.Equal(AgentSettingsLoadStatus.Missing, missing.Status);
            Assert.Equal(AgentSettingsLoadStatus.RecoveredFromError, corrupt.Status);
            Assert.Equal("default", corrupt.Settings.SelectedCharacterId);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData("Stopped", 1, "Stopped")]
    [InlineData("LaunchFailed", null, "LaunchFailed")]
    [InlineData("NotStarted", 1, "NonZeroExit")]
    public void HealthTracker_KeepsHowTheProcessWasHandledOverItsExitCode(
        string fallback,
        int? exitCode,
        string expected)
    {
        // The fake reader reports a stopped process with the given exit code, so Capture runs
        // without any real process.
        var tracker = new AgentChildProcessHealthTracker(new StoppedProcessReader(exitCode), processorCount: 1);

        var snapshot = tracker.Capture(null, DateTimeOffset.UtcNow, Enum.Parse<AgentProcessExitCategory>(fallback), null);

        Assert.False(snapshot.IsRunning);
        Assert.Equal(expected, snapshot.ExitCategory.ToString());
    }

    private sealed class StoppedProcessReader(int? exitCode) : IAgentProcessMetricsReader
    {
        public AgentProcessRawHealth Read(Process process)
            => new(null, false, null, null, null, null, null, exitCode);
    }
}
