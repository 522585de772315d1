using System.Text.Json;
using System.Text.Json.Serialization;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Reads the agent settings file. A missing file, or one that cannot be read or parsed, gives the
/// default settings with a status that says so.
/// </summary>
public sealed class AgentSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _path;

    public AgentSettingsStore()
        : this(ResolveDefaultPath())
    {
    }

    public AgentSettingsStore(string path)
    {
        _path = Path.GetFullPath(path);
    }

    public static string ResolveDefaultPath()
    {
        return DaldalixDesktopProduct.ResolveLocalAppDataPath("Settings", "agent-settings.json");
    }

    /// <summary>
    /// The user's home folder; the current directory when the OS reports none.
    /// </summary>
    public static string ResolveDefaultWorkspace()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return string.IsNullOrWhiteSpace(home) ? Environment.CurrentDirectory : home;
    }

    public static WorkModelSettings NormalizeModelSettings(WorkModelSettings? settings, WorkModelSettings fallback)
        => WorkModelSettingsNormalizer.Normalize(settings, fallback);

    internal async Task<AgentSettingsLoadResult> LoadWithStatusAsync(CancellationToken cancellationToken)
    {
        var defaults = AgentSettings.Default(ResolveDefaultWorkspace());
        if (!File.Exists(_path))
        {
            return new AgentSettingsLoadResult(defaults, AgentSettingsLoadStatus.Missing);
        }

        try
        {
            await using var stream = File.OpenRead(_path);
            var settings = await JsonSerializer.DeserializeAsync<AgentSettings>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            return settings is null
                ? new AgentSettingsLoadResult(defaults, AgentSettingsLoadStatus.RecoveredFromError)
                : new AgentSettingsLoadResult(settings, AgentSettingsLoadStatus.Loaded);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AgentSettingsLoadResult(defaults, AgentSettingsLoadStatus.RecoveredFromError);
        }
    }

    /// <summary>
    /// Writes to a temporary file beside the settings file and moves it into place, so a failed
    /// write leaves the previous settings readable.
    /// </summary>
    public async Task SaveAsync(AgentSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporaryPath = _path + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken).ConfigureAwait(false);
        }

        File.Move(temporaryPath, _path, overwrite: true);
    }
}

internal sealed record AgentSettingsLoadResult(
    AgentSettings Settings,
    AgentSettingsLoadStatus Status);

public static class AgentProviderLabels
{
    /// <summary>
    /// Unknown provider kinds throw rather than falling back to a generic label.
    /// </summary>
    public static string DisplayName(AgentProviderKind provider)
        => provider switch
        {
            AgentProviderKind.Codex => "Codex",
            AgentProviderKind.Copilot => "Copilot",
            _ => throw new ArgumentOutOfRangeException(nameof(provider), provider, "未対応のProviderです。")
        };
}
