/*
 * Runs the start-or-stop action for a character tile on the desktop display. If the character is
 * already running, the action closes the display. Otherwise it passes a series of gates: user
 * session, premium access, and the display-attempt claim. It then loads the profile, takes
 * marketplace VRM and voice leases, claims and prepares a launch, activates its lifecycle, queues
 * renderer settings, requests the character windows and loads the model. Once the model context is
 * accepted, the leases move into the shared active fields. Each await is followed by an attempt or
 * launch currency check, so an attempt superseded by a newer one stops without a status. Failures
 * are captured, rolled back and reported, and any lease not handed over is disposed in the finally
 * block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Billing.Models;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Shared.DesktopUnity.Models;
using CharacterModel = Taldevan.Desktop.Features.Characters.Library.ViewModels.CharacterTileView;
using CharacterPurpose = Taldevan.Desktop.Features.Characters.Models.CharacterPurpose;
using CharacterPettingSettings = Taldevan.Desktop.Features.Characters.Models.CharacterPettingSettings;
using CharacterLightingSettings = Taldevan.Desktop.Features.Display.Models.CharacterLightingSettings;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IShellNavigator, IUserNotificationService, IVoicepacketAuthService, ICharacterPreviewHost, ICharacterStageService, ICharacterAuthoringCoordinator, IAuthoringInterruptionGuard, IAsyncDisposable
{
    /// <summary>
    /// Every early return below is silent. displayAttempt is the token each currency check tests,
    /// and startReason is only forwarded to the presentation setup.
    /// </summary>
    private async Task StartCharacterCoreAsync(CharacterModel character, DesktopDisplayAttempt displayAttempt, string startReason)
    {
        TraceCharacterDisplayLaunch($"start-request tile={character.Id} name={character.Name} hasVrm={character.HasVrm} vrm={character.VrmPath}");
        // The same entry point acts as a toggle: a running tile, by its own flag or the home's
        // record, is closed with the "user_stopped" reason instead of started.
        if (character.IsRunning || CharactersHome.IsRunningCharacter(character))
        {
            TraceCharacterDisplayLaunch($"close-request tile={character.Id}");
            await CloseCharacterDisplayAsync("user_stopped").ConfigureAwait(false);
            return;
        }

        // A failed session or premium check ends the start here, before anything is claimed or any
        // lease is taken.
        if (!await EnsureCharacterDisplayUserSessionAsync().ConfigureAwait(false))
        {
            return;
        }

        if (!await _premiumGate.EnsurePremiumAsync(
            PremiumFeature.CallCharacter,
            character.Name,
            _shutdown.Token).ConfigureAwait(false))
        {
            return;
        }

        // This attempt is checked before and again after stopping the editor preview, because the
        // awaited stop can let a newer attempt take the display.
        if (!CanClaimDesktopDisplayAttempt(displayAttempt))
        {
            return;
        }

        await CharacterEditor.StopCharacterEditorPreviewAsync().ConfigureAwait(false);
        if (!CanClaimDesktopDisplayAttempt(displayAttempt))
        {
            return;
        }

        // These are declared outside the try so the catch and finally blocks can see how far the
        // launch got. A lease local stays non-null only while this method still owns the lease.
        DesktopDisplayLaunchLease? displayLaunch = null;
        bool commitStarted = false;
        MarketplaceVrmRendererLease? retainedMarketplaceVrmLease = null;
        IDisposable? retainedMarketplaceVoiceUsageLease = null;
        try
        {
            var snapshot = await _characterLibraryStore.LoadAsync(character.Id, _shutdown.Token).ConfigureAwait(false);
            if (!CanClaimDesktopDisplayAttempt(displayAttempt))
            {
                return;
            }

            // If the stored snapshot has no entry with the tile's id, the snapshot's selected
            // character is used instead.
            var profile = snapshot.Characters.FirstOrDefault(item => item.Id == character.Id) ?? snapshot.SelectedCharacter;
            var vrmPath = profile.ResolveVrmPath();
            var marketplaceVrm = profile.MarketplaceVrm;
            if (marketplaceVrm is not null)
            {
                // The cached session is preferred, and a fresh one is fetched only if it is null.
                // With neither, the throw lands in the general catch and its message becomes the
                // error status.
                var session = _authSession
                    ?? await _auth.GetValidSessionAsync(_shutdown.Token).ConfigureAwait(false)
                    ?? throw new MarketplaceDownloadException("ログインしてからMarketplaceのVRMを利用してください。", null);
                var ownerAccountId = session.User.Id;
                var lease = await _marketplaceAssets.RegisterVrmAsync(
                    ownerAccountId,
                    marketplaceVrm.ProductId,
                    marketplaceVrm.ReleaseId,
                    marketplaceVrm.ItemId,
                    _shutdown.Token).ConfigureAwait(false);
                retainedMarketplaceVrmLease = lease;
                // With a marketplace VRM, the path becomes the lease's source URI, which is why
                // the file-existence check below is skipped when a lease is held.
                vrmPath = lease.SourceUri.ToString();
            }

            var marketplaceVoice = profile.MarketplaceVoice;
            if (marketplaceVoice is not null)
            {
                var session = _authSession
                    ?? await _auth.GetValidSessionAsync(_shutdown.Token).ConfigureAwait(false)
                    ?? throw new MarketplaceDownloadException("ログインしてからMarketplaceのボイスを利用してください。", null);
                var ownerAccountId = session.User.Id;
                // The voice usage lease changes no path; it is only held until commit or disposal.
                retainedMarketplaceVoiceUsageLease = await _marketplaceAssets.AcquireUsageAsync(
                    ownerAccountId,
                    marketplaceVoice.ProductId,
                    marketplaceVoice.ReleaseId,
                    marketplaceVoice.ItemId,
                    _shutdown.Token).ConfigureAwait(false);
            }

            TraceCharacterDisplayLaunch($"resolved tile={character.Id} profile={profile.Id} display={profile.DisplayName} vrm={vrmPath}");
            // For example, a local profile whose VRM file was deleted fails File.Exists and shows
            // the missing alert. A marketplace profile passes as long as its URI string is not
            // blank.
            if (string.IsNullOrWhiteSpace(vrmPath) || (retainedMarketplaceVrmLease is null && !File.Exists(vrmPath)))
            {
                TraceCharacterDisplayLaunch($"missing-vrm tile={character.Id} profile={profile.Id} vrm={vrmPath}");
                // The alert is shown only if this attempt still owns the display, so a superseded
                // attempt does not raise a stale dialog.
                if (CanClaimDesktopDisplayAttempt(displayAttempt))
                {
                    await CharactersHome.ShowVrmMissingAlertAsync(character).ConfigureAwait(false);
                }

                return;
            }

            var inputInterruption = await Voicepackets.Creation
                .InterruptRecordingForPrimaryVoiceInputAsync(_shutdown.Token)
                .ConfigureAwait(false);
            // A problem stopping the voice recording only sets a warning, and the launch
            // continues.
            if (inputInterruption.HasWarning)
            {
                SetStatus(
                    "キャラクターは表示しますが、ボイス収録の停止処理で問題が発生しました。音声入力を利用できない場合は、もう一度お試しください。",
                    NotificationType.Warning);
            }

            // A null claim means another attempt holds the launch; the leases taken above are then
            // released by the finally block.
            var launchClaim = TryClaimDesktopDisplayLaunch(displayAttempt);
            if (launchClaim is null)
            {
                return;
            }

            displayLaunch = launchClaim.Value;

            // Missing camera, lighting or petting settings fall back to the type's default or
            // inherit value before being normalized for this launch.
            var displaySettingsForLaunch =
                (profile.Camera ?? CameraFramingSettings.Default).Normalize();
            var lightingSettingsForLaunch =
                (profile.Lighting ?? CharacterLightingSettings.Inherit).Normalize();
            var pettingSettingsForLaunch =
                (profile.Petting ?? CharacterPettingSettings.Default).Normalize();

            if (!TryPrepareDesktopDisplayLaunch(
                    displayLaunch.Value,
                    displaySettingsForLaunch,
                    lightingSettingsForLaunch,
                    pettingSettingsForLaunch))
            {
                return;
            }

            // Display intent is turned on for this launch before its model loads, so the load's
            // terminal and the commit checks below see an active display.
            if (ActivateDesktopDisplayLifecycle(displayLaunch.Value) is not { } lifecycle)
            {
                return;
            }

            // Motion source recovery is queued against the lifecycle returned by activation, then
            // the status is set and currency is checked again.
            QueueCurrentDesktopMotionSourceRecovery(lifecycle);

            SetStatus($"{profile.DisplayName} をデスクトップに呼び出しています。");
            if (!IsCurrentDesktopDisplayLaunch(displayLaunch.Value))
            {
                return;
            }

            QueueDisplaySettings();
            _renderer.QueueSetPettingSettings(
                CharacterRendererTarget.Desktop,
                _activePettingSettings);
            QueueDefaultWindowInteraction();
            PrepareNextCharacterDisplayPresentation(
                startReason,
                profile.Id,
                displayLaunch.Value);
            // The character window hosts the desktop page, so it is requested before the model
            // loads; the page presents the first frame in it, which commits the launch.
            await DispatchAsync(() => CharacterWindowsRequested?.Invoke()).ConfigureAwait(false);

            // The model loads with the desktop load marked pending and the launch lease attached.
            // Any outcome other than Accepted aborts the launch and clears its rolled-back state.
            var modelContextOutcome = await LoadVrmAsync(
                profile,
                vrmPath,
                markDesktopLoadPending: true,
                displayLaunch).ConfigureAwait(false);

            if (modelContextOutcome != DesktopModelContextSubmissionOutcome.Accepted)
            {
                TryAbortDesktopDisplayLaunchSafely(displayLaunch.Value, "model-context-rejected");
                await ClearRolledBackDesktopDisplayStateAsync(displayLaunch.Value).ConfigureAwait(false);
                return;
            }

            // Commit begins here. Each local lease is nulled before the swap so the finally block
            // will not dispose a lease that now belongs to the active field. The exchange disposes
            // the previously active lease, and with no marketplace asset it stores null, which
            // also clears the old one.
            commitStarted = true;
            var committedMarketplaceVrmLease = retainedMarketplaceVrmLease;
            retainedMarketplaceVrmLease = null;
            Interlocked.Exchange(ref _activeMarketplaceVrmLease, committedMarketplaceVrmLease)?.Dispose();
            var committedMarketplaceVoiceUsageLease = retainedMarketplaceVoiceUsageLease;
            retainedMarketplaceVoiceUsageLease = null;
            Interlocked.Exchange(ref _activeMarketplaceVoiceUsageLease, committedMarketplaceVoiceUsageLease)?.Dispose();

            // From here on, currency checks pass committed: true, since the launch has passed
            // commit.
            if (!IsCurrentDesktopDisplayLaunch(displayLaunch.Value, committed: true))
            {
                return;
            }

            await _agent.SelectCharacterAsync(profile.Id, _shutdown.Token).ConfigureAwait(false);
            if (!IsCurrentDesktopDisplayLaunch(displayLaunch.Value, committed: true))
            {
                return;
            }

            // The navigation receives the same currency check as a callback. A false result aborts
            // and rolls back the launch with a distinct reason.
            if (!await NavigateAfterVadTestStoppedAsync(() =>
                    IsCurrentDesktopDisplayLaunch(displayLaunch.Value, committed: true)).ConfigureAwait(false))
            {
                TryAbortDesktopDisplayLaunchSafely(displayLaunch.Value, "vad-navigation-failure");
                await ClearRolledBackDesktopDisplayStateAsync(displayLaunch.Value).ConfigureAwait(false);
                return;
            }
            if (!IsCurrentDesktopDisplayLaunch(displayLaunch.Value, committed: true))
            {
                return;
            }

            // A work assistant starts with the chat overlay hidden; its chat is the work chat
            // window.
            if (profile.Purpose == CharacterPurpose.WorkAssistant)
            {
                await SetChatOverlayVisibleForLaunchAsync(
                        displayLaunch.Value,
                        false).ConfigureAwait(false);
            }
            else
            {
                await SetChatOverlayVisibleForLaunchAsync(displayLaunch.Value, true).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
            // A cancellation caused by app shutdown only cancels the launch's pending
            // presentation; no rollback or status follows.
            if (displayLaunch is { } cancelledLaunch)
            {
                CancelPendingCharacterDisplayPresentation(cancelledLaunch);
            }
        }
        catch (Exception exception)
        {
            // Capture first, before any awaited recovery can let a cheap later
            // fault evict this exception from the bounded queue.
            TraceCharacterDisplayLaunch($"error {exception.GetType().Name}: {exception.Message}");
            DiagnosticsBootstrap.CaptureHandledException(
                "character_display_launch",
                exception);
            if (displayLaunch is { } failedLaunch)
            {
                // Both flags are read before any rollback runs. If neither holds, a newer launch
                // owns the display, so this one returns without touching it or the status.
                var failedAttemptWasCurrent = IsCurrentDesktopDisplayLaunch(failedLaunch);
                var failedAttemptWasRolledBack = IsCurrentRolledBackDesktopDisplayLaunch(failedLaunch);
                if (!failedAttemptWasCurrent && !failedAttemptWasRolledBack)
                {
                    return;
                }

                // A failure before commit may leave a claimed and prepared launch with a pending
                // presentation. Before or after commit, or when the attempt was already rolled back,
                // the launch is aborted and its state cleared.
                if (commitStarted || failedAttemptWasCurrent || failedAttemptWasRolledBack)
                {
                    TryAbortDesktopDisplayLaunchSafely(failedLaunch, "launch-failure");
                    await ClearRolledBackDesktopDisplayStateAsync(failedLaunch).ConfigureAwait(false);
                }
            }

            // A status is set only if this attempt had claimed a launch or could still claim one.
            // A cancellation not caused by shutdown is reported as a warning that the login
            // session ended.
            if (displayLaunch is not null || CanClaimDesktopDisplayAttempt(displayAttempt))
            {
                if (exception is OperationCanceledException)
                {
                    SetStatus("ログインセッションが終了したため、キャラクターの呼び出しを中断しました。", NotificationType.Warning);
                }
                else
                {
                    SetStatus($"キャラクター表示に失敗しました: {exception.Message}", NotificationType.Error);
                }
            }
        }
        finally
        {
            // Only leases never handed to the active fields are still held here: after an early
            // return, a rejected load or an exception before commit.
            retainedMarketplaceVrmLease?.Dispose();
            retainedMarketplaceVoiceUsageLease?.Dispose();
        }
    }
}
