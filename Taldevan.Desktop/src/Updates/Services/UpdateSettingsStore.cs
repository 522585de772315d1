/*
 * Keeps update settings as indented web-style JSON in one file, by default in the local
 * application data settings folder. LoadAsync falls back to UpdateSettingsState.Default when the
 * file is missing or unreadable, or when it is malformed or deserializes to null. It normalizes
 * anything it reads, and SaveAsync normalizes again before writing.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.Updates.Models;

namespace Taldevan.Desktop.Features.Updates.Services;

public sealed class UpdateSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _path;

    public UpdateSettingsStore()
        : this(ResolveDefaultPath())
    {
    }

    public UpdateSettingsStore(string path)
    {
        _path = path;
    }

    public async Task<UpdateSettingsState> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            return UpdateSettingsState.Default;
        }

        try
        {
            await using var stream = File.OpenRead(_path);
            var settings = await JsonSerializer
                .DeserializeAsync<UpdateSettingsState>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            return settings?.Normalize() ?? UpdateSettingsState.Default;
        }
        catch
        {
            return UpdateSettingsState.Default;
        }
    }

    public async Task SaveAsync(UpdateSettingsState settings, CancellationToken cancellationToken)
    {
        // A null directory name falls back to the application base directory before the folder is
        // created.
        var directory = Path.GetDirectoryName(_path) ?? AppContext.BaseDirectory;
        Directory.CreateDirectory(directory);

        // File.Create truncates any existing file, so the whole document is rewritten on every
        // save.
        await using var stream = File.Create(_path);
        await JsonSerializer
            .SerializeAsync(stream, settings.Normalize(), JsonOptions, cancellationToken)
            .ConfigureAwait(false);
    }

    public static string ResolveDefaultPath()
        => DaldalixDesktopProduct.ResolveLocalAppDataPath("Settings", "update-settings.json");
}
