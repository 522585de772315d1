/*
 * Code-behind for a view that lets the user pick one ZIP archive through the platform file picker
 * and passes its local path to the bound view model. The click handler does nothing when the
 * DataContext is not the expected view model, the draft is not editable, or no top-level is found.
 * A cancelled picker is ignored, and any other failure is shown as a general draft error.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Taldevan.Desktop.Features.Voice.ViewModels;

namespace Taldevan.Desktop.Features.Voice.Views;

public partial class VoicepacketCreationView : UserControl
{
    public VoicepacketCreationView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Being async void, an exception escaping here could not be caught by the caller, so the body
    /// handles its own failures.
    /// </summary>
    private async void OnSelectVoicepacketZipClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not VoicepacketCreationViewModel viewModel)
        {
            return;
        }

        try
        {
            if (!viewModel.CanEditVoicepacketDraft)
            {
                return;
            }

            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
            {
                return;
            }

            var provider = topLevel.StorageProvider;
            var options = new FilePickerOpenOptions
            {
                Title = "ボイス用音声ZIPを選択",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    ZipFileType
                ]
            };

            var file = (await provider.OpenFilePickerAsync(options)).FirstOrDefault();
            // When the picker is dismissed, file is null. When the item has no local path, the
            // path is null. In both cases the stored path stays unchanged.
            var path = file?.TryGetLocalPath();
            if (!string.IsNullOrWhiteSpace(path))
            {
                viewModel.SetVoicepacketZipPath(path);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            viewModel.VoicepacketCreateDraft.SetError(
                "ZIPファイルを選択できませんでした。" + exception.Message,
                VoicepacketCreateDraftErrorTarget.General);
        }
    }

    /// <summary>
    /// Giving both patterns and MIME types restricts the dialog to ZIP archives whether a platform
    /// filters by extension or by type.
    /// </summary>
    private static readonly FilePickerFileType ZipFileType = new("ZIP")
    {
        Patterns = ["*.zip"],
        MimeTypes = ["application/zip", "application/x-zip-compressed"]
    };
}
