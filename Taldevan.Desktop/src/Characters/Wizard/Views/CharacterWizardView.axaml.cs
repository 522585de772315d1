/*
 * Hosts the character wizard's VRM preview web view and takes a .vrm path from a file picker, a
 * drag and drop, or a file request raised inside the web view, passing each accepted path to the
 * view model's SetCharacterWizardVrmPath. One NativeWebView is built in the constructor and moved
 * between the stage, naming and birth hosts as the view model's visibility flags change. The
 * renderer is wired only while the view is in the visual tree and its DataContext is a
 * CharacterWizardViewModel. DataContextChanged, AttachedToVisualTree and DetachedFromVisualTree
 * drive that wiring, and _attachedViewModel records which view model is currently subscribed.
 * Every path must have a .vrm extension and point to an existing file before it is used.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using System.Collections.Generic;
namespace Taldevan.Desktop.Features.Characters.Wizard.Views;

public partial class CharacterWizardView : UserControl
{
    private const string CharacterWizardVrmDragOverClass = "drag-over";
    private const string CharacterWizardChipEnteringClass = "entering";

    /// <summary>
    /// A single web view for the whole view; it is never recreated, only re-parented between hosts.
    /// </summary>
    private readonly NativeWebView _characterWizardVrmWebView;
    /// <summary>
    /// The view model whose PropertyChanged is subscribed and whose renderer holds the web view;
    /// null while nothing is wired.
    /// </summary>
    private CharacterWizardViewModel? _attachedViewModel;
    /// <summary>
    /// The host that currently holds the web view as Content, so it can be emptied before the web
    /// view moves elsewhere.
    /// </summary>
    private ContentControl? _currentWizardVrmHost;
    /// <summary>
    /// Created at most once per attachment by the environment request and disposed on detach, so a
    /// later request creates it again.
    /// </summary>
    private IDisposable? _webViewCom;
    private bool _isAttachedToVisualTree;

    private static readonly FilePickerFileType VrmFileType = new("VRM")
    {
        Patterns = ["*.vrm"],
        MimeTypes = ["model/gltf-binary", "application/octet-stream"],
    };

    public CharacterWizardView()
    {
        // InitializeComponent runs first because the template, host and drop-target setup below
        // use the named controls it creates.
        InitializeComponent();
        BuildCharacterWizardItemTemplates();
        _characterWizardVrmWebView = new NativeWebView
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            Background = Brushes.Transparent,
        };
        _characterWizardVrmWebView.EnvironmentRequested += OnCharacterWizardVrmEnvironmentRequested;
        _characterWizardVrmWebView.NewWindowRequested += OnCharacterWizardVrmNewWindowRequested;
        // DataContext is usually still null here, so the web view starts in the stage host.
        MoveWizardVrmWebViewToActiveHost();
        ConfigureCharacterWizardVrmDropTargets();
        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    /// <summary>
    /// Each list of the steps takes its items from the builders of the other parts of this view.
    /// </summary>
    private void BuildCharacterWizardItemTemplates()
    {
        CharacterWizardStageSummaryList.ItemsPanel = BuildChipPanel();
        // Each template ignores its arguments and builds a fresh control for every item, with
        // bindings inside resolved against that item.
        CharacterWizardStageSummaryList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildChipRow());
        CharacterWizardOfficialVrmList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildPickerRow());
        CharacterWizardPresetList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildWizardCard());
        CharacterWizardScaleList.ItemsPanel = new FuncTemplate<Panel?>(BuildScalePanel);
        CharacterWizardScaleList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildScaleButton());
        CharacterWizardWorkerProviderList.ItemsPanel = new FuncTemplate<Panel?>(BuildSectionPanel);
        CharacterWizardWorkerProviderList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSectionCard());
        // An option that asks for text shows its box under the button; the text belongs to the
        // question.
        var otherText = CreateViewModelBinding("SelectedCharacterWizardQuestion.OtherText");
        // The one binding object is made before the template and reused by the TextBox of every
        // option row.
        otherText.Mode = BindingMode.TwoWay;
        CharacterWizardOptionList.ItemTemplate = new FuncDataTemplate<object>((_, _) => new StackPanel
        {
            Children =
            {
                BuildOptionButton(),
                new TextBox
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    [!TextBox.TextProperty] = otherText,
                    [!TextBox.PlaceholderTextProperty] = new Binding("InputPlaceholder"),
                    [!IsVisibleProperty] = new Binding("IsOtherTextVisible"),
                },
            },
        });
    }

    private void OnCharacterWizardVrmEnvironmentRequested(object? sender, WebViewEnvironmentRequestedEventArgs e)
    {
        // The ??= keeps one result across repeated environment requests until detach clears it.
        _webViewCom ??= WindowsComInitialization.InitializeForWebView();
        WindowsWebViewEnvironment.Configure(e);
    }

    internal void OnCharacterWizardVrmNewWindowRequested(object? sender, WebViewNewWindowRequestedEventArgs e)
    {
        // Only Windows, an enabled drop and a file URI qualify; anything else is left for default
        // handling.
        if (!ShouldHandleCharacterWizardVrmNewWindowRequest(OperatingSystem.IsWindows(), CanAcceptCharacterWizardVrmDrop, e.Request)
            || DataContext is not CharacterWizardViewModel viewModel)
        {
            return;
        }

        // Marked handled before the path is checked, so a file request is suppressed even when it
        // is not a usable VRM file.
        e.Handled = true;
        var path = TryGetCharacterWizardVrmPathFromNewWindowRequest(e.Request);
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Posted to the UI thread, which re-checks that the same view model is still the
        // DataContext, drops are still enabled and the file still exists before setting the path.
        Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(DataContext, viewModel)
                && CanAcceptCharacterWizardVrmDrop
                && IsCharacterWizardVrmPath(path))
            {
                viewModel.SetCharacterWizardVrmPath(path);
            }
        });
    }

    private void OnWizardChipAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not Border chip)
        {
            return;
        }

        // Posting defers removal past this attach handler, so the chip is first shown with the
        // entering class and loses it on a later dispatcher pass.
        Dispatcher.UIThread.Post(() =>
        {
            chip.Classes.Remove(CharacterWizardChipEnteringClass);
        });
    }

    private async void OnSelectCharacterWizardVrmClick(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the UI thread, where DataContext is read below.
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select character VRM",
            AllowMultiple = false,
            FileTypeFilter = [VrmFileType],
        }).ConfigureAwait(true);

        // A cancelled picker returns no files, so path is null and nothing is set.
        var path = files.FirstOrDefault()?.Path.LocalPath;
        if (!string.IsNullOrWhiteSpace(path)
            && DataContext is CharacterWizardViewModel viewModel)
        {
            viewModel.SetCharacterWizardVrmPath(path);
        }
    }

    private void ConfigureCharacterWizardVrmDropTargets()
    {
        // Only the root is registered, so drag events over any child that lets them bubble up
        // reach these handlers.
        RegisterCharacterWizardVrmDropTarget(CharacterWizardRoot);
    }

    private void RegisterCharacterWizardVrmDropTarget(Avalonia.Interactivity.Interactive target)
    {
        DragDrop.SetAllowDrop(target, true);
        DragDrop.AddDragOverHandler(target, OnCharacterWizardVrmDragOver);
        DragDrop.AddDragLeaveHandler(target, OnCharacterWizardVrmDragLeave);
        DragDrop.AddDropHandler(target, OnCharacterWizardVrmDrop);
    }

    private void OnCharacterWizardVrmDragOver(object? sender, DragEventArgs e)
    {
        // The effect reflects only whether a file is present; a non-VRM file still shows Copy and
        // the highlight, and is rejected at drop time.
        e.DragEffects = GetCharacterWizardVrmDragOverEffects(CanAcceptCharacterWizardVrmDrop, e.DataTransfer);
        SetCharacterWizardVrmDragOver(e.DragEffects == DragDropEffects.Copy);
        e.Handled = true;
    }

    private void OnCharacterWizardVrmDragLeave(object? sender, DragEventArgs e)
    {
        SetCharacterWizardVrmDragOver(false);
        e.Handled = true;
    }

    private void OnCharacterWizardVrmDrop(object? sender, DragEventArgs e)
    {
        // The highlight is cleared first so it never outlives the drag, whether or not the drop is
        // accepted.
        SetCharacterWizardVrmDragOver(false);

        var path = CanAcceptCharacterWizardVrmDrop ? TryGetDroppedCharacterWizardVrmPath(e.DataTransfer) : null;
        if (!string.IsNullOrWhiteSpace(path)
            && DataContext is CharacterWizardViewModel viewModel)
        {
            viewModel.SetCharacterWizardVrmPath(path);
            e.DragEffects = DragDropEffects.Copy;
        }
        else
        {
            e.DragEffects = DragDropEffects.None;
        }

        e.Handled = true;
    }

    private bool CanAcceptCharacterWizardVrmDrop =>
        DataContext is CharacterWizardViewModel { IsCharacterWizardVrmDropEnabled: true };

    /// <summary>
    /// The Contains check avoids adding the class again on each DragOver event; removal when absent
    /// is harmless.
    /// </summary>
    private void SetCharacterWizardVrmDragOver(bool isDragOver)
    {
        if (isDragOver)
        {
            if (!CharacterWizardRoot.Classes.Contains(CharacterWizardVrmDragOverClass))
            {
                CharacterWizardRoot.Classes.Add(CharacterWizardVrmDragOverClass);
            }

            return;
        }

        CharacterWizardRoot.Classes.Remove(CharacterWizardVrmDragOverClass);
    }

    internal static DragDropEffects GetCharacterWizardVrmDragOverEffects(bool isDropEnabled, IDataTransfer dataTransfer)
    {
        if (!isDropEnabled || !dataTransfer.Formats.Contains(DataFormat.File))
        {
            return DragDropEffects.None;
        }

        return DragDropEffects.Copy;
    }

    internal static string? TryGetDroppedCharacterWizardVrmPath(IDataTransfer dataTransfer)
    {
        // Returns the first local path passing the VRM check, skipping items without a local path;
        // with no files, the result is null.
        var files = dataTransfer.TryGetFiles();
        return files?
            .Select(item => item.TryGetLocalPath())
            .FirstOrDefault(IsCharacterWizardVrmPath);
    }

    internal static string? TryGetCharacterWizardVrmPathFromNewWindowRequest(Uri? request)
    {
        if (request is null || !request.IsFile)
        {
            return null;
        }

        var path = request.LocalPath;
        return IsCharacterWizardVrmPath(path) ? path : null;
    }

    internal static bool ShouldHandleCharacterWizardVrmNewWindowRequest(bool isWindows, bool canAcceptDrop, Uri? request)
    {
        return isWindows
            && canAcceptDrop
            && request is { IsFile: true };
    }

    /// <summary>
    /// Extension matching ignores case, so a.VRM passes, but a name without an extension or a
    /// missing file fails.
    /// </summary>
    private static bool IsCharacterWizardVrmPath(string? path)
    {
        return !string.IsNullOrWhiteSpace(path)
            && string.Equals(Path.GetExtension(path), ".vrm", StringComparison.OrdinalIgnoreCase)
            && File.Exists(path);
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
        // The flag is cleared first so a DataContext change arriving while detached does not
        // re-attach the renderer.
        _isAttachedToVisualTree = false;
        DetachRenderer();
        _webViewCom?.Dispose();
        _webViewCom = null;
    }

    private void AttachRenderer()
    {
        if (!_isAttachedToVisualTree)
        {
            return;
        }

        var viewModel = DataContext as CharacterWizardViewModel;
        // With the same view model already attached, only the host placement is refreshed; a
        // different or null one detaches the old one first.
        if (!ReferenceEquals(_attachedViewModel, viewModel))
        {
            DetachRenderer();
            if (viewModel is null)
            {
                // On a null DataContext this returns before re-hosting, so the web view stays out
                // of every host until a view model arrives.
                return;
            }

            _attachedViewModel = viewModel;
            _attachedViewModel.PropertyChanged += OnAttachedViewModelPropertyChanged;
            _attachedViewModel.Renderer.Attach(CharacterRendererTarget.Wizard, _characterWizardVrmWebView);
            // Attaching the renderer comes before the forced preview reload so the reload can
            // reach the web view.
            _attachedViewModel.RefreshCharacterWizardPreview(forceReload: true, RendererModelContextPublishCause.ContinueCurrent);
        }

        MoveWizardVrmWebViewToActiveHost();
    }

    private void OnAttachedViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two flags affect which host is active, so other property changes are ignored.
        if (e.PropertyName is nameof(CharacterWizardViewModel.IsCharacterWizardNamingVisible)
            or nameof(CharacterWizardViewModel.IsCharacterWizardBirthVisible))
        {
            MoveWizardVrmWebViewToActiveHost();
        }
    }

    private void MoveWizardVrmWebViewToActiveHost()
    {
        // Birth takes precedence over naming; with both flags true the birth host is chosen, and
        // with neither, or no view model, the stage host is used.
        var host = DataContext is CharacterWizardViewModel viewModel
            ? viewModel.IsCharacterWizardBirthVisible
                ? CharacterWizardBirthVrmHost
                : viewModel.IsCharacterWizardNamingVisible
                    ? CharacterWizardNamingVrmHost
                    : CharacterWizardStageVrmHost
            : CharacterWizardStageVrmHost;

        if (ReferenceEquals(_currentWizardVrmHost, host))
        {
            return;
        }

        if (_currentWizardVrmHost is not null)
        {
            // The old host is emptied before the web view is assigned to the new one, since a
            // control can have only one parent.
            _currentWizardVrmHost.Content = null;
        }

        host.Content = _characterWizardVrmWebView;
        _currentWizardVrmHost = host;
    }

    private void DetachRenderer()
    {
        if (_attachedViewModel is null)
        {
            return;
        }

        _attachedViewModel.PropertyChanged -= OnAttachedViewModelPropertyChanged;
        _attachedViewModel.Renderer.Detach(CharacterRendererTarget.Wizard, _characterWizardVrmWebView);
        if (_currentWizardVrmHost is not null)
        {
            _currentWizardVrmHost.Content = null;
        }
        // Clearing the host reference makes the next MoveWizardVrmWebViewToActiveHost place the
        // web view again, even into the same host.
        _currentWizardVrmHost = null;
        _attachedViewModel = null;
    }
}
