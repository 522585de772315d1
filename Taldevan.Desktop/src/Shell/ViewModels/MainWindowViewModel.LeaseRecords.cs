/*
 * Declares private, immutable records nested in the main window view model that bundle version,
 * epoch and revision counters with related state for display attempts, launches, closures,
 * lifecycle activations and physical drags. All are readonly record structs except the drag
 * presentation, which is a sealed record class. Each compares by value over all its members. The
 * explicit init properties take their values from the positional parameters, so positional
 * construction and with-expressions work as usual.
 */
using System;
using System.Buffers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Threading;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Voice.Services;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using Avalonia.Controls;
using Avalonia.Input;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Shell.WindowOrchestration;
using Taldevan.Desktop.Features.Shell.WindowOrchestration.Docking;

namespace Taldevan.Desktop.Features.Shell.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IShellNavigator, IUserNotificationService, IVoicepacketAuthService, ICharacterPreviewHost, ICharacterStageService, ICharacterAuthoringCoordinator, IAuthoringInterruptionGuard, IAsyncDisposable
{
    /// <summary>
    /// An attempt carries both its own version and a closure version, so two attempts with the same
    /// Version but different ClosureVersion values are not equal.
    /// </summary>
    private readonly record struct DesktopDisplayAttempt(long Version, long ClosureVersion)
    {
        public long Version { get; init; } = Version;

        public long ClosureVersion { get; init; } = ClosureVersion;
    }

    /// <summary>
    /// A lease equals another only when the attempt, closure and launch versions all match; for
    /// example, (3, 1, 7) and (3, 1, 8) differ.
    /// </summary>
    private readonly record struct DesktopDisplayLaunchLease(
        long AttemptVersion,
        long ClosureVersion,
        long LaunchVersion)
    {
        public long AttemptVersion { get; init; } = AttemptVersion;

        public long ClosureVersion { get; init; } = ClosureVersion;

        public long LaunchVersion { get; init; } = LaunchVersion;
    }

    /// <summary>
    /// Pairs a closure version with the launch version it records.
    /// </summary>
    private readonly record struct DesktopDisplayClosure(long Version, long LaunchVersion)
    {
        public long Version { get; init; } = Version;

        public long LaunchVersion { get; init; } = LaunchVersion;
    }

    /// <summary>
    /// Equality also covers the recovery flag and SourceActivationAtStart, so how that member
    /// compares depends on its own type.
    /// </summary>
    private readonly record struct DesktopDisplayLifecycleActivation(
        long Version,
        DesktopDisplayLaunchLease Launch,
        bool RequiresCurrentSourceRecovery,
        Taldevan.Desktop.Features.Motion.Services.RendererMotionSourceActivation
            SourceActivationAtStart)
    {
        public long Version { get; init; } = Version;

        public DesktopDisplayLaunchLease Launch { get; init; } = Launch;

        public bool RequiresCurrentSourceRecovery { get; init; } = RequiresCurrentSourceRecovery;

        public Taldevan.Desktop.Features.Motion.Services.RendererMotionSourceActivation
            SourceActivationAtStart { get; init; } = SourceActivationAtStart;
    }

    /// <summary>
    /// The revision defaults to null when only an epoch is given; for example, new
    /// PhysicalDragBeginReservation(5) has Epoch 5 and no revision.
    /// </summary>
    private readonly record struct PhysicalDragBeginReservation(
        long Epoch,
        long? RendererDomInputRevision = null)
    {
        public long Epoch { get; init; } = Epoch;

        public long? RendererDomInputRevision { get; init; } = RendererDomInputRevision;
    }

    private readonly record struct RendererDomDragInputReservation(
        long Revision,
        PhysicalDragBeginReservation? BeginReservation)
    {
        public long Revision { get; init; } = Revision;

        /// <summary>
        /// Nullable, so a DOM input reservation can exist without a begin reservation; HasValue
        /// tells the two cases apart.
        /// </summary>
        public PhysicalDragBeginReservation? BeginReservation { get; init; } = BeginReservation;
    }

    /// <summary>
    /// Unlike the surrounding structs this is a reference type, so copying a change copies only the
    /// reference to its presentation, while equality still compares Session and RendererDom.
    /// </summary>
    private sealed record PhysicalDragPresentation(
        PhysicalDragSession Session,
        RendererDomDragBinding RendererDom)
    {
        public PhysicalDragSession Session { get; init; } = Session;

        public RendererDomDragBinding RendererDom { get; init; } = RendererDom;
    }

    private readonly partial record struct PhysicalDragPresentationChange(
        long Epoch,
        bool WasActive,
        PhysicalDragPresentation Presentation,
        long? ExpectedRendererDomInputRevision = null)
    {
        public long Epoch { get; init; } = Epoch;

        public bool WasActive { get; init; } = WasActive;

        public PhysicalDragPresentation Presentation { get; init; } = Presentation;

        /// <summary>
        /// Null unless supplied at construction.
        /// </summary>
        public long? ExpectedRendererDomInputRevision { get; init; } = ExpectedRendererDomInputRevision;
    }
}
