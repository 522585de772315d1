/*
 * Hosts a character preview WebView and a motion editing workspace, and forwards file choices and
 * keyboard input to the view model. The view model's renderer is attached to the preview WebView
 * only while the control is in the visual tree and has a view model. It is swapped when the
 * DataContext changes and released on detach. Each layout pass recomputes the preview's position
 * and size and sends it to the view model only when it has changed. The motion workspace grid
 * switches between a side-column and a stacked layout depending on its width. File pickers supply
 * image and VRMA paths, and errors go to ShowGenerationAlertAsync as alerts.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Taldevan.Desktop.Features.CharacterPreview.Models;
using Taldevan.Desktop.Features.CharacterPreview.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Shell.Ports;

namespace Taldevan.Desktop.Features.Characters.Editor.Views;

public partial class CharacterEditorDetailsView : UserControl
{
    /// <summary>
    /// Widths in device-independent units. Navigation plus spacing plus editor minimums is 208 + 14
    /// + 480 = 702, the width below which the stacked layout is used.
    /// </summary>
    internal const double MotionNavigationPreferredWidth = 280;
    internal const double MotionNavigationMinimumWidth = 208;
    internal const double MotionEditorMinimumWidth = 480;
    internal const double MotionWorkspaceColumnSpacing = 14;
    internal const double MotionWorkspaceRowSpacing = 14;
    /// <summary>
    /// Filters for the file pickers. Each pairs extension patterns with MIME types so the platform
    /// dialog can match files either way.
    /// </summary>
    private static readonly FilePickerFileType PreviewImageFileType = new("画像")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp"],
        MimeTypes = ["image/png", "image/jpeg", "image/webp"],
    };

    private static readonly FilePickerFileType VrmaFileType = new("VRMA")
    {
        Patterns = ["*.vrma"],
        MimeTypes = ["model/gltf-binary", "application/octet-stream"],
    };

    private static readonly FilePickerFileType VrmFileType = new("VRM")
    {
        Patterns = ["*.vrm"],
        MimeTypes = ["model/gltf-binary", "application/octet-stream"],
    };
    /// <summary>
    /// The view model whose renderer currently holds the preview WebView. It is null when nothing
    /// is attached, and only AttachRenderer and DetachRenderer change it.
    /// </summary>
    private CharacterEditorDetailsViewModel? _attachedViewModel;
    /// <summary>
    /// The last bounds sent to the view model, used to suppress repeats. It is cleared on detach so
    /// that a newly attached view model always receives bounds.
    /// </summary>
    private CharacterPreviewBounds? _lastPreviewBounds;
    /// <summary>
    /// Created on the first WebView environment request and disposed when the control leaves the
    /// visual tree. A later request after re-attachment creates it again.
    /// </summary>
    private IDisposable? _previewWebViewCom;
    /// <summary>
    /// Set when a motion-add flyout opens and cleared when that same flyout closes.
    /// </summary>
    private Flyout? _activeMotionAddFlyout;
    /// <summary>
    /// Nullable so that the first call to UpdateMotionWorkspaceLayout always applies one of the two
    /// layouts, because null never equals true or false.
    /// </summary>
    private bool? _usesHorizontalMotionNavigation;
    private bool _isAttachedToVisualTree;

    public CharacterEditorDetailsView()
    {
        InitializeComponent();
        CharacterPreviewWebView.EnvironmentRequested += OnCharacterPreviewEnvironmentRequested;
        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
        // LayoutUpdated fires often; UpdateCharacterPreviewBounds compares against the last bounds
        // so the view model is not flooded.
        LayoutUpdated += OnLayoutUpdated;
    }

    private CharacterEditorDetailsViewModel? ViewModel => DataContext as CharacterEditorDetailsViewModel;

    private void OnCharacterPreviewEnvironmentRequested(object? sender, WebViewEnvironmentRequestedEventArgs e)
    {
        // ??= keeps a single initialization per attachment even if the environment is requested
        // more than once.
        _previewWebViewCom ??= WindowsComInitialization.InitializeForWebView();
        WindowsWebViewEnvironment.Configure(e);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        AttachRenderer();
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _isAttachedToVisualTree = true;
        AttachRenderer();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _isAttachedToVisualTree = false;
        DetachRenderer();
        _previewWebViewCom?.Dispose();
        _previewWebViewCom = null;
    }

    private void AttachRenderer()
    {
        // Attaching is deferred until the control is in the visual tree; OnAttachedToVisualTree
        // calls this method again at that point.
        if (!_isAttachedToVisualTree)
        {
            return;
        }

        var viewModel = ViewModel;
        // The view model is unchanged (this includes both being null), so only the bounds are
        // refreshed. UpdateCharacterPreviewBounds returns early when there is no view model.
        if (ReferenceEquals(_attachedViewModel, viewModel))
        {
            UpdateCharacterPreviewBounds();
            return;
        }

        // The previous renderer releases the WebView first, so at most one view model's renderer
        // holds it at a time.
        DetachRenderer();
        if (viewModel is null)
        {
            return;
        }

        _attachedViewModel = viewModel;
        _attachedViewModel.Renderer.Attach(CharacterRendererTarget.Preview, CharacterPreviewWebView);
        UpdateCharacterPreviewBounds();
    }

    private void DetachRenderer()
    {
        if (_attachedViewModel is null)
        {
            return;
        }

        _attachedViewModel.Renderer.Detach(CharacterRendererTarget.Preview, CharacterPreviewWebView);
        _attachedViewModel = null;
        // Forgetting the bounds makes the next attached view model receive them even if they are
        // identical.
        _lastPreviewBounds = null;
    }

    private async void OnSelectCharacterPreviewClick(object? sender, RoutedEventArgs e)
    {
        var viewModel = ViewModel;
        if (viewModel is null)
        {
            return;
        }

        var path = await PickSingleFileAsync("カスタム画像を選択", PreviewImageFileType).ConfigureAwait(true);
        if (path is null)
        {
            return;
        }

        try
        {
            // The chosen file is converted to PNG before its path is stored. Failures in
            // conversion or in the setter are shown as an alert with the exception message.
            viewModel.SetCharacterEditorPreviewPath(PreviewImageNormalizer.NormalizeToPng(path));
        }
        catch (Exception exception)
        {
            await ShowGenerationAlertAsync(new UserAlertView("カスタム画像の読み込みに失敗しました", exception.Message)).ConfigureAwait(true);
        }
    }

    private async void OnRevealCharacterVrmClick(object? sender, RoutedEventArgs e)
    {
        var path = ViewModel?.CharacterEditorDraft?.VrmPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // Exceptions from starting the file manager process surface here as an alert.
            RevealPathInFileManager(path);
        }
        catch (Exception exception)
        {
            await ShowGenerationAlertAsync(new UserAlertView("VRMファイルを表示できません", exception.Message)).ConfigureAwait(true);
        }
    }

    private void OnMotionAddFlyoutOpened(object? sender, EventArgs e)
    {
        _activeMotionAddFlyout = sender as Flyout;
    }

    private void OnMotionAddFlyoutClosed(object? sender, EventArgs e)
    {
        // Only the tracked flyout clears the field, so a late close of an older flyout cannot wipe
        // a newer one.
        if (ReferenceEquals(_activeMotionAddFlyout, sender))
        {
            _activeMotionAddFlyout = null;
        }
    }

    private async void OnUploadMotionLibraryClick(object? sender, RoutedEventArgs e)
    {
        var viewModel = ViewModel;
        if (viewModel is null)
        {
            return;
        }

        // The event is marked handled before the early returns, so it stops here even when no
        // dialog opens.
        e.Handled = true;
        // The revision is captured before the picker opens and handed to the upload after the
        // picker closes. A null revision means no dialog is shown.
        var dialogRevision = viewModel.CaptureMotionLibraryUploadRevision();
        if (dialogRevision is null)
        {
            return;
        }

        var path = await PickSingleFileAsync("VRMA ファイルを選択", VrmaFileType).ConfigureAwait(true);
        if (path is null)
        {
            return;
        }

        await viewModel.UploadMotionLibraryFileAsync(path, dialogRevision.Value).ConfigureAwait(true);
    }

    private async Task AddMotionFilesAsync(CharacterMotionGroupView group)
    {
        var viewModel = ViewModel;
        if (viewModel is null)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "VRMA ファイルを選択",
            AllowMultiple = true,
            FileTypeFilter = [VrmaFileType],
        }).ConfigureAwait(true);
        // Picked files are reduced to local paths, and blank ones are dropped.
        var paths = files
            .Select(static file => file.Path.LocalPath)
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .ToArray();

        for (var index = 0; index < paths.Length; index++)
        {
            // Only the last file is flagged for saving to the library; for three files the flags
            // are false, false, true. Each add is awaited so the files are processed in picking
            // order.
            var saveToLibrary = index == paths.Length - 1;
            await viewModel.AddCharacterEditorMotionPathAsync(group, paths[index], saveToLibrary).ConfigureAwait(true);
        }
    }

    private void OnResponseTestMessageTextBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter with no modifiers sends the message. Shift+Enter and other combinations fall
        // through unhandled.
        if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        var viewModel = ViewModel;
        if (viewModel?.SendResponseTestMessageCommand.CanExecute(null) != true)
        {
            return;
        }

        // The key is consumed only when the command actually runs.
        e.Handled = true;
        viewModel.SendResponseTestMessageCommand.Execute(null);
    }

    internal static bool ShouldUseHorizontalMotionNavigation(double availableWidth)
    {
        // For example, 701 selects the stacked layout, while 702 and above keep the side column.
        return availableWidth < MotionNavigationMinimumWidth + MotionWorkspaceColumnSpacing + MotionEditorMinimumWidth;
    }

    internal static double ResolveMotionNavigationWidth(double availableWidth)
    {
        // The navigation width takes whatever the editor minimum leaves, bounded to 208–280. For
        // 750 this gives 750 − 14 − 480 = 256; for 900 it gives 406, which is clamped to 280.
        return Math.Clamp(
            availableWidth - MotionWorkspaceColumnSpacing - MotionEditorMinimumWidth,
            MotionNavigationMinimumWidth,
            MotionNavigationPreferredWidth);
    }

    private void OnMotionWorkspaceSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateMotionWorkspaceLayout(e.NewSize.Width);
    }

    private void UpdateMotionWorkspaceLayout(double availableWidth)
    {
        var useHorizontal = ShouldUseHorizontalMotionNavigation(availableWidth);
        // In side-column mode the navigation width depends on the current width, so the columns
        // are reset on every size change and not only when the mode switches.
        if (!useHorizontal)
        {
            MotionWorkspaceLayout.ColumnDefinitions[0].Width = new GridLength(ResolveMotionNavigationWidth(availableWidth));
            MotionWorkspaceLayout.ColumnDefinitions[1].Width = new GridLength(MotionWorkspaceColumnSpacing);
            MotionWorkspaceLayout.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
        }

        // Visibility and grid placement change only when the mode flips.
        if (_usesHorizontalMotionNavigation == useHorizontal)
        {
            return;
        }

        _usesHorizontalMotionNavigation = useHorizontal;
        MotionVerticalNavigation.IsVisible = !useHorizontal;
        MotionHorizontalNavigation.IsVisible = useHorizontal;

        if (useHorizontal)
        {
            // Columns collapse so that the navigation, a spacing row and the editor stack
            // vertically, each spanning all three columns.
            MotionWorkspaceLayout.ColumnDefinitions[0].Width = new GridLength(0);
            MotionWorkspaceLayout.ColumnDefinitions[1].Width = new GridLength(0);
            MotionWorkspaceLayout.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
            MotionWorkspaceLayout.RowDefinitions[0].Height = GridLength.Auto;
            MotionWorkspaceLayout.RowDefinitions[1].Height = new GridLength(MotionWorkspaceRowSpacing);
            MotionWorkspaceLayout.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);

            Grid.SetRow(MotionHorizontalNavigation, 0);
            Grid.SetColumn(MotionHorizontalNavigation, 0);
            Grid.SetRowSpan(MotionHorizontalNavigation, 1);
            Grid.SetColumnSpan(MotionHorizontalNavigation, 3);
            Grid.SetRow(MotionEditorPanel, 2);
            Grid.SetColumn(MotionEditorPanel, 0);
            Grid.SetRowSpan(MotionEditorPanel, 1);
            Grid.SetColumnSpan(MotionEditorPanel, 3);
            return;
        }

        // Only row 0 keeps height, so the navigation and editor both span the three rows, in
        // columns 0 and 2.
        MotionWorkspaceLayout.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
        MotionWorkspaceLayout.RowDefinitions[1].Height = new GridLength(0);
        MotionWorkspaceLayout.RowDefinitions[2].Height = new GridLength(0);

        Grid.SetRow(MotionVerticalNavigation, 0);
        Grid.SetColumn(MotionVerticalNavigation, 0);
        Grid.SetRowSpan(MotionVerticalNavigation, 3);
        Grid.SetColumnSpan(MotionVerticalNavigation, 1);
        Grid.SetRow(MotionEditorPanel, 0);
        Grid.SetColumn(MotionEditorPanel, 2);
        Grid.SetRowSpan(MotionEditorPanel, 3);
        Grid.SetColumnSpan(MotionEditorPanel, 1);
    }

    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        UpdateCharacterPreviewBounds();
    }

    private void UpdateCharacterPreviewBounds()
    {
        var viewModel = ViewModel;
        // Hidden or detached surfaces keep their last reported bounds instead of sending
        // zero-sized ones.
        if (viewModel is null ||
            CharacterPreviewSurface is null ||
            !_isAttachedToVisualTree ||
            !IsEffectivelyVisible ||
            !CharacterPreviewSurface.IsEffectivelyVisible)
        {
            return;
        }

        var physicalRect = ResolveCharacterPreviewPixelRect();
        if (physicalRect is null)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        var surfaceRect = CharacterPreviewSurface.Bounds;
        // The surface origin in top-level device-independent units, falling back to 0,0 if the
        // translation fails.
        var origin = CharacterPreviewSurface.TranslatePoint(new Point(0, 0), topLevel) ?? new Point(0, 0);
        // Logical position and size are combined with the physical screen position and the render
        // scaling from ResolveCharacterPreviewPixelRect.
        var bounds = CharacterPreviewBoundsCalculator.Calculate(
            origin.X,
            origin.Y,
            surfaceRect.Width,
            surfaceRect.Height,
            physicalRect.Value.X,
            physicalRect.Value.Y,
            topLevel.RenderScaling);
        // Near-identical bounds from repeated layout passes are ignored.
        if (_lastPreviewBounds?.ApproximatelyEquals(bounds) == true)
        {
            return;
        }

        _lastPreviewBounds = bounds;
        viewModel.SetCharacterPreviewBounds(bounds);
    }

    private PixelRect? ResolveCharacterPreviewPixelRect()
    {
        if (CharacterPreviewSurface is null || !CharacterPreviewSurface.IsVisible)
        {
            return null;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return null;
        }

        var bounds = CharacterPreviewSurface.Bounds;
        // Surfaces of 1 unit or less in either dimension are treated as not laid out yet.
        if (bounds.Width <= 1 || bounds.Height <= 1)
        {
            return null;
        }

        // PointToScreen returns physical screen pixels.
        var topLeft = CharacterPreviewSurface.PointToScreen(new Point(0, 0));
        // The scale is floored at 1.0, and each dimension is at least 1 pixel. For example,
        // 200×100 at scaling 1.5 gives 300×150.
        var scale = Math.Max(1.0, topLevel.RenderScaling);
        return new PixelRect(
            topLeft.X,
            topLeft.Y,
            Math.Max(1, (int)Math.Round(bounds.Width * scale)),
            Math.Max(1, (int)Math.Round(bounds.Height * scale)));
    }

    private async Task<string?> PickSingleFileAsync(string title, FilePickerFileType type)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return null;
        }

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [type],
        }).ConfigureAwait(true);
        var file = files.FirstOrDefault();
        // A cancelled dialog yields an empty list, so FirstOrDefault is null and the result is
        // null. Blank local paths also map to null.
        return string.IsNullOrWhiteSpace(file?.Path.LocalPath) ? null : file.Path.LocalPath;
    }

    private static void RevealPathInFileManager(string path)
    {
        // On macOS, open -R reveals the file in Finder.
        if (OperatingSystem.IsMacOS())
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false,
                ArgumentList = { "-R", path },
            });
            return;
        }

        // On Windows, explorer receives "/select," joined to the path as one argument, which opens
        // the folder with the file selected.
        if (OperatingSystem.IsWindows())
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer",
                UseShellExecute = false,
                ArgumentList = { "/select," + path },
            });
            return;
        }

        // On other systems the containing directory is opened through shell execution without
        // selecting the file. A path with no directory part does nothing.
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = directory,
            UseShellExecute = true,
        });
    }
}
