/*
 * Defines the private nested types that CharacterEditorDetailsViewModel uses for preview
 * presentation and grounding calibration. Two small records pair a renderer owner lease, lifecycle
 * version and presentation id, and attach that reservation to a model-context publish request.
 * GroundingCalibrationOperation holds the mutable state of one calibration session, plus a
 * cancellation source linked to the shutdown token. GroundingRecovery carries a state, a path and
 * an offset as both a number and text.
 */
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls.Notifications;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Async;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Characters.ExpressionEditor.ViewModels;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Motion;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Vrm.Models;
using Taldevan.Desktop.Features.Vrm.ViewModels;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Shared.BackendDesktop.Characters;
using Taldevan.Shared.BackendDesktop.Memory;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// As a readonly record struct it has value equality, so two reservations are equal only when
    /// lease, lifecycle version and presentation id all match.
    /// </summary>
    private readonly record struct PreviewPresentationReservation(
        RendererOwnerLease OwnerLease,
        long LifecycleVersion,
        string PresentationId);

    /// <summary>
    /// Keeps a publish request together with the presentation reservation it was made under.
    /// </summary>
    private readonly record struct PendingPreviewModelContextPublication(
        PreviewPresentationReservation Presentation,
        RendererModelContextPublishRequest Request);

    /// <summary>
    /// Only the session id, preview operation, target, posture, original offset and token are fixed
    /// at construction; the settable members are filled in as calibration steps progress.
    /// </summary>
    private sealed class GroundingCalibrationOperation
    {
        private CancellationTokenSource? _cancellationSource;

        public GroundingCalibrationOperation(
            long sessionId,
            PreviewOperationToken previewOperation,
            CharacterMotionSlotView target,
            MotionAssignmentSpec assignment,
            MotionPosture posture,
            double? originalConfiguredOffsetMeters,
            CancellationToken shutdownToken)
        {
            SessionId = sessionId;
            PreviewOperation = previewOperation;
            Target = target;
            Assignment = assignment;
            Posture = posture;
            OriginalConfiguredOffsetMeters = originalConfiguredOffsetMeters;
            // Cancelling the shutdown token also cancels this operation, while
            // CancelPendingOperations can cancel this operation alone without touching shutdown.
            _cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken);
            // Read once here, so the property keeps returning the same token after
            // CancelPendingOperations has cleared and disposed the source.
            CancellationToken = _cancellationSource.Token;
        }

        public long SessionId { get; }
        public PreviewOperationToken PreviewOperation { get; }
        public CharacterMotionSlotView Target { get; }
        public MotionAssignmentSpec Assignment { get; set; }
        public bool AssignmentPrepared { get; set; }
        public MotionPosture Posture { get; }
        public double? OriginalConfiguredOffsetMeters { get; }
        public CancellationToken CancellationToken { get; }
        public bool RendererCalibrationBegun { get; set; }
        public PreviewCalibrationOverrideToken? BodyOverrideToken { get; set; }
        public bool PlaybackQueueStarted { get; set; }
        public RendererPreviewCalibrationIssuanceToken? IssuanceToken { get; set; }
        public string? PlaybackId { get; set; }
        public ModelIntentIdentity ExpectedModelIntentIdentity { get; set; }

        public void CancelPendingOperations()
        {
            // Swapping the field to null first means repeated or concurrent calls cancel and
            // dispose the source at most once; later callers see null and return.
            var cancellationSource = Interlocked.Exchange(ref _cancellationSource, null);
            if (cancellationSource is null)
            {
                return;
            }

            try
            {
                // Cancel runs registered callbacks synchronously and throws AggregateException if
                // any of them fault, which is why the catch and the finally disposal follow.
                cancellationSource.Cancel();
            }
            catch (AggregateException)
            {
                // Shutdown cancellation must not leave a permanent local operation latch if a callback faults.
            }
            finally
            {
                cancellationSource.Dispose();
            }
        }
    }

    private sealed record GroundingRecovery(
        string State,
        string Path,
        double OffsetMeters,
        string OffsetText);
}
