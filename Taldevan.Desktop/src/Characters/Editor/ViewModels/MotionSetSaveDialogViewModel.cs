/*
 * Runs a dialog that creates, updates, duplicates or deletes a motion set through three injected
 * async delegates. Each Open method builds a draft result and the field values, then goes through
 * OpenCore, which replaces the per-dialog cancellation operation and bumps a revision counter.
 * SaveAsync and DeleteAsync share one submission gate, so only one of them runs at a time. Each
 * captures the current revision and token before awaiting, and applies its result only if that
 * pair is still current, so closing, reopening or disposing during a request discards its outcome.
 * Changes to any input of CanSave or CanDelete re-raise those properties and the commands'
 * can-execute state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taldevan.Desktop.Async;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Shared.BackendDesktop.Motions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class MotionSetSaveDialogViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Applies to the trimmed name in IsValidName, and BuildDuplicateName cuts the source name so
    /// the name plus the copy suffix stays within it.
    /// </summary>
    public const int NameMaxLength = 120;
    /// <summary>
    /// CanSave compares this against the untrimmed Description, so surrounding whitespace counts
    /// toward the limit.
    /// </summary>
    public const int DescriptionMaxLength = 1000;

    private readonly Func<CreateMotionSetRequest, CancellationToken, Task<DesktopMotionSetDetails>> _createAsync;
    private readonly Func<Guid, UpdateMotionSetRequest, CancellationToken, Task<DesktopMotionSetDetails>> _updateAsync;
    private readonly Func<Guid, long, CancellationToken, Task> _deleteAsync;
    private readonly CancellationToken _shutdownToken;
    /// <summary>
    /// Created anew from the shutdown token on each open and set to null on close or dispose; while
    /// it is null or cancelled, TryCaptureDialogOperation refuses to start a request.
    /// </summary>
    private CancellationOperation? _dialogOperations;
    /// <summary>
    /// Incremented on every cancel, so any request that captured an older value is treated as stale
    /// when it resumes.
    /// </summary>
    private int _dialogRevision;
    /// <summary>
    /// Holds 0 or 1 and is claimed with CompareExchange, so a second save or delete is rejected
    /// while one is in flight.
    /// </summary>
    private int _submissionGate;
    private bool _disposed;

    /// <summary>
    /// Starts empty so Items, Issues and the text properties are valid before the first open.
    /// </summary>
    private MotionSetDraftBuildResult _draftResult = EmptyDraftResult();

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private bool _hasRevisionConflict;

    [ObservableProperty]
    private Guid? _editingSetId;

    [ObservableProperty]
    private long? _expectedRevision;

    [ObservableProperty]
    private DesktopMotionSetDetails? _savedSet;

    [ObservableProperty]
    private Guid? _lastDeletedSetId;

    public MotionSetSaveDialogViewModel(
        Func<CreateMotionSetRequest, CancellationToken, Task<DesktopMotionSetDetails>> createAsync,
        Func<Guid, UpdateMotionSetRequest, CancellationToken, Task<DesktopMotionSetDetails>> updateAsync,
        Func<Guid, long, CancellationToken, Task> deleteAsync,
        CancellationToken shutdownToken)
    {
        _createAsync = createAsync ?? throw new ArgumentNullException(nameof(createAsync));
        _updateAsync = updateAsync ?? throw new ArgumentNullException(nameof(updateAsync));
        _deleteAsync = deleteAsync ?? throw new ArgumentNullException(nameof(deleteAsync));
        _shutdownToken = shutdownToken;
        // Both command predicates read computed properties that raise no change events of their
        // own, so RefreshComputedState must call NotifyCanExecuteChanged whenever an input
        // changes.
        SaveCommand = new AsyncRelayCommand(async () => await SaveAsync().ConfigureAwait(true), () => CanSave);
        DeleteCommand = new AsyncRelayCommand(async () => await DeleteAsync().ConfigureAwait(true), () => CanDelete);
        CloseCommand = new RelayCommand(Close, () => IsOpen);
    }

    public event EventHandler<MotionSetSavedEventArgs>? Saved;

    public event EventHandler<MotionSetDeletedEventArgs>? Deleted;

    public IAsyncRelayCommand SaveCommand { get; }

    public IAsyncRelayCommand DeleteCommand { get; }

    public IRelayCommand CloseCommand { get; }

    public MotionSetSaveDialogMode Mode { get; private set; }

    public IReadOnlyList<MotionSetDraftItem> Items => _draftResult.Items;

    public IReadOnlyList<MotionSetDraftIssue> Issues => _draftResult.Issues;

    public bool IsUpdateMode => Mode == MotionSetSaveDialogMode.Update;

    public bool IsDuplicateMode => Mode == MotionSetSaveDialogMode.Duplicate;

    public string TitleText => Mode switch
    {
        MotionSetSaveDialogMode.Update => "モーションセットを更新",
        MotionSetSaveDialogMode.Duplicate => "モーションセットを複製",
        _ => "モーションセットを保存",
    };

    public string CoverageText
    {
        get
        {
            // Counts distinct target keys with ordinal comparison; for example, items targeting
            // "idle", "idle" and "walk" count as 2 covered states.
            var coveredStates = Items
                .Select(item => item.TargetMotionKey)
                .Distinct(StringComparer.Ordinal)
                .Count();

            return $"{MotionStateCatalog.KnownAssignableStates.Count} 状態中 {coveredStates} をカバー";
        }
    }

    public string ItemCountText => $"{Items.Count}件のモーション";

    public bool HasUnsupportedAssignments => _draftResult.HasBlockingIssues;

    public string UnsupportedAssignmentSummary
    {
        get
        {
            var issues = Issues
                .Where(issue => issue.Severity == MotionSetDraftIssueSeverity.Blocking)
                .Select(issue => string.IsNullOrWhiteSpace(issue.TargetMotionKey)
                    ? issue.Message
                    : $"{issue.TargetMotionKey}: {issue.Message}")
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            if (issues.Length == 0)
            {
                return string.Empty;
            }

            // Shows at most 8 distinct blocking messages; with 11, the first 8 are followed by one
            // line reporting 3 more.
            var lines = issues.Take(8).ToList();
            if (issues.Length > 8)
            {
                lines.Add($"ほか {issues.Length - 8} 件の割り当てを確認してください。");
            }

            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Update mode also needs the set id and a positive expected revision, because both are sent
    /// with the update request.
    /// </summary>
    public bool CanSave =>
        IsOpen &&
        !IsBusy &&
        IsValidName(Name) &&
        Description.Length <= DescriptionMaxLength &&
        _draftResult.CanSave &&
        (!IsUpdateMode || (EditingSetId.HasValue && ExpectedRevision is > 0));

    public bool CanDelete =>
        IsOpen &&
        !IsBusy &&
        IsUpdateMode &&
        EditingSetId.HasValue &&
        ExpectedRevision is > 0;

    /// <summary>
    /// Mirrors IsOpen only; edits to the fields are not tracked.
    /// </summary>
    public bool HasPendingChanges => IsOpen;

    public MotionSetDialogRecovery CaptureUpdateRecovery() =>
        new(Mode, _draftResult, Name, Description, EditingSetId, ExpectedRevision);

    /// <summary>
    /// Goes through OpenCore, so a restore also cancels in-flight requests and clears SavedSet and
    /// LastDeletedSetId.
    /// </summary>
    public void RestoreUpdateRecovery(MotionSetDialogRecovery data) =>
        OpenCore(data.Mode, data.Draft, data.Name, data.Description, data.EditingSetId, data.ExpectedRevision);

    public void OpenCreate(CharacterEditorDraftView draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        OpenCore(
            MotionSetSaveDialogMode.Create,
            MotionSetDraftBuilder.Build(draft),
            string.Empty,
            string.Empty,
            null,
            null);
    }

    public void OpenUpdate(CharacterEditorDraftView draft, DesktopMotionSetDetails motionSet)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(motionSet);
        // Throws for sets the user does not own before any dialog state changes.
        EnsureOwnedSet(motionSet);
        OpenCore(
            MotionSetSaveDialogMode.Update,
            MotionSetDraftBuilder.Build(draft),
            motionSet.Name,
            motionSet.Description,
            motionSet.Id,
            motionSet.Revision);
    }

    public void OpenUpdate(DesktopMotionSetDetails motionSet)
    {
        ArgumentNullException.ThrowIfNull(motionSet);
        EnsureOwnedSet(motionSet);
        OpenCore(
            MotionSetSaveDialogMode.Update,
            MotionSetDraftBuilder.Build(motionSet),
            motionSet.Name,
            motionSet.Description,
            motionSet.Id,
            motionSet.Revision);
    }

    /// <summary>
    /// No id or revision is kept, so saving the copy goes through the create delegate and makes a
    /// new set.
    /// </summary>
    public void OpenDuplicate(DesktopMotionSetDetails source)
    {
        ArgumentNullException.ThrowIfNull(source);
        OpenCore(
            MotionSetSaveDialogMode.Duplicate,
            MotionSetDraftBuilder.Build(source),
            BuildDuplicateName(source.Name),
            source.Description,
            null,
            null);
    }

    /// <summary>
    /// Cancels first so that any request still awaiting sees a new revision and drops its result;
    /// Name, Description and the draft are left as they are.
    /// </summary>
    public void Close()
    {
        CancelDialogOperations();
        IsOpen = false;
        IsBusy = false;
        HasRevisionConflict = false;
        StatusText = string.Empty;
        RefreshComputedState();
    }

    public async Task<DesktopMotionSetDetails?> SaveAsync()
    {
        // Returns null without side effects if saving is not allowed now or another submission
        // holds the gate.
        if (!CanSave || Interlocked.CompareExchange(ref _submissionGate, 1, 0) != 0)
        {
            return null;
        }

        // The dialog may be closed or its operation cancelled; the gate must be released here
        // because the finally block below is not reached.
        if (!TryCaptureDialogOperation(out var dialogRevision, out var cancellationToken))
        {
            Interlocked.Exchange(ref _submissionGate, 0);
            return null;
        }

        IsBusy = true;
        HasRevisionConflict = false;
        StatusText = IsUpdateMode ? "モーションセットを更新中..." : "モーションセットを保存中...";

        try
        {
            var items = _draftResult.BuildRequests();
            var saved = IsUpdateMode
                ? await _updateAsync(
                    EditingSetId!.Value,
                    new UpdateMotionSetRequest(Name.Trim(), NormalizeDescription(Description), ExpectedRevision!.Value, items),
                    cancellationToken)
                .ConfigureAwait(true)
                : await _createAsync(
                    new CreateMotionSetRequest(Name.Trim(), NormalizeDescription(Description), items),
                    cancellationToken)
                .ConfigureAwait(true);

            // Close, reopen or dispose during the await makes this request stale, so its result is
            // discarded and no event is raised.
            if (!IsCurrentDialogOperation(dialogRevision, cancellationToken))
            {
                return null;
            }

            SavedSet = saved;
            // Stores the server's id and revision, so a later update starts from the saved state.
            EditingSetId = saved.Id;
            ExpectedRevision = saved.Revision;
            StatusText = IsUpdateMode ? "モーションセットを更新しました。" : "モーションセットを保存しました。";
            IsOpen = false;
            // Raised after IsOpen goes false; Mode is still the mode the dialog was opened with.
            Saved?.Invoke(this, new MotionSetSavedEventArgs(saved, Mode));
            return saved;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (DesktopMotionSetRevisionConflictException)
        {
            if (IsCurrentDialogOperation(dialogRevision, cancellationToken))
            {
                HasRevisionConflict = true;
                StatusText = "別の場所でセットが更新されています。再読み込みしてからやり直してください。";
            }
            return null;
        }
        catch (Exception exception)
        {
            if (IsCurrentDialogOperation(dialogRevision, cancellationToken))
            {
                StatusText = FormatOperationError("モーションセットの保存に失敗しました", exception);
            }
            return null;
        }
        finally
        {
            // The gate is always released, but IsBusy is reset only for the current operation,
            // since a reopen has already reset it.
            Interlocked.Exchange(ref _submissionGate, 0);
            if (IsCurrentDialogOperation(dialogRevision, cancellationToken))
            {
                IsBusy = false;
            }
            RefreshComputedState();
        }
    }

    public async Task<bool> DeleteAsync()
    {
        if (!CanDelete || Interlocked.CompareExchange(ref _submissionGate, 1, 0) != 0)
        {
            return false;
        }

        if (!TryCaptureDialogOperation(out var dialogRevision, out var cancellationToken))
        {
            Interlocked.Exchange(ref _submissionGate, 0);
            return false;
        }

        // Captured before the await because a reopen during the request can replace EditingSetId.
        var motionSetId = EditingSetId!.Value;
        IsBusy = true;
        HasRevisionConflict = false;
        StatusText = "モーションセットを削除中...";

        try
        {
            await _deleteAsync(motionSetId, ExpectedRevision!.Value, cancellationToken).ConfigureAwait(true);
            if (!IsCurrentDialogOperation(dialogRevision, cancellationToken))
            {
                return false;
            }

            LastDeletedSetId = motionSetId;
            StatusText = "モーションセットを削除しました。";
            IsOpen = false;
            Deleted?.Invoke(this, new MotionSetDeletedEventArgs(motionSetId));
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (DesktopMotionSetRevisionConflictException)
        {
            if (IsCurrentDialogOperation(dialogRevision, cancellationToken))
            {
                HasRevisionConflict = true;
                StatusText = "別の場所でセットが更新されています。再読み込みしてからやり直してください。";
            }
            return false;
        }
        catch (Exception exception)
        {
            if (IsCurrentDialogOperation(dialogRevision, cancellationToken))
            {
                StatusText = FormatOperationError("モーションセットの削除に失敗しました", exception);
            }
            return false;
        }
        finally
        {
            Interlocked.Exchange(ref _submissionGate, 0);
            if (IsCurrentDialogOperation(dialogRevision, cancellationToken))
            {
                IsBusy = false;
            }
            RefreshComputedState();
        }
    }

    private void OpenCore(
        MotionSetSaveDialogMode mode,
        MotionSetDraftBuildResult draftResult,
        string name,
        string description,
        Guid? editingSetId,
        long? expectedRevision)
    {
        // Reopening after Dispose throws rather than creating a new cancellation operation.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Invalidates the previous open's requests before the fields they might otherwise
        // overwrite are replaced.
        ResetDialogOperations();
        Mode = mode;
        _draftResult = draftResult;
        // The name is trimmed when loaded; the description is kept as given and normalized only
        // when saved.
        Name = name?.Trim() ?? string.Empty;
        Description = description ?? string.Empty;
        EditingSetId = editingSetId;
        ExpectedRevision = expectedRevision;
        SavedSet = null;
        LastDeletedSetId = null;
        HasRevisionConflict = false;
        // Blocking issues make CanSave false through the draft result, so the status message
        // explains why the save button stays disabled.
        StatusText = draftResult.HasBlockingIssues ? "保存できない割り当てを確認してください。" : string.Empty;
        IsBusy = false;
        IsOpen = true;
        NotifyDraftStateChanged();
    }

    private bool TryCaptureDialogOperation(out int revision, out CancellationToken cancellationToken)
    {
        var operations = _dialogOperations;
        if (!IsOpen || operations is null || operations.IsCancellationRequested)
        {
            revision = 0;
            // Hands back an already-cancelled token so no caller can run a request on it.
            cancellationToken = new CancellationToken(canceled: true);
            return false;
        }

        // The revision is read together with the token, and IsCurrentDialogOperation compares
        // against this pair after the await.
        revision = Volatile.Read(ref _dialogRevision);
        cancellationToken = operations.Token;
        return true;
    }

    private bool IsCurrentDialogOperation(int revision, CancellationToken cancellationToken)
    {
        // Stale if disposed, if this token was cancelled, or if any cancel has advanced the
        // revision since capture.
        return !_disposed &&
               !cancellationToken.IsCancellationRequested &&
               revision == Volatile.Read(ref _dialogRevision);
    }

    private void ResetDialogOperations()
    {
        CancelDialogOperations();
        // The old operation is cancelled and disposed first, so at most one exists at a time.
        _dialogOperations = new CancellationOperation(_shutdownToken);
    }

    private void CancelDialogOperations()
    {
        // The revision is bumped even when no operation exists, so every captured revision becomes
        // outdated.
        Interlocked.Increment(ref _dialogRevision);
        _dialogOperations?.Cancel();
        _dialogOperations?.Dispose();
        _dialogOperations = null;
    }

    /// <summary>
    /// Raises change events for every property derived from Mode or _draftResult, since these have
    /// no generated change hooks.
    /// </summary>
    private void NotifyDraftStateChanged()
    {
        OnPropertyChanged(nameof(Mode));
        OnPropertyChanged(nameof(Items));
        OnPropertyChanged(nameof(Issues));
        OnPropertyChanged(nameof(IsUpdateMode));
        OnPropertyChanged(nameof(IsDuplicateMode));
        OnPropertyChanged(nameof(TitleText));
        OnPropertyChanged(nameof(CoverageText));
        OnPropertyChanged(nameof(ItemCountText));
        OnPropertyChanged(nameof(HasUnsupportedAssignments));
        OnPropertyChanged(nameof(UnsupportedAssignmentSummary));
        RefreshComputedState();
    }

    private void RefreshComputedState()
    {
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(CanDelete));
        OnPropertyChanged(nameof(HasPendingChanges));
        SaveCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        CloseCommand.NotifyCanExecuteChanged();
    }

    private static bool IsValidName(string? value)
    {
        var normalized = value?.Trim();
        // Whitespace-only names are invalid, and length is measured after trimming; for example, "
        // abc  " counts as 3 characters.
        return !string.IsNullOrWhiteSpace(normalized) && normalized.Length <= NameMaxLength;
    }

    /// <summary>
    /// A blank or whitespace-only description is sent as null rather than as an empty string.
    /// </summary>
    private static string? NormalizeDescription(string value)
    {
        var normalized = value.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    private static string BuildDuplicateName(string name)
    {
        const string suffix = " のコピー";
        var normalized = name.Trim();
        // The suffix is 5 characters; a 118-character name gives 123 characters, so the name is
        // cut to its first 115 characters and the result is exactly 120.
        return normalized.Length + suffix.Length <= NameMaxLength
            ? normalized + suffix
            : normalized[..Math.Max(0, NameMaxLength - suffix.Length)] + suffix;
    }

    private static void EnsureOwnedSet(DesktopMotionSetDetails motionSet)
    {
        // Both an owner id and an Origin of exactly "mine" (ordinal comparison) are required;
        // anything else is rejected.
        if (!motionSet.OwnerUserId.HasValue || !string.Equals(motionSet.Origin, "mine", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("公式モーションセットは更新できません。複製して保存してください。");
        }
    }

    private static string FormatOperationError(string operationMessage, Exception exception)
    {
        // Catalog exceptions build their own status text; other exceptions get their message
        // appended, or only the operation text if the message is blank.
        return exception is DesktopMotionCatalogException catalogException
            ? catalogException.FormatStatusMessage(operationMessage)
            : string.IsNullOrWhiteSpace(exception.Message)
                ? operationMessage
                : $"{operationMessage}: {exception.Message}";
    }

    private static MotionSetDraftBuildResult EmptyDraftResult() =>
        new(Array.Empty<MotionSetDraftItem>(), Array.Empty<MotionSetDraftIssue>());

    public void Dispose()
    {
        // Repeated calls do nothing. IsOpen is not changed, but in-flight requests see _disposed
        // and drop their results.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        CancelDialogOperations();
    }

    /// <summary>
    /// Each of these hooks covers a property read by CanSave or CanDelete, so a change to it
    /// updates the commands.
    /// </summary>
    partial void OnIsOpenChanged(bool value) => RefreshComputedState();

    partial void OnIsBusyChanged(bool value) => RefreshComputedState();

    partial void OnNameChanged(string value) => RefreshComputedState();

    partial void OnDescriptionChanged(string value) => RefreshComputedState();

    partial void OnEditingSetIdChanged(Guid? value) => RefreshComputedState();

    partial void OnExpectedRevisionChanged(long? value) => RefreshComputedState();
}
