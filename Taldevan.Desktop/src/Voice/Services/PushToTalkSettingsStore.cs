/*
 * Stores push-to-talk settings as indented JSON at one fixed path. Load falls back to Default when
 * the file is missing or unreadable, and both Load and SaveAsync pass the state through Normalize.
 * SaveAsync writes to a uniquely named temporary file in the target directory, then moves it over
 * the target; the finally removes the temporary file if the write or the move fails.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

public sealed class PushToTalkSettingsStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; enums are written
    /// as camelCase strings, and integer values are still accepted when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    private readonly string _path;

    public PushToTalkSettingsStore()
        : this(ResolveDefaultPath())
    {
    }

    public PushToTalkSettingsStore(string path)
    {
        // Made absolute once here, so a relative path resolves against the current directory at
        // construction time.
        _path = Path.GetFullPath(path);
    }

    public PushToTalkSettingsState Load()
    {
        if (!File.Exists(_path))
        {
            return PushToTalkSettingsState.Default;
        }

        try
        {
            using var stream = File.OpenRead(_path);
            return JsonSerializer.Deserialize<PushToTalkSettingsState>(stream, JsonOptions)?.Normalize()
                ?? PushToTalkSettingsState.Default;
        }
        catch
        {
            return PushToTalkSettingsState.Default;
        }
    }

    public async Task SaveAsync(PushToTalkSettingsState settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var directory = ResolveDirectory(_path);
        Directory.CreateDirectory(directory);

        // The dot prefix and GUID make the name unique, and CreateNew below fails instead of
        // overwriting if the name already exists.
        var tempPath = Path.Combine(
            directory,
            $".{Path.GetFileName(_path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(
                             tempPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 4096,
                             FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, settings.Normalize(), JsonOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Runs only after the stream is disposed, so the temporary file is closed before it
            // replaces the target.
            File.Move(tempPath, _path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    public static string ResolveDefaultPath()
    {
        return DaldalixDesktopProduct.ResolveLocalAppDataPath("Settings", "voice-input-settings.json");
    }

    private static string ResolveDirectory(string path)
    {
        var directory = Path.GetDirectoryName(path);
        // Falls back to the application base directory when the path has no directory part.
        return string.IsNullOrWhiteSpace(directory)
            ? AppContext.BaseDirectory
            : directory;
    }
}
