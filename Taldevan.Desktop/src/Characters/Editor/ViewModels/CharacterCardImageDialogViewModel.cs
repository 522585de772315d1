/*
 * Drives a dialog that produces a character card image, previews it, and passes the chosen file to
 * a caller-supplied apply callback. Generation reads the current draft through a provider
 * delegate. It refines the draft's preview image when there is a non-blank instruction and the
 * preview file exists, and otherwise generates from a capture. One shared cancellation source lets
 * Open, a new generation, Cancel, Discard, GenerateAgain and Dispose stop a run in progress, and
 * each of them also deletes the previous result file if it lies in the temp card-image folder.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Taldevan.Desktop.Features.CharacterPreview.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterCardImageDialogViewModel : ObservableObject, IDisposable
{
    private readonly ICharacterCardImageGenerationService generationService;
    private readonly Func<CharacterEditorDraftView> draftProvider;
    private readonly Func<string, Task> applyAsync;
    /// <summary>
    /// Holds the source for the current run only. GenerateAsync clears it in its finally block only
    /// if it still refers to that run, so a newer run's source is not dropped.
    /// </summary>
    private CancellationTokenSource generationCancellation;
    /// <summary>
    /// Set by Dispose. Once it is true, Open returns early, both guarded commands report they
    /// cannot execute, and a generation that finishes later discards its result.
    /// </summary>
    private bool isDisposed;

    public CharacterCardImageDialogViewModel(
        ICharacterCardImageGenerationService generationService,
        Func<CharacterEditorDraftView> draftProvider,
        Func<string, Task> applyAsync)
    {
        this.generationService = generationService;
        this.draftProvider = draftProvider;
        this.applyAsync = applyAsync;
    }

    /// <summary>
    /// A change to State also raises a notification for IsOpen, but IsOpen keeps its own stored
    /// value, which is set explicitly.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpen))]
    private CharacterCardImageDialogState state;

    [ObservableProperty]
    private bool isOpen;

    /// <summary>
    /// Edits re-query GenerateCommand, although CanGenerate itself only looks at disposal and
    /// State.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(GenerateCommand))]
    private string instruction = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult))]
    [NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private string resultImagePath;

    [ObservableProperty]
    private Bitmap resultImageSource;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    public bool IsIdle => State == CharacterCardImageDialogState.Idle;

    public bool IsGenerating => State == CharacterCardImageDialogState.Generating;

    public bool IsResultReady => State == CharacterCardImageDialogState.ResultReady;

    public bool IsQuotaExceeded => State == CharacterCardImageDialogState.QuotaExceeded;

    /// <summary>
    /// A path made only of whitespace counts as no result.
    /// </summary>
    public bool HasResult => !string.IsNullOrWhiteSpace(ResultImagePath);

    public void Open()
    {
        if (isDisposed)
        {
            return;
        }

        CancelGeneration();
        DeleteResultImage();
        Instruction = string.Empty;
        ErrorMessage = string.Empty;
        State = CharacterCardImageDialogState.Idle;
        IsOpen = true;
        NotifyStateChanged();
    }

    /// <summary>
    /// Open resets everything first, so the instruction set afterwards survives. The result is
    /// restored only if the saved file still exists; otherwise the dialog stays Idle and keeps just
    /// the instruction.
    /// </summary>
    public void RestoreUpdateRecovery(string instruction, string resultPath)
    {
        Open();
        Instruction = instruction;
        if (!string.IsNullOrEmpty(resultPath) && System.IO.File.Exists(resultPath))
        {
            string recoveredPath = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                $"daldalix-recovered-card-{Guid.NewGuid():N}{System.IO.Path.GetExtension(resultPath)}");
            // Copies without overwrite into a GUID-named file, so the restored result is a
            // separate file from the saved one.
            System.IO.File.Copy(resultPath, recoveredPath);
            ResultImagePath = recoveredPath;
            ResultImageSource = LoadBitmap(recoveredPath);
            State = CharacterCardImageDialogState.ResultReady;
        }

        NotifyStateChanged();
    }

    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private async Task GenerateAsync()
    {
        // The draft is read before the disposal check. A null draft or a missing service leaves
        // State and the old result untouched.
        CharacterEditorDraftView draft = draftProvider();
        if (isDisposed || generationService == null || draft == null)
        {
            return;
        }

        CancelGeneration();
        DeleteResultImage();
        ErrorMessage = string.Empty;
        State = CharacterCardImageDialogState.Generating;
        NotifyStateChanged();

        // This local keeps the catch filter and the finally block tied to this run, even if a
        // later call replaces the field.
        CancellationTokenSource cancellation = new();
        generationCancellation = cancellation;
        try
        {
            // Whitespace becomes null, which forces the capture path. For example, "  " calls
            // GenerateFromCaptureAsync, while " brighter eyes " with an existing preview file
            // calls RefineAsync with "brighter eyes".
            string normalizedInstruction = string.IsNullOrWhiteSpace(Instruction) ? null : Instruction.Trim();
            string sourceImagePath = draft.PreviewImagePath;
            string generatedPath = normalizedInstruction != null
                && !string.IsNullOrWhiteSpace(sourceImagePath)
                && System.IO.File.Exists(sourceImagePath)
                    ? await generationService.RefineAsync(sourceImagePath, normalizedInstruction, draft.DisplayName, cancellation.Token)
                    : await generationService.GenerateFromCaptureAsync(
                        normalizedInstruction,
                        draft.DisplayName,
                        cancellation.Token,
                        CharacterRendererTarget.Preview);
            // A run that was cancelled or disposed drops its output here. Whoever cancelled it has
            // already set State.
            if (cancellation.IsCancellationRequested || isDisposed)
            {
                return;
            }

            ResultImagePath = generatedPath;
            ResultImageSource = LoadBitmap(generatedPath);
            State = CharacterCardImageDialogState.ResultReady;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only cancellations requested on this run's own token land here. Any other
            // OperationCanceledException falls through to the general catch and shows its message.
            State = CharacterCardImageDialogState.Idle;
        }
        catch (DesktopCharacterAiQuotaException)
        {
            // No message is set. Because CanGenerate requires Idle, generation stays blocked until
            // Open or GenerateAgain resets State.
            State = CharacterCardImageDialogState.QuotaExceeded;
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
            State = CharacterCardImageDialogState.Idle;
        }
        finally
        {
            if (ReferenceEquals(generationCancellation, cancellation))
            {
                generationCancellation = null;
            }

            cancellation.Dispose();
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// Closes the dialog and deletes any unapplied result, the same as Discard.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        CancelGeneration();
        DeleteResultImage();
        ErrorMessage = string.Empty;
        State = CharacterCardImageDialogState.Idle;
        IsOpen = false;
        NotifyStateChanged();
    }

    [RelayCommand]
    private void Discard()
    {
        CancelGeneration();
        DeleteResultImage();
        ErrorMessage = string.Empty;
        State = CharacterCardImageDialogState.Idle;
        IsOpen = false;
        NotifyStateChanged();
    }

    [RelayCommand]
    private void GenerateAgain()
    {
        CancelGeneration();
        DeleteResultImage();
        ErrorMessage = string.Empty;
        State = CharacterCardImageDialogState.Idle;
        NotifyStateChanged();
    }

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        // Guards against the file having vanished since it was generated or restored.
        if (string.IsNullOrWhiteSpace(ResultImagePath) || !System.IO.File.Exists(ResultImagePath))
        {
            return;
        }

        try
        {
            await applyAsync(ResultImagePath);
            // The path is cleared without deleting the file, which leaves the applied file to the
            // callback's owner.
            ResultImagePath = null;
            ResultImageSource = null;
            State = CharacterCardImageDialogState.Idle;
            IsOpen = false;
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
            // The result is kept so the user can retry the apply after a failure.
            State = CharacterCardImageDialogState.ResultReady;
        }
        finally
        {
            NotifyStateChanged();
        }
    }

    private bool CanGenerate()
    {
        return !isDisposed && State == CharacterCardImageDialogState.Idle;
    }

    private bool CanApply()
    {
        return !isDisposed && State == CharacterCardImageDialogState.ResultReady && HasResult;
    }

    private void CancelGeneration()
    {
        CancellationTokenSource cancellation = generationCancellation;
        // Only signals cancellation. Disposing the source is left to GenerateAsync's finally
        // block.
        if (cancellation is { IsCancellationRequested: false })
        {
            cancellation.Cancel();
        }
    }

    private void DeleteResultImage()
    {
        // Both properties are cleared first, so the dialog forgets the result even when the path
        // lies outside the folder or the deletion fails.
        string path = ResultImagePath;
        ResultImagePath = null;
        ResultImageSource = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // I/O and path errors are swallowed, because cleanup must not break the reset that called
        // it.
        try
        {
            string directory = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "Taldevan",
                "CardImages"));
            string fullPath = System.IO.Path.GetFullPath(path);
            // Deletion is limited to files under the temp "Taldevan/CardImages" folder. Appending
            // the separator stops a sibling such as "CardImagesOld" from matching the prefix.
            if (fullPath.StartsWith(directory + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal)
                && System.IO.File.Exists(fullPath))
            {
                System.IO.File.Delete(fullPath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The computed flags depend on State but are not generated properties, so every State change
    /// must be followed by this call to refresh them and both commands' CanExecute.
    /// </summary>
    private void NotifyStateChanged()
    {
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(IsGenerating));
        OnPropertyChanged(nameof(IsResultReady));
        OnPropertyChanged(nameof(IsQuotaExceeded));
        OnPropertyChanged(nameof(HasResult));
        GenerateCommand.NotifyCanExecuteChanged();
        ApplyCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only InvalidOperationException yields null, and a null image leaves the path set. Errors
    /// from opening the file propagate: GenerateAsync reports them through ErrorMessage, while
    /// RestoreUpdateRecovery passes them to its caller.
    /// </summary>
    private static Bitmap LoadBitmap(string path)
    {
        try
        {
            using System.IO.Stream stream = System.IO.File.OpenRead(path);
            return new Bitmap(stream);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    public void Dispose()
    {
        // Repeat calls do nothing.
        if (isDisposed)
        {
            return;
        }

        isDisposed = true;
        CancelGeneration();
        DeleteResultImage();
    }
}
