using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed class CharacterRendererAssetServer : IAsyncDisposable
{
    private readonly string? _rendererRootOverride;
    /// <summary>
    /// Maps a registration id (a GUID as 32 hex digits) to the full path of a file; the asset route
    /// looks it up on each request, so the file is read at request time and can be fetched more
    /// than once.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _assetPaths = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds stream assets by id until their CharacterRendererAssetRegistration is disposed; the
    /// asset route checks this map before the file-path map.
    /// </summary>
    private readonly ConcurrentDictionary<string, StreamAssetSource> _streamAssets = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds capture ids whose output paths are taken out on the first matching PUT, so each
    /// capture URL accepts a single upload.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _capturePaths = new(StringComparer.Ordinal);
    /// <summary>
    /// Shared by the static-file middleware and the asset route, so both map file extensions to the
    /// same MIME types.
    /// </summary>
    private readonly FileExtensionContentTypeProvider _contentTypes = new();
    private IHost? _host;

    public CharacterRendererAssetServer()
    {
    }

    internal CharacterRendererAssetServer(string rendererRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rendererRoot);
        _rendererRootOverride = Path.GetFullPath(rendererRoot);
    }

    public Uri? BaseUri { get; private set; }

    public Uri? RendererUri => BaseUri is null ? null : new Uri(BaseUri, "/index.html");

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // A second call does nothing once a host exists.
        if (_host is not null) return;
        var rendererRoot = _rendererRootOverride ?? ResolveRendererRoot();
        if (!Directory.Exists(rendererRoot))
            throw new DirectoryNotFoundException($"Character Web renderer was not found: {rendererRoot}. Run npm run build in desktop/Taldevan.CharacterWeb.");
        // The port is picked before building the host so that BaseUri can be formed from it and
        // Kestrel can listen on that exact number.
        var port = ReserveLoopbackPort();
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = [],
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(options => options.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        // Added before the file middleware so that every response passing through, static files
        // included, carries no-store.
        app.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            await next(context).ConfigureAwait(false);
        });
        // Must come before UseStaticFiles: it rewrites a directory request such as "/" to
        // "/index.html", which the static-file middleware then serves.
        app.UseDefaultFiles(new DefaultFilesOptions
        {
            FileProvider = new PhysicalFileProvider(rendererRoot),
        });
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(rendererRoot),
            ContentTypeProvider = _contentTypes,
        });
        // Only the id selects the asset; the fileName segment is not checked against the
        // registration.
        app.MapGet("/assets/{id}/{fileName}", async (string id, string fileName, HttpContext context) =>
        {
            if (_streamAssets.TryGetValue(id, out var streamAsset))
            {
                context.Response.ContentType = streamAsset.ContentType;
                // The length comes from the registration, so the opened stream should yield
                // exactly contentLength bytes.
                context.Response.ContentLength = streamAsset.ContentLength;
                await using var source = await streamAsset.OpenReadAsync(context.RequestAborted).ConfigureAwait(false);
                await source.CopyToAsync(context.Response.Body, context.RequestAborted).ConfigureAwait(false);
                return;
            }

            // Returns 404 when the id is unknown or the file was removed after registration.
            if (!_assetPaths.TryGetValue(id, out var path) || !File.Exists(path))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            if (!_contentTypes.TryGetContentType(path, out var contentType))
                contentType = "application/octet-stream";
            context.Response.ContentType = contentType;
            context.Response.ContentLength = new FileInfo(path).Length;
            await using var stream = File.OpenRead(path);
            await stream.CopyToAsync(context.Response.Body, context.RequestAborted).ConfigureAwait(false);
        });
        app.MapPut("/captures/{id}", async (string id, HttpContext context) =>
        {
            // TryRemove takes the id out before writing, so a repeated PUT with the same id gets
            // 404.
            if (!_capturePaths.TryRemove(id, out var path))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            // Path.GetDirectoryName returns null for a root path, and then only the temp directory
            // is ensured.
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? Path.GetTempPath());
            // File.Create overwrites any existing file at the path.
            await using var output = File.Create(path);
            await context.Request.Body.CopyToAsync(output, context.RequestAborted).ConfigureAwait(false);
            context.Response.StatusCode = StatusCodes.Status204NoContent;
        });

        _host = app;
        // Set before the host starts; the Register methods only check BaseUri, so they work as
        // soon as it is set.
        BaseUri = new Uri($"http://127.0.0.1:{port}");
        await _host.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The path is made full against the current directory now, and the name is escaped, so "my
    /// file.glb" becomes /assets/{id}/my%20file.glb.
    /// </summary>
    public Uri RegisterAsset(string path)
    {
        if (BaseUri is null)
            throw new InvalidOperationException("Character renderer asset server is not running.");
        var id = Guid.NewGuid().ToString("N");
        _assetPaths[id] = Path.GetFullPath(path);
        var fileName = Uri.EscapeDataString(Path.GetFileName(path));
        return new Uri(BaseUri, $"/assets/{id}/{fileName}");
    }

    public CharacterRendererAssetRegistration RegisterStreamAsset(
        string fileName,
        string contentType,
        long contentLength,
        Func<CancellationToken, Task<Stream>> openReadAsync)
    {
        if (BaseUri is null)
            throw new InvalidOperationException("Character renderer asset server is not running.");
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentException.ThrowIfNullOrWhiteSpace(contentType);
        ArgumentNullException.ThrowIfNull(openReadAsync);
        // Zero is rejected as well as negatives, because this value becomes the response
        // Content-Length.
        if (contentLength <= 0)
            throw new ArgumentOutOfRangeException(nameof(contentLength));

        // Path.GetFileName strips any directory, so "textures/a.png" becomes "a.png", fails the
        // comparison and throws.
        var safeFileName = Path.GetFileName(fileName);
        if (!string.Equals(safeFileName, fileName, StringComparison.Ordinal))
            throw new ArgumentException("Asset file name must not contain a directory.", nameof(fileName));
        var id = Guid.NewGuid().ToString("N");
        _streamAssets[id] = new StreamAssetSource(contentType, contentLength, openReadAsync);
        var uri = new Uri(BaseUri, $"/assets/{id}/{Uri.EscapeDataString(safeFileName)}");
        // Disposing the registration removes the id; later requests then fall through to
        // _assetPaths and get 404.
        return new CharacterRendererAssetRegistration(uri, () => _streamAssets.TryRemove(id, out _));
    }

    public Uri RegisterCapture(string outputPath)
    {
        if (BaseUri is null)
            throw new InvalidOperationException("Character renderer asset server is not running.");
        var id = Guid.NewGuid().ToString("N");
        _capturePaths[id] = Path.GetFullPath(outputPath);
        return new Uri(BaseUri, $"/captures/{id}");
    }

    internal void SetBaseUriForTesting(Uri baseUri) => BaseUri = baseUri;

    /// <summary>
    /// Allows the host two seconds to finish requests that are still running before it is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_host is not null)
        {
            await _host.StopAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            _host.Dispose();
        }
    }

    /// <summary>
    /// Prefers the packaged copy when it contains index.html, and otherwise tries the dist folder
    /// four levels above baseDirectory. When neither has index.html, it returns the packaged path,
    /// so StartAsync reports that path as missing.
    /// </summary>
    internal static string ResolveRendererRoot(string baseDirectory)
    {
        var packaged = Path.Combine(baseDirectory, "Assets", "CharacterWeb");
        if (File.Exists(Path.Combine(packaged, "index.html")))
            return packaged;

        var source = Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "..", "Taldevan.CharacterWeb", "dist"));
        return File.Exists(Path.Combine(source, "index.html")) ? source : packaged;
    }

    private static string ResolveRendererRoot() => ResolveRendererRoot(AppContext.BaseDirectory);

    /// <summary>
    /// Binds to port 0 so the OS picks a free port, reads that port, then stops the listener to
    /// release it for Kestrel.
    /// </summary>
    private static int ReserveLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    private sealed record StreamAssetSource(
        string ContentType,
        long ContentLength,
        Func<CancellationToken, Task<Stream>> OpenReadAsync);
}

public sealed class CharacterRendererAssetRegistration : IDisposable
{
    private Action? _unregister;

    public CharacterRendererAssetRegistration(Uri uri, Action unregister)
    {
        _unregister = unregister;
        Uri = uri;
    }

    public Uri Uri { get; }

    /// <summary>
    /// Interlocked.Exchange clears the callback atomically, so unregistering runs at most once even
    /// when Dispose is called again or from several threads.
    /// </summary>
    public void Dispose()
        => Interlocked.Exchange(ref _unregister, null)?.Invoke();
}
