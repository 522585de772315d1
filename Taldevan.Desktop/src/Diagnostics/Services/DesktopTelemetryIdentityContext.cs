using System.IO;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

/// <summary>
/// The ids every telemetry event carries: the run (the diagnostic journal's run), the session (the
/// same id as the run, as the payload policy requires) and the installation (kept on disk across
/// runs).
/// </summary>
internal sealed record DesktopTelemetryIdentity(Guid RunId, Guid SessionId, string InstallationId);

internal static class DesktopTelemetryIdentityContext
{
    private static readonly object Gate = new();
    private static DesktopTelemetryIdentity? _current;

    /// <summary>
    /// Before Initialize, a fresh run id is used.
    /// </summary>
    internal static DesktopTelemetryIdentity Current
    {
        get
        {
            lock (Gate)
            {
                return _current ??= Create(null);
            }
        }
    }

    /// <summary>
    /// A run id that is not a Guid is replaced by a fresh one, so every event carries a valid id.
    /// </summary>
    internal static void Initialize(string? runId)
    {
        lock (Gate)
        {
            _current = Create(runId);
        }
    }

    private static DesktopTelemetryIdentity Create(string? runId)
    {
        var run = Guid.TryParse(runId, out var parsed) && parsed != Guid.Empty ? parsed : Guid.CreateVersion7();
        return new DesktopTelemetryIdentity(run, run, LoadOrCreateInstallationId());
    }

    private static string LoadOrCreateInstallationId()
    {
        var path = DaldalixDesktopProduct.ResolveLocalAppDataPath("Diagnostics", "installation-id");
        try
        {
            if (File.Exists(path)
                && Guid.TryParseExact(File.ReadAllText(path).Trim(), "D", out var stored)
                && stored != Guid.Empty)
            {
                return stored.ToString("D");
            }

            var created = Guid.NewGuid().ToString("D");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, created);
            return created;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Without a writable store the id lasts for this process only.
            return Guid.NewGuid().ToString("D");
        }
    }
}
