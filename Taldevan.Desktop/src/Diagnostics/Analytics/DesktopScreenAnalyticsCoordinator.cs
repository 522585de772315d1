/*
 * Turns the desktop app's screen state into analytics events: screen views with the time spent on
 * the previous screen, plus the start, save, exit and end events of character creation flows and
 * edit sessions. Callers report changes through NotifyStateChanged and the independent-screen
 * methods, and a single deferred ProcessPendingState pass reads the state, resolves it to a screen
 * and opens or closes authoring sessions. Only then does it emit a screen-view event when the
 * screen differs from the last one. The Record* methods attach feature outcomes to whichever
 * session is open. Every event goes through Publish, which holds events back until the user is
 * authenticated and then sends the held ones ahead of the new one.
 */
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.Diagnostics.Analytics;

/// <summary>
/// Coalesces navigation observations to one processing pass per UI tick.
///
/// Change notifications may arrive during a property-change callback. The snapshot is
/// captured, dwell measured, and the analytics event constructed only from the next UI tick callback.
/// Events are handed to the publisher without being awaited inline.
/// </summary>
internal sealed class DesktopScreenAnalyticsCoordinator : IDisposable
{
    /// <summary>
    /// Called only inside the deferred pass, so the snapshot reflects state after the notifying
    /// callback has finished.
    /// </summary>
    private readonly Func<DesktopScreenState> _stateProvider;
    private readonly Func<bool> _isAuthenticated;
    private readonly Func<bool> _isFirstCharacter;
    private readonly Func<bool> _hasUnsavedEditorChanges;
    /// <summary>
    /// Fields are read and written without locks, so notifications and the posted callback are not
    /// coordinated across threads.
    /// </summary>
    private readonly Action<Action> _postToNextUiTick;
    /// <summary>
    /// The returned task is discarded at every call site, so a failed publish is not observed here.
    /// </summary>
    private readonly Func<DesktopAnalyticsEventsRequest, Task> _publishAsync;
    private readonly Func<DateTimeOffset> _clock;

    /// <summary>
    /// Last writer wins: if several notifications arrive before the pass runs, only the most recent
    /// source is reported.
    /// </summary>
    private DesktopScreenNavigationSource _pendingNavigationSource;
    /// <summary>
    /// Null until the first pass. Compared with == to decide whether a screen view is emitted, and
    /// its screen name is the "previous screen" of the next view.
    /// </summary>
    private DesktopScreenResolution? _lastResolution;
    private DateTimeOffset _lastScreenEnteredAt;

    /// <summary>
    /// Set when the resolved mode becomes "create" and cleared when it leaves that mode. It is also
    /// exposed through WizardFlowId.
    /// </summary>
    private Guid? _wizardFlowId;
    private string _creationRoute = "undecided";
    /// <summary>
    /// Once true, every creation Record* method and EndCreation return early until the flow id is
    /// cleared.
    /// </summary>
    private bool _creationTerminal;
    /// <summary>
    /// Set by an exit to the editor. While set, editor screens keep being resolved as "create" so
    /// the same flow stays open.
    /// </summary>
    private bool _continueCreationInEditor;
    private Guid? _editSessionId;
    private DateTimeOffset _editStartedAt;
    private bool _editTerminal;
    /// <summary>
    /// Snapshot taken by CaptureEditorUnsavedState and OR'd with the live value when an edit ends
    /// by navigation or app exit. Changes seen before the editor reset still count.
    /// </summary>
    private bool _capturedEditorUnsavedChanges;

    /// <summary>
    /// Events published while unauthenticated, kept in arrival order.
    /// </summary>
    private readonly List<DesktopAnalyticsEventsRequest> _preLoginEvents = [];
    /// <summary>
    /// Stack of open independent screens. The last item is the most recently shown and overrides
    /// the snapshot's IndependentScreen.
    /// </summary>
    private readonly List<DesktopIndependentScreen> _independentScreens = [];
    /// <summary>
    /// True from posting the callback until it runs, so at most one pass is queued at a time.
    /// </summary>
    private bool _scheduled;
    private bool _disposed;

    internal DesktopScreenAnalyticsCoordinator(
        Func<DesktopScreenState> stateProvider,
        Func<bool> isAuthenticated,
        Func<bool> isFirstCharacter,
        Func<bool> hasUnsavedEditorChanges,
        Action<Action> postToNextUiTick,
        Func<DesktopAnalyticsEventsRequest, Task> publishAsync,
        Func<DateTimeOffset>? clock = null)
    {
        _stateProvider = stateProvider;
        _isAuthenticated = isAuthenticated;
        _isFirstCharacter = isFirstCharacter;
        _hasUnsavedEditorChanges = hasUnsavedEditorChanges;
        _postToNextUiTick = postToNextUiTick;
        _publishAsync = publishAsync;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    internal Guid? WizardFlowId => _wizardFlowId;

    internal Guid? EditSessionId => _editSessionId;

    /// <summary>
    /// Example: three notifications inside one property-change callback post one pass, and that
    /// pass reports the third source.
    /// </summary>
    internal void NotifyStateChanged(DesktopScreenNavigationSource source)
    {
        if (_disposed)
        {
            return;
        }

        _pendingNavigationSource = source;
        if (_scheduled)
        {
            return;
        }

        _scheduled = true;
        _postToNextUiTick(ProcessPendingState);
    }

    internal void NotifyIndependentScreenShown(DesktopIndependentScreen screen)
    {
        // Remove then Add moves a screen that is already shown to the top without duplicating it.
        _independentScreens.Remove(screen);
        _independentScreens.Add(screen);
        NotifyStateChanged(DesktopScreenNavigationSource.IndependentWindow);
    }

    internal void NotifyIndependentScreenHidden(DesktopIndependentScreen screen)
    {
        // Hiding a screen that is not in the list schedules no pass.
        if (_independentScreens.Remove(screen))
        {
            NotifyStateChanged(DesktopScreenNavigationSource.IndependentWindow);
        }
    }

    /// <summary>
    /// The route is stored even with no open flow. Starting a new flow resets it to "undecided", so
    /// a route set before the flow starts is lost.
    /// </summary>
    internal void SetCreationRoute(CharacterCreationRoute route)
    {
        _creationRoute = route switch
        {
            CharacterCreationRoute.Undecided => "undecided",
            CharacterCreationRoute.Preset => "preset",
            CharacterCreationRoute.Questions => "questions",
            _ => throw new ArgumentOutOfRangeException(nameof(route), route, null)
        };
    }

    internal void RecordCreationGeneration(CharacterCreationGenerationAnalytics analytics)
    {
        // The same guard is used by every creation recorder: with no open flow, or a finished one,
        // the call is dropped.
        if (_wizardFlowId is not { } creationSessionId || _creationTerminal)
        {
            return;
        }

        // Overwrites the stored route, so later save and cancel events report the route used for
        // generation.
        SetCreationRoute(analytics.Route);
        Publish(DesktopTelemetryEventFactory.CreateCharacterCreationGenerationCompleted(
            creationSessionId,
            _creationRoute,
            ToToken(analytics.Result),
            analytics.Duration));
    }

    internal void RecordCreationSave(CharacterCreationSaveResult result)
    {
        if (_wizardFlowId is not { } creationSessionId || _creationTerminal)
        {
            return;
        }

        Publish(DesktopTelemetryEventFactory.CreateCharacterCreationSaveCompleted(
            creationSessionId,
            _creationRoute,
            ToToken(result)));
    }

    /// <summary>
    /// Goes through EndCreation and so has the same no-flow and terminal guards.
    /// </summary>
    internal void RecordCreationCanceled() => EndCreation("user_canceled");

    internal void RecordCreationExit(CharacterCreationExitDestination destination)
    {
        if (_wizardFlowId is not { } creationSessionId || _creationTerminal)
        {
            return;
        }

        // Marking the flow terminal here stops a later "navigation" cancel. An editor exit leaves the
        // flow open, and the editor flag keeps it attributed while the editor is open.
        _continueCreationInEditor = destination == CharacterCreationExitDestination.Editor;
        // Library or Display: continuation off and flow terminal. Editor: continuation on and flow
        // still open, so the editor's save can complete it.
        _creationTerminal = !_continueCreationInEditor;
        Publish(DesktopTelemetryEventFactory.CreateCharacterCreationExitSelected(
            creationSessionId,
            ToToken(destination)));
    }

    internal void RecordOfficialVrmCoach(CharacterOfficialVrmCoachAnalytics analytics)
    {
        if (_wizardFlowId is not { } creationSessionId || _creationTerminal)
        {
            return;
        }

        var cta = analytics.Action switch
        {
            CharacterOfficialVrmCoachAction.Shown => "shown",
            CharacterOfficialVrmCoachAction.Clicked => "clicked",
            _ => throw new ArgumentOutOfRangeException(nameof(analytics), analytics.Action, null)
        };
        Publish(DesktopTelemetryEventFactory.CreateCharacterCreationOfficialVrmCoach(creationSessionId, cta));
    }

    /// <summary>
    /// An open edit session takes precedence. Otherwise a save made while continuing creation in
    /// the editor is reported as a creation save. In that state the editor resolves as "create", so
    /// no edit session exists.
    /// </summary>
    internal void RecordEditSave(CharacterEditSaveResult result)
    {
        if (_editSessionId is { } editSessionId && !_editTerminal)
        {
            Publish(DesktopTelemetryEventFactory.CreateCharacterEditSaveCompleted(editSessionId, ToToken(result)));
            return;
        }

        if (_wizardFlowId is not { } creationSessionId || _creationTerminal)
        {
            return;
        }

        // Maps the editor's save result onto the creation save tokens.
        var saveToken = ToCreationSaveToken(result);
        Publish(DesktopTelemetryEventFactory.CreateCharacterCreationSaveCompleted(
            creationSessionId,
            _creationRoute,
            saveToken));

        // A successful save closes the flow and records a "library" exit, so the following
        // navigation does not emit a cancel.
        if (result == CharacterEditSaveResult.Success)
        {
            _creationTerminal = true;
            Publish(DesktopTelemetryEventFactory.CreateCharacterCreationExitSelected(
                creationSessionId,
                "library"));
        }
    }

    internal void RecordEditEnded(CharacterEditEndAnalytics analytics)
    {
        EndEdit(ToToken(analytics.Result), analytics.HadUnsavedChanges);
    }

    /// <summary>
    /// Calling this before the editor's state is reset keeps its unsaved flag for the end event. It
    /// does nothing without an open, unfinished edit session.
    /// </summary>
    internal void CaptureEditorUnsavedState()
    {
        if (_editSessionId is not null && !_editTerminal)
        {
            _capturedEditorUnsavedChanges = _hasUnsavedEditorChanges();
        }
    }

    /// <summary>
    /// Not tied to any session, so it is published whenever called.
    /// </summary>
    internal void RecordCharacterDeleted(CharacterDeleteResult result)
    {
        Publish(DesktopTelemetryEventFactory.CreateCharacterDeleteCompleted(ToToken(result)));
    }

    /// <summary>
    /// Both calls are guarded by the terminal flags, so calling this again, for example from
    /// Dispose, emits nothing twice.
    /// </summary>
    internal void CompleteForAppExit()
    {
        if (_wizardFlowId is not null && !_creationTerminal)
        {
            EndCreation("app_closed");
        }

        if (_editSessionId is not null && !_editTerminal)
        {
            EndEdit("app_closed", _capturedEditorUnsavedChanges || _hasUnsavedEditorChanges());
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Runs before _disposed is set so the closing events still go through Publish. Events
        // still held because the user is not authenticated are cleared next and never sent.
        CompleteForAppExit();
        _disposed = true;
        _preLoginEvents.Clear();
        _independentScreens.Clear();
    }

    private void ProcessPendingState()
    {
        if (_disposed)
        {
            return;
        }

        // Cleared before any work, so a notification raised during this pass queues a fresh pass.
        _scheduled = false;
        var now = _clock();
        var snapshot = _stateProvider() with
        {
            IndependentScreen = _independentScreens.Count == 0
                ? null
                : _independentScreens[^1]
        };
        // The continuation override is applied before sessions are updated, so an editor reached
        // from the wizard does not open an edit session.
        var resolution = ApplyCreationEditorContinuation(DesktopScreenResolver.Resolve(snapshot));
        // Session start events are published before the screen view, so the view can carry the new
        // flow or session id.
        UpdateAuthoringSessions(resolution, now);

        // With no screen change nothing is emitted, but held events are flushed because
        // authentication may have changed.
        if (_lastResolution == resolution)
        {
            FlushPreLoginEventsIfAuthenticated();
            return;
        }

        var fromScreen = _lastResolution?.ScreenName;
        // Example: previous screen entered at 10:00:00, pass at 10:00:05 gives a 5-second dwell.
        // The first view has no dwell.
        var dwell = _lastResolution is null ? (TimeSpan?)null : now - _lastScreenEnteredAt;
        DesktopTelemetryRuntimeState.SetActiveScreen(resolution.ScreenName);
        // Each id is attached only when the resolved mode matches it, so an edit view never
        // carries the wizard flow id.
        var viewed = DesktopTelemetryEventFactory.CreateScreenViewed(
            previousScreen: fromScreen,
            screenName: resolution.ScreenName,
            navigationSource: ToToken(_pendingNavigationSource),
            authoringMode: resolution.AuthoringMode,
            wizardFlowId: resolution.AuthoringMode == "create" ? _wizardFlowId : null,
            editSessionId: resolution.AuthoringMode == "edit" ? _editSessionId : null,
            previousScreenDuration: dwell);
        _lastResolution = resolution;
        _lastScreenEnteredAt = now;
        Publish(viewed);
    }

    private void UpdateAuthoringSessions(DesktopScreenResolution resolution, DateTimeOffset now)
    {
        if (resolution.AuthoringMode == "create")
        {
            if (_wizardFlowId is null)
            {
                // Version-7 GUIDs embed a timestamp, so ids sort by creation time.
                _wizardFlowId = Guid.CreateVersion7();
                _creationRoute = "undecided";
                _creationTerminal = false;
                Publish(DesktopTelemetryEventFactory.CreateCharacterCreationStarted(
                    _wizardFlowId.Value,
                    _creationRoute,
                    _isFirstCharacter()));
            }
        }
        else if (_wizardFlowId is not null)
        {
            // Leaving create mode without a terminal event counts as a cancel by navigation. The
            // state is then reset so the next "create" resolution starts a new flow.
            if (!_creationTerminal)
            {
                EndCreation("navigation");
            }

            _wizardFlowId = null;
            _creationRoute = "undecided";
            _creationTerminal = false;
        }

        if (resolution.AuthoringMode == "edit")
        {
            if (_editSessionId is null)
            {
                _editSessionId = Guid.CreateVersion7();
                _editStartedAt = now;
                _editTerminal = false;
                _capturedEditorUnsavedChanges = false;
                Publish(DesktopTelemetryEventFactory.CreateCharacterEditStarted(_editSessionId.Value));
            }
        }
        else if (_editSessionId is not null)
        {
            // The unsaved flag combines the captured snapshot with the live value, in case the
            // editor has already reset.
            if (!_editTerminal)
            {
                EndEdit(
                    "navigation",
                    _capturedEditorUnsavedChanges || _hasUnsavedEditorChanges());
            }

            _editSessionId = null;
            _editTerminal = false;
            _capturedEditorUnsavedChanges = false;
        }
    }

    /// <summary>
    /// Example: after an Editor exit, "character.editor.*" in edit mode is rewritten to "create".
    /// Any other screen ends the continuation, and this pass's session update then closes the flow
    /// by navigation.
    /// </summary>
    private DesktopScreenResolution ApplyCreationEditorContinuation(DesktopScreenResolution resolution)
    {
        if (!_continueCreationInEditor)
        {
            return resolution;
        }

        if (resolution.AuthoringMode == "create")
        {
            return resolution;
        }

        if (_wizardFlowId is not null &&
            resolution.AuthoringMode == "edit" &&
            resolution.ScreenName.StartsWith("character.editor.", StringComparison.Ordinal))
        {
            return resolution with { AuthoringMode = "create" };
        }

        _continueCreationInEditor = false;
        return resolution;
    }

    /// <summary>
    /// Sets both flags before publishing, so a re-entrant call during Publish returns early.
    /// </summary>
    private void EndCreation(string reason)
    {
        if (_wizardFlowId is not { } creationSessionId || _creationTerminal)
        {
            return;
        }

        _creationTerminal = true;
        _continueCreationInEditor = false;
        Publish(DesktopTelemetryEventFactory.CreateCharacterCreationCanceled(
            creationSessionId,
            _creationRoute,
            _lastResolution?.ScreenName ?? "character.create.vrm_selection",
            reason));
    }

    private void EndEdit(string result, bool hadUnsavedChanges)
    {
        if (_editSessionId is not { } editSessionId || _editTerminal)
        {
            return;
        }

        _editTerminal = true;
        // Measured from the tick that opened the session to the moment it ends, not to the next
        // screen view.
        var duration = _clock() - _editStartedAt;
        Publish(DesktopTelemetryEventFactory.CreateCharacterEditEnded(
            editSessionId,
            result,
            hadUnsavedChanges,
            duration));
    }

    /// <summary>
    /// While unauthenticated, events are only buffered. Once authenticated, buffered events are
    /// sent before this one, which keeps their original order.
    /// </summary>
    private void Publish(DesktopAnalyticsEventsRequest request)
    {
        if (!_isAuthenticated())
        {
            _preLoginEvents.Add(request);
            return;
        }

        FlushPreLoginEventsIfAuthenticated();
        _ = _publishAsync(request);
    }

    private void FlushPreLoginEventsIfAuthenticated()
    {
        if (!_isAuthenticated() || _preLoginEvents.Count == 0)
        {
            return;
        }

        // Copies the buffer and then clears it before sending, so a publish that re-enters cannot
        // send the same event twice.
        var buffered = _preLoginEvents.ToArray();
        _preLoginEvents.Clear();

        foreach (var request in buffered)
        {
            _ = _publishAsync(request);
        }
    }

    /// <summary>
    /// Every token mapper throws ArgumentOutOfRangeException for an enum value it does not list, so
    /// adding a member requires adding its token.
    /// </summary>
    private static string ToToken(DesktopScreenNavigationSource source) => source switch
    {
        DesktopScreenNavigationSource.Startup => "startup",
        DesktopScreenNavigationSource.AuthState => "auth_state",
        DesktopScreenNavigationSource.ShellNavigation => "shell_navigation",
        DesktopScreenNavigationSource.SettingsNavigation => "settings_navigation",
        DesktopScreenNavigationSource.WizardNavigation => "wizard_navigation",
        DesktopScreenNavigationSource.EditorNavigation => "editor_navigation",
        DesktopScreenNavigationSource.AuthoringState => "authoring_state",
        DesktopScreenNavigationSource.IndependentWindow => "independent_window",
        _ => throw new ArgumentOutOfRangeException(nameof(source), source, null)
    };

    private static string ToToken(CharacterCreationGenerationResult result) => result switch
    {
        CharacterCreationGenerationResult.Success => "success",
        CharacterCreationGenerationResult.Fallback => "fallback",
        CharacterCreationGenerationResult.Timeout => "timeout",
        CharacterCreationGenerationResult.Failed => "failed",
        _ => throw new ArgumentOutOfRangeException(nameof(result), result, null)
    };

    private static string ToToken(CharacterCreationSaveResult result) => result switch
    {
        CharacterCreationSaveResult.Success => "success",
        CharacterCreationSaveResult.ValidationFailed => "validation_failed",
        CharacterCreationSaveResult.Failed => "failed",
        CharacterCreationSaveResult.Interrupted => "interrupted",
        _ => throw new ArgumentOutOfRangeException(nameof(result), result, null)
    };

    private static string ToToken(CharacterCreationExitDestination destination) => destination switch
    {
        CharacterCreationExitDestination.Display => "display",
        CharacterCreationExitDestination.Editor => "editor",
        CharacterCreationExitDestination.Library => "library",
        _ => throw new ArgumentOutOfRangeException(nameof(destination), destination, null)
    };

    private static string ToToken(CharacterEditSaveResult result) => result switch
    {
        CharacterEditSaveResult.Success => "success",
        CharacterEditSaveResult.ValidationFailed => "validation_failed",
        CharacterEditSaveResult.Failed => "failed",
        CharacterEditSaveResult.Interrupted => "interrupted",
        _ => throw new ArgumentOutOfRangeException(nameof(result), result, null)
    };

    private static string ToCreationSaveToken(CharacterEditSaveResult result) => result switch
    {
        CharacterEditSaveResult.Success => "success",
        CharacterEditSaveResult.ValidationFailed => "validation_failed",
        CharacterEditSaveResult.Failed => "failed",
        CharacterEditSaveResult.Interrupted => "interrupted",
        _ => throw new ArgumentOutOfRangeException(nameof(result), result, null)
    };

    private static string ToToken(CharacterEditEndResult result) => result switch
    {
        CharacterEditEndResult.Saved => "saved",
        CharacterEditEndResult.CancelNoChanges => "cancel_no_changes",
        CharacterEditEndResult.DiscardedChanges => "discarded_changes",
        CharacterEditEndResult.Navigation => "navigation",
        CharacterEditEndResult.AppClosed => "app_closed",
        _ => throw new ArgumentOutOfRangeException(nameof(result), result, null)
    };

    private static string ToToken(CharacterDeleteResult result) => result switch
    {
        CharacterDeleteResult.Canceled => "canceled",
        CharacterDeleteResult.Success => "success",
        CharacterDeleteResult.Failed => "failed",
        CharacterDeleteResult.Interrupted => "interrupted",
        _ => throw new ArgumentOutOfRangeException(nameof(result), result, null)
    };
}
