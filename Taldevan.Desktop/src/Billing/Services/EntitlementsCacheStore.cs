using System.IO;
using System.Text.Json;
using Taldevan.Desktop.Features.Billing.Models;

namespace Taldevan.Desktop.Features.Billing.Services;

/// <summary>
/// Keeps the last entitlement answer the backend gave, so the state is known before the first
/// refresh after start.
/// </summary>
public sealed class EntitlementsCacheStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string _path;

    public EntitlementsCacheStore()
        : this(DaldalixDesktopProduct.ResolveLocalAppDataPath("entitlements-cache.json"))
    {
    }

    public EntitlementsCacheStore(string path)
    {
        _path = path;
    }

    /// <summary>
    /// A missing or unreadable file gives null.
    /// </summary>
    public async Task<EntitlementsCacheState?> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<EntitlementsCacheState>(stream, JsonOptions, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public async Task SaveAsync(EntitlementsCacheState state, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var temporaryPath = _path + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, state, JsonOptions, cancellationToken).ConfigureAwait(false);
        }

        File.Move(temporaryPath, _path, overwrite: true);
    }

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (File.Exists(_path))
        {
            File.Delete(_path);
        }

        return Task.CompletedTask;
    }
}
