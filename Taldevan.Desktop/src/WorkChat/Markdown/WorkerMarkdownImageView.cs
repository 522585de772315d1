using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Taldevan.Desktop.Features.WorkChat.Markdown.Images;

namespace Taldevan.Desktop.Features.WorkChat.Markdown;

/// <summary>
/// Shows one Markdown image: the alt text while it loads, the decoded bitmap once loaded, or the
/// reason it can't be shown. A new input cancels the load of the previous one.
/// </summary>
internal sealed class WorkerMarkdownImageView : ContentControl
{
    private CancellationTokenSource? _loadCancellation;
    private IDisposable? _budgetLease;
    private string? _source;
    private string? _workspaceRoot;

    /// <summary>
    /// A non-null rejection is shown in place of the image and nothing is loaded.
    /// </summary>
    internal void SetInput(string? source, string altText, string? workspaceRoot, string? rejection)
    {
        // When the same source and root are already shown as an image, the bitmap is kept. While a
        // load is still running, Content is text, so the same input starts a new load.
        if (rejection is null && Content is Image && source == _source && workspaceRoot == _workspaceRoot)
        {
            return;
        }

        _source = source;
        _workspaceRoot = workspaceRoot;
        // The completion of the earlier load checks its own token on the UI thread, so its result
        // is dropped.
        _loadCancellation?.Cancel();
        _loadCancellation = null;
        ReleaseBitmap();
        if (rejection is not null || string.IsNullOrWhiteSpace(source))
        {
            ShowText(rejection ?? altText);
            return;
        }

        ShowText(altText);
        _loadCancellation = new CancellationTokenSource();
        // Not awaited. LoadAsync marshals its result and its failures back to the UI thread
        // itself.
        _ = LoadAsync(source, workspaceRoot ?? string.Empty, _loadCancellation);
    }

    private async Task LoadAsync(string source, string workspaceRoot, CancellationTokenSource cancellation)
    {
        try
        {
            var loaded = await WorkerMarkdownImageServices.Loader
                .LoadAsync(source, workspaceRoot, cancellation.Token)
                .ConfigureAwait(false);
            // Decoding runs off the UI thread.
            var bitmap = await Task.Run(() => Decode(loaded), cancellation.Token).ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (cancellation.IsCancellationRequested)
                {
                    bitmap.Dispose();
                    return;
                }

                // Four bytes per pixel, so 1000×800 gives 3,200,000. The long cast keeps sizes
                // such as 40000×40000×4 from overflowing int.
                var decodedBytes = (long)bitmap.PixelSize.Width * bitmap.PixelSize.Height * 4;
                _budgetLease = WorkerMarkdownDecodedImageBudget.Shared.Register(
                    decodedBytes,
                    () => Dispatcher.UIThread.Post(() =>
                    {
                        // Eviction acts only while this bitmap is still the one shown. If a newer
                        // image replaced it, the callback does nothing.
                        if (Content is Image { Source: var shown } && ReferenceEquals(shown, bitmap))
                        {
                            _budgetLease = null;
                            ShowText("画像はメモリ上限のため解放されました。");
                            bitmap.Dispose();
                        }
                    }));
                Content = new Image { Source = bitmap, MaxWidth = bitmap.Size.Width, MaxHeight = bitmap.Size.Height };
            });
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (WorkerMarkdownImageLoadException exception)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!cancellation.IsCancellationRequested)
                {
                    ShowText(exception.Failure.Detail);
                }
            });
        }
    }

    /// <summary>
    /// Decodes with the longest edge capped, so a large image costs no more memory than it shows.
    /// </summary>
    private static Bitmap Decode(WorkerMarkdownLoadedImage loaded)
    {
        using var stream = new MemoryStream(loaded.EncodedBytes);
        var edge = WorkerMarkdownImageValidator.MaximumDecodedLongestEdge;
        // Larger images are scaled by their longest edge. A 4000×3000 image decodes to width edge,
        // and its height scales in proportion.
        if (loaded.ImageInfo.Width <= edge && loaded.ImageInfo.Height <= edge)
        {
            return new Bitmap(stream);
        }

        return loaded.ImageInfo.Width >= loaded.ImageInfo.Height
            ? Bitmap.DecodeToWidth(stream, edge)
            : Bitmap.DecodeToHeight(stream, edge);
    }

    private void ShowText(string text)
    {
        Content = new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    }

    private void ReleaseBitmap()
    {
        var lease = _budgetLease;
        _budgetLease = null;
        var shown = (Content as Image)?.Source as Bitmap;
        // Content is cleared before the bitmap is disposed, so no Image still holds a disposed
        // bitmap.
        Content = null;
        lease?.Dispose();
        shown?.Dispose();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _loadCancellation?.Cancel();
        _loadCancellation = null;
        ReleaseBitmap();
        // Cleared so that a later SetInput with the same source loads again after reattachment.
        _source = null;
    }
}
