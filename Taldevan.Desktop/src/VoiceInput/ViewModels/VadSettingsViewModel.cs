/*
 * Holds the VAD tuning values shown on a settings screen, loaded and normalized from a store at
 * construction. Each step command applies a change to the last confirmed state, shows the result
 * at once on the UI thread, then saves it; a failed save restores the earlier values and sets an
 * error flag. Saves are chained through one pending task, so they run one after another and each
 * builds on the state the one before confirmed. Shutdown seals the chain so later changes throw,
 * then waits for the queued saves.
 */
using System.Globalization;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.VoiceInput.Models;
using Taldevan.Desktop.Features.VoiceInput.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.VoiceInput.ViewModels;

public sealed partial class VadSettingsViewModel : ObservableObject, IDisposable
{
    private readonly IVadSettingsStore _store;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Guards the save chain and the seal flag, so appending a save and sealing cannot interleave.
    /// </summary>
    private readonly object _saveQueueGate = new();
    /// <summary>
    /// Guards _confirmed, which CurrentProfile reads from other threads and a finished save writes.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Tail of the save chain, wrapped so a failed save does not fault it; waiting on it only ends
    /// the wait.
    /// </summary>
    private Task _pendingSaveOperation = Task.CompletedTask;
    /// <summary>
    /// Last loaded or successfully saved state; the bound properties may run ahead of it while a
    /// save is in flight.
    /// </summary>
    private VadSettingsState _confirmed;
    private bool _saveQueueSealed;
    private bool _disposed;

    [ObservableProperty]
    private double _sensitivity;

    [ObservableProperty]
    private int _minimumSpeechStartMs;

    [ObservableProperty]
    private int _endSilenceMs;

    [ObservableProperty]
    private int _preRollMs;

    [ObservableProperty]
    private bool _isSaving;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _hasSaveError;

    public VadSettingsViewModel(
        IVadSettingsStore store,
        IUiDispatcher dispatcher,
        CancellationToken shutdownToken,
        IDesktopVoiceCaptureService captureService = null,
        IDesktopAudioDeviceService audioDeviceService = null,
        MicrophoneCaptureCoordinator captureCoordinator = null,
        Func<string> selectedMicrophoneDeviceIdProvider = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        // Normalized on load so later mutations start from, and compare against, a normalized
        // baseline.
        _confirmed = _store.Load().Normalize();
        ApplyState(_confirmed);
        // The test view model gets a callback, so it reads the confirmed profile when asked, not
        // unsaved edits.
        Test = new VadTestViewModel(
            dispatcher,
            shutdownToken,
            () => CurrentProfile,
            captureService,
            audioDeviceService,
            captureCoordinator,
            selectedMicrophoneDeviceIdProvider);
    }

    public VadTestViewModel Test { get; }

    /// <summary>
    /// Invariant culture keeps the dot separator whatever the user's locale, e.g. 0.5 becomes
    /// "0.50".
    /// </summary>
    public string SensitivityText => Sensitivity.ToString("0.00", CultureInfo.InvariantCulture);

    public string MinimumSpeechStartText => $"{MinimumSpeechStartMs} ms";

    public string EndSilenceText => $"{EndSilenceMs} ms";

    public string PreRollText => $"{PreRollMs} ms";

    public VadProfile CurrentProfile
    {
        get
        {
            lock (_stateGate)
                return _confirmed.ToProfile();
        }
    }

    /// <summary>
    /// Concurrent executions let rapid clicks each enqueue a step; their order comes from the save
    /// chain.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task DecreaseSensitivityAsync()
        => UpdateAsync(state => state with { Sensitivity = state.Sensitivity - 0.05 });

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task IncreaseSensitivityAsync()
        => UpdateAsync(state => state with { Sensitivity = state.Sensitivity + 0.05 });

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task DecreaseMinimumSpeechStartAsync()
        => UpdateAsync(state => state with { MinimumSpeechStartMs = state.MinimumSpeechStartMs - 50 });

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task IncreaseMinimumSpeechStartAsync()
        => UpdateAsync(state => state with { MinimumSpeechStartMs = state.MinimumSpeechStartMs + 50 });

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task DecreaseEndSilenceAsync()
        => UpdateAsync(state => state with { EndSilenceMs = state.EndSilenceMs - 50 });

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task IncreaseEndSilenceAsync()
        => UpdateAsync(state => state with { EndSilenceMs = state.EndSilenceMs + 50 });

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task DecreasePreRollAsync()
        => UpdateAsync(state => state with { PreRollMs = state.PreRollMs - 20 });

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task IncreasePreRollAsync()
        => UpdateAsync(state => state with { PreRollMs = state.PreRollMs + 20 });

    [RelayCommand(AllowConcurrentExecutions = true)]
    private Task ResetToDefaultsAsync()
        => UpdateAsync(_ => VadSettingsState.Default);

    private Task UpdateAsync(Func<VadSettingsState, VadSettingsState> mutation)
    {
        // This check is outside the lock; Dispose also seals the queue, so a race with disposal
        // still throws below.
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_saveQueueGate)
        {
            // シャットダウン後に新しい保存を開始させない。
            if (_saveQueueSealed)
                throw new InvalidOperationException("アプリの終了処理中はVAD設定を変更できません。");

            // Each new save waits for the previous tail, so two clicks of +50 ms apply as two
            // steps, not one.
            var previousSave = _pendingSaveOperation;
            var operation = RunAfterAsync(
                previousSave,
                () => PersistMutationAsync(mutation));
            // The caller gets the raw operation, while the chain keeps a wrapper that swallows its
            // failure.
            _pendingSaveOperation = ObserveCompletionAsync(operation);
            return operation;
        }
    }

    private async Task PersistMutationAsync(
        Func<VadSettingsState, VadSettingsState> mutation)
    {
        VadSettingsState previous;
        VadSettingsState next;
        // The mutation reads the confirmed state, not the displayed one; if normalizing leaves it
        // unchanged, nothing is saved and the status stays as it was.
        lock (_stateGate)
        {
            previous = _confirmed;
            next = mutation(previous).Normalize();
            if (next == previous)
                return;
        }

        // The new values appear before the store finishes, marked by IsSaving.
        _dispatcher.Dispatch(() =>
        {
            IsSaving = true;
            HasSaveError = false;
            ApplyState(next);
        });

        try
        {
            // No cancellation is passed, so a started save is not cut short; sealing waits for it
            // instead.
            await _store.SaveAsync(next, CancellationToken.None).ConfigureAwait(false);
            // Confirmed only after success, so the next queued mutation builds on a saved state.
            lock (_stateGate)
                _confirmed = next;
            _dispatcher.Dispatch(() =>
            {
                IsSaving = false;
                StatusMessage = "保存しました。会話入力はマイクを一度OFFにしてから"
                    + "ONにしてください。VADテストは停止して再開すると反映されます。";
            });
        }
        catch (Exception exception)
        {
            // The failure is handled here and not rethrown, so the displayed values return to the
            // last confirmed state.
            _dispatcher.Dispatch(() =>
            {
                ApplyState(previous);
                IsSaving = false;
                HasSaveError = true;
                StatusMessage = $"保存できなかったため、直前の設定へ戻しました: {exception.Message}";
            });
        }
    }

    public Task FlushPendingSavesAsync(CancellationToken cancellationToken = default)
    {
        // Waits only for saves queued so far; cancelling ends the wait but not the saves.
        lock (_saveQueueGate)
            return _pendingSaveOperation.WaitAsync(cancellationToken);
    }

    // Shutdownは全保存を待つだけでは足りない。待機中にUIスレッドが
    // 新たな保存を積まないよう、以後の変更を明示的な失敗へ変える。
    public async Task SealAndFlushPendingSavesAsync(
        CancellationToken cancellationToken = default)
    {
        Task operation;
        lock (_saveQueueGate)
        {
            _saveQueueSealed = true;
            operation = _pendingSaveOperation;
        }
        // Read under the lock after sealing, so no save can be added behind this tail.
        await operation.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    // predecessorの完了だけを順序条件とし、先行失敗で後続変更を落とさない。
    private static async Task RunAfterAsync(
        Task predecessor,
        Func<Task> operation)
    {
        try { await predecessor.ConfigureAwait(false); }
        catch { }
        // Runs even when the predecessor threw, since the predecessor's outcome was swallowed
        // above.
        await operation().ConfigureAwait(false);
    }

    // 保存の失敗を飲み込み、待機側へ例外を伝えない。
    private static async Task ObserveCompletionAsync(Task operation)
    {
        try { await operation.ConfigureAwait(false); }
        catch { }
    }

    /// <summary>
    /// The text properties are derived, so their change notifications are raised by hand after the
    /// values are set.
    /// </summary>
    private void ApplyState(VadSettingsState state)
    {
        Sensitivity = state.Sensitivity;
        MinimumSpeechStartMs = state.MinimumSpeechStartMs;
        EndSilenceMs = state.EndSilenceMs;
        PreRollMs = state.PreRollMs;
        OnPropertyChanged(nameof(SensitivityText));
        OnPropertyChanged(nameof(MinimumSpeechStartText));
        OnPropertyChanged(nameof(EndSilenceText));
        OnPropertyChanged(nameof(PreRollText));
    }

    /// <summary>
    /// Idempotent under the lock; sealing makes later UpdateAsync calls throw, but pending saves
    /// are not awaited here.
    /// </summary>
    public void Dispose()
    {
        lock (_saveQueueGate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _saveQueueSealed = true;
        }
        Test.Dispose();
    }
}
