/*
 * Backs a debug panel. It mirrors progress and state events from the VRM transfer, motion playback
 * and renderer services into bindable properties, and sends debug commands for body motion,
 * expressions, auto-blink, the character system prompt and TTS playback. Service events can arrive
 * on any thread, so every handler passes its property writes through the UI dispatcher. The
 * constructor attaches five handlers and Dispose detaches the same five. The prompt editor
 * compares a draft against the last prompt the agent reported, and the result turns the Save
 * command on or off. Manual and autoplay TTS playback share one busy flag.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Vrm.Models;
using Taldevan.Desktop.Features.Vrm.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Linq;

namespace Taldevan.Desktop.Features.Shell.Debug;

public sealed partial class DebugToolsViewModel : ObservableObject, IDisposable
{
    private readonly LocalAgentDaemon _agent;
    private readonly CharacterRendererSession _renderer;
    private readonly BodyMotionOrchestrator _bodyMotion;
    private readonly VrmTransferService _vrmTransfer;
    private readonly MotionPlaybackService _motionPlayback;
    private readonly IUiDispatcher _dispatcher;
    private readonly IUserNotificationService _notifications;
    /// <summary>
    /// Passed to every agent call and to the autoplay delay. A cancellation raised through it is
    /// treated as app exit and ends the work quietly.
    /// </summary>
    private readonly CancellationToken _shutdownToken;

    /// <summary>
    /// Baseline for the dirty check. It starts equal to the draft's default, so the editor opens
    /// clean, and only ApplyAgentSnapshot replaces it.
    /// </summary>
    private string _savedCharacterSystemPrompt = LocalAgentDefaults.CharacterSystemPrompt;
    /// <summary>
    /// Set only while ApplyAgentSnapshot writes the draft. It stops
    /// OnCharacterSystemPromptDraftChanged from recomputing the dirty flag partway through, because
    /// the snapshot recomputes it once at the end.
    /// </summary>
    private bool _suppressAgentUpdates;

    [ObservableProperty]
    private string _selectedVrmPath = "No VRM selected.";

    [ObservableProperty]
    private string _vrmTransferText = "Idle";

    [ObservableProperty]
    private double _vrmTransferPercent;

    [ObservableProperty]
    private bool _isVrmTransferInProgress;

    [ObservableProperty]
    private string _motionPlaybackText = "No motion queued.";

    [ObservableProperty]
    private double _motionPlaybackPercent;

    [ObservableProperty]
    private bool _isMotionPlaybackInProgress;

    [ObservableProperty]
    private string _debugExpressionName = string.Empty;

    [ObservableProperty]
    private double _debugExpressionWeight = 1d;

    [ObservableProperty]
    private double _debugExpressionFadeSeconds = 0.15;

    [ObservableProperty]
    private string _debugExpressionStatus = "No expression queued.";

    [ObservableProperty]
    private bool _debugAutoBlinkEnabled = true;

    /// <summary>
    /// Default QA text of many short sentences. PlayTtsQaAsync trims it before use, and a
    /// configured autoplay overwrites it.
    /// </summary>
    [ObservableProperty]
    private string _ttsQaText = "こんにちは。文章の区切りを確認します。順番に再生します。短い文を読みます。少し長めの文も続けます。声の大きさを確認します。音の質も確認します。切れがないか確認します。雑音がないか確認します。さいごまで安定していれば成功です。";

    [ObservableProperty]
    private string _ttsQaStatusText = "TTS QA playback is idle.";

    [ObservableProperty]
    private bool _isTtsQaBusy;

    [ObservableProperty]
    private string _vrmExpressionCatalogText = "No VRM expression catalog.";

    [ObservableProperty]
    private string _agentAuthText = "Auth: unknown";

    [ObservableProperty]
    private string _workspacePath = "Workspace未選択";

    [ObservableProperty]
    private string _characterSystemPromptDraft = LocalAgentDefaults.CharacterSystemPrompt;

    /// <summary>
    /// True when the draft differs ordinally from the saved prompt. Its change hook refreshes the
    /// Save command's CanExecute.
    /// </summary>
    [ObservableProperty]
    private bool _isCharacterSystemPromptDirty;

    public DebugToolsViewModel(
        LocalAgentDaemon agent,
        CharacterRendererSession renderer,
        BodyMotionOrchestrator bodyMotion,
        VrmTransferService vrmTransfer,
        MotionPlaybackService motionPlayback,
        IUiDispatcher dispatcher,
        IUserNotificationService notifications,
        CancellationToken shutdownToken)
    {
        _agent = agent;
        _renderer = renderer;
        _bodyMotion = bodyMotion;
        _vrmTransfer = vrmTransfer;
        _motionPlayback = motionPlayback;
        _dispatcher = dispatcher;
        _notifications = notifications;
        _shutdownToken = shutdownToken;

        // These subscriptions keep this instance reachable from the services until Dispose removes
        // them. Each handler dispatches, because events may be raised off the UI thread.
        _vrmTransfer.ProgressChanged += SetVrmProgress;
        _motionPlayback.ProgressChanged += SetMotionProgress;
        _renderer.MotionPlaybackStateChanged += SetMotionPlaybackState;
        _renderer.ExpressionPlaybackStateChanged += SetExpressionPlaybackState;
        _renderer.VrmExpressionCatalogChanged += ApplyExpressionCatalog;
    }

    /// <summary>
    /// Starting list of expression names. ApplyExpressionCatalog clears it and refills it from the
    /// renderer's catalog.
    /// </summary>
    public ObservableCollection<string> ExpressionNameOptions { get; } = new(
    [
        "neutral",
        "happy",
        "angry",
        "relaxed",
        "sad",
        "surprised"
    ]);

    /// <summary>
    /// Merges agent state without discarding unsaved edits. Example: saved "A", draft edited to
    /// "X", snapshot brings "B". The draft stays "X", saved becomes "B", and dirty stays true. Had
    /// the draft been clean, it would become "B" and dirty would be false.
    /// </summary>
    public void ApplyAgentSnapshot(AgentSnapshot snapshot)
    {
        _dispatcher.Dispatch(() =>
        {
            // The finally block clears this flag even if a property setter throws, so later user
            // edits still update the dirty flag.
            _suppressAgentUpdates = true;
            try
            {
                AgentAuthText = "Auth: " + snapshot.AuthStatus;
                WorkspacePath = string.IsNullOrWhiteSpace(snapshot.Workspace)
                    ? "Workspace未選択"
                    : snapshot.Workspace;
                // Must be read before the saved prompt is replaced, because dirtiness is judged
                // against the old baseline.
                var wasClean = !IsCharacterSystemPromptDirty;
                _savedCharacterSystemPrompt = snapshot.CharacterSystemPrompt;
                if (wasClean)
                {
                    CharacterSystemPromptDraft = snapshot.CharacterSystemPrompt;
                }

                // Recomputed here because the change hook was suppressed while the draft was
                // written. It also clears dirty when a user's edit now matches the new saved
                // prompt.
                IsCharacterSystemPromptDirty = !string.Equals(
                    CharacterSystemPromptDraft,
                    _savedCharacterSystemPrompt,
                    StringComparison.Ordinal);
            }
            finally
            {
                _suppressAgentUpdates = false;
            }
        });
    }

    /// <summary>
    /// Starts a transfer display at 0 percent. SetVrmProgress events then advance it, and one of
    /// Complete, Cancel or Fail ends it.
    /// </summary>
    public void BeginVrmTransfer(string path)
    {
        _dispatcher.Dispatch(() =>
        {
            IsVrmTransferInProgress = true;
            VrmTransferPercent = 0;
            SelectedVrmPath = path;
            VrmTransferText = "Preparing VRM transfer...";
        });
    }

    public void CompleteVrmTransfer(string result)
    {
        _dispatcher.Dispatch(() =>
        {
            IsVrmTransferInProgress = false;
            VrmTransferText = result;
        });
    }

    public void CancelVrmTransfer()
    {
        _dispatcher.Dispatch(() =>
        {
            IsVrmTransferInProgress = false;
            VrmTransferText = "VRM transfer canceled.";
        });
    }

    public void FailVrmTransfer(string message)
    {
        _dispatcher.Dispatch(() =>
        {
            IsVrmTransferInProgress = false;
            VrmTransferText = "Failed: " + message;
        });
    }

    /// <summary>
    /// Rebuilds the name list from the catalog. Example: "Happy", "happy", " ", "angry" loses the
    /// blank entry and the case-insensitive duplicate (the first one, "Happy", is kept), and sorts
    /// to "angry", "Happy".
    /// </summary>
    public void ApplyExpressionCatalog(VrmExpressionCatalogEvent catalog)
    {
        _dispatcher.Dispatch(() =>
        {
            var expressionNames = catalog.Expressions
                .Select(item => item.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            ExpressionNameOptions.Clear();
            foreach (var name in expressionNames)
            {
                ExpressionNameOptions.Add(name);
            }

            // The selection is reset on every catalog, to the first sorted name or to empty when
            // there are none.
            DebugExpressionName = expressionNames.Length > 0 ? expressionNames[0] : string.Empty;

            var namesText = expressionNames.Length == 0
                ? string.Empty
                : ": " + string.Join(", ", expressionNames.Take(8));
            // Counts come from the raw catalog, so blank and duplicate names are still counted.
            // Only the first eight distinct names are listed.
            VrmExpressionCatalogText = $"{catalog.Expressions.Count} expressions, {catalog.BlendShapes.Count} blend shapes{namesText}";
        });
    }

    /// <summary>
    /// The motion commands all act on the Desktop target and run synchronously, so they return a
    /// completed task.
    /// </summary>
    [RelayCommand]
    private Task PlayStandingWaitingMotionAsync()
    {
        // The standing wait pose comes from resetting the target, not from setting signals.
        _bodyMotion.ResetTarget(CharacterRendererTarget.Desktop);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task PlayStandingSpeakingMotionAsync()
    {
        _bodyMotion.SetSignals(CharacterRendererTarget.Desktop, isSpeaking: true, isListening: false, isWorking: false);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task PlaySittingWaitingMotionAsync()
    {
        _bodyMotion.SetSignals(CharacterRendererTarget.Desktop, isSpeaking: false, isListening: false, isWorking: false);
        // Signals are cleared before the sitting posture is requested, so the character sits in
        // its waiting state.
        _bodyMotion.RequestPosture(CharacterRendererTarget.Desktop, MotionPosture.Sitting);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task SwitchToStandingMotionAsync()
    {
        _bodyMotion.RequestPosture(CharacterRendererTarget.Desktop, MotionPosture.Standing);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task SwitchToSittingMotionAsync()
    {
        _bodyMotion.RequestPosture(CharacterRendererTarget.Desktop, MotionPosture.Sitting);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task TriggerAngryMotionAsync()
    {
        _bodyMotion.TriggerAngry(CharacterRendererTarget.Desktop);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs from the UI command, so it sets the status directly without dispatching.
    /// </summary>
    [RelayCommand]
    private void PlayDebugExpression()
    {
        var expressionName = DebugExpressionName?.Trim();
        if (string.IsNullOrWhiteSpace(expressionName))
        {
            _notifications.SetStatus("Expression名を入力してください。", NotificationType.Warning);
            return;
        }

        // Non-finite input such as NaN falls back to defaults. Example: weight 1.7 and fade -0.3
        // become 1.00 and 0.00, and fade is capped at 2 seconds.
        var weight = (float)(double.IsFinite(DebugExpressionWeight) ? Math.Clamp(DebugExpressionWeight, 0, 1) : 1);
        var fadeSeconds = (float)(double.IsFinite(DebugExpressionFadeSeconds) ? Math.Clamp(DebugExpressionFadeSeconds, 0, 2) : 0.15);
        // A false result is reported as an inactive renderer. The status records only that the
        // expression was queued; playback events replace it later.
        if (_renderer.ExpressionPlayer.TryApplyToActiveTarget(expressionName, out _, weight, fadeSeconds))
        {
            DebugExpressionStatus = $"Queued {expressionName}: weight={weight:0.00}, fade={fadeSeconds:0.00}s";
        }
        else
        {
            DebugExpressionStatus = "Expression renderer is not active.";
        }
    }

    [RelayCommand]
    private void ApplyDebugAutoBlink()
    {
        // Blink timing is fixed here: 2 to 5 seconds between blinks; the eyes close over 0.06
        // seconds, stay closed 0.04 seconds and open over 0.06 seconds.
        _renderer.QueueSetAutoBlink(
            CharacterRendererTarget.Desktop,
            DebugAutoBlinkEnabled,
            minIntervalSeconds: 2f,
            maxIntervalSeconds: 5f,
            closeSeconds: 0.06f,
            holdSeconds: 0.04f,
            openSeconds: 0.06f);
        // Confirms only that the request was queued. It does not confirm the renderer applied it.
        DebugExpressionStatus = DebugAutoBlinkEnabled ? "Queued AutoBlink enable." : "Queued AutoBlink disable.";
    }

    /// <summary>
    /// Enabled only while the draft is dirty. Saving does not clear dirty here; that happens when a
    /// later snapshot reports a saved prompt equal to the draft.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSaveCharacterSystemPrompt))]
    private async Task SaveCharacterSystemPromptAsync()
    {
        try
        {
            await _agent.SetCharacterSystemPromptAsync(CharacterSystemPromptDraft, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // App-exit cancellation; nothing to surface.
        }
        catch (Exception ex)
        {
            _notifications.SetStatus("Character prompt save failed: " + ex.Message, NotificationType.Error);
        }
    }

    [RelayCommand]
    private async Task ResetCharacterSystemPromptAsync()
    {
        try
        {
            // Setting the draft first runs the change hook, which marks it dirty if the default
            // differs from the saved prompt, before the agent call.
            CharacterSystemPromptDraft = LocalAgentDefaults.CharacterSystemPrompt;
            await _agent.SetCharacterSystemPromptAsync(CharacterSystemPromptDraft, _shutdownToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // App-exit cancellation; nothing to surface.
        }
        catch (Exception ex)
        {
            _notifications.SetStatus("Character prompt reset failed: " + ex.Message, NotificationType.Error);
        }
    }

    private bool CanSaveCharacterSystemPrompt() => IsCharacterSystemPromptDirty;

    /// <summary>
    /// Disabled while IsTtsQaBusy is true, so manual runs cannot overlap each other.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPlayTtsQa))]
    private async Task PlayTtsQaAsync()
    {
        var text = TtsQaText.Trim();
        if (text.Length == 0)
        {
            await _dispatcher.DispatchAsync(() => TtsQaStatusText = "TTS QA text is empty.").ConfigureAwait(false);
            return;
        }

        await PlayTtsQaTextAsync(text).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns once the status is shown, not after playback. A loader exception disables autoplay
    /// with a visible reason, and a null result means autoplay is not configured and changes
    /// nothing.
    /// </summary>
    public async Task ScheduleTtsQaAutoplayIfConfiguredAsync()
    {
        TtsQaAutoplayOptions? options;
        try
        {
            options = TtsQaAutoplayOptionsLoader.LoadFromEnvironment();
        }
        catch (Exception ex)
        {
            await _dispatcher.DispatchAsync(() => TtsQaStatusText = "TTS QA autoplay disabled: " + ex.Message).ConfigureAwait(false);
            return;
        }

        if (options is null)
        {
            return;
        }

        await _dispatcher.DispatchAsync(() =>
        {
            TtsQaText = options.Text;
            TtsQaStatusText = $"TTS QA autoplay starts in {options.Delay.TotalSeconds:0.#} seconds.";
        }).ConfigureAwait(false);

        // Not awaited. RunTtsQaAutoplayAsync absorbs cancellation, and PlayTtsQaTextAsync turns
        // other playback errors into status text.
        _ = RunTtsQaAutoplayAsync(options);
    }

    /// <summary>
    /// Removes the same five handlers the constructor added. Without this, the services keep this
    /// instance alive and keep dispatching to it.
    /// </summary>
    public void Dispose()
    {
        _vrmTransfer.ProgressChanged -= SetVrmProgress;
        _motionPlayback.ProgressChanged -= SetMotionProgress;
        _renderer.MotionPlaybackStateChanged -= SetMotionPlaybackState;
        _renderer.ExpressionPlaybackStateChanged -= SetExpressionPlaybackState;
        _renderer.VrmExpressionCatalogChanged -= ApplyExpressionCatalog;
    }

    /// <summary>
    /// Re-evaluates the Play command whenever the busy flag flips.
    /// </summary>
    partial void OnIsTtsQaBusyChanged(bool value) => PlayTtsQaCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// Keeps the dirty flag in step with user edits, except while a snapshot is being applied.
    /// </summary>
    partial void OnCharacterSystemPromptDraftChanged(string value)
    {
        if (_suppressAgentUpdates)
        {
            return;
        }

        IsCharacterSystemPromptDirty = !string.Equals(value, _savedCharacterSystemPrompt, StringComparison.Ordinal);
    }

    partial void OnIsCharacterSystemPromptDirtyChanged(bool value) => SaveCharacterSystemPromptCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// Shared by manual and autoplay runs. The busy flag is set before the agent call and cleared
    /// in finally, whatever the outcome, so the Play command is enabled again.
    /// </summary>
    private async Task PlayTtsQaTextAsync(string text)
    {
        await _dispatcher.DispatchAsync(() =>
        {
            IsTtsQaBusy = true;
            TtsQaStatusText = "TTS QA playback is running.";
        }).ConfigureAwait(false);

        try
        {
            await _agent.PlayDebugTtsAsync(text, _shutdownToken).ConfigureAwait(false);
            await _dispatcher.DispatchAsync(() => TtsQaStatusText = "TTS QA playback completed.").ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await _dispatcher.DispatchAsync(() => TtsQaStatusText = "TTS QA playback canceled.").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await _dispatcher.DispatchAsync(() => TtsQaStatusText = "TTS QA playback failed: " + ex.Message).ConfigureAwait(false);
        }
        finally
        {
            await _dispatcher.DispatchAsync(() => IsTtsQaBusy = false).ConfigureAwait(false);
        }
    }

    private bool CanPlayTtsQa() => !IsTtsQaBusy;

    /// <summary>
    /// A zero or negative delay plays at once. Cancelling during the delay skips playback.
    /// </summary>
    private async Task RunTtsQaAutoplayAsync(TtsQaAutoplayOptions options)
    {
        try
        {
            if (options.Delay > TimeSpan.Zero)
            {
                await Task.Delay(options.Delay, _shutdownToken).ConfigureAwait(false);
            }

            await PlayTtsQaTextAsync(options.Text).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // App shutdown; no retry.
        }
    }

    /// <summary>
    /// The percent is shown as reported. The busy flag stays on until the bytes sent reach the
    /// total; for example, 1,000 of 1,000 bytes clears it.
    /// </summary>
    private void SetVrmProgress(VrmTransferProgress progress)
    {
        _dispatcher.Dispatch(() =>
        {
            IsVrmTransferInProgress = progress.BytesSent < progress.TotalBytes;
            VrmTransferPercent = progress.Percent;
            VrmTransferText = $"{progress.FileName}: {progress.BytesSent:N0}/{progress.TotalBytes:N0} bytes";
        });
    }

    /// <summary>
    /// Same rule as the VRM handler, for motion uploads. The text reports bytes sent so far.
    /// </summary>
    private void SetMotionProgress(MotionPlaybackProgress progress)
    {
        _dispatcher.Dispatch(() =>
        {
            IsMotionPlaybackInProgress = progress.BytesSent < progress.TotalBytes;
            MotionPlaybackPercent = progress.Percent;
            MotionPlaybackText = $"送信中: {progress.DisplayName} ({progress.BytesSent:N0}/{progress.TotalBytes:N0}バイト)";
        });
    }

    /// <summary>
    /// Only Completed, Failed and Canceled end a playback run and reset the percent to 0. Other
    /// states change only the text.
    /// </summary>
    private void SetMotionPlaybackState(MotionPlaybackStateEvent state)
    {
        _dispatcher.Dispatch(() =>
        {
            MotionPlaybackText = FormatMotionPlaybackState(state);
            if (state.State is MotionPlaybackState.Completed or MotionPlaybackState.Failed or MotionPlaybackState.Canceled)
            {
                IsMotionPlaybackInProgress = false;
                MotionPlaybackPercent = 0;
            }
        });
    }

    private void SetExpressionPlaybackState(ExpressionPlaybackStateEvent state)
    {
        _dispatcher.Dispatch(() =>
        {
            DebugExpressionStatus = FormatExpressionPlaybackState(state);
        });
    }

    /// <summary>
    /// The Failed state shows the message instead of the display name. Unlisted states fall back to
    /// the message, or to fixed text when the message is blank.
    /// </summary>
    private static string FormatMotionPlaybackState(MotionPlaybackStateEvent state) =>
        state.State switch
        {
            MotionPlaybackState.Receiving => $"受信中: {state.DisplayName} ({state.BytesReceived:N0}/{state.TotalBytes:N0}バイト)",
            MotionPlaybackState.Loading => "読み込み中: " + state.DisplayName,
            MotionPlaybackState.Playing => "再生中: " + state.DisplayName,
            MotionPlaybackState.Completed => "完了: " + state.DisplayName,
            MotionPlaybackState.Canceled => "キャンセル: " + state.DisplayName,
            MotionPlaybackState.Failed => "失敗: " + state.Message,
            _ => string.IsNullOrWhiteSpace(state.Message) ? "モーション状態: 不明" : state.Message
        };

    /// <summary>
    /// As with motion, failures show the message. Other states that are not listed fall back to the
    /// message or to an unknown-state text.
    /// </summary>
    private static string FormatExpressionPlaybackState(ExpressionPlaybackStateEvent state) =>
        state.State switch
        {
            ExpressionPlaybackState.Playing => $"Playing {state.ExpressionName}: {state.Weight:0.00}",
            ExpressionPlaybackState.Completed => $"Completed {state.ExpressionName}: {state.Weight:0.00}",
            ExpressionPlaybackState.Failed => "Failed: " + state.Message,
            _ => string.IsNullOrWhiteSpace(state.Message) ? "Expression state: unknown" : state.Message
        };
}
