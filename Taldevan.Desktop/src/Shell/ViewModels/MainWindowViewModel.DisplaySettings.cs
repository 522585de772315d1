/*
 * Connects the main window's view model to the renderer, the settings stores and the account
 * services, covering agent snapshot gating, theme and reduced-motion settings, sign-in state,
 * display and lighting settings for the desktop and preview windows, entitlements, and the
 * lifecycle of the character display. Agent snapshots pass a lock-guarded check on the session
 * generation and sequence before their body-motion signals reach the renderer. Appearance changes
 * take effect at once, then save in the background through a version counter and a semaphore, so
 * only the newest change is written and reported. Display and lighting values flow from bindable
 * properties into normalized state records, and then into renderer messages that are queued per
 * target or per owner lease. Suppression flags are raised around programmatic property writes and
 * then restored to their earlier values, so nested calls keep an outer caller's suppression.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using Taldevan.Desktop.Features.CharacterPreview.Models;
using Taldevan.Desktop.Features.Diagnostics.Models;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Display.Services;
using Taldevan.Desktop.Features.Marketplace.Models;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Marketplace.ViewModels;
using Taldevan.Desktop.Features.Shell.Models;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Updates.Services;
using Taldevan.Desktop.Features.Updates.ViewModels;
using Taldevan.Shared.DesktopUnity.Models;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Velopack;
using Taldevan.Desktop.Features.Shell.WindowOrchestration;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IShellNavigator, IUserNotificationService, IVoicepacketAuthService, ICharacterPreviewHost, ICharacterStageService, ICharacterAuthoringCoordinator, IAuthoringInterruptionGuard, IAsyncDisposable
{
    /// <summary>
    /// A read-only pre-check that records nothing. A snapshot passes when snapshots are accepted,
    /// its user session generation matches the expected one, and its sequence rule holds. A
    /// positive sequence must exceed the last applied revision. A sequence of zero or less passes
    /// only while no positive revision has been applied. With the last revision at 5, sequence 6
    /// passes, and sequences 5 and 0 both fail.
    /// </summary>
    private bool CanEnqueueAgentSnapshot(AgentSnapshot snapshot)
    {
        lock (_agentSnapshotApplyGate)
        {
            return Volatile.Read(ref _acceptAgentSnapshots) != 0
                && snapshot.UserSessionGeneration == Volatile.Read(ref _expectedAgentUserSessionGeneration)
                && (snapshot.Sequence > 0
                    ? snapshot.Sequence > _latestAppliedAgentSnapshotRevision
                    : _latestAppliedAgentSnapshotRevision == 0);
        }
    }

    /// <summary>
    /// Repeats the test from CanEnqueueAgentSnapshot in negated form and, under the same lock,
    /// records the accepted sequence. Two snapshots racing with the same sequence therefore cannot
    /// both pass. The enqueue check can pass while this one later fails, if a newer snapshot was
    /// applied in between.
    /// </summary>
    private bool TryBeginAgentSnapshotUiApply(AgentSnapshot snapshot)
    {
        lock (_agentSnapshotApplyGate)
        {
            if (Volatile.Read(ref _acceptAgentSnapshots) == 0
                || snapshot.UserSessionGeneration != Volatile.Read(ref _expectedAgentUserSessionGeneration)
                || (snapshot.Sequence > 0
                    ? snapshot.Sequence <= _latestAppliedAgentSnapshotRevision
                    : _latestAppliedAgentSnapshotRevision > 0))
            {
                return false;
            }

            // Only positive sequences advance the revision. After unsequenced snapshots the
            // revision stays at 0, so further unsequenced ones keep passing until the first
            // sequenced one arrives.
            if (snapshot.Sequence > 0)
            {
                _latestAppliedAgentSnapshotRevision = snapshot.Sequence;
            }

            return true;
        }
    }

    private void ApplyBodyMotionSignals(AgentSnapshot snapshot)
    {
        // Exact ordinal matches on the voice status string. One value sets speaking and any of
        // three others sets interacting, so at most one of the two flags is true for a given
        // snapshot.
        var speaking = string.Equals(snapshot.VoiceStatus, "発話中", StringComparison.Ordinal);
        var interacting = string.Equals(snapshot.VoiceStatus, "検出中", StringComparison.Ordinal)
            || string.Equals(snapshot.VoiceStatus, "文字起こし中", StringComparison.Ordinal)
            || string.Equals(snapshot.VoiceStatus, "処理中", StringComparison.Ordinal);

        // Signals are set for every applied snapshot, before the result check, so the continuous
        // motion state follows the snapshot even when it carries no work result.
        _bodyMotion.SetSignals(
            Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererTarget.Desktop,
            speaking,
            interacting,
            snapshot.IsWorkRunning);

        // The tracker decides whether this snapshot holds a work result that has not been shown
        // yet. Only then does the one-shot success or failure motion fire.
        if (!_workerResultPresentationTracker.TryConsume(snapshot, out var isSuccess))
        {
            return;
        }

        _bodyMotion.TriggerWorkingResult(
            Taldevan.Desktop.Features.CharacterRenderer.Services.CharacterRendererTarget.Desktop,
            isSuccess);
    }

    private static global::Taldevan.Desktop.Features.CharacterRenderer.Models.RendererMotionSourceSnapshot?
        ToRendererMotionSourceSnapshot(CharacterMotionSourceView? source)
    {
        // Returns null for a missing source or for a directory path that is blank or whitespace.
        // Otherwise it copies the id, path and assignments into the renderer's record.
        return source is null || string.IsNullOrWhiteSpace(source.DirectoryPath)
            ? null
            : new global::Taldevan.Desktop.Features.CharacterRenderer.Models.RendererMotionSourceSnapshot(
                source.CharacterId,
                source.DirectoryPath,
                source.Assignments);
    }

    private void SetWindowInteractionState(WindowInteractionStateEvent state)
    {
        // The state can arrive off the UI thread, so the writes are marshalled. Move is armed only
        // for the MoveArmed mode, and every other mode disarms it.
        Dispatch(() =>
        {
            IsMoveWindowArmed = state.Mode == WindowInteractionMode.MoveArmed;
            WindowInteractionText = FormatWindowInteractionState(state);
        });
    }

    private void SelectAppThemeMode(AppThemeModeOptionView option)
    {
        // Keeps the current ReduceMotion value and changes only the theme. The version is taken
        // before the apply and the fire-and-forget save, so any later selection marks this save as
        // stale.
        var settings = CreateAppearanceSettings(option.Mode, ReduceMotion);
        var saveVersion = Interlocked.Increment(ref _appearanceSettingsSaveVersion);
        ApplyAppearanceSettings(settings);
        _ = SaveAppearanceSettingsAsync(
            settings,
            saveVersion,
            $"デザインテーマを{FormatAppThemeModeLabel(settings.ThemeMode)}に変更しました。");
    }

    private async Task SaveAppearanceSettingsAsync(
        AppAppearanceSettingsState settings,
        int version,
        string successMessage)
    {
        try
        {
            // Saves run one at a time. A save that finds a newer version after it gets the gate
            // returns without writing or reporting. The finally block still releases the gate. For
            // example, with selections 1 and 2 made in quick succession, if 2 increments the
            // counter before 1 gets the gate, only 2 is written.
            await _appearanceSettingsSaveGate.WaitAsync(_shutdown.Token).ConfigureAwait(false);
            try
            {
                if (version != Volatile.Read(ref _appearanceSettingsSaveVersion))
                {
                    return;
                }
                await _appearanceSettingsStore
                    .SaveAsync(settings, _shutdown.Token)
                    .ConfigureAwait(false);
            }
            finally
            {
                _appearanceSettingsSaveGate.Release();
            }

            // The result is reported after the gate is released, so the UI dispatch never holds up
            // the next save.
            await ReportAppearanceSettingsSaveResultAsync(
                    settings,
                    version,
                    successMessage,
                    exception: null)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation through the shutdown token, whether during the wait or the store call,
            // ends the save silently with no status message.
            return;
        }
        catch (Exception exception)
        {
            // Any other failure is reported through the same staleness test. A failed save whose
            // settings were already superseded shows nothing.
            await ReportAppearanceSettingsSaveResultAsync(
                    settings,
                    version,
                    successMessage,
                    exception)
                .ConfigureAwait(false);
        }
    }

    private static string FormatAppThemeModeLabel(string themeMode)
    {
        return AppThemeModes.ToDisplayName(themeMode);
    }

    private Task ReportAppearanceSettingsSaveResultAsync(
        AppAppearanceSettingsState settings,
        int version,
        string successMessage,
        Exception? exception = null)
    {
        return DispatchAsync(() =>
        {
            // Reports only when this save is still the newest and the live theme and reduce-motion
            // values still equal the saved ones. A message therefore never describes settings that
            // have since changed.
            if (version != Volatile.Read(ref _appearanceSettingsSaveVersion)
                || _appThemeMode != settings.ThemeMode
                || ReduceMotion != settings.ReduceMotion)
            {
                return;
            }

            if (exception is null)
            {
                ApplyStatus(successMessage, NotificationType.Success);
                return;
            }

            ApplyStatus(
                $"表示設定の保存に失敗しました: {exception.Message}",
                NotificationType.Error);
        });
    }

    private void ApplyAppearanceSettings(AppAppearanceSettingsState settings)
    {
        // Normalizes first, so every later step sees the same valid values. The suppression flag
        // is cleared in finally, even if a step throws.
        var normalized = settings.Normalize();
        _suppressAppearanceSettingsChanges = true;
        try
        {
            _appThemeMode = normalized.ThemeMode;
            ReduceMotion = normalized.ReduceMotion;
            // Falls back to the option whose mode is "system" when no option matches the
            // normalized mode. The selection is null if neither exists.
            SelectedAppThemeModeOption = AppThemeModeOptions.FirstOrDefault(option =>
                    option.Mode == normalized.ThemeMode)
                ?? AppThemeModeOptions.FirstOrDefault(option => option.Mode == "system");
            AppThemeModeDescription = AppThemeModes.ToDescription(normalized.ThemeMode);
            ApplyRequestedThemeVariant(normalized.ThemeMode);
            SyncActualThemeVariantToCharacterWizard();
        }
        finally
        {
            _suppressAppearanceSettingsChanges = false;
        }
    }

    private static void ApplyRequestedThemeVariant(string themeMode)
    {
        // Without an Application instance nothing is requested, and the call is a no-op.
        if (Avalonia.Application.Current is not null)
        {
            Avalonia.Application.Current.RequestedThemeVariant =
                AppThemeVariantMapper.ToThemeVariant(themeMode);
        }
    }

    private void InitializeActualThemeVariantTracking()
    {
        var application = Avalonia.Application.Current;
        if (application is null)
        {
            SyncActualThemeVariantToCharacterWizard();
            return;
        }

        // Subscribes once per Application instance. When the instance has changed, the old handler
        // is detached first, so events are never handled twice.
        if (!ReferenceEquals(_actualThemeVariantApplication, application))
        {
            DisposeActualThemeVariantTracking();
            _actualThemeVariantApplication = application;
            application.ActualThemeVariantChanged += OnApplicationActualThemeVariantChanged;
        }

        // Runs on every call, including when no application exists, so the wizard always gets a
        // current dark-theme value.
        SyncActualThemeVariantToCharacterWizard();
    }

    private void DisposeActualThemeVariantTracking()
    {
        // Idempotent: with nothing tracked, it returns. After detaching, the field is cleared so a
        // second call does nothing.
        if (_actualThemeVariantApplication is null)
        {
            return;
        }

        _actualThemeVariantApplication.ActualThemeVariantChanged -=
            OnApplicationActualThemeVariantChanged;
        _actualThemeVariantApplication = null;
    }

    private void OnApplicationActualThemeVariantChanged(object? sender, EventArgs e)
    {
        SyncActualThemeVariantToCharacterWizard();
    }

    private void SyncActualThemeVariantToCharacterWizard()
    {
        CharacterWizard.IsDarkTheme = ResolveActualThemeVariantIsDark();
    }

    private static bool ResolveActualThemeVariantIsDark()
    {
        var application = Avalonia.Application.Current;
        // Treats a missing application as dark. Otherwise only ThemeVariant.Dark counts, so Light
        // and any custom variant report false.
        return application is null || application.ActualThemeVariant == ThemeVariant.Dark;
    }

    private static AppThemeModeOptionView[] CreateAppThemeModeOptions()
    {
        // Builds one option per mode, in the order of AppThemeModes.All, with the display name and
        // description taken from the same mode value.
        return AppThemeModes.All
            .Select(mode => new AppThemeModeOptionView(
                AppThemeModes.ToDisplayName(mode),
                AppThemeModes.ToDescription(mode),
                mode))
            .ToArray();
    }

    private AppAppearanceSettingsState CreateCurrentAppearanceSettings()
    {
        return CreateAppearanceSettings(_appThemeMode, ReduceMotion);
    }

    private static AppAppearanceSettingsState CreateAppearanceSettings(
        string themeMode,
        bool reduceMotion)
    {
        // Always returns normalized settings, so every caller saves and applies values already
        // clamped to valid ranges.
        return new AppAppearanceSettingsState(themeMode)
        {
            ReduceMotion = reduceMotion
        }.Normalize();
    }

    private async Task RestoreAuthSessionAsync()
    {
        try
        {
            // If the restore throws, the finally block still ends the startup attempt, and the
            // exception then propagates to the caller.
            var session = await _auth.RestoreSessionAsync().ConfigureAwait(false);
            await DispatchAsync(() => ApplyAuthSession(session));
        }
        finally
        {
            // The attempt ends whether or not a session came back, so the restoring state clears.
            await DispatchAsync(CompleteStartupAuthenticationRestoreAttempt).ConfigureAwait(false);
        }
    }

    private async Task<string?> GetBackendAccessTokenAsync(CancellationToken cancellationToken)
    {
        // Returns null when no valid session is available. The cancellation token is passed
        // through to the session check.
        var session = await _auth.GetValidSessionAsync(cancellationToken).ConfigureAwait(false);
        return session?.AccessToken;
    }

    private void ApplyAuthSession(AuthSession? session, bool refreshVoicepacketOptions = true)
    {
        // Compares user ids. Signing in from no session or signing out counts as a change, while a
        // token refresh for the same user does not. The new session is stored before any later
        // call reads it.
        var accountChanged = _authSession?.User.Id != session?.User.Id;
        _authSession = session;
        if (accountChanged)
        {
            CheckRecoveryDraftSafelyAsync();
        }

        // Telemetry is optional. On sign-out the account scope is cleared by passing null.
        _telemetry?.SetAccountScope(session is null
            ? null
            : DesktopTelemetryAccountScope.Create(session.User.CognitoSub));
        _agent.SetAccessToken(session?.AccessToken);
        // Sign-out clears the cached entitlements as a background task and resets every signed-in
        // view. It returns early, so no signed-in refresh runs.
        if (session is null)
        {
            ClearEntitlements();
            IsAuthenticated = false;
            AuthStatusText = "未ログイン";
            AuthUserText = string.Empty;
            AuthActionText = "ログイン";
            ApplyAuthAccountView(null);
            Voicepackets.SetAuthState(false, null);
            Marketplace.SetAuthState(false, null);
            return;
        }

        IsAuthenticated = true;
        AuthStatusText = $"ログイン済み、有効期限: {session.ExpiresAt.LocalDateTime:yyyy/MM/dd HH:mm}";
        AuthUserText = FormatAuthUser(session.User);
        AuthActionText = "ログアウト";
        ApplyAuthAccountView(session.User);
        Voicepackets.SetAuthState(true, session.User.Id);
        Marketplace.SetAuthState(true, session.User.Id);
        if (accountChanged)
        {
            // Marketplace and entitlement refreshes run only on an account change, so a token
            // refresh for the same user triggers neither.
            BeginMarketplaceRefreshIfVisible();
        }

        // Callers can pass false to skip the reload. Otherwise it happens only while a character
        // draft is open.
        if (refreshVoicepacketOptions && CharacterEditorDraft is not null)
        {
            CharacterEditor.LoadCharacterVoicepacketOptionsAsync(CharacterEditorDraft.VoicepacketId);
            CharacterEditor.LoadAgenticMemorySettingsAsync();
        }
        if (accountChanged)
        {
            RefreshEntitlementsAsync();
        }
    }

    private void QueueDisplaySettings()
    {
        // Sends the current desktop state to the desktop target, with camera and lighting resolved
        // by ToProto.
        _renderer.QueueApplyDisplaySettings(CharacterRendererTarget.Desktop, ToProto(ToDisplaySettings()));
    }

    private void QueuePreviewDisplaySettings()
    {
        // The field is read once into a local, so the value that was null-checked is the same one
        // passed on.
        var bounds = _previewBounds;
        if (bounds is null)
        {
            return;
        }

        QueuePreviewDisplaySettings(bounds);
    }

    private void QueuePreviewDisplaySettings(RendererOwnerLease ownerLease)
    {
        var bounds = _previewBounds;
        if (bounds is null)
        {
            return;
        }

        QueuePreviewDisplaySettings(ownerLease, bounds);
    }

    private void QueuePreviewDisplaySettings(CharacterPreviewBounds bounds)
    {
        // Bounds that are not usable queue nothing. The preview window is placed at 0,0 with the
        // bounds' width and height, and camera and lighting are resolved as they are for the
        // desktop.
        if (!bounds.IsUsable)
        {
            return;
        }

        var cameraSettings = ResolveCameraSettingsForDisplay();
        var displaySettings = ToDisplaySettings();
        _renderer.QueueApplyDisplaySettings(CharacterRendererTarget.Preview, new DisplaySettings
        {
            WindowPosition = new ScreenPoint { X = 0, Y = 0 },
            WindowSize = new ScreenSize { Width = bounds.Width, Height = bounds.Height },
            CameraDistance = (float)CameraDistance,
            CameraTargetHeight = (float)CameraTargetHeight,
            CameraFramingScale = cameraSettings.FramingScale,
            CameraOffsetX = cameraSettings.OffsetX,
            CameraOffsetY = cameraSettings.OffsetY,
            Lighting = ResolveLightingSettingsForDisplay(displaySettings.Lighting)
        });
    }

    private void QueuePreviewDisplaySettings(
        RendererOwnerLease ownerLease,
        CharacterPreviewBounds bounds)
    {
        // Same message as the target-based overload, but addressed to a specific owner lease
        // instead of the shared preview target.
        if (!bounds.IsUsable)
        {
            return;
        }

        var cameraSettings = ResolveCameraSettingsForDisplay();
        var displaySettings = ToDisplaySettings();
        _renderer.QueueApplyDisplaySettings(ownerLease, new DisplaySettings
        {
            WindowPosition = new ScreenPoint { X = 0, Y = 0 },
            WindowSize = new ScreenSize { Width = bounds.Width, Height = bounds.Height },
            CameraDistance = (float)CameraDistance,
            CameraTargetHeight = (float)CameraTargetHeight,
            CameraFramingScale = cameraSettings.FramingScale,
            CameraOffsetX = cameraSettings.OffsetX,
            CameraOffsetY = cameraSettings.OffsetY,
            Lighting = ResolveLightingSettingsForDisplay(displaySettings.Lighting)
        });
    }

    private void QueueDefaultWindowInteraction()
    {
        // The desktop window defaults to click-through and is always forced topmost.
        _renderer.QueueApplyWindowInteraction(
            CharacterRendererTarget.Desktop,
            WindowInteractionMode.ClickThrough,
            forceTopmost: true);
    }

    private DisplaySettings ToProto(DisplaySettingsState settings)
    {
        // Converts the state with the resolved camera, then replaces its lighting with the
        // display-resolved lighting, which layers character lighting over the global lighting.
        var cameraSettings = ResolveCameraSettingsForDisplay();
        var proto = settings.ToProto(
            cameraSettings.FramingScale,
            cameraSettings.OffsetX,
            cameraSettings.OffsetY);
        proto.Lighting = ResolveLightingSettingsForDisplay(settings.Lighting);
        return proto;
    }

    private CameraFramingSettings ResolveCameraSettingsForDisplay()
    {
        // Uses the draft's camera framing only in editor preview mode with a draft open. Otherwise
        // it uses the active character's camera settings.
        return CharacterAuthoring.IsCharacterEditorPreviewMode
            && CharacterEditorDraft is { } draft
            ? draft.ToCameraFramingSettings()
            : _activeCameraSettings;
    }

    private void QueuePreviewWindowInteraction()
    {
        // Click-through on every platform. Topmost is forced only on macOS.
        _renderer.QueueApplyWindowInteraction(
            CharacterRendererTarget.Preview,
            WindowInteractionMode.ClickThrough,
            forceTopmost: OperatingSystem.IsMacOS());
    }

    private void QueuePreviewWindowInteraction(RendererOwnerLease ownerLease)
    {
        _renderer.QueueApplyWindowInteraction(
            ownerLease,
            WindowInteractionMode.ClickThrough,
            forceTopmost: OperatingSystem.IsMacOS());
    }

    private DisplaySettingsState ToDisplaySettings()
    {
        // Math.Round uses banker's rounding here, so 100.5 becomes 100 and 101.5 becomes 102. The
        // result is normalized, so out-of-range values are clamped before they reach the renderer.
        return new DisplaySettingsState(
            (int)Math.Round(WindowX),
            (int)Math.Round(WindowY),
            (int)Math.Round(WindowWidth),
            (int)Math.Round(WindowHeight),
            (float)CameraDistance,
            (float)CameraTargetHeight,
            ToGlobalLightingSettings())
        {
            FollowActiveDesktop = CharacterFollowsActiveDesktop,
            AutoGroundingEnabled = AutoGroundingEnabled,
            CharacterDisplayScale = (float)CharacterDisplayScale
        }.Normalize();
    }

    private void SyncWindowHeightFromWidth(double width)
    {
        // Height is derived from the normalized width, not the raw one. A difference under half a
        // pixel skips the write, which avoids a redundant property change.
        var height = DisplaySettingsState.CalculateWindowHeight(
            DisplaySettingsState.NormalizeWindowWidth((int)Math.Round(width)));
        if (Math.Abs(WindowHeight - height) < 0.5)
        {
            return;
        }

        _suppressWindowAspectUpdates = true;
        try
        {
            WindowHeight = height;
        }
        finally
        {
            _suppressWindowAspectUpdates = false;
        }
    }

    private void ApplyDisplaySettings(DisplaySettingsState settings)
    {
        // The change flags are computed against the normalized values before any property is
        // written. The earlier suppression values are saved so they can be restored rather than
        // forced to false.
        settings = settings.Normalize();
        var placementChanged = WindowX != settings.WindowX
            || WindowY != settings.WindowY
            || WindowWidth != settings.WindowWidth
            || WindowHeight != settings.WindowHeight;
        var autoGroundingChanged = AutoGroundingEnabled != settings.AutoGroundingEnabled;
        var previousSuppressDisplayUpdates = _suppressDisplayUpdates;
        var previousSuppressOverlayPlacementUpdates = _suppressOverlayPlacementUpdates;
        _suppressDisplayUpdates = true;
        _suppressOverlayPlacementUpdates = true;
        try
        {
            WindowX = settings.WindowX;
            WindowY = settings.WindowY;
            WindowWidth = settings.WindowWidth;
            WindowHeight = settings.WindowHeight;
            CameraDistance = settings.CameraDistance;
            CameraTargetHeight = settings.CameraTargetHeight;
            CharacterDisplayScale = settings.CharacterDisplayScale;
            AutoGroundingEnabled = settings.AutoGroundingEnabled;
            CharacterFollowsActiveDesktop = settings.FollowActiveDesktop;
            // Lighting is applied with queueChange false, so restoring settings does not schedule
            // another persist and queue.
            ApplyGlobalLightingSettings(
                settings.Lighting ?? LightingSettings.Default,
                queueChange: false);
        }
        finally
        {
            _suppressOverlayPlacementUpdates = previousSuppressOverlayPlacementUpdates;
            _suppressDisplayUpdates = previousSuppressDisplayUpdates;
        }

        // Notifies about placement only if the window or auto-grounding actually changed and no
        // outer caller was already suppressing placement updates.
        if ((placementChanged || autoGroundingChanged)
            && !previousSuppressOverlayPlacementUpdates)
        {
            RaiseOverlayPlacementChanged(
                SettleOrigin.ExternalProgrammaticMove,
                observeSettleOrigin: true);
        }
    }

    private LightingSettings ToGlobalLightingSettings()
    {
        // With no pending control edits, returns the last applied settings unchanged. This keeps a
        // profile version above 2 and its extension data, which the controls cannot show.
        if (!_hasGlobalLightingChanges)
        {
            return _appliedGlobalLightingSettings;
        }

        // Rebuilds the lighting from the control values as profile version 2, then normalizes the
        // result.
        return new LightingSettings(
            LightingPresetId,
            (float)LightingBrightness,
            (float)LightingKeyAzimuthDegrees,
            (float)LightingKeyElevationDegrees,
            (float)LightingWarmth,
            (float)LightingFill,
            2)
        {
            SkyStrength = (float)LightingSkyStrength,
            GroundStrength = (float)LightingGroundStrength,
            SkyWarmthOffset = (float)LightingSkyWarmthOffset,
            GroundWarmthOffset = (float)LightingGroundWarmthOffset
        }.Normalize();
    }

    private LightingSettings ResolveLightingSettingsForDisplay(
        LightingSettings? globalLighting)
    {
        // A null global lighting falls back to the default. The draft's lighting layers over the
        // global lighting only in editor preview mode with a draft open.
        var resolvedGlobalLighting =
            (globalLighting ?? LightingSettings.Default).Normalize();
        return CharacterAuthoring.IsCharacterEditorPreviewMode
            && CharacterEditorDraft is { } draft
            ? draft.ToCharacterLightingSettings().Resolve(resolvedGlobalLighting)
            : _activeLightingSettings.Resolve(resolvedGlobalLighting);
    }

    private void ApplyGlobalLightingSettings(LightingSettings settings, bool queueChange)
    {
        // The applied settings are stored and the pending-edit flag is cleared before the controls
        // are written, so ToGlobalLightingSettings returns these settings until a control changes.
        settings = settings.Normalize();
        _appliedGlobalLightingSettings = settings;
        _hasGlobalLightingChanges = false;
        var controlSettings = ResolveLightingSettingsForControls(settings);
        var previousSuppressDisplayUpdates = _suppressDisplayUpdates;
        _suppressDisplayUpdates = true;
        try
        {
            // The profile version comes from the original settings, while the control values come
            // from the version-2 projection.
            SetGlobalLightingProfileVersion(settings.ProfileVersion);
            LightingPresetId = controlSettings.PresetId;
            LightingBrightness = controlSettings.Brightness;
            LightingKeyAzimuthDegrees = controlSettings.KeyAzimuthDegrees;
            LightingKeyElevationDegrees = controlSettings.KeyElevationDegrees;
            LightingWarmth = controlSettings.Warmth;
            LightingFill = controlSettings.Fill;
            LightingSkyStrength = controlSettings.ResolveSkyStrength();
            LightingGroundStrength = controlSettings.ResolveGroundStrength();
            LightingSkyWarmthOffset = controlSettings.ResolveSkyWarmthOffset();
            LightingGroundWarmthOffset =
                controlSettings.ResolveGroundWarmthOffset();
        }
        finally
        {
            _suppressDisplayUpdates = previousSuppressDisplayUpdates;
        }

        UpdateGlobalLightingPresetSelection();
        if (queueChange)
        {
            SchedulePersistAndQueueDisplaySettings();
        }
    }

    private static LightingSettings ResolveLightingSettingsForControls(
        LightingSettings settings)
    {
        // Profiles at version 2 or below pass through. Higher versions are copied down to version
        // 2 with extension data dropped and then normalized, while the full settings stay in the
        // applied field.
        if (settings.ProfileVersion <= 2)
        {
            return settings;
        }

        var controlsModel = settings with
        {
            ProfileVersion = 2,
            ExtensionData = null
        };
        return controlsModel.Normalize();
    }

    private void SetGlobalLightingProfileVersion(int profileVersion)
    {
        // Notifies for MaximumLightingBrightness only when the version actually changes.
        if (_globalLightingProfileVersion == profileVersion)
        {
            return;
        }

        _globalLightingProfileVersion = profileVersion;
        OnPropertyChanged(nameof(MaximumLightingBrightness));
    }

    private void UpdateGlobalLightingPresetSelection()
    {
        // The preset id is normalized first and compared case-insensitively. Every option whose id
        // matches is selected and all others are deselected, and none is selected if nothing
        // matches.
        var presetId = LightingSettings.NormalizePresetId(LightingPresetId);
        foreach (var option in GlobalLightingPresetOptions)
        {
            option.IsSelected = string.Equals(
                option.Id,
                presetId,
                StringComparison.OrdinalIgnoreCase);
        }
    }

    private void OnCharacterWindowMoved(ScreenPoint position)
    {
        Dispatch(() =>
        {
            // While a native drag is active, the reported position is ignored and the renderer
            // receives the view model's rounded WindowX and WindowY instead.
            if (IsNativeCharacterWindowDragActive)
            {
                _renderer.UpdateDesktopWindowPosition(
                    new ScreenPoint
                    {
                        X = (int)Math.Round(WindowX),
                        Y = (int)Math.Round(WindowY)
                    });
                return;
            }

            // True when either coordinate differs from the current values.
            var movedPosition = WindowX != position.X || !(WindowY == position.Y);
            var previousSuppressDisplayUpdates = _suppressDisplayUpdates;
            var previousSuppressOverlayPlacementUpdates = _suppressOverlayPlacementUpdates;
            _suppressDisplayUpdates = true;
            _suppressOverlayPlacementUpdates = true;
            try
            {
                WindowX = position.X;
                WindowY = position.Y;
            }
            finally
            {
                _suppressOverlayPlacementUpdates = previousSuppressOverlayPlacementUpdates;
                _suppressDisplayUpdates = previousSuppressDisplayUpdates;
            }

            // Persists even when the position did not change, but the placement event fires only
            // for an actual move outside an outer suppression.
            PersistDisplaySettingsOnlyAsync();
            if (movedPosition && !previousSuppressOverlayPlacementUpdates)
            {
                RaiseOverlayPlacementChanged(
                    SettleOrigin.ExternalProgrammaticMove,
                    observeSettleOrigin: true);
            }
        });
    }

    public Task RefreshEntitlementsIfStaleAsync()
    {
        // Does nothing when signed out. Otherwise the service decides whether the cached
        // entitlements are stale.
        return IsAuthenticated
            ? _entitlements.RefreshIfStaleAsync(_shutdown.Token)
            : Task.CompletedTask;
    }

    private Task RefreshEntitlementsAsync()
    {
        return _entitlements.RefreshAsync(_shutdown.Token);
    }

    private async Task InitializeEntitlementsAsync()
    {
        try
        {
            // Cancellation during shutdown is swallowed. Any other failure propagates to the
            // caller.
            await _entitlements.InitializeFromCacheAsync(_shutdown.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
    }

    private void OnPremiumActivated(object? sender, EventArgs e)
    {
        // The event may be raised off the UI thread, so closing the gate and showing the status
        // are dispatched.
        _ = DispatchAsync(() =>
        {
            PremiumGate.Close();
            SetStatus("プレミアムが有効になりました 🎉", NotificationType.Success);
        });
    }

    private void ClearEntitlements()
    {
        // Runs as a background task. The async body swallows every failure, so the discarded task
        // never faults.
        _ = ClearEntitlementsAsync();
    }

    private async Task ClearEntitlementsAsync()
    {
        try
        {
            // Uses CancellationToken.None, so clearing is not cut short by shutdown.
            await _entitlements.ClearAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // ログアウト処理は継続させる。
        }
    }

    internal void InitializeCharacterDisplayAnalytics()
    {
        // Interlocked.Exchange lets only the first caller, on any thread, subscribe. Later calls
        // return, so the handler is never attached twice.
        if (Interlocked.Exchange(ref _characterDisplayAnalyticsInitialized, 1) != 0)
        {
            return;
        }

        _renderer.CharacterPresented += OnCharacterPresented;
    }

    internal async Task RecoverPreviousCharacterDisplaySessionAsync()
    {
        // Asks the tracker for the transition left by an earlier abnormal exit and applies it with
        // the shutdown token.
        var transition = _characterDisplaySessionTracker
            .RecoverPreviousAbnormalExit();
        await ApplyCharacterDisplayTransitionAsync(
            transition,
            _shutdown.Token).ConfigureAwait(false);
    }

    internal void NotifyCharacterDisplayWindowVisible(bool visible)
    {
        // On hide, any pending launch is cancelled and desktop grounding is marked unavailable
        // before the tracker records the new visibility.
        if (!visible)
        {
            CancelPendingCharacterDisplayPresentation();
            MarkDesktopGroundingWindowUnavailable(
                StableConvergenceAbortReason.Deactivated);
        }

        var transition = _characterDisplaySessionTracker
            .SetWindowVisible(visible);
        QueueCharacterDisplayTransition(transition);
    }

    internal async Task PrepareCharacterDisplayForAppExitAsync()
    {
        // The pending presentation is cleared first, so a frame arriving during shutdown cannot
        // start a new session before the stop.
        CancelPendingCharacterDisplayPresentation();
        await StopCharacterDisplaySessionAsync("app_exit")
            .ConfigureAwait(false);
    }

    /// <summary>
    /// True while a character is shown, or while its launch waits for the first frame that the
    /// page presents in the character window.
    /// </summary>
    internal bool IsCharacterDisplayShowing
    {
        get
        {
            lock (_characterDisplayPresentationGate)
            {
                // Read under the presentation gate, so the pending launch cannot change while it
                // is being checked.
                return IsCharacterDisplayActive || _pendingCharacterDisplayLaunch is not null;
            }
        }
    }

    private void PrepareNextCharacterDisplayPresentation(
        string startReason,
        string? characterId,
        DesktopDisplayLaunchLease launch)
    {
        // Analytics initialization is idempotent. Under the gate, any earlier pending launch is
        // replaced, and the current ActiveCharacterId is recorded next to the target character id.
        InitializeCharacterDisplayAnalytics();
        lock (_characterDisplayPresentationGate)
        {
            _pendingCharacterDisplayLaunch = new PendingCharacterDisplayLaunch(
                null,
                ActiveCharacterId,
                characterId,
                launch);
            _characterDisplaySessionTracker.PrepareNextPresentation(startReason);
        }
    }

    private void CancelPendingCharacterDisplayPresentation()
    {
        // Clears any pending launch, whatever lease it belongs to.
        lock (_characterDisplayPresentationGate)
        {
            _pendingCharacterDisplayLaunch = null;
            _characterDisplaySessionTracker.CancelPendingPresentation();
        }
    }

    private void CancelPendingCharacterDisplayPresentation(
        DesktopDisplayLaunchLease? launch)
    {
        lock (_characterDisplayPresentationGate)
        {
            // Cancels only when the pending launch belongs to the given lease. A late cancel for
            // an older launch therefore leaves a newer pending launch in place.
            if (_pendingCharacterDisplayLaunch is null
                || _pendingCharacterDisplayLaunch.Launch != launch)
            {
                return;
            }

            _pendingCharacterDisplayLaunch = null;
            _characterDisplaySessionTracker.CancelPendingPresentation();
        }
    }
}
