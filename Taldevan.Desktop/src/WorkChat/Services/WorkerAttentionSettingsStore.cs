using System.Text.Json;
using Taldevan.Desktop.Features.WorkChat.Models;

namespace Taldevan.Desktop.Features.WorkChat.Services;

public sealed class WorkerAttentionSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// Any missing, unreadable or malformed file yields the defaults, so loading never throws
    /// because of file content.
    /// </summary>
    public async Task<WorkerAttentionSettingsState> LoadAsync(CancellationToken cancellationToken)
    {
        var path = ResolvePath();
        if (!File.Exists(path))
        {
            return WorkerAttentionSettingsState.Default;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var state = await JsonSerializer.DeserializeAsync<WorkerAttentionSettingsState>(
                stream,
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
            return state?.Normalize() ?? WorkerAttentionSettingsState.Default;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return WorkerAttentionSettingsState.Default;
        }
    }

    public async Task SaveAsync(WorkerAttentionSettingsState settings, CancellationToken cancellationToken)
    {
        var path = ResolvePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppContext.BaseDirectory);
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(
            stream,
            settings.Normalize(),
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
    }

    private static string ResolvePath()
    {
        return DaldalixDesktopProduct.ResolveLocalAppDataPath("Settings", "worker-attention-settings.json");
    }
}
