/*
 * Declares two private enums nested in the partial voice packet creation view model: one lists the
 * ways a voice recording can be exited, the other lists what may follow a voice source
 * acknowledgement.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Net.WebSockets;
using Avalonia;
using Avalonia.Threading;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Updates.Services;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoundFlow.Abstracts;
using SoundFlow.Abstracts.Devices;
using SoundFlow.Components;
using SoundFlow.Enums;
using SoundFlow.Providers;
using SoundFlow.Structs;

using SoundFlowAudioDevice = SoundFlow.Abstracts.Devices.AudioDevice;

using FluentIcons.Common;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed partial class VoicepacketCreationViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Being private and nested, this enum can be used only inside this partial class's own
    /// declarations.
    /// </summary>
    private enum VoiceRecordingExitIntent
    {
        CloseWizard,
        PreviousStep,
        StartNewRecording,
        NativeClose,
        Logout,
        AppExit,
    }

    /// <summary>
    /// None is the first member and so equals zero, the default value, so an unassigned field of
    /// this type reads as None.
    /// </summary>
    private enum VoiceSourceAcknowledgementContinuation
    {
        None,
        AdvanceFromMethodSelection,
    }
}
