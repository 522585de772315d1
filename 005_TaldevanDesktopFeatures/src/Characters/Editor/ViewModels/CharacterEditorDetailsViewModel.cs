using System.ComponentModel;
using Avalonia;
using Avalonia.Threading;
using Taldevan.Desktop.Async;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.ExpressionEditor.ViewModels;
using Taldevan.Desktop.Features.CharacterPreview.Models;
using Taldevan.Desktop.Features.CharacterPreview.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using Taldevan.Desktop.Features.Motion.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Marketplace.Services;
using Taldevan.Desktop.Features.Shell.Ports;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Taldevan.Desktop.Features.Vrm.Services;
using Taldevan.Desktop.Features.Vrm.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
{
    private const int DisplaySettingsDebounceMilliseconds = 75;
    private const string AgenticMemorySystemType = "agentic";
    private const int AgenticMemoryDefaultPriority = 1;
    private const double HiddenPreviewRendererOpacity = 0.001;
    private const string PreviewUserSpeaker = "ユーザー";
    private const string SystemPromptPreviewAssistantSpeaker = "LLM";
    private const string ResponseTestAssistantFallbackSpeaker = "キャラクター";
    private const string PreviewModelContextPublicationRetryStatus =
        "VRMの読み込みを開始できませんでした。再試行してください。";

    private readonly CharacterAuthoringSession _session;
    private readonly CharacterRendererSession? _renderer;
    private readonly CharacterEditorDraftSaveService _draftSaveService;
    private readonly ICharacterPreviewHost _previewHost;
    private readonly IShellNavigator _navigator;
    private readonly IUserNotificationService _notifications;
    private readonly IUiDispatcher _dispatcher;
    private readonly VoicepacketPickerService? _voicepacketPickerService;
    private readonly IVoicepacketAuthService? _voicepacketAuth;
    private readonly IDesktopSpeechPlaybackService? _voicePreviewPlaybackService;
    private readonly IDesktopMemoryClient? _memoryClient;
    private readonly LocalAgentDaemon? _agent;
    private readonly MotionPlaybackController? _motionPlaybackController;
    private readonly BodyMotionOrchestrator? _bodyMotion;
    private readonly DesktopMotionCatalogClient? _motionCatalogClient;
    private readonly MotionCatalogCacheService? _motionCatalogCache;
    private readonly IMarketplaceDownloadService? _marketplaceDownloads;
    private readonly bool _marketplaceUiEnabled;
    private readonly IOfficialVrmModelCacheService? _officialVrmModelCache;
    private readonly Action _returnToWizard;
    private readonly CancellationToken _shutdownToken;
    private readonly ICharacterCardImageGenerationService? _characterCardImageGeneration;
    private CancellationOperation _localAuthoringOperations;
    private CancellationOperation _officialVrmListCancellation;
    private CancellationOperation _officialVrmDownloadCancellation;
    private CancellationOperation _motionPreviewCancellation;
    private CharacterEditorDraftView _observedDraft;
    private CharacterPreviewBounds? _previewBounds;
    private bool _suppressCharacterVoicepacketOptionUpdates;
    private bool _suppressAgenticMemorySettingUpdates;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorDialogOpen))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorDialogVisible))]
    [NotifyPropertyChangedFor(nameof(HasOpenLocalAuthoringModal))]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewRendererVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    private CharacterEditorDialogView? _activeCharacterEditorDialog;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorDialogVisible))]
    [NotifyPropertyChangedFor(nameof(IsSystemPromptEditorVisible))]
    [NotifyPropertyChangedFor(nameof(IsMotionLibraryPickerVisible))]
    [NotifyPropertyChangedFor(nameof(IsMotionSetDialogVisible))]
    [NotifyPropertyChangedFor(nameof(IsMotionSetSaveDialogVisible))]
    [NotifyPropertyChangedFor(nameof(IsVrmModelPickerVisible))]
    [NotifyPropertyChangedFor(nameof(IsVoicepacketPickerVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterCardImageDialogVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewRendererVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    private bool _isExternalAuthoringInterruptionOpen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterProfileTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterAppearanceTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterExpressionTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterMotionTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterConversationTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterVoiceTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterIntegrationTab))]
    [NotifyPropertyChangedFor(nameof(IsCharacterConversationTestPaneVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterLivePreviewPaneVisible))]
    private CharacterEditorTab _selectedCharacterEditorTab = CharacterEditorTab.Profile;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreviewWaitingForVrm))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewRendererVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    private bool _isPreviewActive;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewRendererVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    private bool _isPreviewPresentationPrepared;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    [NotifyCanExecuteChangedFor(nameof(OpenGroundingCalibrationCommand))]
    private bool _isPreviewPresentationReady;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetryCharacterEditorPreviewCommand))]
    private bool _isPreviewRetryAvailable;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreviewWaitingForVrm))]
    private string? _previewVrmPath;
    private bool _suppressPreviewVrmPathSync;
    private bool _hasUnsavedExplicitModelReplacement;
    private int _expressionPreviewVersion;
    private int _pettingPreviewVersion;
    private int _motionLibraryPreviewVersion;
    private int _localAuthoringRevision;
    private int _officialVrmListRevision;
    private int _officialVrmDownloadRevision;
    private int _motionPreviewRevision;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGroundingCalibrationOpen))]
    [NotifyPropertyChangedFor(nameof(IsGroundingCalibrationOpening))]
    [NotifyPropertyChangedFor(nameof(IsGroundingCalibrationActive))]
    [NotifyPropertyChangedFor(nameof(CanUseGroundingCalibrationControls))]
    [NotifyPropertyChangedFor(nameof(CanApplyGroundingCalibration))]
    [NotifyPropertyChangedFor(nameof(CanUseCharacterEditorOuterActions))]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    private GroundingCalibrationState _groundingCalibrationState = GroundingCalibrationState.Closed;
    [ObservableProperty]
    private CharacterMotionSlotView? _groundingCalibrationTarget;
    [ObservableProperty]
    private double _groundingCalibrationWorkingOffsetMeters;
    [ObservableProperty]
    private double _motionPlaybackPercent;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    private bool _isMotionPlaybackInProgress;
    private long _groundingCalibrationSessionSequence;
    private RendererOwnerLease? _previewOwnerLease;
    private long _previewLifecycleVersion;
    private string? _previewPresentationId;
    private ModelIntentIdentity _previewPresentationExpectedModelIntentIdentity;
    private PreviewPresentationPreparedReceiptCorrelation? _acceptedPreviewPresentationPreparedReceipt;
    private PendingPreviewModelContextPublication? _pendingPreviewModelContextPublication;
    private RendererNormalMotionIssuanceToken? _acceptedPreviewNormalMotionIssuance;
    private PreviewBaseMotionFailure _previewBaseMotionFailure;
    private bool _previewBaseMotionRetryInFlight;
    private GroundingCalibrationOperation _groundingCalibrationOperation;
    private bool _suppressGroundingCalibrationWorkingOffsetChange;
    private bool _suppressGroundingCalibrationWorkingOffsetTextChange;
    private bool _groundingCalibrationWorkingOffsetChangeFromText;
    private bool _disposed;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditAgenticMemory))]
    private bool _isAgenticMemoryBackendCharacter;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEditAgenticMemory))]
    private bool _isAgenticMemorySettingsBusy;
    [ObservableProperty]
    private bool _isAgenticMemoryEnabled;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSelectWorkAssistantPurpose))]
    [NotifyPropertyChangedFor(nameof(IsAgentUnavailableNoticeVisible))]
    [NotifyPropertyChangedFor(nameof(WorkAssistantUnavailableMessage))]
    private bool _isSelectedAgentUnavailable;
    [ObservableProperty]
    private CharacterExpressionEditorItemView? _selectedCharacterExpression;
    [ObservableProperty]
    private CharacterExpressionBlendShapeOptionView? _selectedExpressionBlendShape;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSystemPromptEditorVisible))]
    [NotifyPropertyChangedFor(nameof(HasOpenLocalAuthoringModal))]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewRendererVisible))]
    [NotifyPropertyChangedFor(nameof(IsCharacterEditorPreviewVisible))]
    [NotifyPropertyChangedFor(nameof(CharacterEditorPreviewRendererOpacity))]
    private bool _isSystemPromptEditorOpen;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    private bool _isSystemPromptAssistantBusy;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanClearResponseTestMessages))]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    private bool _isResponseTestBusy;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOpenLocalAuthoringModal))]
    [NotifyPropertyChangedFor(nameof(HasPendingLocalAuthoringWork))]
    private bool _isMotionSetDeleteConfirmationVisible;
    private TaskCompletionSource<CharacterEditorDialogResult>? _characterEditorDialogCompletion;

    private async Task SelectCharacterOfficialVrmModelAsync(
        VrmModelPickerItemView? item,
        CancellationToken cancellationToken)
    {
        if (!CanChangeExternalAssets || item?.IsSelectable != true)
        {
            return;
        }

        if (!AuthenticatedDesktopOperation.IsCurrent(_navigator.Current))
        {
            SignOutAndReturnToWizard();
            return;
        }

        if (!Uri.TryCreate(item.OfficialModelUrl ?? string.Empty, UriKind.Absolute, out var officialModelUri)
            || !string.Equals(officialModelUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var revision = BeginOfficialVrmDownloadOperation();
        using var downloadCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _officialVrmDownloadCancellation.Token);
        var operationCancellationToken = downloadCancellation.Token;
        IsCharacterOfficialVrmDownloading = true;
        SignalCharacterVrmPickerAccessibility(
            "VRM本体を取得中",
            "選択したVRM本体をクロスチェックし、検証済みのローカルモデルを準備しています。");
        try
        {
            var cachedModelPath = await _officialVrmModelCache!.PrepareOfficialVrmModelAsync(
                officialModelUri,
                item.GltfSha256 ?? string.Empty,
                item.ExpectedFileSizeBytes!.Value,
                operationCancellationToken);

            operationCancellationToken.ThrowIfCancellationRequested();
            if (!AuthenticatedDesktopOperation.IsCurrent(_navigator.Current))
            {
                if (IsCurrentOfficialVrmDownload(revision))
                {
                    SignOutAndReturnToWizard();
                }

                return;
            }

            if (!IsCurrentOfficialVrmDownload(revision))
            {
                return;
            }

            if (!CanChangeExternalAssets || !item.IsSelectable)
            {
                return;
            }

            if (IsPersistedCharacter)
            {
                await ApplyCharacterOfficialVrmModelToPreviewAsync(cachedModelPath, operationCancellationToken);
            }
            else
            {
                ApplyStandaloneCharacterOfficialVrmModel(cachedModelPath);
            }
        }
        catch (OperationCanceledException ex)
            when (ex.CancellationToken == operationCancellationToken)
        {
            // A newer model selection owns the official download lifecycle.
        }
        catch (OperationCanceledException ex)
            when (ex.CancellationToken == cancellationToken)
        {
            throw;
        }
        catch (OfficialVrmSessionContextUnavailableException ex)
        {
            _notifications.Notify($"VRM選択 {ex.GetType().Name}: current authenticated desktop session unavailable");
        }
        catch (Exception ex) when (OfficialVrmModelCacheService.CanPresentMarketplaceVrmFailure(ex))
        {
            if (IsCurrentOfficialVrmDownload(revision))
            {
                _notifications.Notify(OfficialVrmModelCacheService.GetMarketplaceCompatibilityMessage(
                    CharacterVrmClipModelId,
                    ex));
            }
        }
        finally
        {
            if (IsCurrentOfficialVrmDownload(revision))
            {
                CompleteOfficialVrmDownloadOperation();
            }
        }
    }

    [RelayCommand]
    private async Task ConfirmCharacterOfficialVrmPickerAsync(
        CancellationToken cancellationToken)
    {
        var selectedItem = CharacterVrmModelPicker.SelectedModel;
        if (!CanChangeExternalAssets || selectedItem is null)
        {
            return;
        }

        await SelectCharacterOfficialVrmModelAsync(selectedItem, cancellationToken);
    }

    private void CompleteCharacterEditorDetailsEntering()
    {
        IsCharacterEditorDetailsEntering = false;
        NotifyDraftObservableCommandsChanged();
    }

    private void SignalCharacterEditorStateChanged(string message)
    {
        _notifications.Notify(message);
    }

    private void SignalCharacterVoicepackMessage(string message)
    {
        _notifications.Notify(message);
    }

    internal async Task SaveForLibraryNavigationAsync(CancellationToken cancellationToken)
    {
        await SaveCharacterEditorCoreAsync(
            invokedFromDialog: false,
            preventFocusTransfer: true,
            cancellationToken);
    }

    private void RefreshNavigationContextIfReady()
    {
        if (!IsCharacterEditorDetailsEntering
            && ActiveCharacterEditorDialog is null
            && !HasOpenLocalAuthoringModal
            && !IsExternalAuthoringInterruptionOpen
            && CanRefreshNavigationContext)
        {
            NavigateTo(RefreshedNavigationContext());
        }
    }

    private void SignOutAndReturnToWizard()
    {
        _session.EditTarget = new CharacterAuthoringEditTarget.None();
        ActiveCharacterEditorDialog = null;
        NavigateTo(DesktopNavigationContext.FirstLaunch());
    }

    private async Task ApplyCharacterOfficialVrmModelToPreviewAsync(
        string modelPath,
        CancellationToken cancellationToken)
    {
        _session.SelectVrmModel(modelPath);
        _hasUnsavedExplicitModelReplacement = true;

        if (_renderer is not null)
        {
            if (!IsHiddenPreviewVrmPath(_session.VrmModelPath))
            {
                _ = EnsurePreviewOwnerLease();
            }

            await _previewHost.PracticeRenderer.SyncCharacterAsync(_session.CurrentDraft, cancellationToken);
        }

        await HydrateCharacterExpressionsAsync(rejectPublicationAfterDetachedOperation: false, cancellationToken);
    }

    private void ApplyStandaloneCharacterOfficialVrmModel(string modelPath)
    {
        _session.SelectVrmModel(modelPath);
        _hasUnsavedExplicitModelReplacement = true;
        ResetStandaloneMotionPreviewState();
        CharacterPreview.Clear();
    }

    private static CharacterEditorDraftChrome ToViewModel(CharacterAuthoringDraftChrome chrome)
    {
        return new CharacterEditorDraftChrome(
            chrome.CanSave,
            chrome.CanDiscard,
            chrome.SaveCommandLabel,
            chrome.DiscardCommandLabel,
            chrome.HeadingLabel,
            chrome.ExitNavigationLabel,
            chrome.SaveStatusLabel);
    }

    private static CharacterEditorDialogView ToViewModel(CharacterAuthoringDialog dialog)
    {
        return dialog switch
        {
            CharacterAuthoringDialog.ChangeVrmModel => new CharacterEditorDialogView(
                "ChangeVrmModel"),
            CharacterAuthoringDialog.EditVoicepackOptions => new CharacterEditorDialogView(
                "EditVoicepackOptions"),
            CharacterAuthoringDialog.GenerateCharacterCardImage => new CharacterEditorDialogView(
                "GenerateCharacterCardImage"),
            CharacterAuthoringDialog.EditSystemPrompt => new CharacterEditorDialogView(
                "EditSystemPrompt"),
            _ => throw new ArgumentOutOfRangeException(nameof(dialog), dialog, null)
        };
    }

    private CharacterEditorTab ToViewModel(CharacterEditorFacet facet)
    {
        return facet switch
        {
            CharacterEditorFacet.Profile => CharacterEditorTab.CharacterProfile,
            CharacterEditorFacet.Appearance => CharacterEditorTab.Appearance,
            CharacterEditorFacet.Expressions => CharacterEditorTab.Expressions,
            CharacterEditorFacet.Motion => CharacterEditorTab.Motion,
            CharacterEditorFacet.Conversation => CharacterEditorTab.Conversation,
            CharacterEditorFacet.BackendSpecific => CharacterEditorTab.Voice,
            CharacterEditorFacet.Integration => CharacterEditorTab.Integration,
            _ => throw new ArgumentOutOfRangeException(nameof(facet), facet, null)
        };
    }
}
