/*
 * Holds one immutable view of the desktop agent's state: connection and auth, characters, voice
 * and audio devices, transcript, approvals, model settings, and provider details. The positional
 * parameters set the core state, and the init-only properties add audio-device and conversation
 * details through object initializers or `with` expressions.
 */
using Taldevan.Desktop.Features.Characters.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// Parameters from Provider onward have defaults, so callers can leave them out. A snapshot built
/// without them describes a Codex provider that is available but not connected.
/// </summary>
public sealed record AgentSnapshot(
	string DaemonStatus,
	bool CodexConnected,
	string AuthStatus,
	string Workspace,
	string SelectedCharacterId,
	IReadOnlyList<CharacterSummaryView> Characters,
	long CharacterLibraryRevision,
	string CharacterSystemPrompt,
	bool IsCharacterResponding,
	bool IsWorkRunning,
	bool IsVoiceListening,
	bool IsChatVisible,
	string VoiceStatus,
	double VoiceInputLevel,
	string LastStatus,
	string LastError,
	IReadOnlyList<TranscriptEntry> Transcript,
	IReadOnlyList<MicrophoneDeviceView> Microphones,
	string SelectedMicrophoneDeviceId,
	Guid? SelectedVoicepacketId,
	IReadOnlyList<ApprovalRequestView> Approvals,
	WorkModelSettings CharacterModel,
	WorkModelSettings WorkModel,
	IReadOnlyList<AgentModelDescriptor> WorkModelOptions,
	CharacterMotionSourceView SelectedCharacterMotionSource,
	CharacterPurpose SelectedCharacterPurpose,
	AgentWorkChatSnapshot WorkChat,
	AgentProviderKind? Provider = AgentProviderKind.Codex,
	string ProviderDisplayName = "Codex",
	bool AgentConnected = false,
	bool ProviderAvailable = true,
	string? ProviderUnavailableMessage = null,
	bool CanAttachImages = false,
	bool CanPassImagesToWorker = false,
	string ImageAttachmentStatus = "",
	bool VoiceCaptureEnabled = false,
	bool IsVoiceInterruptAvailable = false,
	long UserSessionGeneration = 0,
	bool WorkModelCatalogAvailable = false,
	string? WorkModelCatalogUnavailableMessage = null,
	AgentConfigurationSnapshot? WorkConfiguration = null,
	AgentRuntimeReadinessSnapshot? RuntimeReadiness = null,
	string ProviderId = "openai-codex",
	long SnapshotRevision = 0,
	string CodexPermissionMode = "standard")
{
	// Defaults to an empty array rather than null, so readers can enumerate Speakers without a
	// null check.
	public IReadOnlyList<SpeakerDeviceView> Speakers { get; init; } = Array.Empty<SpeakerDeviceView>();
	// Left unset, both selection modes take the enum's zero value.
	public AudioDeviceSelectionMode MicrophoneSelectionMode { get; init; }
	public AudioDeviceSelectionMode SpeakerSelectionMode { get; init; }
	public string SelectedSpeakerDeviceName { get; init; } = string.Empty;
	public int? SelectedSpeakerDeviceNameOrdinal { get; init; }
	// The Effective* values sit beside the Selected* values and default to empty strings rather
	// than null.
	public string EffectiveMicrophoneDeviceId { get; init; } = string.Empty;
	public string EffectiveMicrophoneDeviceLabel { get; init; } = string.Empty;
	public string EffectiveSpeakerDeviceName { get; init; } = string.Empty;
	public int? EffectiveSpeakerDeviceNameOrdinal { get; init; }
	public string EffectiveSpeakerDeviceLabel { get; init; } = string.Empty;
	// Sequence has no storage of its own and reads and writes SnapshotRevision, so `with {
	// Sequence = 5 }` yields SnapshotRevision 5.
	public long Sequence { get => SnapshotRevision; init => SnapshotRevision = value; }
	public string? NormalChatConversationId { get; init; }
}
