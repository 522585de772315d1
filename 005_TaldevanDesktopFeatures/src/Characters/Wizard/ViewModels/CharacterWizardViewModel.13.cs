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
    private sealed partial record CharacterWizardBirthGreetingAudioKey
    {
    }

    private sealed record CharacterWizardBirthGreetingVoice(
        Guid? VoicepacketId,
        MarketplaceCharacterVoiceReferenceDto? MarketplaceVoice)
    {
    }

    private sealed record CharacterWizardBirthGreetingAudio(
        byte[] NormalizedWav,
        LipSyncSharp.LipSyncTrack LipSyncTrack)
    {
    }

    private sealed record CharacterWizardBirthGreetingAudioCache(
        CharacterWizardBirthGreetingAudioKey Key,
        Task<CharacterWizardBirthGreetingAudio> AudioTask)
    {
    }

    private sealed record CharacterWizardBirthGreetingPlaybackRequest(
        CharacterWizardBirthGreetingAudioKey Key,
        Task<CharacterWizardBirthGreetingAudio> AudioTask,
        CancellationTokenSource PlaybackCancellation)
    {
    }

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

    private async Task LoadCharacterWizardVoicepacketsAsync()
    {
        // The selection is captured before any await. The sync can then restore the selection that
        // existed when loading began, even if the selection changes while the load is running.
        var selectedVoicepacketId = SelectedWizardVoicepacketId;

        // This failure path empties the picker but still passes the captured selection and the
        // draft's marketplace voice.
        void ApplyCharacterWizardVoicepacketLoadFailure()
        {
            CharacterWizardVoicepacketPicker.SyncVoicepackets(
                [],
                _voicepacketPickerService.CurrentUserId,
                selectedVoicepacketId,
                CharacterEditorDraft?.MarketplaceVoice);
            CharacterWizardVoicepacketErrorMessage = "ボイス一覧の取得に失敗しました。";
            IsCharacterWizardVoicepacketLoading = false;
            NotifyCharacterWizardVoicepacketPickerStateChanged();
        }

        // The loading state and the error message are set on the UI thread because they are bound
        // view state. They are set before any network work starts.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsCharacterWizardVoicepacketLoading = true;
            CharacterWizardVoicepacketErrorMessage = string.Empty;
        });

        try
        {
            var session = _session;
            // Without an API client or a session, the picker is emptied and the error is shown.
            // The marketplace list is not built, because each entry needs session.User.Id.
            if (_api is null || session is null)
            {
                await Dispatcher.UIThread.InvokeAsync(ApplyCharacterWizardVoicepacketLoadFailure);
                return;
            }

            var voicepackets = new List<DesktopVoicepacket>();
            // A failure of the remote list is swallowed on purpose, so the local and installed
            // voices still load. Only these four exception types are caught. Any other type
            // escapes the whole method.
            try
            {
                var remoteVoicepackets = await _voicepacketPickerService.ListVoicepacketsAsync();
                voicepackets.AddRange(remoteVoicepackets);
            }
            catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or JsonException or NotSupportedException)
            {
                // Remote Voicepacket failure doesn't block Marketplace calls
            }

            // Picker entries whose SourceKind is "SYVEMEX_API" are carried over from the picker's
            // current list, so a failed remote fetch still keeps them. This step runs before the
            // installed marketplace voices are appended.
            voicepackets.AddRange(CharacterWizardVoicepacketPicker.Voicepackets.Where(v => string.Equals(v.SourceKind, "SYVEMEX_API", StringComparison.Ordinal)));
            var installedReleases = _marketplaceInstall.ListInstalledReleases();
            // Only installed assets of kind "voicepacket" become entries. Each is attributed to
            // the signed-in user, uses the asset's ItemId as its id, and shows the release label
            // in its name. A missing TtsKind falls back to "syvemex" for both the engine and the
            // marketplace reference.
            voicepackets.AddRange(installedReleases.SelectMany(release => release.Assets
                .Where(asset => string.Equals(asset.Kind, "voicepacket", StringComparison.Ordinal))
                .Select(asset => new DesktopVoicepacket(
                    VoicepacketId: asset.ItemId,
                    SupportAccountId: session.User.Id,
                    Origin: "MARKET",
                    Name: $"{asset.DisplayName}（{release.VersionLabel}）",
                    Engine: asset.TtsKind ?? "syvemex",
                    ByteSize: asset.SizeBytes,
                    StoragePath: null,
                    UploadId: null,
                    SourceSampleRateHz: null,
                    TargetSampleRateHz: null,
                    SegmentSeconds: null,
                    SourceDurationSeconds: null,
                    HasF0: null,
                    HasPho: null,
                    ExtractionStatus: null,
                    CreatedAt: release.InstalledAt,
                    UpdatedAt: release.InstalledAt,
                    IsSelected: false,
                    MarketplaceVoice: new MarketplaceCharacterVoiceReferenceDto(
                        release.ProductId,
                        release.ReleaseId,
                        asset.ItemId,
                        asset.TtsKind ?? "syvemex")))));

            // The picker sync and the state reset run together on the UI thread, so the loading
            // flag clears only after the list is applied.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                CharacterWizardVoicepacketPicker.SyncVoicepackets(
                    voicepackets,
                    _voicepacketPickerService.CurrentUserId,
                    selectedVoicepacketId,
                    CharacterEditorDraft?.MarketplaceVoice);
                CharacterWizardVoicepacketErrorMessage = string.Empty;
                IsCharacterWizardVoicepacketLoading = false;
                NotifyCharacterWizardVoicepacketPickerStateChanged();
            });
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException or JsonException or NotSupportedException)
        {
            await Dispatcher.UIThread.InvokeAsync(ApplyCharacterWizardVoicepacketLoadFailure);
        }
    }

}
