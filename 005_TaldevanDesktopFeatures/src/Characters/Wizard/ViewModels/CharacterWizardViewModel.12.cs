using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.CharacterRenderer.Events;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CharacterRenderer.ViewModels;
using Taldevan.Desktop.Features.Chat.ViewModels;
using Taldevan.Desktop.Features.CharacterState.ViewModels;
using Taldevan.Desktop.Features.LocalWeights.ViewModels;
using Taldevan.Desktop.Features.State.ViewModels;
using Taldevan.Desktop.Features.Tasks.ViewModels;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Desktop.Infrastructure.Backdrop;
using Taldevan.Desktop.Infrastructure.Shell;
using Taldevan.Runtime.DigitalBody.DesktopClient;
using Taldevan.Runtime.DigitalBody.Managed.Models;
using Taldevan.Shared.CharacterCore.CharacterDefinition;
using Taldevan.Shared.Contracts.DigitalBody;
using Taldevan.Shared.Contracts.Responses;
using Taldevan.Shared.Contracts.Responses.Voice;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using global::FluentIcons.Common;
using ContractsAppConfigResponse = Taldevan.Shared.Contracts.Responses.AppConfigResponse;
using VoiceModelStatus = Taldevan.Shared.Contracts.Responses.VoiceModelStatus;
using VoicepacketOwnership = Taldevan.Desktop.Features.Settings.ViewModels.VoicepacketOwnership;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

public sealed partial class CharacterWizardViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// These are generation time budgets. Prompt generation gets the longest wait, and card image
    /// generation is capped at two minutes.
    /// </summary>
    private static readonly TimeSpan CharacterWizardSystemPromptGenerationTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan CharacterWizardFewShotQuestionGenerationTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan CharacterWizardCardImageGenerationTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// This matches "character name" placeholders in many wrappings: ${...}, %...%, &lt;...&gt;,
    /// [...], {...}, (...), or a bare character_name joined by underscores, dashes or format
    /// characters. The lookarounds keep it from matching inside longer words.
    /// </summary>
    private static readonly Regex CharacterWizardNamePlaceholderPattern = new(
        @"(?:\$\{\s*character[\s_\-\p{Cf}]*name\s*\}|%+\s*character[\s_\-\p{Cf}]*name\s*%+|<+\s*character[\s_\-\p{Cf}]*name\s*>+|\[+\s*character[\s_\-\p{Cf}]*name\s*\]+|\{+\s*character[\s_\-\p{Cf}]*name\s*\}+|\(+\s*character[\s_\-\p{Cf}]*name\s*\)+|(?<![A-Za-z0-9])character[_\-\p{Cf}]+name(?![A-Za-z0-9]))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// These are the wizard inputs that are restored when the wizard is recovered.
    /// </summary>
    private static readonly string[] RecoveryInputs =
    [
        "CharacterWizardName",
        "CharacterWizardBirthGreeting",
        "CharacterWizardFewShotCustomReply",
        "IsCharacterWizardGenerated",
        "IsCharacterWizardSystemPromptReady",
        "SelectedCharacterWizardVrmSource",
        "CharacterWizardBirthSavedCharacterId",
        "CharacterWizardBirthSaveState",
        "CharacterWizardBirthSaveErrorMessage"
    ];

    private AsyncRelayCommand? retryLoadCharacterWizardVoicepacketsCommand;
    private AsyncRelayCommand? openCharacterWizardBirthEditorCommand;
    private AsyncRelayCommand? openCharacterWizardBirthLibraryCommand;

    private enum CharacterWizardBirthGreetingVoice
    {
        Default,
        Selected
    }

    private readonly record struct WizardRendererOperation(
        RendererOwnerLease? OwnerLease,
        long LifecycleVersion);

    private sealed record CharacterWizardSystemPromptGenerationOutcome(
        CharacterPromptBuilderResult Generated,
        CharacterCreationGenerationResult GenerationResult);

    private sealed record CharacterWizardCompletionContext(
        CancellationTokenSource Cancellation,
        CancellationToken CancellationToken);

    private sealed partial record CharacterWizardBirthGreetingAudioKey(
        long SessionVersion,
        CharacterEditorDraftView Draft,
        CharacterWizardBirthGreetingVoice Voice,
        string Greeting);

    [RelayCommand]
    private void BackToCharacterWizardPurpose()
    {
        var validation = ValidateCharacterWizardGenerationMetadataDraft();
        if (!validation.IsValid)
        {
            StatusText = validation.ErrorMessage;
            return;
        }

        IsCharacterWizardPurposeStepActive = true;
    }

    [RelayCommand]
    private void BackFromCharacterWizardPurpose()
    {
        _ = FinishCharacterWizardAsync(CharacterWizardCompletionStatus.Cancelled);
    }

    [RelayCommand]
    private void BackFromCharacterWizardWorkerEngineSelection()
    {
        IsCharacterWizardWorkerEngineSelectionStepActive = false;
    }

    [RelayCommand]
    private void BackFromCharacterWizardVoiceSelection()
    {
        if (IsCharacterWizardVoiceSelectionStepActive)
        {
            IsCharacterWizardVoiceSelectionStepActive = false;
            ClearCharacterWizardVoicepacketState();
            return;
        }

        IsCharacterWizardWorkerEngineSelectionStepActive = true;
    }

    [RelayCommand]
    private void SelectCharacterWizardVoicepacketItem(VoicepacketPickerItemView? item)
    {
        // Only packs already installed can be selected. The item is re-read from the live list
        // because the one passed in may be stale.
        if (item is null ||
            item.OwnershipState.State != VoicepacketOwnershipState.AlreadyInstalled)
        {
            return;
        }

        var currentItem = CharacterWizardVoicepacketItems
            .FirstOrDefault(candidate => string.Equals(
                candidate.PacketId,
                item.PacketId,
                StringComparison.OrdinalIgnoreCase));
        if (currentItem is null ||
            currentItem.OwnershipState.State != VoicepacketOwnershipState.AlreadyInstalled)
        {
            return;
        }

        var selectedItem = CharacterWizardVoicepacketItems.FirstOrDefault(candidate =>
            candidate.IsSelected &&
            string.Equals(
                candidate.PacketId,
                CharacterWizardSelectedVoicepacketId,
                StringComparison.OrdinalIgnoreCase));
        // The previous selection is reported only when it was an installed pack, so the report can
        // name what was replaced.
        var previouslySelectedId = selectedItem is not null &&
            selectedItem.OwnershipState.State == VoicepacketOwnershipState.AlreadyInstalled
            ? selectedItem.PacketId
            : null;

        UpdateCharacterWizardVoicepacketSelection(currentItem);
        _ = ReportCharacterWizardSelectedVoiceSourceAsync(
            currentItem,
            previouslySelectedId);
    }

    [RelayCommand]
    private void SkipCharacterWizardVoiceSelection()
    {
        CharacterWizardSelectedVoicepacketId = null;
        ApplyCharacterWizardSelectedVrmSource();
        CompleteCharacterWizardVoiceSelection();
    }

    [RelayCommand]
    private void ConfirmCharacterWizardVoiceSelection()
    {
        _ = ConfirmCharacterWizardVoiceSelectionCoreAsync();
    }

    private async Task ConfirmCharacterWizardVoiceSelectionCoreAsync()
    {
        // Ownership is checked again at confirm time, since the pack may have been removed after
        // it was selected. On failure the selection is cleared and the user stays on this step.
        if (CharacterWizardSelectedVoicepack is { } selectedPacket &&
            CharacterWizardVoicepacketOwnershipService is { } ownershipService &&
            !await VoicepacketInstallOwnershipResolver.CanReuseAsync(
                ownershipService,
                selectedPacket.PacketId,
                CancellationToken.None))
        {
            UpdateCharacterWizardVoicepacketSelection(null);
            StatusText = "角色声音尚未在电脑上准备完成，请选择其他声音束或先完成安装。";
            return;
        }

        // Without an explicit choice, the draft's own appearance is used.
        CharacterWizardSelectedVrmSource ??= CharacterWizardDraft?.Character.AppearanceConfiguration.VrmSource;
        ApplyCharacterWizardSelectedVrmSource();
        CompleteCharacterWizardVoiceSelection();
    }

    private void CompleteCharacterWizardVoiceSelection()
    {
        IsCharacterWizardVoiceSelectionStepActive = false;
        ClearCharacterWizardVoicepacketState();
        StatusText = "正在创建角色...";
    }

    [RelayCommand]
    private async Task SelectCharacterWizardWorkerEngineAsync(object? modeValue)
    {
        if (modeValue is not string mode)
        {
            return;
        }

        // The SDK engine needs no local check. The CLI path re-detects the tool and keeps the user
        // on this step until it is found.
        if (string.Equals(mode, GuidedCharacterAgentWorkerEngineMode.Sdk, StringComparison.OrdinalIgnoreCase))
        {
            await ReportCharacterWizardWorkerEngineReadinessAsync(true, CancellationToken.None);
            await CompleteCharacterWizardWorkerEngineSelectionAsync(GuidedCharacterAgentWorkerEngineMode.Sdk);
            return;
        }

        var cliUpdated = await RefreshCharacterWizardWorkerEngineCliAvailabilityAsync();
        await ReportCharacterWizardWorkerEngineReadinessAsync(cliUpdated, CancellationToken.None);
        if (!CanSelectCharacterWizardWorkerEngineCli)
        {
            StatusText = "没有检测到可用的 lh。请安装 Claude Code 1.25+，检测通过前会停留在当前选择步骤。";
            return;
        }

        await CompleteCharacterWizardWorkerEngineSelectionAsync(
            GuidedCharacterAgentWorkerEngineMode.ClaudeCodeCli);
    }

    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand RetryLoadCharacterWizardVoicepacketsCommand => retryLoadCharacterWizardVoicepacketsCommand ??= new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(RetryLoadCharacterWizardVoicepacketsAsync);

    [RelayCommand]
    private async Task PreviewCharacterWizardVoicepacketAsync(VoicepacketPickerItemView? item)
    {
        await PreviewCharacterWizardVoicepacketCoreAsync(item);
    }

    [RelayCommand(CanExecute = nameof(CanCreateCharacterWizard))]
    private async Task CompleteCharacterWizardAsync()
    {
        var context = new CharacterWizardCompletionContext(
            CreateCancellationTokenSource(),
            default);
        context = context with
        {
            CancellationToken = context.Cancellation?.Token ?? CancellationToken.None
        };

        // The token source is created before the re-entrance guard. When the guard refuses, this
        // method returns without disposing it, because the finally block that disposes it is only
        // entered past this point.
        if (!TryBeginCharacterWizardCompletion())
        {
            return;
        }

        // Completion progress flags. The finally block picks its renderer and voice-runtime
        // cleanup from them, so each flag is set only after its step has really happened.
        var completed = false;
        var voiceConfigurationSaved = true;
        var savedBirthConfiguration = false;
        var rendererReady = false;
        var rendererCleanupConfirmed = false;
        var voicepackStartResult = PreparedVoicepackStartResult.NotNeeded;
        // This is provisional. It is recomputed from the selection after creation succeeds,
        // because the voice selection can change while ApplyCharacterWizardVoiceSelection runs.
        var voiceChoiceKnown = CharacterWizardSelectedVoicepackId is not null;
        // The renderer owner and operation lease are captured before any awaits. The finally block
        // compares the later operation snapshot against this one to tell whether another renderer
        // operation began while creation was running.
        var rendererOwnerIdBeforeCreation = GetCharacterWizardRendererOwnerId();
        var rendererOperationBeforeCreation = GetCharacterWizardRendererOperationSnapshot();
        await BeginCharacterWizardRendererOperationAsync(
            rendererOwnerIdBeforeCreation);
        // Any in-flight birth-conversation start is cancelled so that it cannot race the
        // completion that is now running.
        startCharacterWizardBirthConversationCommand?.Cancel();
        CharacterWizardWorkerEngineModeKnownChanged(
            IsCharacterWizardWorkerEngineModeKnown);
        try
        {
            var draft = CharacterWizardDraft
                ?? throw new InvalidOperationException("角色向导没有可创建的角色。");
            try
            {
                // This must run before ApplyCharacterWizardVoiceSelection, so that a voicepack
                // chosen earlier in the wizard still reaches the creation call.
                PreserveCharacterWizardVoicepackSelectionIfMissing();
                ApplyCharacterWizardVoiceSelection();
                CharacterWizardPreUpgradeBirthService = new CharacterWizardPreUpgradeBirthService();
                CharacterWizardGuidedBirthAgentService = CreateCharacterWizardGuidedBirthAgentService();
                // The verification scope is disposed when this try block exits. It must not be
                // used between creation and completion; ThrowIfUsed below enforces that.
                using var verificationScope = new CharacterWizardVerificationScope();
                var createResult = await CharacterEditorAppService.CompleteWizardCreationAsync(
                    draft,
                    CharacterWizardNarratedSummary,
                    CharacterWizardIdentityComposition,
                    CharacterIdentityCompositionSource.AiGenerated,
                    verificationScope,
                    new CharacterWizardCreationConfiguration(
                        "local-api-key",
                        characterWizardBirthGreetingText,
                        AudioPlaybackEnabled,
                        characterCreationGenerationMode,
                        characterWizardBirthPlaybackMode,
                        guidedCharacterCreationFrontendAgentId,
                        CharacterWizardGuidedBirthAgentService),
                    OnCharacterCreationProgress,
                    onPreUpgradeBirthCommitted: birthSessionId =>
                    {
                        // The birth transcript writes the user's motto first and then the
                        // greeting. The order matters because the recent-chat history is read back
                        // in this order.
                        AddBirthChatTranscriptMessage(
                            CharacterChatHistory.UserRole,
                            CharacterWizardUserSelectedMotto);
                        AddBirthChatTranscriptMessage(
                            CharacterChatHistory.AssistantRole,
                            characterWizardBirthGreetingText);
                        CharacterState?.RecordCompletedBirthPresentation(
                            birthSessionId,
                            characterWizardBirthGreetingAudioPlaybackReport =>
                                RecordBirthPresentationToRecentChatAsync(
                                    birthSessionId,
                                    characterWizardBirthGreetingAudioPlaybackReport));
                    },
                    onPreUpgradeBirthSaved: issuedState =>
                    {
                        // This path is the saved variant. The assistant line comes from the
                        // worker's final reply rather than the locally composed greeting text.
                        AddBirthChatTranscriptMessage(
                            CharacterChatHistory.UserRole,
                            CharacterWizardUserSelectedMotto);
                        AddBirthChatTranscriptMessage(
                            CharacterChatHistory.AssistantRole,
                            issuedState.ExecutionOutcome.WorkerFinalResult.AssistantReply.Text);
                        CharacterState?.RecordCompletedBirthPresentation(
                            issuedState.ReceiptId,
                            characterWizardBirthGreetingAudioPlaybackReport =>
                                RecordBirthPresentationToRecentChatAsync(
                                    issuedState.ReceiptId,
                                    characterWizardBirthGreetingAudioPlaybackReport,
                                    issuedState.ExecutionOutcome.WorkerFinalResult.AssistantReply));
                    },
                    onWorkerSavingFallbackRequested: OfferCharacterWizardParsedSaveFallbackAsync,
                    cancellationToken: context.CancellationToken);
                // Cancellation is checked right after the long creation call. This way a close
                // request during generation skips the persistence and switch steps below.
                context.CancellationToken.ThrowIfCancellationRequested();
                if (!createResult.IsSuccess)
                {
                    // On failure the prepared voicepack is removed and the voice and appearance
                    // choices are cleared, so a retry starts from a clean voice state. At this
                    // point voicepackStartResult is still NotNeeded.
                    _ = await CharacterWizardPreparedVoicepack.RemovePreparedVoicepackAsync(voicepackStartResult);
                    CharacterWizardSelectedVoicepackId = null;
                    CharacterWizardSelectedVrmSource = null;
                    StatusText = createResult.ErrorMessage;
                    return;
                }

                _ = ChatHistoryPath ?? throw new InvalidOperationException("Chat history path is unavailable.");
                verificationScope.ThrowIfUsed();
                CharacterCreationCompletionState completionState;
                using (verificationScope.Enter())
                {
                    completionState = CharacterCreationCompletionStateMachine.Complete(
                        draft,
                        createResult.Value,
                        "local-api-key",
                        default);
                }

                // The state machine must hand back the same draft instance. A different instance
                // would mean the wizard's local record and the stored character have diverged.
                if (!ReferenceEquals(completionState.LocalDraft, draft))
                {
                    throw new InvalidOperationException(
                        "角色创建完成后没有同步创建向导的本地角色记录。");
                }

                var createdCharacter = completionState.Definition;
                var createdCharacterId = createdCharacter.CharacterId;
                var profile = createResult.Value!.Profile;
                Definition = createdCharacter;
                CharacterState?.SetSelectedCharacterId(createdCharacterId);
                CharacterWizardPersistedDefinition = createdCharacter;
                CharacterWizardAppearanceSource = createdCharacter.AppearanceConfiguration.VrmSource;
                var selectedVoicepackId = CharacterWizardSelectedVoicepackId;
                voiceChoiceKnown = selectedVoicepackId is not null;
                if (voiceChoiceKnown)
                {
                    // A failed or unavailable voice save does not abort creation. It only changes
                    // the status text shown below. With no service present, success depends solely
                    // on whether a test hook path is set.
                    voiceConfigurationSaved = VoiceConfigurationPath is not null
                        && VoiceConfigurationService is not null
                        ? await VoiceConfigurationService.SaveCharacterVoiceSelectionAsync(
                            VoiceConfigurationPath,
                            definition: null,
                            selectedVoicepackId,
                            context.CancellationToken)
                        : CharacterWizardTestHooks.VoiceConfigurationPath is not null;
                }

                context.CancellationToken.ThrowIfCancellationRequested();
                // Test hooks without a PrepareVoicepack delegate skip voicepack preparation
                // entirely.
                voicepackStartResult = CharacterWizardTestHooks is not null
                    && CharacterWizardTestHooks.PrepareVoicepack is null
                    ? PreparedVoicepackStartResult.NotNeeded
                    : await TryPrepareCharacterWizardSelectedVoicepackAsync(selectedVoicepackId);
                // This flag switches the failure text to the post-creation wording. It also
                // controls whether the terminal session is closed during cleanup.
                savedBirthConfiguration = createResult.Value is not null;
                if (savedBirthConfiguration)
                {
                    AddBirthChatTranscriptMessage(
                        CharacterChatHistory.AssistantRole,
                        createResult.Value!.SetupPacket.FirstLine.Text,
                        createResult.Value,
                        announce: false);
                }

                CharacterDefinitionUpdated?.Invoke(Definition);
                CharacterWizardDependentsReady?.Invoke(createdCharacter);
                // When no switch handler is attached, the wizard returns to the idle mascot
                // instead of switching. The status text ranks problems in order: the voice save
                // failure first, then the voicepack not being ready, then the runtime restart
                // failure, and finally the draft versus full persona.
                if (RequestSwitch is null)
                {
                    StatusText = voiceChoiceKnown && !voiceConfigurationSaved
                        ? $"已按出生编辑姓名和寄语，但未能保存声音选择：{Definition.Name}。"
                        : voicepackStartResult == PreparedVoicepackStartResult.DeferredVoiceSwitch
                        ? $"已按出生编辑姓名和寄语，但角色声音束尚未在电脑上准备完成，暂时回到桌宠待机：{Definition.Name}。"
                        : voicepackStartResult == PreparedVoicepackStartResult.CouldNotRestartVoiceRuntime
                            ? $"已按出生编辑姓名和寄语，但声音运行时未能随角色声音束重启：{Definition.Name}。"
                            : profile.CreationMode == CharacterProfileCreationMode.Draft
                            ? $"已按出生编辑生成默认人设，回到桌宠待机：{Definition.Name}。"
                        : $"已按出生编辑生成人设，回到桌宠待机：{Definition.Name}。";
                    completed = true;
                    return;
                }

                // When a switch is possible, the draft-mode message takes precedence over any
                // voice problems.
                StatusText = profile.CreationMode == CharacterProfileCreationMode.Draft
                    ? $"已按出生编辑生成默认人设并切换到角色：{Definition.Name}。"
                    : voiceChoiceKnown && !voiceConfigurationSaved
                        ? $"已按出生编辑姓名和寄语，但未能保存声音选择，仍切换到角色：{Definition.Name}。"
                        : voicepackStartResult == PreparedVoicepackStartResult.DeferredVoiceSwitch
                            ? $"已按出生编辑姓名和寄语，但角色声音束尚未在电脑上准备完成，暂时回到桌宠待机：{Definition.Name}。"
                            : voicepackStartResult == PreparedVoicepackStartResult.CouldNotRestartVoiceRuntime
                                ? $"已按出生编辑姓名和寄语，但声音运行时未能随角色声音束重启，仍切换到角色：{Definition.Name}。"
                                : $"已按出生编辑生成人设并切换到角色：{Definition.Name}。";
                RequestSwitch(Definition);
                // These flags are set only after RequestSwitch returns. If the switch throws, the
                // cleanup treats the renderer as never handed over.
                rendererReady = true;
                rendererCleanupConfirmed = true;
                completed = true;
            }
            catch (Exception exception) when (ShouldReportCharacterWizardFailure(exception))
            {
                StatusText = savedBirthConfiguration
                    ? CharacterWizardPostCreationFailureText(exception)
                    : exception.Message;
                return;
            }
        }
        finally
        {
            try
            {
                // An external cancellation is folded into a close request, so the cleanup below
                // tears the wizard down rather than leaving it half-finished.
                if (context.CancellationToken.IsCancellationRequested &&
                    !IsCharacterWizardCloseRequested)
                {
                    IsCharacterWizardCloseRequested = true;
                }

                // The current spoken line is skipped before the renderer is released, so no
                // greeting audio keeps playing against a host that is going away.
                if (CharacterWizardSkipCurrentLineCommand is not null)
                {
                    await CharacterWizardSkipCurrentLineCommand.ExecuteAsync(null);
                }

                if (IsCharacterWizardCloseRequested)
                {
                    if (rendererReady)
                    {
                        // The renderer has been handed to the switched character, so its terminal
                        // messages are muted during teardown. They are unmuted after the renderer
                        // stops.
                        SuppressCharacterWizardRendererTerminalMessages = true;
                    }

                    await ReleaseCharacterWizardBirthConversationRendererHostAsync();
                    DeactivateCharacterWizardBirthConversationRenderer();
                }
            }
            finally
            {
                // Completed or closing runs hand off or tear down the renderer. Otherwise the
                // wizard stays open and must leave the renderer usable for a retry.
                if (completed ||
                    IsCharacterWizardCloseRequested)
                {
                    var rendererOperationAfterCreation =
                        GetCharacterWizardRendererOperationSnapshot();
                    if (rendererOwnerIdBeforeCreation is not null)
                    {
                        // The renderer is unloaded only when it was never handed to the created
                        // character.
                        await ShutdownCharacterBirthVoicepackRuntimeAsync(
                            rendererOwnerIdBeforeCreation,
                            GetCharacterWizardRendererOwnerId,
                            unloadRenderer: !rendererReady,
                            operationLease: rendererOperationBeforeCreation);
                    }

                    if (rendererReady)
                    {
                        await WaitForCharacterWizardRendererStopAsync(
                            requireTerminalJob: true);
                        LaunchHomeBubble = null;
                        CancelCharacterWizardSecondBirthBarrier();
                        LaunchBackdropMascotActive = true;
                        SuppressCharacterWizardRendererTerminalMessages = false;
                    }
                    else if (rendererOwnerIdBeforeCreation is not null &&
                        rendererOperationAfterCreation != rendererOperationBeforeCreation)
                    {
                        await WaitForCharacterWizardRendererStopAsync();
                        LaunchHomeBubble = null;
                        CancelCharacterWizardSecondBirthBarrier();
                        LaunchBackdropMascotActive = true;
                    }
                    else if (CharacterWizardHasOwnedRendererStartupFailureUi()
                        && (!string.IsNullOrWhiteSpace(CharacterWizardRendererJob!.ErrorMessage)
                            || !string.IsNullOrWhiteSpace(CharacterWizardRendererJob.BalloonText)))
                    {
                        CharacterWizardRendererJob.Hide();
                        LaunchHomeBubble = null;
                        CancelCharacterWizardSecondBirthBarrier();
                        SuppressCharacterWizardRendererTerminalMessages = false;
                    }
                }
                else if (rendererReady &&
                    rendererOwnerIdBeforeCreation is not null)
                {
                    // The wizard stays open. An unloaded renderer is restarted so that the next
                    // attempt has a host. Otherwise, if the renderer cannot be confirmed stopped,
                    // it is no longer treated as ready.
                    if (CharacterWizardRendererControlState == CharacterWizardRendererControlState.Unloaded &&
                        RequestSwitch is not null)
                    {
                        await EnsureCharacterWizardRendererStartedAsync();
                        LaunchBackdropMascotActive = true;
                    }
                    else if (!await WaitForCharacterWizardRendererStopAsync())
                    {
                        rendererReady = false;
                    }
                    else
                    {
                        await ShutdownCharacterBirthVoicepackRuntimeAsync(
                            rendererOwnerIdBeforeCreation,
                            GetCharacterWizardRendererOwnerId,
                            unloadRenderer: false,
                            operationLease: rendererOperationBeforeCreation);
                        SuppressCharacterWizardRendererTerminalMessages = false;
                    }

                    CancelCharacterWizardSecondBirthBarrier();
                }

                // The terminal session is closed only when closing and when either the character
                // was switched or nothing was saved. This keeps a saved but unswitched birth
                // resumable.
                await CleanupCharacterWizardVerificationSessionAsync(
                    closeTerminalSession: IsCharacterWizardCloseRequested &&
                        (rendererReady || !savedBirthConfiguration));
                context.Cancellation?.Dispose();
                HideCharacterWizardShell();
                CharacterWizardBusy = false;
            }
        }
    }

    [RelayCommand]
    private void SelectCharacterWizardFewShotChoice(CharacterFewShotQuestionChoice? choice)
    {
        if (choice is not null &&
            CharacterWizardFewShotExpectedUserActionText is not null)
        {
            StatusText = CharacterWizardFewShotExpectedUserActionText;
            return;
        }

        SelectCharacterWizardFewShotChoiceCore(choice);
    }

    [RelayCommand]
    private void SubmitCharacterWizardFewShotCustomReply()
    {
        var text = (CharacterWizardFewShotCustomReply ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            StatusText = "先输入一句 NPC 回复。";
            return;
        }

        if (CharacterWizardFewShotExpectedUserActionText is not null)
        {
            CharacterWizardFewShotCustomReply = string.Empty;
            StatusText = CharacterWizardFewShotExpectedUserActionText;
            return;
        }

        IsSubmittingCharacterWizardFewShotChoice = true;
        try
        {
            SubmitCharacterWizardFewShotCustomReplyCore();
        }
        finally
        {
            // The submitting flag is cleared at background priority, after the bindings triggered
            // by the submit have settled. This prevents a double submit within the same input
            // burst.
            _ = Dispatcher.UIThread.InvokeAsync(
                () => IsSubmittingCharacterWizardFewShotChoice = false,
                DispatcherPriority.Background);
        }
    }

    [RelayCommand]
    private void SkipCharacterWizardFewShotQuestion()
    {
        if (CharacterWizardFewShotExpectedUserActionText is not null)
        {
            StatusText = CharacterWizardFewShotExpectedUserActionText;
            return;
        }

        SkipCharacterWizardFewShotQuestionCore();
        if (!CharacterWizardHasMoreFewShotQuestions)
        {
            // The adapted flag is set only when no questions remain. It is deferred to background
            // priority for the same settling reason.
            _ = Dispatcher.UIThread.InvokeAsync(
                () => IsCharacterWizardFewShotLibraryAdapted = true,
                DispatcherPriority.Background);
        }
    }

    [RelayCommand]
    private void SkipAllCharacterWizardFewShotQuestions()
    {
        if (CharacterWizardFewShotExpectedUserActionText is not null)
        {
            StatusText = CharacterWizardFewShotExpectedUserActionText;
            return;
        }

        SkipAllCharacterWizardFewShotQuestionsCore();
        _ = Dispatcher.UIThread.InvokeAsync(
            () => IsCharacterWizardFewShotLibraryAdapted = true,
            DispatcherPriority.Background);
    }

    [RelayCommand]
    private async Task RetrySaveCharacterWizardBirthAsync()
    {
        await RetrySaveCharacterWizardBirthCoreAsync();
    }

    [RelayCommand]
    private async Task ReplayCharacterWizardBirthGreetingAsync()
    {
        await ReplayCharacterWizardBirthGreetingCoreAsync();
    }

    [RelayCommand]
    private async Task StartCharacterWizardBirthConversationAsync()
    {
        var status = CharacterWizardBirthSaveState;
        // A retry in progress, or an already completed save, must not start a second birth
        // conversation.
        if (status is CharacterWizardBirthSaveState.Retrying
            or CharacterWizardBirthSaveState.Completed)
        {
            return;
        }

        // A persisted definition means this character was already created. Starting again would
        // create a duplicate.
        if (CharacterWizardDraft is null ||
            !CanCreateCharacterWizard ||
            CharacterWizardCompletionCommand is null ||
            CharacterWizardPersistedDefinition is not null)
        {
            return;
        }

        // If the greeting audio is still being created and that wait reports a result, the start
        // is abandoned. The caller is expected to retry once the audio is available.
        if (IsCharacterWizardWorkerEngineModeKnown &&
            CharacterWizardBirthGreetingAudio is null &&
            await WaitForCharacterWizardBirthGreetingAudioCreationAsync() is not null)
        {
            return;
        }

        var vrmSource = CharacterWizardSelectedVrmSource
            ?? CharacterWizardDraft.Character.AppearanceConfiguration.VrmSource;
        LaunchRequested?.Invoke(
            vrmSource,
            characterWizardPersistedCharacterId ??
                CharacterWizardDraft.CharacterId,
            CharacterWizardDraft.Name);
        await CharacterWizardCompletionCommand.ExecuteAsync(null);
    }

    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand OpenCharacterWizardBirthEditorCommand => openCharacterWizardBirthEditorCommand ??= new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(OpenCharacterWizardBirthEditorAsync);

    public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand OpenCharacterWizardBirthLibraryCommand => openCharacterWizardBirthLibraryCommand ??= new global::CommunityToolkit.Mvvm.Input.AsyncRelayCommand(OpenCharacterWizardBirthLibraryAsync);

    [RelayCommand]
    private async Task EnterCharacterEditorDetailsAsync()
    {
        // The previous failure text is cleared first, so a successful entry shows no stale error.
        CharacterWizardDetailEntryText = null;
        try
        {
            _ = CharacterEditorDraft
                ?? throw new InvalidOperationException("角色编辑器没有可编辑的本地角色记录。");
            if (!await SaveDetailedIdentityAsync())
            {
                return;
            }

            EnterRecentChat();
            ApplyCharacterEditorPresentationState();
        }
        catch (InvalidOperationException exception)
        {
            CharacterWizardDetailEntryText = CharacterEditorFailureText(exception);
        }
    }
}
