using System.Net.Http;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.DependencyInjection;
using Taldevan.Desktop.Features.AiPersonality.Contracts;
using Taldevan.Desktop.Features.AiPersonality.Models;
using Taldevan.Desktop.Features.Assets.DigitalAssets.Contracts;
using Taldevan.Desktop.Features.Assets.DigitalAssets.Models;
using Taldevan.Desktop.Features.Assets.VrmModels.Models;
using Taldevan.Desktop.Features.Assets.VrmModels.ViewModels;
using Taldevan.Desktop.Features.Assets.VrmModels.Views;
using Taldevan.Desktop.Features.Audio.Tts.Constants;
using Taldevan.Desktop.Features.Audio.Tts.Contracts;
using Taldevan.Desktop.Features.CodexAgent.Constants;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Conversation.Voicepacket.Contracts;
using Taldevan.Desktop.Features.Conversation.Voicepacket.Models;
using Taldevan.Desktop.Features.Characters.Creation.Models;
using Taldevan.Desktop.Features.Characters.Diagnostics.Models;
using Taldevan.Desktop.Features.Characters.Diagnostics.Constants;
using Taldevan.Shared.Characters.Contracts;
using Taldevan.Shared.Characters.Models;
using Taldevan.Desktop.Features.Characters.Rooms.Contracts;
using Taldevan.Desktop.Features.Characters.Rooms.Models;
using Taldevan.Desktop.Features.Characters.Rooms.Views;
using Taldevan.Desktop.Features.Characters.Voices.ViewModels;
using Taldevan.Desktop.Features.Characters.Voices.Views;
using Taldevan.Desktop.Features.Characters.Wizard.Models;
using Taldevan.Desktop.Features.Conversation.Chat.Contracts;
using Taldevan.Desktop.Features.Conversation.Chat.Models;
using Taldevan.Desktop.Features.Conversation.Sessions.Constants;
using Taldevan.Desktop.Features.Conversation.Sessions.Contracts;
using Taldevan.Desktop.Features.Conversation.Sessions.Models;
using Taldevan.Desktop.Features.Conversation.Sessions.ViewModels;
using Taldevan.Desktop.Features.Conversation.Workspace.Contracts;
using Taldevan.Desktop.Features.Shell.Navigation.Constants;
using Taldevan.Desktop.Features.Shell.Settings.Models;
using Taldevan.Desktop.Features.Voice.Sessions.Contracts;
using Taldevan.Desktop.Features.Voice.Sessions.ViewModels;
using Taldevan.Desktop.Features.Voice.Text;
using Taldevan.Desktop.Features.Conversation.Composer.Contracts;
using Taldevan.Desktop.Features.Conversation.Composer.ViewModels;
using Taldevan.Desktop.Features.Conversation.Slash.ViewModels;
using Taldevan.Desktop.Features.Conversation.Slash.Contracts;
using Taldevan.Desktop.Features.Conversation.Slash.Models;
using Taldevan.Desktop.Features.Commands.Constants;
using Taldevan.Desktop.Features.Characters.Debug.Constants;
using Taldevan.Desktop.Features.Commands.Models;
using Taldevan.Desktop.Features.Logs.Contracts;
using Taldevan.Desktop.Features.Logs.Models;
using Taldevan.Desktop.Features.Logs.Constants;
using Taldevan.Desktop.Features.Logs.ViewModels;
using Taldevan.Desktop.Features.Logs.Mapping;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels
{
    public sealed partial class CharacterWizardViewModel
    {
        /// <summary>
        /// Current wizard screen. Every visibility, preview, glow-level and replay flag listed
        /// below is computed from it, so each one is named here. A getter that depends on this
        /// screen but is left off the list keeps its old value in the view after a screen change.
        /// When adding a screen-dependent property, add its NotifyPropertyChangedFor entry here
        /// too.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardFlowVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardFewShotCalibrationVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardFewShotQuestionVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardStopButtonVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardPersonalityFlowVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardVrmSelectionVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardVrmDropEnabled))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardOfficialVrmGalleryVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardLocalVrmPlaceholderVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardVrmSelectionFooterVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardStartVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardPresetsVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardQuestionsVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardVoiceSelectionVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardPurposeVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardWorkerEngineSelectionVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageVrmPreviewVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageVrmPreviewErrorVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardStagePreviewPlaceholderVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardSidebarVrmPreviewVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardSidebarPreviewPlaceholderVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingVrmPreviewVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingFallbackVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardNamingFallbackScrimVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthVrmPreviewVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardBirthFallbackVisible))]
        [NotifyPropertyChangedFor(nameof(CanReplayCharacterWizardBirthGreeting))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageGlowActive))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageGlowLv1Visible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageGlowLv2Visible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardStageGlowLv3Visible))]
        [NotifyPropertyChangedFor(nameof(CharacterWizardStageGlowLv1Opacity))]
        [NotifyPropertyChangedFor(nameof(CharacterWizardStageGlowLv2Opacity))]
        [NotifyPropertyChangedFor(nameof(CharacterWizardStageGlowLv3Opacity))]
        public partial CharacterWizardScreen CharacterWizardScreen { get; set; }

        /// <summary>
        /// The question currently shown in few-shot calibration. Null means there is no question to
        /// show, so the question-visible flag is re-raised whenever it changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardFewShotQuestionVisible))]
        public partial CharacterFewShotCalibrationQuestion? SelectedCharacterWizardFewShotQuestion { get; set; }

        /// <summary>
        /// Loading, finishing and the selected question all feed the same question-visible flag.
        /// Each of the three setters has to notify it, or the question panel stays stale while one
        /// of them changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardFewShotQuestionVisible))]
        public partial bool IsCharacterWizardFewShotLoading { get; set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardFewShotQuestionVisible))]
        public partial bool IsCharacterWizardFewShotFinishing { get; set; }

        /// <summary>
        /// Readiness of the generated system prompt. Both the generating flag and the status text
        /// are computed from this value, so toggling it refreshes both.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CharacterWizardFewShotGenerationStatusText))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardSystemPromptGenerating))]
        public partial bool IsCharacterWizardSystemPromptReady { get; set; }

        /// <summary>
        /// Free-text reply entered instead of a preset answer. It starts empty rather than null, so
        /// the has-reply check never meets null from the initial state. Changing it refreshes that
        /// check.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCharacterWizardFewShotCustomReply))]
        public partial string CharacterWizardFewShotCustomReply { get; set; } = "";

        /// <summary>
        /// While voice packs load, the list and empty-state visibility are recomputed, so neither
        /// panel shows stale content mid-load.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardVoicepacketListVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardVoicepacketEmptyVisible))]
        public partial bool IsCharacterWizardVoicepacketLoading { get; set; }

        /// <summary>
        /// An empty string means there is no load error. Setting a message also re-evaluates the
        /// list and empty-state panels, because both take the error into account alongside the
        /// loading flag.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCharacterWizardVoicepacketLoadError))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardVoicepacketListVisible))]
        [NotifyPropertyChangedFor(nameof(IsCharacterWizardVoicepacketEmptyVisible))]
        public partial string CharacterWizardVoicepacketErrorMessage { get; set; } = "";

        /// <summary>
        /// Busy flag for worker engine selection. It notifies no other property, so any getter that
        /// later comes to depend on it needs its own NotifyPropertyChangedFor entry.
        /// </summary>
        [ObservableProperty]
        public partial bool IsCharacterWizardWorkerEngineSelectionBusy { get; set; }

        /// <summary>
        /// An empty string means there is no engine selection error. The has-error flag is computed
        /// from this message and is refreshed whenever it changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCharacterWizardWorkerEngineSelectionError))]
        public partial string CharacterWizardWorkerEngineSelectionErrorMessage { get; set; } = "";
    }
}
