/*
 * Reads and writes the display settings as indented JSON with web defaults, which use camelCase
 * names and case-insensitive reading. Loading reads from a path chosen between the current and the
 * legacy locations, while saving always writes to the current path, so a legacy file is carried
 * forward on the first save. Both directions go through Normalize.
 */
namespace Taldevan.Desktop.Features.Display.Services;

using System.Threading;
using System.Text.Json;
using Taldevan.Desktop.Features.Display.Models;

public sealed class DisplaySettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public async Task<DisplaySettingsState> LoadAsync(CancellationToken cancellationToken)
    {
        var path = ResolveReadPath();
        if (!File.Exists(path))
        {
            return DisplaySettingsState.Default;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var state = await JsonSerializer.DeserializeAsync<DisplaySettingsState>(
                stream,
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
            // A missing file, a JSON null or any exception, including cancellation or malformed
            // content, yields the defaults instead of failing.
            return state?.Normalize() ?? DisplaySettingsState.Default;
        }
        catch
        {
            return DisplaySettingsState.Default;
        }
    }

    public async Task SaveAsync(DisplaySettingsState settings, CancellationToken cancellationToken)
    {
        var path = ResolvePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppContext.BaseDirectory);

        // File.Create truncates an existing file before the new content is written.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(
            stream,
            settings.Normalize(),
            JsonOptions,
            cancellationToken).ConfigureAwait(false);
    }

    private static string ResolvePath()
    {
        return DaldalixDesktopProduct.ResolveLocalAppDataPath("Settings", "display-settings.json");
    }

    private static string ResolveReadPath()
    {
        return DaldalixDesktopProduct.ResolveExistingFileOrDefault(
            ResolvePath(),
            DaldalixDesktopProduct.ResolveLegacyLocalAppDataPath("Settings", "display-settings.json"));
    }
}
