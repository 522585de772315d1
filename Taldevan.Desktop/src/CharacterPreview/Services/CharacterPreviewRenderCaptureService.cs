using System.IO;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.CharacterPreview.Services;

/// <summary>
/// Asks a renderer to draw the character into an image file and waits until the renderer reports
/// that capture as completed or failed.
/// </summary>
public sealed class CharacterPreviewRenderCaptureService
{
    internal const int CaptureWidth = 1024;
    internal const int CaptureHeight = 1024;
    private static readonly TimeSpan CaptureTimeout = TimeSpan.FromSeconds(30);
    private readonly CharacterRendererSession _renderer;
    private readonly string _outputDirectory;

    public CharacterPreviewRenderCaptureService(CharacterRendererSession renderer)
        : this(renderer, DaldalixDesktopProduct.ResolveLocalAppDataPath("CharacterCards", "captures"))
    {
    }

    internal CharacterPreviewRenderCaptureService(CharacterRendererSession renderer, string outputDirectory)
    {
        _renderer = renderer;
        _outputDirectory = outputDirectory;
    }

    /// <summary>
    /// Returns the path of the captured image. Throws when the target has no active renderer, when
    /// the renderer reports a failure, or after 30 seconds without an answer.
    /// </summary>
    public async Task<string> CaptureAsync(CharacterRendererTarget target, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_outputDirectory);
        var captureId = Guid.NewGuid().ToString("N");
        var outputPath = Path.Combine(_outputDirectory, captureId + ".png");
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnCaptureStateChanged(PreviewImageCaptureStateEvent state)
        {
            if (!string.Equals(state.CaptureId, captureId, StringComparison.Ordinal))
            {
                return;
            }

            if (state.State == PreviewImageCaptureState.Completed)
            {
                completion.TrySetResult(string.IsNullOrWhiteSpace(state.OutputPath) ? outputPath : state.OutputPath);
            }
            else if (state.State == PreviewImageCaptureState.Failed)
            {
                completion.TrySetException(new InvalidOperationException(
                    string.IsNullOrWhiteSpace(state.Message) ? "キャラクターの撮影に失敗しました。" : state.Message));
            }
        }

        _renderer.PreviewImageCaptureStateChanged += OnCaptureStateChanged;
        try
        {
            if (!_renderer.QueueCapturePreviewImage(captureId, outputPath, CaptureWidth, CaptureHeight, target))
            {
                throw new InvalidOperationException("キャラクターが表示されていないため撮影できません。");
            }

            return await completion.Task.WaitAsync(CaptureTimeout, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _renderer.PreviewImageCaptureStateChanged -= OnCaptureStateChanged;
        }
    }
}
