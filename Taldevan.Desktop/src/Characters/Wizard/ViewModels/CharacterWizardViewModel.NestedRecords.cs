/*
 * Nested data records for the character wizard's birth greeting audio and for recovery answers,
 * with no behaviour of their own. A voice choice leads to synthesized audio, which is WAV bytes
 * paired with a lip-sync track. Both the cache entry and the playback request pair an audio key
 * with a task that yields that audio. The playback request also carries its own cancellation
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.Auth.Models;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Shared.BackendDesktop.Characters;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

public sealed partial class CharacterWizardViewModel
{

    /// <summary>
    /// Both members are nullable, and nothing here requires exactly one of them to be set.
    /// </summary>
    private sealed record CharacterWizardBirthGreetingVoice(
        Guid? VoicepacketId,
        MarketplaceCharacterVoiceReferenceDto? MarketplaceVoice)
    {
    }

    /// <summary>
    /// Record equality compares the byte array by reference, not by its contents.
    /// </summary>
    private sealed record CharacterWizardBirthGreetingAudio(
        byte[] NormalizedWav,
        LipSyncSharp.LipSyncTrack LipSyncTrack)
    {
    }

    /// <summary>
    /// Storing the task rather than its result lets an unfinished synthesis be cached and awaited
    /// more than once.
    /// </summary>
    private sealed record CharacterWizardBirthGreetingAudioCache(
        CharacterWizardBirthGreetingAudioKey Key,
        Task<CharacterWizardBirthGreetingAudio> AudioTask)
    {
    }

    /// <summary>
    /// The record holds the cancellation source but never disposes it.
    /// </summary>
    private sealed record CharacterWizardBirthGreetingPlaybackRequest(
        CharacterWizardBirthGreetingAudioKey Key,
        Task<CharacterWizardBirthGreetingAudio> AudioTask,
        CancellationTokenSource PlaybackCancellation)
    {
    }

    /// <summary>
    /// The flags are independent booleans with no checks between them, and the Options array is
    /// compared by reference.
    /// </summary>
    private sealed record WizardRecoveryAnswer(
        string Id,
        double SliderValue,
        bool HasSliderSelection,
        bool IsCompleted,
        bool IsSkipped,
        string OtherText,
        string FreeText,
        string[] Options)
    {
    }

}
