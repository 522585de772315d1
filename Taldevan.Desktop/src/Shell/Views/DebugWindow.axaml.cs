/*
 * Debug-window code-behind that turns button clicks into calls on the MainWindowViewModel held in
 * its DataContext, and each handler does nothing when that view model is absent. The two pickers
 * hand a local path to the view model. The copy handler builds the transcript text, writes it to
 * the clipboard and reports the outcome back to the view model. Lighting preset buttons run a
 * command with the preset id.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Shell.ViewModels;

namespace Taldevan.Desktop.Features.Shell.Views;

public partial class DebugWindow : Window
{
    /// <summary>
    /// The picker can filter by the .vrm extension or, on platforms that filter by MIME type, by
    /// these two types.
    /// </summary>
    private static readonly FilePickerFileType VrmFileType = new("VRM")
    {
        Patterns = new[] { "*.vrm" },
        MimeTypes = new[] { "model/gltf-binary", "application/octet-stream" }
    };

    public DebugWindow()
    {
        InitializeComponent();
    }

    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    private async void OnSelectVrmClick(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select VRM",
            AllowMultiple = false,
            FileTypeFilter = [VrmFileType]
        });

        // A cancelled picker gives an empty or null list, so path is null and the handler returns.
        var path = files?.FirstOrDefault()?.Path.LocalPath;
        if (string.IsNullOrWhiteSpace(path))
            return;

        if (ViewModel is not null)
            await ViewModel.LoadVrmAsync(path);
    }

    private async void OnSelectWorkspaceClick(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Codex workspace",
            AllowMultiple = false
        });

        var path = folders?.FirstOrDefault()?.Path.LocalPath;
        // Only null or empty paths are rejected here, so a whitespace-only path still reaches
        // SetWorkspaceAsync.
        if (path is null || path.Length == 0)
            return;

        if (ViewModel is not null)
            await ViewModel.SetWorkspaceAsync(path);
    }

    private async void OnCopyTranscriptClick(object? sender, RoutedEventArgs e)
    {
        var vm = ViewModel;
        if (vm is null)
            return;

        var text = vm.BuildCopyableTranscriptText();
        // A blank transcript is reported as unavailable rather than copied as an empty string.
        if (string.IsNullOrWhiteSpace(text))
        {
            vm.NotifyTranscriptCopyUnavailable();
            return;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            vm.NotifyTranscriptCopyFailed("クリップボードを利用できません。");
            return;
        }

        // Clipboard errors are reported through their message, so they never escape this async
        // void handler.
        try
        {
            await clipboard.SetTextAsync(text);
            vm.NotifyTranscriptCopySucceeded();
        }
        catch (Exception ex)
        {
            vm.NotifyTranscriptCopyFailed(ex.Message);
        }
    }

    private void OnLightingPresetClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
            return;

        if (button.DataContext is not LightingPresetOptionView preset)
            return;

        var command = ViewModel?.SelectGlobalLightingPresetCommand;
        // Comparing with true makes a null command count as not executable.
        if (command?.CanExecute(preset.Id) != true)
            return;

        command.Execute(preset.Id);
        e.Handled = true;
    }
}
