/*
 * Loads and saves the diagnostics consent settings as one indented JSON file. Both directions pass
 * through Normalize, so the file and the loaded state are always normalized. Loading falls back to
 * Default on a missing file, JSON null or a read or parse failure.
 */
using System.IO;
using System.Text.Json;
using Taldevan.Desktop.Features.Diagnostics.Models;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

public sealed class DiagnosticsConsentSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _path;

    public DiagnosticsConsentSettingsStore()
        : this(DaldalixDesktopProduct.ResolveLocalAppDataPath("diagnostics-consent.json"))
    {
    }

    /// <summary>
    /// The path is used as given, not made absolute.
    /// </summary>
    public DiagnosticsConsentSettingsStore(string path)
    {
        _path = path;
    }

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public async Task<DiagnosticsConsentSettingsState> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            return DiagnosticsConsentSettingsState.Default;
        }

        try
        {
            await using var stream = File.OpenRead(_path);
            var settings = await JsonSerializer
                .DeserializeAsync<DiagnosticsConsentSettingsState>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
            // A file holding JSON null deserializes to null and gives Default.
            return settings?.Normalize() ?? DiagnosticsConsentSettingsState.Default;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only these three exception types fall back; cancellation and other failures reach
            // the caller.
            return DiagnosticsConsentSettingsState.Default;
        }
    }

    public async Task SaveAsync(DiagnosticsConsentSettingsState settings, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_path);
        // A bare file name has an empty directory part, so nothing is created.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // File.Create truncates any existing file; a save that fails partway leaves a file that
        // LoadAsync reads as Default through the JsonException case.
        await using var stream = File.Create(_path);
        await JsonSerializer.SerializeAsync(stream, settings.Normalize(), JsonOptions, cancellationToken).ConfigureAwait(false);
    }
}
