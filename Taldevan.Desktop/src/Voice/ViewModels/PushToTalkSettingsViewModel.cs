/*
 * Backs a push-to-talk settings editor with bindable mode, flag and indicator properties, plus a
 * dialog for capturing a new shortcut. Each user edit is snapshotted and appended to a chain of
 * tasks whose tail is _pendingSettingsOperation, so commits run one after another in the order
 * they were queued. A commit compares its target against the last committed state and, when mode,
 * flag or shortcut differ, calls the attached apply handler to update shortcut registration. It
 * then persists through the save delegate, undoing registration and editor state if anything
 * fails. A version counter lets only the newest queued operation write editor properties, while
 * every successful commit updates the committed state and raises StateChanged.
 */
using System.Collections.ObjectModel;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class PushToTalkSettingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Persists one full settings state; the public constructor binds it to the store's SaveAsync.
    /// Commits always pass CancellationToken.None, so a save is never cancelled by shutdown.
    /// </summary>
    private readonly Func<PushToTalkSettingsState, CancellationToken, Task> _saveSettingsAsync;
    /// <summary>
    /// Passed to the apply handler during commits; SaveCapturedShortcutAsync drops cancellation
    /// under this token without showing an error.
    /// </summary>
    private readonly CancellationToken _applicationStopping;
    /// <summary>
    /// Serializes reads and swaps of _pendingSettingsOperation, so enqueueing and flushing see one
    /// consistent tail.
    /// </summary>
    private readonly object _settingsOperationGate = new();
    private readonly ObservableCollection<PushToTalkShortcutTokenView> _shortcutTokens = [];
    private readonly ObservableCollection<PushToTalkShortcutTokenView> _capturedShortcutTokens = [];
    /// <summary>
    /// Receives a shortcut and whether it should stay registered globally. It is null before attach
    /// and after detach or Dispose, and commits that change registration fail while it is null.
    /// </summary>
    private Func<PushToTalkShortcut, bool, CancellationToken, Task<PushToTalkShortcutApplyResult>>? _shortcutApplyHandler;
    /// <summary>
    /// Editor copy of the shortcut; it is a plain field, so it changes only through ApplySettings,
    /// never by binding.
    /// </summary>
    private PushToTalkShortcut _shortcut = PushToTalkShortcut.Default;
    /// <summary>
    /// Last state that was saved successfully. Each commit compares against it, and rollbacks
    /// restore it.
    /// </summary>
    private PushToTalkSettingsState _committedSettings = PushToTalkSettingsState.Default;
    /// <summary>
    /// Candidate shown in the capture dialog. It is null while the dialog is closed, and both
    /// derived flags read it, so every change needs manual notifications.
    /// </summary>
    private PushToTalkShortcut? _capturedShortcut;
    /// <summary>
    /// Tail of the chain, which each new operation awaits. It is always the ObserveCompletionAsync
    /// wrapper, which does not fault.
    /// </summary>
    private Task _pendingSettingsOperation = Task.CompletedTask;
    /// <summary>
    /// Set while code writes properties itself, so the change hooks do not queue a second commit
    /// for those writes.
    /// </summary>
    private bool _suppressChanges;
    /// <summary>
    /// Bumped once per queued operation. An operation whose number no longer matches is stale and
    /// leaves editor properties alone. Example: a toggle takes 5 and a later toggle takes 6; if the
    /// first fails, 5 != 6, so it does not roll the editor back over the newer edit.
    /// </summary>
    private int _settingsOperationVersion;
    /// <summary>
    /// 0 while live, 1 once disposed; Interlocked.Exchange in Dispose lets only the first call
    /// proceed.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Loads the store before building the save delegate; a null store throws inside
    /// LoadInitialSettings.
    /// </summary>
    public PushToTalkSettingsViewModel(PushToTalkSettingsStore store, CancellationToken applicationStopping)
        : this(
            LoadInitialSettings(store),
            CreateSaveSettingsDelegate(store),
            applicationStopping)
    {
    }

    /// <summary>
    /// The string values "click-toggle" and "push-to-talk" are what the derived flags and
    /// ShouldRegisterGlobally compare against.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsClickToggleMode))]
    [NotifyPropertyChangedFor(nameof(IsPushToTalkMode))]
    [NotifyPropertyChangedFor(nameof(CanConfigurePushToTalk))]
    private string _inputMode = "click-toggle";

    [ObservableProperty]
    private bool _enableGlobalShortcut = true;

    [ObservableProperty]
    private bool _showIndicator = true;

    [ObservableProperty]
    private bool _isShortcutCaptureOpen;

    /// <summary>
    /// True while a captured shortcut is being saved. It blocks new candidates, cancel and a second
    /// save.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSaveCapturedShortcut))]
    private bool _isShortcutCaptureBusy;

    /// <summary>
    /// Empty means no status. A non-empty text shows as an error or a success depending on
    /// IsShortcutAvailable.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasShortcutStatus))]
    [NotifyPropertyChangedFor(nameof(HasShortcutError))]
    [NotifyPropertyChangedFor(nameof(HasShortcutSuccessStatus))]
    private string _shortcutStatusText = string.Empty;

    [ObservableProperty]
    private bool _isShortcutAvailable = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSettingsSaveError))]
    private string _settingsSaveErrorText = string.Empty;

    /// <summary>
    /// A non-empty error hides the candidate and disables saving, even while _capturedShortcut is
    /// set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasShortcutCaptureError))]
    [NotifyPropertyChangedFor(nameof(IsShortcutCaptureCandidateAvailable))]
    [NotifyPropertyChangedFor(nameof(CanSaveCapturedShortcut))]
    private string _shortcutCaptureError = string.Empty;

    internal PushToTalkSettingsViewModel(
        PushToTalkSettingsState initialSettings,
        Func<PushToTalkSettingsState, CancellationToken, Task> saveSettingsAsync,
        CancellationToken applicationStopping)
    {
        ArgumentNullException.ThrowIfNull(initialSettings);
        _saveSettingsAsync = saveSettingsAsync
            ?? throw new ArgumentNullException(nameof(saveSettingsAsync));
        _applicationStopping = applicationStopping;

        ShortcutTokens = new ReadOnlyObservableCollection<PushToTalkShortcutTokenView>(_shortcutTokens);
        CapturedShortcutTokens = new ReadOnlyObservableCollection<PushToTalkShortcutTokenView>(_capturedShortcutTokens);

        // ApplySettings normalizes the state and suppresses the change hooks, so loading the
        // initial state queues no commit.
        ApplySettings(initialSettings);
        // The baseline is the normalized editor snapshot rather than the raw input, so the first
        // comparison is between normalized states.
        _committedSettings = CreateEditorSettings();
    }

    /// <summary>
    /// Raised after every successful commit, stale ones included, with the committed state.
    /// </summary>
    public event Action<PushToTalkSettingsState>? StateChanged;

    public ReadOnlyObservableCollection<PushToTalkShortcutTokenView> ShortcutTokens { get; }
    public ReadOnlyObservableCollection<PushToTalkShortcutTokenView> CapturedShortcutTokens { get; }
    /// <summary>
    /// Returns the committed state, which can lag behind the editor properties while commits are
    /// queued.
    /// </summary>
    public PushToTalkSettingsState CurrentState => Volatile.Read(ref _committedSettings);
    public bool IsClickToggleMode => InputMode == "click-toggle";
    public bool IsPushToTalkMode => InputMode == "push-to-talk";
    public bool CanConfigurePushToTalk => IsPushToTalkMode;
    public bool HasShortcutStatus => ShortcutStatusText.Length > 0;
    public bool HasShortcutError => HasShortcutStatus && !IsShortcutAvailable;
    public bool HasShortcutSuccessStatus => HasShortcutStatus && IsShortcutAvailable;
    public bool HasSettingsSaveError => SettingsSaveErrorText.Length > 0;
    public bool CanSaveCapturedShortcut => _capturedShortcut is not null && !IsShortcutCaptureBusy && !HasShortcutCaptureError;
    public bool HasShortcutCaptureError => ShortcutCaptureError.Length > 0;
    public bool IsShortcutCaptureCandidateAvailable => _capturedShortcut is not null && !HasShortcutCaptureError;

    public void AttachShortcutApplyHandler(Func<PushToTalkShortcut, bool, CancellationToken, Task<PushToTalkShortcutApplyResult>> shortcutApplyHandler)
    {
        ArgumentNullException.ThrowIfNull(shortcutApplyHandler);
        _shortcutApplyHandler = shortcutApplyHandler;
    }

    public void DetachShortcutApplyHandler()
    {
        _shortcutApplyHandler = null;
    }

    /// <summary>
    /// Runs outside the queue and ignores versions, writing the handler result straight into the
    /// status. Registration is kept only in push-to-talk mode with the flag on; otherwise the
    /// handler receives false.
    /// </summary>
    public async Task InitializeShortcutRegistrationAsync(CancellationToken cancellationToken)
    {
        if (_shortcutApplyHandler is null)
        {
            return;
        }

        var enableRegistration = IsPushToTalkMode && EnableGlobalShortcut;
        var result = await _shortcutApplyHandler(_shortcut, enableRegistration, cancellationToken);
        ApplyShortcutAvailability(result);
    }

    public void SetShortcutCaptureCandidate(PushToTalkShortcut shortcut)
    {
        // Keys pressed while the dialog is closed or a save is running are ignored.
        if (!IsShortcutCaptureOpen || IsShortcutCaptureBusy)
        {
            return;
        }

        var validation = shortcut.Validate();
        if (!validation.IsValid)
        {
            // An invalid shortcut keeps the previous candidate, but the error now hides it and
            // disables saving.
            SetShortcutCaptureError(validation.Message);
            return;
        }

        _capturedShortcut = shortcut;
        // Value reads the nullable field just assigned, so it cannot be null here.
        ReplaceTokens(_capturedShortcutTokens, _capturedShortcut.Value);
        ShortcutCaptureError = string.Empty;
        OnPropertyChanged(nameof(CanSaveCapturedShortcut));
        OnPropertyChanged(nameof(IsShortcutCaptureCandidateAvailable));
    }

    public void SetShortcutRegistrationError(string message)
    {
        ApplyShortcutAvailability(PushToTalkShortcutApplyResult.Failed(message));
    }

    public void SetShortcutCaptureError(string message)
    {
        if (!IsShortcutCaptureOpen)
        {
            return;
        }

        // A blank message is replaced by a fixed default text; any other message is trimmed.
        ShortcutCaptureError = string.IsNullOrWhiteSpace(message)
            ? "このキーの組み合わせは使用できません。"
            : message.Trim();
    }

    partial void OnInputModeChanged(string value)
    {
        if (_suppressChanges)
        {
            return;
        }

        // Writing InputMode inside its own change hook would re-enter this method, so suppression
        // stops the nested write from queuing. The outer call then queues one commit with the
        // normalized value.
        var normalized = VoiceInputModes.Normalize(value);
        if (normalized != value)
        {
            _suppressChanges = true;
            InputMode = normalized;
            _suppressChanges = false;
        }

        // Queues one commit for every accepted change, so rapid toggles each become a separate
        // commit.
        QueueCurrentSettingsTransaction();
    }

    partial void OnEnableGlobalShortcutChanged(bool value)
    {
        if (_suppressChanges)
        {
            return;
        }

        QueueCurrentSettingsTransaction();
    }

    partial void OnShowIndicatorChanged(bool value)
    {
        if (!_suppressChanges)
        {
            QueueCurrentSettingsTransaction();
        }
    }

    partial void OnIsShortcutAvailableChanged(bool value)
    {
        // These derived flags depend on IsShortcutAvailable, but its field has no
        // NotifyPropertyChangedFor attributes.
        OnPropertyChanged(nameof(HasShortcutError));
        OnPropertyChanged(nameof(HasShortcutSuccessStatus));
    }

    [RelayCommand]
    private void SelectClickToggleMode() => InputMode = "click-toggle";

    [RelayCommand]
    private void SelectPushToTalkMode() => InputMode = "push-to-talk";

    [RelayCommand]
    private void OpenShortcutCapture()
    {
        // The dialog starts with the current editor shortcut as the candidate, so Save is
        // available at once.
        _capturedShortcut = _shortcut;
        ReplaceTokens(_capturedShortcutTokens, _capturedShortcut.Value);
        ShortcutCaptureError = string.Empty;
        IsShortcutCaptureOpen = true;
        OnPropertyChanged(nameof(CanSaveCapturedShortcut));
        OnPropertyChanged(nameof(IsShortcutCaptureCandidateAvailable));
    }

    [RelayCommand]
    private void CancelShortcutCapture()
    {
        // Cancel is ignored while busy, so the running save reports its result into the still-open
        // dialog.
        if (IsShortcutCaptureBusy)
        {
            return;
        }

        IsShortcutCaptureOpen = false;
        ShortcutCaptureError = string.Empty;
        _capturedShortcut = null;
        _capturedShortcutTokens.Clear();
        OnPropertyChanged(nameof(CanSaveCapturedShortcut));
        OnPropertyChanged(nameof(IsShortcutCaptureCandidateAvailable));
    }

    [RelayCommand]
    private async Task SaveCapturedShortcutAsync()
    {
        // The pattern copies the candidate, so later changes to the field do not alter this save.
        if (_capturedShortcut is not { } candidate || IsShortcutCaptureBusy)
        {
            return;
        }

        IsShortcutCaptureBusy = true;
        ShortcutCaptureError = string.Empty;
        try
        {
            // The version is taken before enqueueing. Any later edit makes this commit stale, so
            // it will not rewrite editor fields, but the dialog still closes on success.
            var version = Interlocked.Increment(ref _settingsOperationVersion);
            // Awaits only this operation's own result, which arrives after every earlier queued
            // commit has finished.
            var result = await EnqueueSettingsOperationAsync(() => CommitCapturedShortcutAsync(candidate, version));
            if (!result.Success)
            {
                // The dialog stays open with the candidate, so the user can retry or cancel.
                ShortcutCaptureError = result.ErrorMessage;
                return;
            }

            IsShortcutCaptureOpen = false;
            _capturedShortcut = null;
            _capturedShortcutTokens.Clear();
        }
        catch (OperationCanceledException) when (_applicationStopping.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any failure except cancellation during shutdown ends up here; that cancellation is
            // dropped silently by the filtered catch.
            ShortcutCaptureError = $"ショートカットを変更できませんでした: {ex.Message}";
        }
        finally
        {
            // Runs on every exit path, so the dialog never stays stuck in the busy state.
            IsShortcutCaptureBusy = false;
            OnPropertyChanged(nameof(CanSaveCapturedShortcut));
            OnPropertyChanged(nameof(IsShortcutCaptureCandidateAvailable));
        }
    }

    /// <summary>
    /// Loops because operations can be added while it waits. It stops only when the tail is
    /// unchanged after awaiting it. The tail does not fault, so only cancellation of this token
    /// escapes.
    /// </summary>
    public async Task FlushPendingSavesAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            Task pending;
            lock (_settingsOperationGate)
            {
                pending = _pendingSettingsOperation;
            }

            await pending.WaitAsync(cancellationToken).ConfigureAwait(false);

            lock (_settingsOperationGate)
            {
                if (ReferenceEquals(pending, _pendingSettingsOperation))
                {
                    break;
                }
            }
        }
    }

    private void QueueCurrentSettingsTransaction()
    {
        // After Dispose, edits still change the properties but no longer produce commits.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        var desiredSettings = CreateEditorSettings();
        // Mode and flags are snapshotted now, not when the commit runs. Rapid toggles are each queued as
        // the exact state the user saw at that moment. The shortcut is read from the committed state
        // when the commit runs, so a shortcut save queued earlier is carried forward.
        var version = Interlocked.Increment(ref _settingsOperationVersion);
        // The returned task is discarded on purpose; results surface only through the status and
        // save-error properties.
        _ = EnqueueSettingsOperationAsync(() => CommitSettingsAsync(desiredSettings with { Shortcut = CurrentState.Shortcut }, version));
    }

    private async Task<PushToTalkShortcutApplyResult> CommitCapturedShortcutAsync(PushToTalkShortcut candidate, int version)
    {
        // Mode and flags come from the committed state when the commit runs, not from the editor,
        // so earlier queued toggles are kept.
        var desiredSettings = CurrentState with { Shortcut = candidate };
        return await CommitSettingsAsync(desiredSettings, version);
    }

    private async Task<PushToTalkShortcutApplyResult> CommitSettingsAsync(PushToTalkSettingsState desiredSettings, int version)
    {
        // Read when the commit runs. The queue serializes commits, so no other commit changes this
        // baseline before this one finishes.
        var previousSettings = CurrentState;
        // ShowIndicator is not part of this check, so an indicator-only change skips the handler
        // and goes straight to saving.
        var updateRegistration = RequiresRegistrationUpdate(previousSettings, desiredSettings);
        var handler = _shortcutApplyHandler;
        var registrationApplied = false;

        // With no handler, a change that affects registration fails without saving and restores
        // the editor.
        if (updateRegistration && handler is null)
        {
            var unavailableResult = PushToTalkShortcutApplyResult.Failed("ショートカット登録機能が終了したため、変更を保存できませんでした。");
            RollbackEditorStateIfCurrent(version, previousSettings);
            ApplyShortcutAvailabilityIfCurrent(version, unavailableResult);
            return unavailableResult;
        }

        if (updateRegistration)
        {
            PushToTalkShortcutApplyResult registrationResult;
            try
            {
                // With global registration off both before and after but the flag turned on (for
                // example click-toggle mode with the flag going from false to true), the shortcut
                // is only test-registered and then released. Otherwise the handler receives the
                // desired shortcut and whether it should stay registered.
                registrationResult = ShouldValidateInactiveGlobalShortcut(previousSettings, desiredSettings)
                    ? await ValidateShortcutWithoutKeepingRegistrationAsync(handler!, desiredSettings.Shortcut)
                    : await handler!(
                        desiredSettings.Shortcut,
                        ShouldRegisterGlobally(desiredSettings),
                        _applicationStopping);
            }
            catch (Exception ex)
            {
                // Handler exceptions become failures, so the rollback below still runs and the
                // chain continues.
                registrationResult = PushToTalkShortcutApplyResult.Failed($"ショートカットを登録できませんでした: {ex.Message}");
            }

            if (!registrationResult.Success)
            {
                RollbackEditorStateIfCurrent(version, previousSettings);
                ApplyShortcutAvailabilityIfCurrent(version, registrationResult);
                return registrationResult;
            }

            // Registration now matches the desired state, so a failed save must restore the
            // previous registration.
            registrationApplied = true;
        }

        try
        {
            await _saveSettingsAsync(desiredSettings, CancellationToken.None);
        }
        catch (Exception saveException)
        {
            // Re-applies the previous shortcut with the previous global flag; nothing needs
            // undoing if the handler was not called.
            var rollbackResult = registrationApplied
                ? await TryRollbackRegistrationAsync(handler!, previousSettings)
                : PushToTalkShortcutApplyResult.Applied;
            var message = $"音声入力設定を保存できませんでした: {saveException.Message}";
            if (!rollbackResult.Success)
            {
                message += $" 以前のショートカットも復元できませんでした: {rollbackResult.ErrorMessage}";
                // If the rollback failed, the desired shortcut is unregistered so no global
                // registration is left that differs from the saved settings.
                var disableResult = handler is not null
                    ? await TryDisableRegistrationAsync(handler, desiredSettings.Shortcut)
                    : PushToTalkShortcutApplyResult.Failed("ショートカット登録機能が終了しています。");
                message += disableResult.Success
                    ? " 安全のためグローバル受付を解除しました。"
                    : $" グローバル受付も解除できませんでした: {disableResult.ErrorMessage}";
            }

            var result = PushToTalkShortcutApplyResult.Failed(message);
            // Editor rollback and error text apply only if this commit is still the newest.
            // Registration failures go to the shortcut status; other failures go to the save
            // error.
            RollbackEditorStateIfCurrent(version, previousSettings);
            if (updateRegistration)
            {
                ApplyShortcutAvailabilityIfCurrent(version, result);
            }
            else
            {
                ApplySettingsSaveErrorIfCurrent(version, message);
            }

            return result;
        }

        // Written even when stale, so later commits compare against what was actually saved.
        Volatile.Write(ref _committedSettings, desiredSettings);
        // Only the newest operation rewrites editor fields and clears the save error; a stale
        // success leaves the newer edit on screen.
        if (version == Volatile.Read(ref _settingsOperationVersion))
        {
            ApplySettings(desiredSettings);
            SettingsSaveErrorText = string.Empty;
            if (updateRegistration)
            {
                ApplyShortcutAvailability(PushToTalkShortcutApplyResult.Applied);
            }
        }

        // Raised for stale commits too, because the committed state did change.
        RaiseStateChangedSafely(desiredSettings);
        return PushToTalkShortcutApplyResult.Applied;
    }

    private async Task<PushToTalkShortcutApplyResult> ValidateShortcutWithoutKeepingRegistrationAsync(
        Func<PushToTalkShortcut, bool, CancellationToken, Task<PushToTalkShortcutApplyResult>> handler,
        PushToTalkShortcut shortcut)
    {
        // The first call registers with the app token to test whether the shortcut can be
        // registered. Its failure is returned as-is.
        var validationResult = await handler(shortcut, true, _applicationStopping);
        if (!validationResult.Success)
        {
            return validationResult;
        }

        // On success, the shortcut is released with CancellationToken.None so it is not left
        // registered, and the release result becomes the outcome.
        return await handler(shortcut, false, CancellationToken.None);
    }

    private void ApplyShortcutAvailability(PushToTalkShortcutApplyResult result)
    {
        IsShortcutAvailable = result.Success;
        ShortcutStatusText = result.Success
            ? "ショートカットを利用できます。"
            : result.ErrorMessage;
    }

    /// <summary>
    /// Properties are written under suppression so no commits queue, and the finally block clears
    /// the flag even if a setter throws.
    /// </summary>
    private void ApplySettings(PushToTalkSettingsState settings)
    {
        var normalized = settings.Normalize();
        _suppressChanges = true;
        try
        {
            InputMode = normalized.InputMode;
            _shortcut = normalized.Shortcut;
            EnableGlobalShortcut = normalized.EnableGlobalShortcut;
            ShowIndicator = normalized.ShowIndicator;
            // Shortcut tokens are rebuilt here because _shortcut raises no change notification.
            ReplaceTokens(_shortcutTokens, _shortcut);
        }
        finally
        {
            _suppressChanges = false;
        }
    }

    private PushToTalkSettingsState CreateEditorSettings() =>
        new PushToTalkSettingsState(InputMode, _shortcut, EnableGlobalShortcut, ShowIndicator).Normalize();

    private Task<PushToTalkShortcutApplyResult> EnqueueSettingsOperationAsync(
        Func<Task<PushToTalkShortcutApplyResult>> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);

        // Under the lock, two callers cannot both chain onto the same tail. The caller gets the
        // raw task, which can fault, while the stored tail is the non-faulting wrapper.
        lock (_settingsOperationGate)
        {
            var queuedOperation = RunAfterAsync(_pendingSettingsOperation, operation);
            _pendingSettingsOperation = ObserveCompletionAsync(queuedOperation);
            return queuedOperation;
        }
    }

    private static async Task<PushToTalkShortcutApplyResult> RunAfterAsync(
        Task predecessor,
        Func<Task<PushToTalkShortcutApplyResult>> operation)
    {
        try
        {
            // The predecessor's failure is ignored, so one failed commit never blocks the ones
            // after it.
            await predecessor;
        }
        catch
        {
        }

        // Exceptions thrown by the operation reach the caller through the returned task.
        return await operation();
    }

    private static async Task ObserveCompletionAsync(Task<PushToTalkShortcutApplyResult> operation)
    {
        try
        {
            // Swallowing here keeps the tail non-faulting, so later links and
            // FlushPendingSavesAsync never see another operation's exception.
            await operation;
        }
        catch
        {
        }
    }

    private async Task<PushToTalkShortcutApplyResult> TryRollbackRegistrationAsync(
        Func<PushToTalkShortcut, bool, CancellationToken, Task<PushToTalkShortcutApplyResult>> handler,
        PushToTalkSettingsState previousSettings)
    {
        try
        {
            // Returns the handler result, or a failure carrying the exception message.
            return await handler(
                previousSettings.Shortcut,
                ShouldRegisterGlobally(previousSettings),
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            return PushToTalkShortcutApplyResult.Failed(ex.Message);
        }
    }

    private static async Task<PushToTalkShortcutApplyResult> TryDisableRegistrationAsync(
        Func<PushToTalkShortcut, bool, CancellationToken, Task<PushToTalkShortcutApplyResult>> handler,
        PushToTalkShortcut shortcut)
    {
        try
        {
            // Passing false keeps the shortcut without global registration.
            return await handler(shortcut, false, CancellationToken.None);
        }
        catch (Exception ex)
        {
            return PushToTalkShortcutApplyResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// All three helpers compare against the current counter, so only the newest operation changes
    /// visible state.
    /// </summary>
    private void RollbackEditorStateIfCurrent(int version, PushToTalkSettingsState previousSettings)
    {
        if (version == Volatile.Read(ref _settingsOperationVersion))
        {
            ApplySettings(previousSettings);
        }
    }

    private void ApplyShortcutAvailabilityIfCurrent(int version, PushToTalkShortcutApplyResult result)
    {
        if (version == Volatile.Read(ref _settingsOperationVersion))
        {
            ApplyShortcutAvailability(result);
        }
    }

    private void ApplySettingsSaveErrorIfCurrent(int version, string message)
    {
        if (version == Volatile.Read(ref _settingsOperationVersion))
        {
            SettingsSaveErrorText = message;
        }
    }

    private void RaiseStateChangedSafely(PushToTalkSettingsState settings)
    {
        // The delegate is copied once, so subscribers added or removed during the loop do not
        // affect this call.
        var handlers = StateChanged;
        if (handlers is null)
        {
            return;
        }

        // Each subscriber is invoked separately, so one that throws does not stop the rest or fail
        // the commit.
        foreach (Action<PushToTalkSettingsState> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(settings);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Compares the raw string, so it expects the normalized mode value.
    /// </summary>
    private static bool ShouldRegisterGlobally(PushToTalkSettingsState settings) =>
        settings.InputMode == "push-to-talk" && settings.EnableGlobalShortcut;

    private static bool ShouldValidateInactiveGlobalShortcut(
        PushToTalkSettingsState previousSettings,
        PushToTalkSettingsState desiredSettings) =>
        !ShouldRegisterGlobally(previousSettings)
        && !ShouldRegisterGlobally(desiredSettings)
        && desiredSettings.EnableGlobalShortcut
        && (previousSettings.Shortcut != desiredSettings.Shortcut
            || previousSettings.EnableGlobalShortcut != desiredSettings.EnableGlobalShortcut);

    /// <summary>
    /// Any difference in these three fields makes the commit call the handler before saving.
    /// </summary>
    private static bool RequiresRegistrationUpdate(
        PushToTalkSettingsState previousSettings,
        PushToTalkSettingsState desiredSettings) =>
        previousSettings.InputMode != desiredSettings.InputMode
        || previousSettings.EnableGlobalShortcut != desiredSettings.EnableGlobalShortcut
        || previousSettings.Shortcut != desiredSettings.Shortcut;

    private static PushToTalkSettingsState LoadInitialSettings(PushToTalkSettingsStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        return store.Load();
    }

    private static Func<PushToTalkSettingsState, CancellationToken, Task> CreateSaveSettingsDelegate(PushToTalkSettingsStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Only the method group is captured; the store is not called until a commit runs.
        return store.SaveAsync;
    }

    private static void ReplaceTokens(ICollection<PushToTalkShortcutTokenView> destination, PushToTalkShortcut shortcut)
    {
        // Rebuilds the list in full rather than diffing, which is enough for short token lists.
        destination.Clear();
        foreach (var token in shortcut.DisplayTokens)
        {
            destination.Add(new PushToTalkShortcutTokenView(token));
        }
    }

    public void Dispose()
    {
        // Only the first call gets past this check.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Clearing the handler makes later registration-changing commits fail with the unavailable
        // message. Operations already queued still run.
        _shortcutApplyHandler = null;
    }
}
