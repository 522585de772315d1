using System.IO;
using System.Text.Json;
using Taldevan.Desktop.Features.Shell.Models;

namespace Taldevan.Desktop.Features.Shell.Services;

/// <summary>
/// Stores appearance settings as indented JSON using the web defaults (camelCase names), in one
/// file.
/// </summary>
public sealed class AppAppearanceSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _path;

    public AppAppearanceSettingsStore()
        : this(DaldalixDesktopProduct.ResolveLocalAppDataPath("Settings", "appearance-settings.json"))
    {
    }

    public AppAppearanceSettingsStore(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Synchronous, for start-up before any window exists. A missing, unreadable or malformed file
    /// gives the defaults.
    /// </summary>
    public AppAppearanceSettingsState Load()
    {
        if (!File.Exists(_path))
        {
            return AppAppearanceSettingsState.Default;
        }

        try
        {
            using var stream = File.OpenRead(_path);
            // A file that holds JSON null deserializes to null and also gives the defaults.
            return JsonSerializer.Deserialize<AppAppearanceSettingsState>(stream, JsonOptions)?.Normalize()
                ?? AppAppearanceSettingsState.Default;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return AppAppearanceSettingsState.Default;
        }
    }

    /// <summary>
    /// Falls back in the same cases as Load. Cancellation is not caught, so
    /// OperationCanceledException reaches the caller.
    /// </summary>
    public async Task<AppAppearanceSettingsState> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            return AppAppearanceSettingsState.Default;
        }

        try
        {
            await using var stream = File.OpenRead(_path);
            var state = await JsonSerializer.DeserializeAsync<AppAppearanceSettingsState>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            return state?.Normalize() ?? AppAppearanceSettingsState.Default;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return AppAppearanceSettingsState.Default;
        }
    }

    public async Task SaveAsync(AppAppearanceSettingsState settings, CancellationToken cancellationToken)
    {
        // Creates the settings folder on first save.
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? AppContext.BaseDirectory);
        // File.Create truncates an existing file before the new contents are written. Normalize is
        // applied on save as well as on load.
        await using var stream = File.Create(_path);
        await JsonSerializer.SerializeAsync(stream, settings.Normalize(), JsonOptions, cancellationToken).ConfigureAwait(false);
    }
}
