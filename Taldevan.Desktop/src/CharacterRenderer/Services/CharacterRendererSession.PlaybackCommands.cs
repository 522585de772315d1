/*
 * Builds JSON-ready command objects for the character renderer and queues them for a target under
 * a `RendererOwnerLease`. The commands cover motion playback, window interaction, expressions,
 * auto-blink, lip sync, preview capture and petting. Most public overloads first resolve a lease,
 * either for the current target or for an explicit target read from `_targetStateStore` under
 * `_gate`. They then hand off to a lease-taking overload that calls `QueueCommandForOwner` or
 * `QueueStatefulCommandForOwner`. Motion playback for Desktop and Preview must also hold a
 * normal-motion issuance token, and Preview calibration commands go through a separate calibration
 * issuance token. Status, queued-command and frame-invalidation notifications are captured by
 * `RendererModelContextEffectScope` when it accepts them; otherwise the event is raised at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Characters.Models;
using LipSyncSharp;
using Microsoft.AspNetCore.Builder;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed partial class CharacterRendererSession : IAsyncDisposable, IRendererModelContextTransport
{
    /// <summary>
    /// Copies the four petting-area dimensions from the desired state into a `setPettingSettings`
    /// command, nesting them under `data`.
    /// </summary>
    private static object CreatePettingSettingsCommand(RendererPettingSettingsDesiredState settings)
    {
        return new
        {
            type = "setPettingSettings",
            data = new
            {
                centerOffsetXMeters = settings.CenterOffsetXMeters,
                centerOffsetYMeters = settings.CenterOffsetYMeters,
                widthMeters = settings.WidthMeters,
                heightMeters = settings.HeightMeters
            }
        };
    }

    /// <summary>
    /// Unlike the petting settings command, the two calibration-preview flags sit at the top level
    /// of the command rather than under a `data` object.
    /// </summary>
    private static object CreatePettingCalibrationPreviewCommand(RendererPettingCalibrationPreviewDesiredState calibration)
    {
        return new
        {
            type = "setPettingCalibrationPreview",
            enabled = calibration.Enabled,
            showGuide = calibration.ShowGuide
        };
    }

    /// <summary>
    /// Uses the lease for the current target; when there is none, nothing is queued and the caller
    /// gets no indication, because the bool result of the lease overload is dropped.
    /// </summary>
    public void QueueApplyWindowInteraction(WindowInteractionMode mode, bool forceTopmost)
    {
        if (TryGetActiveOwnerLeaseForCurrentTarget(out var ownerLease))
        {
            QueueApplyWindowInteraction(ownerLease, mode, forceTopmost);
        }
    }

    /// <summary>
    /// The active lease is read inside `_gate`, and the queuing call runs only after the lock is
    /// released. A missing lease ends the call silently.
    /// </summary>
    public void QueueApplyWindowInteraction(
        CharacterRendererTarget target,
        WindowInteractionMode mode,
        bool forceTopmost)
    {
        RendererOwnerLease ownerLease;
        lock (_gate)
        {
            if (!_targetStateStore.TryGetActiveLease(target, out ownerLease))
            {
                return;
            }
        }

        QueueApplyWindowInteraction(ownerLease, mode, forceTopmost);
    }

    /// <summary>
    /// Queues `setInteractionMode` as a stateful command. The lambda that records the mode and
    /// topmost flag in the target state store is handed to `QueueStatefulCommandForOwner`, which
    /// decides when it runs. `WindowInteractionStateChanged` is raised only when queuing succeeds,
    /// so a rejected lease produces neither the command nor the event.
    /// </summary>
    public bool QueueApplyWindowInteraction(
        RendererOwnerLease ownerLease,
        WindowInteractionMode mode,
        bool forceTopmost)
    {
        if (!QueueStatefulCommandForOwner(
                ownerLease.Target,
                ownerLease,
                CreateWindowInteractionCommand(mode, forceTopmost),
                () => _targetStateStore.ObserveInteraction(ownerLease, mode, forceTopmost)))
        {
            return false;
        }

        // The message is "Move armed." only for `MoveArmed`; every other mode reports
        // "Click-through."
        WindowInteractionStateChanged?.Invoke(new WindowInteractionStateEvent
        {
            Mode = mode,
            ForceTopmost = forceTopmost,
            Message = mode == WindowInteractionMode.MoveArmed ? "Move armed." : "Click-through."
        });
        return true;
    }

    /// <summary>
    /// The mode is converted by `ToJsonInteractionMode`, and `forceTopmost` keeps its parameter
    /// name as the property name.
    /// </summary>
    private static object CreateWindowInteractionCommand(WindowInteractionMode mode, bool forceTopmost)
    {
        return new
        {
            type = "setInteractionMode",
            mode = ToJsonInteractionMode(mode),
            forceTopmost
        };
    }

    /// <summary>
    /// Returns false when the target has no active lease; otherwise the result of the lease
    /// overload is passed through unchanged.
    /// </summary>
    public bool QueueMotionPlayback(
        CharacterRendererTarget target,
        string playbackId,
        string motionId,
        string displayName,
        string motionKey,
        string path,
        bool loop,
        float speed,
        float fadeSeconds,
        double groundingOffsetMeters)
    {
        RendererOwnerLease ownerLease;
        lock (_gate)
        {
            if (!_targetStateStore.TryGetActiveLease(target, out ownerLease))
            {
                return false;
            }
        }

        return QueueMotionPlayback(
            ownerLease,
            playbackId,
            motionId,
            displayName,
            motionKey,
            path,
            loop,
            speed,
            fadeSeconds,
            groundingOffsetMeters);
    }

    /// <summary>
    /// Path-based playback for a lease. Whether a token was captured here or not, the core
    /// re-checks issuance under `_gate`, so a change between the two locked sections can still turn
    /// the call into a false result.
    /// </summary>
    public bool QueueMotionPlayback(
        RendererOwnerLease ownerLease,
        string playbackId,
        string motionId,
        string displayName,
        string motionKey,
        string path,
        bool loop,
        float speed,
        float fadeSeconds,
        double groundingOffsetMeters)
    {
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken = null;
        // Only the Desktop and Preview targets take part in normal-motion issuance.
        // If no token can be captured for them, nothing is queued. Other targets pass a null token
        // through.
        if (ownerLease.Target is CharacterRendererTarget.Desktop or CharacterRendererTarget.Preview)
        {
            lock (_gate)
            {
                if (!_targetStateStore.TryCaptureNormalMotionIssuance(ownerLease, out var token))
                {
                    return false;
                }

                normalMotionIssuanceToken = token;
            }
        }

        return QueueMotionPlaybackCore(
            ownerLease,
            playbackId,
            motionId,
            displayName,
            motionKey,
            path,
            loop,
            speed,
            fadeSeconds,
            groundingOffsetMeters,
            normalMotionIssuanceToken);
    }

    /// <summary>
    /// Uri-based twin of the path overload, with the same token capture: Desktop and Preview leases
    /// need a captured token, and other targets continue with a null token.
    /// </summary>
    public bool QueueMotionPlayback(
        RendererOwnerLease ownerLease,
        string playbackId,
        string motionId,
        string displayName,
        string motionKey,
        Uri assetUri,
        bool loop,
        float speed,
        float fadeSeconds,
        double groundingOffsetMeters)
    {
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken = null;
        if (ownerLease.Target is CharacterRendererTarget.Desktop or CharacterRendererTarget.Preview)
        {
            lock (_gate)
            {
                if (!_targetStateStore.TryCaptureNormalMotionIssuance(ownerLease, out var token))
                {
                    return false;
                }

                normalMotionIssuanceToken = token;
            }
        }

        return QueueMotionPlaybackCore(
            ownerLease,
            playbackId,
            motionId,
            displayName,
            motionKey,
            assetUri,
            loop,
            speed,
            fadeSeconds,
            groundingOffsetMeters,
            normalMotionIssuanceToken);
    }

    /// <summary>
    /// Accepts a token captured earlier by the caller. It is refused unless the token's
    /// `OwnerLease` equals the lease being used, so a token can't be spent on a different lease.
    /// </summary>
    internal bool QueueMotionPlayback(
        RendererOwnerLease ownerLease,
        string playbackId,
        string motionId,
        string displayName,
        string motionKey,
        string path,
        bool loop,
        float speed,
        float fadeSeconds,
        double groundingOffsetMeters,
        RendererNormalMotionIssuanceToken normalMotionIssuanceToken)
    {
        if (normalMotionIssuanceToken.OwnerLease != ownerLease)
        {
            return false;
        }

        return QueueMotionPlaybackCore(
            ownerLease,
            playbackId,
            motionId,
            displayName,
            motionKey,
            path,
            loop,
            speed,
            fadeSeconds,
            groundingOffsetMeters,
            normalMotionIssuanceToken);
    }

    /// <summary>
    /// Uri-based twin of the caller-token overload, with the same lease-equality check on the
    /// token.
    /// </summary>
    internal bool QueueMotionPlayback(
        RendererOwnerLease ownerLease,
        string playbackId,
        string motionId,
        string displayName,
        string motionKey,
        Uri assetUri,
        bool loop,
        float speed,
        float fadeSeconds,
        double groundingOffsetMeters,
        RendererNormalMotionIssuanceToken normalMotionIssuanceToken)
    {
        if (normalMotionIssuanceToken.OwnerLease != ownerLease)
        {
            return false;
        }

        return QueueMotionPlaybackCore(
            ownerLease,
            playbackId,
            motionId,
            displayName,
            motionKey,
            assetUri,
            loop,
            speed,
            fadeSeconds,
            groundingOffsetMeters,
            normalMotionIssuanceToken);
    }

    /// <summary>
    /// Registers the file path with `_assetServer` to get the Uri sent to the renderer.
    /// Registration happens before the issuance check in the Uri core, so it also takes place for
    /// calls that end up returning false.
    /// </summary>
    private bool QueueMotionPlaybackCore(
        RendererOwnerLease ownerLease,
        string playbackId,
        string motionId,
        string displayName,
        string motionKey,
        string path,
        bool loop,
        float speed,
        float fadeSeconds,
        double groundingOffsetMeters,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken)
    {
        return QueueMotionPlaybackCore(
            ownerLease,
            playbackId,
            motionId,
            displayName,
            motionKey,
            _assetServer.RegisterAsset(path),
            loop,
            speed,
            fadeSeconds,
            groundingOffsetMeters,
            normalMotionIssuanceToken);
    }

    /// <summary>
    /// Shared end point for every normal motion playback. It checks issuance, clamps the grounding
    /// offset, queues `playMotion`, and publishes a status line only on success.
    /// </summary>
    private bool QueueMotionPlaybackCore(
        RendererOwnerLease ownerLease,
        string playbackId,
        string motionId,
        string displayName,
        string motionKey,
        Uri assetUri,
        bool loop,
        float speed,
        float fadeSeconds,
        double groundingOffsetMeters,
        RendererNormalMotionIssuanceToken? normalMotionIssuanceToken)
    {
        // `CanIssueNormalMotionUnsafe` is called while holding `_gate`, which the "Unsafe" suffix
        // implies it relies on; the command itself is queued after the lock is released.
        lock (_gate)
        {
            if (!CanIssueNormalMotionUnsafe(ownerLease, normalMotionIssuanceToken))
            {
                return false;
            }
        }

        // Non-finite offsets become 0 and finite ones are clamped to the range -2..2 metres. For
        // example, 3.5 becomes 2, -5 becomes -2, 0.3 stays 0.3, and NaN becomes 0.
        var clampedGroundingOffset = double.IsFinite(groundingOffsetMeters)
            ? Math.Clamp(groundingOffsetMeters, -2, 2)
            : 0;
        // `allowStaleOwner` is true for playback, and the token is passed on for fencing. The
        // revision field is null when no token exists, and `fencedPreviewPlaybackId` carries the
        // playback id only for the Preview target.
        if (!QueueCommandForOwner(
                ownerLease.Target,
                ownerLease,
                new
                {
                    type = "playMotion",
                    playbackId,
                    path = assetUri.ToString(),
                    motionId,
                    displayName,
                    motionKey,
                    loop,
                    speed,
                    fadeSeconds,
                    groundingOffsetMeters = clampedGroundingOffset,
                    normalMotionIssuanceRevision = normalMotionIssuanceToken is { } issuanceToken
                        ? ToRendererNormalMotionIssuanceRevision(issuanceToken)
                        : null
                },
                allowStaleOwner: true,
                normalMotionIssuanceToken: normalMotionIssuanceToken,
                fencedPreviewPlaybackId: ownerLease.Target == CharacterRendererTarget.Preview ? playbackId : null))
        {
            return false;
        }

        PublishStatus($"Queued motion playback: {displayName}");
        return true;
    }

    /// <summary>
    /// Checks the calibration token under `_gate` before registering the path, so a token already
    /// rejected at this point causes no asset registration. The core does not repeat this check.
    /// </summary>
    internal bool QueuePreviewCalibrationMotionPlayback(
        RendererPreviewCalibrationIssuanceToken calibrationIssuanceToken,
        string playbackId,
        string motionId,
        string displayName,
        string motionKey,
        string path,
        float speed,
        float fadeSeconds,
        double groundingOffsetMeters)
    {
        lock (_gate)
        {
            if (!_targetStateStore.CanIssuePreviewCalibration(calibrationIssuanceToken))
            {
                return false;
            }
        }

        return QueuePreviewCalibrationMotionPlaybackCore(
            calibrationIssuanceToken,
            playbackId,
            motionId,
            displayName,
            motionKey,
            _assetServer.RegisterAsset(path),
            speed,
            fadeSeconds,
            groundingOffsetMeters);
    }

    /// <summary>
    /// A null Uri throws before any token check; the token is then checked exactly as in the path
    /// overload.
    /// </summary>
    internal bool QueuePreviewCalibrationMotionPlayback(
        RendererPreviewCalibrationIssuanceToken calibrationIssuanceToken,
        string playbackId,
        string motionId,
        string displayName,
        string motionKey,
        Uri assetUri,
        float speed,
        float fadeSeconds,
        double groundingOffsetMeters)
    {
        ArgumentNullException.ThrowIfNull(assetUri);
        lock (_gate)
        {
            if (!_targetStateStore.CanIssuePreviewCalibration(calibrationIssuanceToken))
            {
                return false;
            }
        }

        return QueuePreviewCalibrationMotionPlaybackCore(
            calibrationIssuanceToken,
            playbackId,
            motionId,
            displayName,
            motionKey,
            assetUri,
            speed,
            fadeSeconds,
            groundingOffsetMeters);
    }

    /// <summary>
    /// Calibration playback always loops and carries no normal-motion revision or preview fencing
    /// id. It uses the same grounding clamp as normal playback, for example 2.7 becomes 2 and
    /// infinity becomes 0.
    /// </summary>
    private bool QueuePreviewCalibrationMotionPlaybackCore(
        RendererPreviewCalibrationIssuanceToken calibrationIssuanceToken,
        string playbackId,
        string motionId,
        string displayName,
        string motionKey,
        Uri assetUri,
        float speed,
        float fadeSeconds,
        double groundingOffsetMeters)
    {
        var clampedGroundingOffset = double.IsFinite(groundingOffsetMeters)
            ? Math.Clamp(groundingOffsetMeters, -2, 2)
            : 0;
        // Queuing and its success are decided by `QueuePreviewCalibrationCommand` for the given
        // token, and the status line is published only when it reports true.
        var queued = QueuePreviewCalibrationCommand(
            calibrationIssuanceToken,
            new
            {
                type = "playMotion",
                playbackId,
                path = assetUri.ToString(),
                motionId,
                displayName,
                motionKey,
                loop = true,
                speed,
                fadeSeconds,
                groundingOffsetMeters = clampedGroundingOffset
            });
        if (queued)
        {
            PublishStatus($"Queued Preview calibration motion playback: {displayName}");
        }

        return queued;
    }

    /// <summary>
    /// Resolves the lease for the current target and returns false when there is none; Desktop and
    /// Preview leases then go through token capture as in the lease overload.
    /// </summary>
    public bool QueueMotionPlayback(
        string playbackId,
        string motionId,
        string displayName,
        string motionKey,
        string path,
        bool loop,
        float speed,
        float fadeSeconds,
        double groundingOffsetMeters)
    {
        if (!TryGetActiveOwnerLeaseForCurrentTarget(out var ownerLease))
        {
            return false;
        }

        return QueueMotionPlayback(
            ownerLease,
            playbackId,
            motionId,
            displayName,
            motionKey,
            path,
            loop,
            speed,
            fadeSeconds,
            groundingOffsetMeters);
    }

    /// <summary>
    /// Sends through `QueueCommand` by target, with no lease or issuance check in this method. A
    /// null or whitespace playback id throws before anything is queued, and the offset uses the
    /// same -2..2 clamp with non-finite values mapped to 0.
    /// </summary>
    public void QueueSetMotionGroundingOffset(
        CharacterRendererTarget target,
        string playbackId,
        double offsetMeters)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playbackId);
        var clampedOffsetMeters = double.IsFinite(offsetMeters) ? Math.Clamp(offsetMeters, -2, 2) : 0;
        QueueCommand(target, new
        {
            type = "setMotionGroundingOffset",
            playbackId,
            offsetMeters = clampedOffsetMeters
        });
    }

    /// <summary>
    /// Calibration variant of the grounding update. It passes `allowAfterCurrentPagePreparation:
    /// true`, which calibration playback does not, and returns whether
    /// `QueuePreviewCalibrationCommand` accepted the command.
    /// </summary>
    internal bool QueuePreviewCalibrationGroundingOffset(
        RendererPreviewCalibrationIssuanceToken calibrationIssuanceToken,
        string playbackId,
        double offsetMeters)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playbackId);
        var clampedOffsetMeters = double.IsFinite(offsetMeters) ? Math.Clamp(offsetMeters, -2, 2) : 0;
        return QueuePreviewCalibrationCommand(
            calibrationIssuanceToken,
            new
            {
                type = "setMotionGroundingOffset",
                playbackId,
                offsetMeters = clampedOffsetMeters
            },
            allowAfterCurrentPagePreparation: true);
    }

    /// <summary>
    /// Writes a `cancelMotion` straight into the Preview endpoint's pending list, marked as
    /// calibration cleanup. Leases for any other target return false without throwing.
    /// </summary>
    internal bool QueuePreviewCalibrationCleanupCancel(
        RendererOwnerLease ownerLease,
        string playbackId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playbackId);
        if (ownerLease.Target != CharacterRendererTarget.Preview)
        {
            return false;
        }

        // Serializing happens before taking `_gate`, which keeps the locked section down to the
        // lease check and the list insert.
        var json = JsonSerializer.Serialize(new
        {
            type = "cancelMotion",
            playbackId
        }, JsonOptions);
        var endpoint = _endpoints[CharacterRendererTarget.Preview];
        bool shouldFlush;
        lock (_gate)
        {
            // The lease must still be the current owner at insert time; a lease replaced after the
            // caller obtained it makes this return false.
            if (!IsCurrentOwnerLeaseUnsafe(ownerLease))
            {
                return false;
            }

            // The command is tied to the endpoint current at insert time. The four nulls leave the
            // optional command fields empty, so this cancel carries no issuance token or preview
            // fencing id.
            endpoint.Pending.Add(new PendingRendererCommand(
                endpoint.Lifecycle.CurrentEndpoint,
                ownerLease,
                json,
                null,
                null,
                null,
                null,
                IsPreviewCalibrationCleanup: true));
            // Whether to flush is decided inside the lock, but the queued notification and the
            // flush request both happen after it is released.
            shouldFlush = endpoint.CanSend;
        }

        PublishCommandQueued(CharacterRendererTarget.Preview, json);
        if (shouldFlush)
        {
            RequestFlush(endpoint);
        }

        return true;
    }

    /// <summary>
    /// Cancels for the current target only when it has an active lease. A null `playbackId` is sent
    /// as a null field; how the renderer treats that is decided on its side.
    /// </summary>
    public void QueueCancelMotionPlayback(string? playbackId = null)
    {
        if (TryGetActiveOwnerLeaseForCurrentTarget(out var ownerLease))
        {
            QueueCancelMotionPlayback(ownerLease, playbackId);
        }
    }

    /// <summary>
    /// Goes through `QueueCommand` by target, with no lease check in this method.
    /// </summary>
    public void QueueCancelMotionPlayback(CharacterRendererTarget target, string? playbackId = null)
    {
        QueueCommand(target, new { type = "cancelMotion", playbackId });
    }

    public bool QueueCancelMotionPlayback(RendererOwnerLease ownerLease, string? playbackId = null)
    {
        return QueueCommandForOwner(
            ownerLease.Target,
            ownerLease,
            new { type = "cancelMotion", playbackId });
    }

    /// <summary>
    /// Uses the current lease for the target, defaulting to Preview, and reports success as a
    /// non-null ticket from the lease overload.
    /// </summary>
    public bool QueueCapturePreviewImage(
        string captureId,
        string outputPath,
        int width,
        int height,
        CharacterRendererTarget target = CharacterRendererTarget.Preview)
    {
        if (!TryGetCurrentOwnerLease(target, out var ownerLease))
        {
            return false;
        }

        return QueueCapturePreviewImage(ownerLease, captureId, outputPath, width, height) is not null;
    }

    /// <summary>
    /// Registers the output path with the asset server before the lease check, so registration
    /// happens even when the method then returns null. The renderer receives the registered URL,
    /// while the event reports the original `outputPath`.
    /// </summary>
    public RendererPreviewCaptureTicket? QueueCapturePreviewImage(
        RendererOwnerLease ownerLease,
        string captureId,
        string outputPath,
        int width,
        int height)
    {
        var outputUrl = _assetServer.RegisterCapture(outputPath);
        var json = JsonSerializer.Serialize(new
        {
            type = "capturePreview",
            captureId,
            outputPath = outputUrl.ToString(),
            width,
            height
        }, JsonOptions);
        var endpoint = _endpoints[ownerLease.Target];
        RendererPreviewCaptureTicket ticket;
        bool shouldFlush;
        lock (_gate)
        {
            if (!IsCurrentOwnerLeaseUnsafe(ownerLease))
            {
                return null;
            }

            var rendererEndpoint = endpoint.Lifecycle.CurrentEndpoint;
            // The ticket records the endpoint current at queue time; `IsCurrentPreviewCapture`
            // later compares against it.
            ticket = new RendererPreviewCaptureTicket(captureId, ownerLease, rendererEndpoint);
            endpoint.Pending.Add(new PendingRendererCommand(rendererEndpoint, ownerLease, json, null));
            shouldFlush = endpoint.CanSend;
        }

        PublishCommandQueued(ownerLease.Target, json);
        if (shouldFlush)
        {
            RequestFlush(endpoint);
        }

        // The Rendering state event fires after the command is queued and a flush is requested,
        // not when the renderer starts work.
        PreviewImageCaptureStateChanged?.Invoke(new PreviewImageCaptureStateEvent
        {
            State = PreviewImageCaptureState.Rendering,
            CaptureId = captureId,
            OutputPath = outputPath,
            Message = "Preview image rendering."
        });
        return ticket;
    }

    /// <summary>
    /// A ticket counts as current only if its lease is still the current owner and the target's
    /// `CurrentEndpoint` is the same one recorded in the ticket. A changed endpoint makes older
    /// tickets stale even when the lease is unchanged.
    /// </summary>
    public bool IsCurrentPreviewCapture(RendererPreviewCaptureTicket ticket)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        lock (_gate)
        {
            return IsCurrentOwnerLeaseUnsafe(ticket.OwnerLease) &&
                _endpoints[ticket.OwnerLease.Target].Lifecycle.CurrentEndpoint == ticket.Endpoint;
        }
    }

    /// <summary>
    /// Queues `playExpression` for the lease with its values unchanged; the bool result is whatever
    /// `QueueCommandForOwner` returns.
    /// </summary>
    internal bool TryQueueExpressionFromPlayer(
        RendererOwnerLease ownerLease,
        string expressionName,
        float weight,
        float fadeSeconds,
        bool resetOtherExpressions)
    {
        return QueueCommandForOwner(
            ownerLease.Target,
            ownerLease,
            new
            {
                type = "playExpression",
                expressionName,
                weight,
                fadeSeconds,
                resetOtherExpressions
            });
    }

    /// <summary>
    /// Resolves the lease for the current target and queues nothing when there is none.
    /// </summary>
    public void QueueSetAutoBlink(
        bool enabled,
        float minIntervalSeconds,
        float maxIntervalSeconds,
        float closeSeconds,
        float holdSeconds,
        float openSeconds)
    {
        if (!TryGetActiveOwnerLeaseForCurrentTarget(out var ownerLease))
        {
            return;
        }

        QueueSetAutoBlink(
            ownerLease,
            enabled,
            minIntervalSeconds,
            maxIntervalSeconds,
            closeSeconds,
            holdSeconds,
            openSeconds);
    }

    /// <summary>
    /// Reads the active lease for an explicit target under `_gate` and queues outside the lock,
    /// returning silently when there is no lease.
    /// </summary>
    public void QueueSetAutoBlink(
        CharacterRendererTarget target,
        bool enabled,
        float minIntervalSeconds,
        float maxIntervalSeconds,
        float closeSeconds,
        float holdSeconds,
        float openSeconds)
    {
        RendererOwnerLease ownerLease;
        lock (_gate)
        {
            if (!_targetStateStore.TryGetActiveLease(target, out ownerLease))
            {
                return;
            }
        }

        QueueSetAutoBlink(
            ownerLease,
            enabled,
            minIntervalSeconds,
            maxIntervalSeconds,
            closeSeconds,
            holdSeconds,
            openSeconds);
    }

    /// <summary>
    /// Builds one desired-state value and uses it both for the command and for the store update
    /// lambda, so the sent payload and the recorded state come from the same numbers. The intervals
    /// and durations are not checked here.
    /// </summary>
    public bool QueueSetAutoBlink(
        RendererOwnerLease ownerLease,
        bool enabled,
        float minIntervalSeconds,
        float maxIntervalSeconds,
        float closeSeconds,
        float holdSeconds,
        float openSeconds)
    {
        var autoBlink = new RendererAutoBlinkDesiredState(
            enabled,
            minIntervalSeconds,
            maxIntervalSeconds,
            closeSeconds,
            holdSeconds,
            openSeconds);
        return QueueStatefulCommandForOwner(
            ownerLease.Target,
            ownerLease,
            CreateAutoBlinkCommand(autoBlink),
            () => _targetStateStore.SetAutoBlink(ownerLease, autoBlink));
    }

    private static object CreateAutoBlinkCommand(RendererAutoBlinkDesiredState autoBlink)
    {
        return new
        {
            type = "setAutoBlink",
            enabled = autoBlink.Enabled,
            minIntervalSeconds = autoBlink.MinIntervalSeconds,
            maxIntervalSeconds = autoBlink.MaxIntervalSeconds,
            closeSeconds = autoBlink.CloseSeconds,
            holdSeconds = autoBlink.HoldSeconds,
            openSeconds = autoBlink.OpenSeconds
        };
    }

    /// <summary>
    /// Uses the current Preview lease only; when there is none, nothing is queued.
    /// </summary>
    public void QueuePreviewExpression(
        string preset,
        string customName,
        float previewWeight,
        ExpressionOverrideMode overrideBlink,
        IEnumerable<VrmExpressionBlendShapeBinding> blendShapeBindings,
        bool isolateExpression)
    {
        if (TryGetCurrentOwnerLease(CharacterRendererTarget.Preview, out var ownerLease))
        {
            QueuePreviewExpression(
                ownerLease,
                preset,
                customName,
                previewWeight,
                overrideBlink,
                blendShapeBindings,
                isolateExpression);
        }
    }

    /// <summary>
    /// Unlike most lease overloads, a lease for the wrong target throws `ArgumentException` instead
    /// of returning false.
    /// </summary>
    public bool QueuePreviewExpression(
        RendererOwnerLease ownerLease,
        string preset,
        string customName,
        float previewWeight,
        ExpressionOverrideMode overrideBlink,
        IEnumerable<VrmExpressionBlendShapeBinding> blendShapeBindings,
        bool isolateExpression)
    {
        if (ownerLease.Target != CharacterRendererTarget.Preview)
        {
            throw new ArgumentException(
                "Expression preview requires the Preview owner lease.",
                nameof(ownerLease));
        }

        return QueueCommandForOwner(
            CharacterRendererTarget.Preview,
            ownerLease,
            new
            {
                type = "previewExpression",
                expression = new
                {
                    preset,
                    customName
                },
                previewWeight,
                overrideBlink = ToJsonOverrideMode(overrideBlink),
                blendShapeBindings = blendShapeBindings.Select(ToJsonBinding).ToArray(),
                isolateExpression
            });
    }

    /// <summary>
    /// Queues by the Preview target with no lease check in this method; the lease overload below
    /// requires a Preview lease.
    /// </summary>
    public void QueueClearExpressionPreview()
    {
        QueueCommand(CharacterRendererTarget.Preview, new { type = "clearExpressionPreview" });
    }

    public bool QueueClearExpressionPreview(RendererOwnerLease ownerLease)
    {
        if (ownerLease.Target != CharacterRendererTarget.Preview)
        {
            throw new ArgumentException(
                "Expression preview cleanup requires the Preview owner lease.",
                nameof(ownerLease));
        }

        return QueueCommandForOwner(
            CharacterRendererTarget.Preview,
            ownerLease,
            new { type = "clearExpressionPreview" });
    }

    /// <summary>
    /// Uses the active lease for the current target and does nothing when there is none.
    /// </summary>
    public void QueueSetExpressionOverrides(CharacterExpressionMap expressionMap)
    {
        if (TryGetActiveOwnerLeaseForCurrentTarget(out var ownerLease))
        {
            QueueSetExpressionOverrides(ownerLease, expressionMap);
        }
    }

    /// <summary>
    /// The expression map is flattened to an array of definitions by
    /// `ToExpressionOverrideDefinitions` when the command is built.
    /// </summary>
    public bool QueueSetExpressionOverrides(
        RendererOwnerLease ownerLease,
        CharacterExpressionMap expressionMap)
    {
        return QueueCommandForOwner(
            ownerLease.Target,
            ownerLease,
            new
            {
                type = "setExpressionOverrides",
                definitions = ToExpressionOverrideDefinitions(expressionMap).ToArray()
            });
    }

    /// <summary>
    /// Parameterless-target lip-sync overloads default to the Desktop target.
    /// </summary>
    public void QueueSetLipSyncTrack(string speechId, LipSyncTrack lipSyncTrack)
    {
        QueueSetLipSyncTrack(CharacterRendererTarget.Desktop, speechId, lipSyncTrack);
    }

    public void QueueSetLipSyncTrack(
        CharacterRendererTarget target,
        string speechId,
        LipSyncTrack lipSyncTrack)
    {
        if (TryGetCurrentOwnerLease(target, out var ownerLease))
        {
            QueueSetLipSyncTrack(ownerLease, speechId, lipSyncTrack);
        }
    }

    /// <summary>
    /// Copies the track's timing fields and its two Base64 payloads into `setLipSyncTrack` with no
    /// decoding or validation.
    /// </summary>
    public bool QueueSetLipSyncTrack(
        RendererOwnerLease ownerLease,
        string speechId,
        LipSyncTrack lipSyncTrack)
    {
        return QueueCommandForOwner(
            ownerLease.Target,
            ownerLease,
            new
            {
                type = "setLipSyncTrack",
                speechId,
                fps = lipSyncTrack.Fps,
                frameCount = lipSyncTrack.FrameCount,
                durationMs = lipSyncTrack.DurationMs,
                phonemeIndexBase64 = lipSyncTrack.PhonemeIndexBase64,
                rawVolumeBase64 = lipSyncTrack.RawVolumeBase64
            });
    }

    /// <summary>
    /// `startDelayMs` is passed through as given, with no clamping.
    /// </summary>
    public void QueueStartLipSync(string speechId, int startDelayMs)
    {
        QueueStartLipSync(CharacterRendererTarget.Desktop, speechId, startDelayMs);
    }

    public void QueueStartLipSync(
        CharacterRendererTarget target,
        string speechId,
        int startDelayMs)
    {
        if (TryGetCurrentOwnerLease(target, out var ownerLease))
        {
            QueueStartLipSync(ownerLease, speechId, startDelayMs);
        }
    }

    public bool QueueStartLipSync(
        RendererOwnerLease ownerLease,
        string speechId,
        int startDelayMs)
    {
        return QueueCommandForOwner(
            ownerLease.Target,
            ownerLease,
            new { type = "startLipSync", speechId, startDelayMs });
    }

    /// <summary>
    /// The speech id may be null and is sent as a null field.
    /// </summary>
    public void QueueStopLipSync(string? speechId)
    {
        QueueStopLipSync(CharacterRendererTarget.Desktop, speechId);
    }

    public void QueueStopLipSync(CharacterRendererTarget target, string? speechId)
    {
        if (TryGetCurrentOwnerLease(target, out var ownerLease))
        {
            QueueStopLipSync(ownerLease, speechId);
        }
    }

    public bool QueueStopLipSync(RendererOwnerLease ownerLease, string? speechId)
    {
        return QueueCommandForOwner(
            ownerLease.Target,
            ownerLease,
            new { type = "stopLipSync", speechId });
    }

    /// <summary>
    /// When an effect scope on this context captures the status effect, raising `StatusChanged` is
    /// left to that scope; otherwise the event is raised immediately on the calling thread.
    /// </summary>
    public void PublishStatus(string message)
    {
        if (!RendererModelContextEffectScope.TryCapture(
                new RendererStatusChangedEffect(this, message)))
        {
            PublishStatusNow(message);
        }
    }

    private void PublishStatusNow(string message)
    {
        StatusChanged?.Invoke(message);
    }

    /// <summary>
    /// Uses the same capture-or-raise pattern as status: a captured effect defers `CommandQueued`,
    /// and otherwise it is invoked at once with the target and JSON.
    /// </summary>
    private void PublishCommandQueued(CharacterRendererTarget target, string json)
    {
        if (!RendererModelContextEffectScope.TryCapture(
                new RendererCommandQueuedEffect(this, target, json)))
        {
            PublishCommandQueuedNow(target, json);
        }
    }

    private void PublishCommandQueuedNow(CharacterRendererTarget target, string json)
    {
        CommandQueued?.Invoke(target, json);
    }

    /// <summary>
    /// Frame-invalidation notifications are also offered to the effect scope first and raised
    /// directly only when no scope captures them.
    /// </summary>
    private void PublishPreviewFramePresentationInvalidated(
        PreviewFramePresentationInvalidatedEvent invalidated)
    {
        if (!RendererModelContextEffectScope.TryCapture(
                new RendererPreviewFramePresentationInvalidatedEffect(this, invalidated)))
        {
            PublishPreviewFramePresentationInvalidatedNow(invalidated);
        }
    }
}
