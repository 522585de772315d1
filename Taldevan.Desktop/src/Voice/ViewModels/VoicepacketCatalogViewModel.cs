/*
 * Catalog view enums: which scope is shown, how the own view is filtered, the stages of creating a
 * voicepacket, the creation method, and which field a draft error targets.
 */
using Avalonia.Threading;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Shared.BackendDesktop;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.Shell.ViewModels;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public enum VoicepacketCatalogScope
{
    Mine,
    Default
}

public enum VoicepacketMineViewFilter
{
    Results,
    RecordingInProgress
}

public enum VoicepacketCreationStage
{
    Wizard,
    SequentialRecording,
    RecordingReview,
    ZipSettings,
    Creating
}

public enum VoicepacketCreationMethod
{
    None,
    Zip,
    Recording
}

public enum VoicepacketCreateDraftErrorTarget
{
    None,
    Name,
    General
}
