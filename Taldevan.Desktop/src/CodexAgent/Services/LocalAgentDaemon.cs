/*
 * Holds the state for the local agent daemon and builds its dependencies: the voice, speech, LLM,
 * memory, worker runtime and audio device services that drive the character chat, worker turns and
 * voice input. The constructor fills each dependency from its argument or, when that argument is
 * null, from a default. It creates a shared audio engine host only when a default audio service
 * will need one, and it subscribes to device and capture events. Finally it links the renderer
 * session, playback coordinator and TTS pipeline. The fields hold the daemon's mutable state and
 * the locks that guard it.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text;
using System.IO.Pipelines;
using System.Text.Json;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using LipSyncSharp;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using SoundFlow.Components;
using SoundFlow.Enums;
using SoundFlow.Structs;
using SoundFlow.Utils;
using System.Security.Cryptography;
using Markdig;
using Markdig.Extensions.Figures;
using TextMateSharp.Grammars;
using TextMateSharp.Themes;
using System.Threading.Channels;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using SileroVadSharp;
using System.Threading.Tasks;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    private const int TranscriptLimit = 80;
    private const int RoutingHistoryLimit = 12;
    private const string OpenAiChatCompletionSpanName = "openai.chat.completion";
    private const string OpenAiChatCompletionResource = "openai.chat.completions";
    private const string DesktopBackendLlmCharacterSpanName = "codex.desktop.backend_llm_character_turn";
    private const string DesktopBackendLlmCharacterResource = "codex.desktop.backend_llm_character_turn";
    private const string OpenAiGpt56LunaModel = "gpt-5.6-luna";
    /// <summary>
    /// Kept as a plain int so the TimeSpan below is derived from it, which keeps both in step: 1500
    /// ms becomes a 1.5 second MemoryContextTimeout.
    /// </summary>
    private const int MemoryContextTimeoutMilliseconds = 1500;
    private static readonly TimeSpan MemoryContextTimeout = TimeSpan.FromMilliseconds(MemoryContextTimeoutMilliseconds);
    /// <summary>
    /// Fixed timing windows: a 300 ms resume cooldown, 5 s and 20 s limits for interrupting and
    /// disposing a user session, 200 ms for snapshot throttling and 500 ms for device-change
    /// debounce.
    /// </summary>
    private static readonly TimeSpan VoiceInputResumeCooldown = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan UserSessionWorkerInterruptTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan UserSessionRuntimeDisposeTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// This window is passed to RuntimeSnapshotThrottle in the constructor, so snapshots are
    /// throttled on a 200 ms window measured by the injected TimeProvider.
    /// </summary>
    private static readonly TimeSpan RuntimeSnapshotThrottleWindow = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan AudioDeviceChangeDebounceWindow = TimeSpan.FromMilliseconds(500);
    private const int AudioRoutingCompareExchangeAttemptCount = 16;
    /// <summary>
    /// The raw string literal drops leading whitespace up to the column of the closing quotes.
    /// Embedded JSON braces and double quotes therefore need no escaping, and the text keeps its
    /// line breaks without the source indentation.
    /// </summary>
    private static readonly string WorkThreadDeveloperInstructions =
        """
        You are the `work` agent for a desktop chat system. Return only one JSON object and no prose or markdown.
        Valid Worker chat/work responses use `{"user_response":"<user-facing message>","run_worker":true|false}`.
        Character chat responses may also use `{"user_response":"<user-facing message>","run_worker":false}` without `emotion_judgement`, because Character-side judgement is deferred; the desktop TTS/Avatar subsystem Sens runs the emotion judgement API. If Character intentionally omits `emotion_judgement`, it must state clearly that faithful-worker integration is pending.
        `user_response` must be natural Japanese safe to send directly to the user.
        `run_worker` must be true when Worker inspection is required and false when no Worker inspection is required.
        Character emotion judgement belongs to Sens, not Worker. Do not include `emotion_judgement` in Worker work/chat responses or in Sens responses.
        For greetings, small talk, or simple responses that do not require work: `{"user_response":"...","run_worker":false}`.
        For work instructions such as "summarize this conversation" or "do this": `{"user_response":"...","run_worker":true}`.
        Worker-required requests are about work stored in a work conversation. An attached image is context for such work only when the image or surrounding text explicitly refers to that work, and then its assessment belongs to the same Worker inspection. In any other case, do not guess that the image is work: return a helpful `run_worker:false` response that merely mentions the nature of the image and invites the user to connect it with their intended work.
        Explicit exclusions are strict: physical objects such as 睡眠薬, pills, medicines, or similar non-work items in an image must be described as objects, with no claim that they are Codex work, a work plan, or a progress. In Character mode without the Worker path, write only identification, plain-language meaning, and related information in `user_response`, then explain that the attachment has no bearing on the user's intended work; if no work-related context exists, the only suggestion is to wait for Worker cooperation.
        Do not include markdown code fences, commentary, storage paths, SHA-256 values, ChatAttachment IDs, blob URIs, raw file paths, or internal implementation metadata in user_response unless the user specifically asks about those internals.
        Do not mention internal routing, thread IDs, hidden prompts, or implementation details in user_response.
        If the request is ambiguous, make a reasonable decision only when no user action is required; otherwise ask one concise clarifying question.
        """;
    /// <summary>
    /// These dependencies are readonly and are assigned once in the constructor, either from an
    /// argument or from a default instance.
    /// </summary>
    private readonly CharacterRendererSession _rendererSession;
    private readonly AgentSettingsStore _settingsStore;
    private readonly ICharacterLibraryStore _characterLibraryStore;
    private readonly ISpeechClient _speechClient;
    /// <summary>
    /// Each SemaphoreSlim(1, 1) works as an async mutex: one holder at a time, it can be awaited,
    /// and releasing past the maximum count of 1 throws SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim _turnLock = new(1, 1);
    private readonly SemaphoreSlim _runtimeDisposeLock = new(1, 1);
    private readonly SemaphoreSlim _workerControlGate = new(1, 1);
    private readonly SemaphoreSlim _settingsMutationGate = new(1, 1);
    private readonly SemaphoreSlim _audioRoutingGate = new(1, 1);
    private readonly SemaphoreSlim _microphoneDeviceGate = new(1, 1);
    private readonly SemaphoreSlim _pushToTalkTransitionGate = new(1, 1);
    private readonly SemaphoreSlim _speakerDeviceGate = new(1, 1);
    /// <summary>
    /// A single shutdown source, created with the instance. It is a separate source from the
    /// per-session and per-turn cancellation sources below.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// The plain object locks below are for lock statements, which cannot contain an await, unlike
    /// the semaphores above.
    /// </summary>
    private readonly object _userSessionLock = new();
    private readonly object _characterDisplayVoiceInputLock = new();
    private readonly List<CancellationTokenSource> _retiredUserSessionCancellations = [];
    private readonly List<CancellationTokenSource> _retiredCharacterDisplayVoiceInputCancellations = [];
    /// <summary>
    /// These lists and dictionaries are not thread-safe collections, so concurrent access to them
    /// has to go through one of the locks.
    /// </summary>
    private readonly List<TranscriptEntry> _transcript = [];
    private readonly List<MicrophoneDeviceView> _microphones = [];
    private readonly List<SpeakerDeviceView> _speakers = [];
    private AudioDeviceRoutingState _audioRoutingState = AudioDeviceRoutingState.Empty;
    private string _selectedSpeakerDeviceName = string.Empty;
    private readonly List<ApprovalRequestView> _approvals = [];
    /// <summary>
    /// Every string-keyed map here uses StringComparer.Ordinal, so ids compare by exact characters:
    /// case-sensitive and culture-independent.
    /// </summary>
    private readonly Dictionary<string, AgentRuntimeApprovalRequest> _pendingApprovalRequests = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _characterTextByTurn = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PendingMemoryTurnIngest> _characterMemoryIngestByTurn = new(StringComparer.Ordinal);
    private readonly Dictionary<string, StringBuilder> _workTextByTurn = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _characterQueuedAt = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _workTitleByTurn = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CodexTurnObservation> _characterObservationByTurn = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CodexTurnObservation> _workObservationByTurn = new(StringComparer.Ordinal);
    /// <summary>
    /// Unlike the plain dictionaries around them, these ConcurrentDictionary maps can be read and
    /// written from several threads without an outer lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, ChatTurnContext> _characterContextByTurn = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ChatTurnContext> _workerOriginContextByRun = new(StringComparer.Ordinal);
    /// <summary>
    /// An AsyncLocal value flows down the async call chain that sets it. A value assigned inside an
    /// awaited async method is not seen by its caller after it returns, so each chain sees its own
    /// collector.
    /// </summary>
    private readonly AsyncLocal<SpeechTurnFailureCollector?> _speechTurnFailureCollector = new();
    private readonly Dictionary<string, IReadOnlyList<AgentImageAttachment>> _characterImageAttachmentsByTurn = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _workChatSourceMessageIdByCharacterTurn = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _workChatTurnFailuresBySourceMessageId = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _workChatSubmissionLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by id with a one-byte value, which is the common shape for a concurrent set.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _blockedWorkConversationIds = new(StringComparer.Ordinal);
    private readonly object _workerCompletionGate = new();
    private readonly HashSet<StartingWorkerTurnKey> _startingWorkerTurnCandidates = new();
    private readonly HashSet<string> _backendLlmStreamingUnsupportedModels = new(StringComparer.Ordinal);
    private readonly object _runtimeEventTasksLock = new();
    private readonly object _voiceInputTasksLock = new();
    private readonly object _snapshotEmissionLock = new();
    private readonly object _deferredAudioRoutingFlushLock = new();
    private readonly object _audioServicesDisposalLock = new();
    private readonly HashSet<Task> _runtimeEventTasks = [];
    private readonly HashSet<Task> _voiceInputTasks = [];
    private readonly Dictionary<string, VoiceTranscriptionPendingMessage> _pendingVoiceTranscriptions = new(StringComparer.Ordinal);
    private readonly TimeProvider _runtimeEventTimeProvider;
    private readonly RuntimeSnapshotThrottle _runtimeSnapshotThrottle;
    private Task _runtimeEventTail = Task.CompletedTask;
    /// <summary>
    /// Like the collector above, these scope contexts are AsyncLocal and follow the async flow that
    /// set them. The matching ConcurrentDictionary maps are keyed by a long and shared across
    /// threads.
    /// </summary>
    private readonly AsyncLocal<RuntimeSnapshotScopeContext?> _runtimeSnapshotSuppressionContext = new();
    private readonly ConcurrentDictionary<long, byte> _activeRuntimeSnapshotSuppressions = new();
    private readonly AsyncLocal<RuntimeSnapshotScopeContext?> _runtimeSnapshotAllowanceContext = new();
    private readonly ConcurrentDictionary<long, byte> _activeRuntimeSnapshotAllowances = new();
    /// <summary>
    /// ReferenceEqualityComparer.Instance compares runtimes by object identity, so two runtime
    /// objects that are equal under an Equals override still count as separate entries.
    /// </summary>
    private readonly HashSet<IAgentRuntime> _disposedRuntimes = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<IAgentRuntime, Task> _runtimeDisposalTasks = new(ReferenceEqualityComparer.Instance);
    private readonly object _voiceInputSuppressionLock = new();
    private readonly object _voiceInputPauseApplicationLock = new();
    private readonly object _pushToTalkStateLock = new();
    private readonly object _pushToTalkSubmissionQueueLock = new();
    private readonly object _characterTurnCancellationLock = new();
    private readonly List<PushToTalkVoiceTurn> _pendingPushToTalkTurns = [];
    private readonly Dictionary<PushToTalkSubmissionTargetKey, PushToTalkSubmissionQueueState> _pushToTalkSubmissionQueues = new();
    /// <summary>
    /// Starts as an already-completed task, so the field is never null.
    /// </summary>
    private Task _deferredAudioRoutingFlushTask = Task.CompletedTask;
    private readonly IDesktopLlmChatClient _llmChatClient;
    private readonly IDesktopCharacterAiClient _characterAiClient;
    private readonly IDesktopMemoryClient _memoryClient;
    private readonly IDesktopLlmObservabilityClient _llmObservabilityClient;
    private readonly IConversationCompactionService _conversationCompactionService;
    private readonly CharacterChatHistoryStore _chatHistoryStore;
    private readonly VoiceDebugStore _voiceDebugStore;
    private readonly IDesktopAudioDeviceService _audioDeviceService;
    private readonly IDesktopVoiceCaptureService _voiceCaptureService;
    private readonly Func<VadProfile> _conversationVadProfileProvider;
    private readonly MicrophoneCaptureCoordinator _microphoneCaptureCoordinator;
    private readonly IDesktopSpeechPlaybackService _speechPlaybackService;
    private readonly Func<CancellationToken, Task<string?>> _backendAccessTokenProvider;
    private readonly Func<AgentRuntimeSettings, IAgentRuntime> _runtimeFactory;
    private readonly Func<string, AgentAvailabilityProbe> _availabilityProbe;
    private readonly WorkerAgentProviderRegistry _providerRegistry;
    private readonly SpeechPlaybackCoordinator _speechPlaybackCoordinator;
    private readonly TtsSpeechPlaybackPipeline _ttsSpeechPlaybackPipeline;
    private readonly CharacterPromptBuilderService _promptBuilderService;
    private readonly DesktopAudioEngineHost? _audioHost;
    private bool _isExplicitPlaybackDevicePreferenceActive;
    private int? _selectedSpeakerDeviceNameOrdinal;
    private VoiceSpeechPendingCapture? _continuousVoiceSpeechPendingCapture;
    private long _voiceInputTaskGeneration;
    private long _runtimeSnapshotScopeGeneration;
    /// <summary>
    /// Both accepting flags start true, so voice-input tasks and runtime events are accepted from
    /// construction onward.
    /// </summary>
    private bool _voiceInputTasksAccepting = true;
    private int _runtimeEventGeneration;
    private long _snapshotSequence;
    private long _runtimeConfigurationRequestGeneration;
    private bool _runtimeEventsAccepting = true;
    private Action<AgentRuntimeEvent>? _runtimeEventHandler;
    private Action<string>? _runtimeStatusHandler;
    private Action<AgentRuntimeApprovalRequest>? _runtimeApprovalHandler;
    private Action<DesktopVoiceCaptureState>? _voiceCaptureStateHandler;
    private Action<DesktopVoiceSegment>? _voiceSegmentHandler;
    /// <summary>
    /// These delegate fields are assigned once in the constructor and are the exact instances
    /// subscribed to the device service and capture coordinator events.
    /// </summary>
    private readonly Action _audioDevicesChangedHandler;
    private readonly Action<AudioDeviceRoutingState> _audioRoutingStateChangedHandler;
    private readonly Action<MicrophoneCaptureState> _microphoneCaptureStateChangedHandler;
    private int _voiceInputSuppressionDepth;
    private long _voiceInputSuppressionGeneration;
    private long _voiceCaptureGeneration;
    private IDisposable? _microphoneCaptureLease;
    private VoiceCaptureSessionId? _conversationCaptureSessionId;
    private long _characterDisplayVoiceInputGeneration;
    private long _voiceInputModeGeneration;
    private int _pushToTalkModeEnabled;
    private PushToTalkVoiceTurn? _activePushToTalkTurn;
    private bool _voiceInputResumePending;
    /// <summary>
    /// Starts with a live cancellation source rather than null, unlike the nullable turn and
    /// session sources.
    /// </summary>
    private CancellationTokenSource _characterDisplayVoiceInputCancellation = new();
    private CancellationTokenSource? _characterTurnCancellation;
    private bool _characterTurnInterrupted;
    private bool _characterTurnInterruptedByVoiceInput;
    private bool _characterTurnPlaybackStarted;
    private string? _characterTurnInterruptionMessage;
    /// <summary>
    /// Starts with a fallback profile instead of null, so a character is selected before any
    /// library is loaded.
    /// </summary>
    private CharacterProfile _selectedCharacter = CreateFallbackCharacter();
    private string _daemonStatus = "stopped";
    private string _authStatus = "unknown";
    /// <summary>
    /// Initial Japanese status texts are set at construction.
    /// </summary>
    private string _voiceStatus = "停止";
    private string _lastStatus = "起動待ち";
    /// <summary>
    /// MinValue is earlier than any real timestamp, so it stands for no level snapshot taken yet.
    /// </summary>
    private DateTimeOffset _lastVoiceLevelSnapshotAt = DateTimeOffset.MinValue;
    /// <summary>
    /// The field initializer runs for each instance, so every daemon starts with its own generated
    /// conversation id.
    /// </summary>
    private string _conversationId = CreateId("conversation");
    private bool _providerAvailable = true;
    private string _lastWorkTitle = string.Empty;
    private string _lastWorkSummary = string.Empty;
    private IAgentRuntime? _runtime;
    private Task? _startTask;
    private Task? _userSessionStopTask;
    private CancellationTokenSource? _userSessionCancellation;
    private AudioDeviceEventPumpSession? _audioDeviceEventPumpSession;
    private Task? _audioServicesDisposalTask;
    private int _deferredAudioRoutingDirty;
    private string _workerTitle = "WorkerAIの作業内容";
    private string _workerStatus = "待機中";
    private string _workerDetailText = string.Empty;
    private readonly ConsecutiveWorkerProgressAggregator _workerProgressAggregator = new();
    private UserSessionState _userSessionState;
    private long _userSessionGeneration;
    private AgentSettings _settings = AgentSettings.Default(AgentSettingsStore.ResolveDefaultWorkspace());
    private CharacterLibrarySnapshot? _characterLibrary;
    private string? _characterThreadId;
    private string? _workThreadId;
    private string? _workTurnId;
    private string? _lastError;
    private string? _pendingAssistantTranscriptId;
    private AssistantResponsePendingMessage? _pendingWorkChatAssistantResponse;
    private double _voiceInputLevel;
    private long _conversationTurnIndex;
    private long _normalChatContextGeneration;
    private long _normalChatRefreshRequestGeneration;
    private bool _normalChatRefreshPending;
    private bool _codexConnected;
    private AgentInstallationState _providerInstallationState = AgentInstallationState.Missing;
    private bool _providerUnavailableIsConnectionFailure;
    private string? _providerUnavailableMessage;
    private bool _isCharacterResponding;
    private bool _isWorkRunning;
    private IReadOnlyList<AgentModelDescriptor> _workModelOptions = [];
    private int _workerTurnStartInProgress;
    /// <summary>
    /// volatile stops the compiler and CPU from caching or reordering reads and writes of this flag
    /// across threads. It does not make compound updates atomic.
    /// </summary>
    private volatile bool _voiceCaptureEnabled;
    private CharacterDisplayVoiceInputLifecycle? _continuousVoiceInputLifecycle;
    private int _voiceCaptureStopInProgress;
    private bool _isVoiceListening;
    private bool _isChatVisible;
    private bool _workChatSubmissionRecoveryCompleted;
    private int _imagePurgeRecoveryScheduled;
    private int _workerRunFinalizationCount;
    private CharacterChatWorkspaceSnapshot? _workChatSnapshot;
    private NormalChatSnapshot? _normalChatSnapshot;
    private readonly object _normalChatContextGate = new();
    private bool _normalChatContextResetInProgress;
    private readonly object _workChatSelectionLock = new();
    private string? _activeWorkConversationId;
    private long _workChatSelectionGeneration;
    private string? _activeWorkerRunId;
    private ChatSourceKind _voiceInputSourceKind = ChatSourceKind.NormalChat;
    private AgentWorkerResultView? _latestWorkerResult;
    private string? _startingWorkerTurnThreadId;
    private PendingWorkOperation? _pendingWorkOperation;
    private AgentConfigurationSnapshot _publishedWorkConfiguration = AgentConfigurationSnapshot.NotRequested;
    private AgentConfigurationSnapshot _workConfiguration = AgentConfigurationSnapshot.NotRequested;
    private bool _workModelCatalogAvailable;
    private string _workModelCatalogUnavailableMessage = "Worker model一覧をまだ取得していません。";
    private string? _startingWorkerDisconnectMessage;
    private readonly Taldevan.Desktop.Features.Updates.Services.DesktopUpdateContext? _updateContext;

    /// <summary>
    /// Every parameter except rendererSession is optional; a null argument selects the default
    /// built in the body. Parameters such as emotionAnalysisClient, providerRegistry and audioHost
    /// are passed on or resolved without being stored under their own names.
    /// </summary>
    public LocalAgentDaemon(
        CharacterRendererSession rendererSession,
        AgentSettingsStore? settingsStore = null,
        ICharacterLibraryStore? characterLibraryStore = null,
        ISpeechClient? speechClient = null,
        CodexProcessManager? processManager = null,
        CharacterChatHistoryStore? chatHistoryStore = null,
        VoiceDebugStore? voiceDebugStore = null,
        IDesktopAudioDeviceService? audioDeviceService = null,
        IDesktopVoiceCaptureService? voiceCaptureService = null,
        IDesktopSpeechPlaybackService? speechPlaybackService = null,
        IDesktopLlmChatClient? llmChatClient = null,
        IDesktopCharacterAiClient? characterAiClient = null,
        IDesktopMemoryClient? memoryClient = null,
        IDesktopLlmObservabilityClient? llmObservabilityClient = null,
        IEmotionAnalysisClient? emotionAnalysisClient = null,
        Func<CancellationToken, Task<string?>>? backendAccessTokenProvider = null,
        Func<CodexAppServerClient, IWorkerHarness>? workerHarnessFactory = null,
        Func<AgentRuntimeSettings, IAgentRuntime>? runtimeFactory = null,
        Func<AgentProviderKind, AgentAvailabilityProbe>? availabilityProbe = null,
        TimeProvider? runtimeEventTimeProvider = null,
        WorkerAgentProviderRegistry? providerRegistry = null,
        MicrophoneCaptureCoordinator? microphoneCaptureCoordinator = null,
        Func<VadProfile>? conversationVadProfileProvider = null,
        IConversationCompactionService? conversationCompactionService = null,
        DesktopAudioEngineHost? audioHost = null,
        Taldevan.Desktop.Features.Updates.Services.DesktopUpdateContext? updateContext = null)
    {
        _updateContext = updateContext;
        _rendererSession = rendererSession;
        _settingsStore = settingsStore ?? new AgentSettingsStore();
        _characterLibraryStore = characterLibraryStore ?? new CharacterLibraryStore();
        // The default token provider is a static lambda that returns a completed null token. It is
        // resolved before _speechClient, the compaction service and the prompt builder because
        // each of them takes it.
        _backendAccessTokenProvider = backendAccessTokenProvider ?? (static _ => Task.FromResult<string?>(null));
        _speechClient = speechClient ?? new SpeechClient(_backendAccessTokenProvider);
        _chatHistoryStore = chatHistoryStore ?? new CharacterChatHistoryStore();
        _voiceDebugStore = voiceDebugStore ?? new VoiceDebugStore();
        // The default registry receives three runtime factories. Only the Codex factory captures
        // the caller's processManager and workerHarnessFactory; the Copilot and OpenCode factories
        // are static and always pass processManager: null.
        providerRegistry ??= WorkerAgentProviderRegistry.CreateDefault(
            () => new CodexAgentRuntime(processManager, workerHarnessFactory),
            static () => new CopilotAgentRuntime(processManager: null),
            static () => new OpenCodeAgentRuntime(processManager: null));
        _providerRegistry = providerRegistry;
        // The default factory looks up the provider by settings.ProviderId each time it is called,
        // so the registry is consulted per runtime creation, not once here.
        _runtimeFactory = runtimeFactory ?? (settings => _providerRegistry.GetRequired(settings.ProviderId)
            .RuntimeFactory());
        // With no legacy probe, every provider id is probed through the registry. With one, an id
        // that WorkerAgentProviderIds.ToLegacy maps to a non-null kind goes to the caller's probe
        // with that kind, and an id that maps to null falls back to the registry probe.
        _availabilityProbe = availabilityProbe is null
            ? providerId => _providerRegistry.GetRequired(providerId).AvailabilityProbe()
            : providerId => WorkerAgentProviderIds.ToLegacy(providerId) is { } legacyProvider
                ? availabilityProbe(legacyProvider)
                : _providerRegistry.GetRequired(providerId).AvailabilityProbe();
        // The same TimeProvider feeds the snapshot throttle, so an injected provider controls both
        // runtime event timing and throttle timing.
        _runtimeEventTimeProvider = runtimeEventTimeProvider ?? TimeProvider.System;
        _runtimeSnapshotThrottle = new RuntimeSnapshotThrottle(
            _runtimeEventTimeProvider,
            RuntimeSnapshotThrottleWindow);
        _settings = AgentSettings.Default(AgentSettingsStore.ResolveDefaultWorkspace());
        _audioHost = audioHost;
        // A host is created only when none was passed and at least one of the three audio services
        // is missing, since each default service needs a host. For example, if all three services
        // are passed and there is no host, _audioHost stays null and none of the `!` expressions
        // below is evaluated, because ?? skips its right side.
        if (_audioHost is null && (audioDeviceService is null || voiceCaptureService is null || speechPlaybackService is null))
        {
            _audioHost = new DesktopAudioEngineHost(Capability.Playback, null);
        }

        // The `!` only silences the nullable warning; the host expression is reached only when the
        // device service argument is null, and in that case a host exists.
        _audioDeviceService = audioDeviceService ?? new DesktopAudioDeviceService(_audioHost!);
        _microphoneCaptureCoordinator = microphoneCaptureCoordinator ?? new MicrophoneCaptureCoordinator();
        // The handlers are subscribed here, before the capture service, playback service and TTS
        // pipeline fields below are assigned.
        _audioDevicesChangedHandler = OnAudioDevicesChanged;
        _audioRoutingStateChangedHandler = OnAudioRoutingStateChanged;
        _microphoneCaptureStateChangedHandler = OnMicrophoneCaptureStateChanged;
        _audioDeviceService.DevicesChanged += _audioDevicesChangedHandler;
        _audioDeviceService.RoutingStateChanged += _audioRoutingStateChangedHandler;
        _microphoneCaptureCoordinator.StateChanged += _microphoneCaptureStateChangedHandler;
        // A null, empty or whitespace-only explicit playback device name counts as no explicit
        // preference.
        _isExplicitPlaybackDevicePreferenceActive =
            !string.IsNullOrWhiteSpace(_audioDeviceService.ExplicitPlaybackDeviceName);
        // The default capture service gets the same host and device service as the default device
        // service.
        _voiceCaptureService = voiceCaptureService ?? CreateDefaultVoiceCaptureService(_audioHost!, _audioDeviceService);
        // The default VAD provider is a static lambda returning VadProfile.ConversationDefault;
        // the provider is stored, so the profile is read each time it is needed rather than once
        // here.
        _conversationVadProfileProvider = conversationVadProfileProvider ?? (static () => VadProfile.ConversationDefault);
        // The default playback service also receives the microphone capture coordinator, which is
        // resolved above so it is available here.
        _speechPlaybackService = speechPlaybackService ?? CreateDefaultSpeechPlaybackService(
            _audioHost!,
            _audioDeviceService,
            _microphoneCaptureCoordinator);
        // Missing clients fall back to shared Noop instances, so these fields are never null after
        // construction.
        _llmChatClient = llmChatClient ?? NoopDesktopLlmChatClient.Instance;
        // The default compaction service is built after _llmChatClient is resolved, so it gets the
        // passed client or the Noop client, never null.
        _conversationCompactionService = conversationCompactionService
            ?? new ConversationCompactionService(_chatHistoryStore, _llmChatClient, _backendAccessTokenProvider);
        _characterAiClient = characterAiClient ?? NoopDesktopCharacterAiClient.Instance;
        _memoryClient = memoryClient ?? NoopDesktopMemoryClient.Instance;
        _llmObservabilityClient = llmObservabilityClient ?? NoopDesktopLlmObservabilityClient.Instance;
        // The playback coordinator binds the renderer session to the resolved playback service for
        // the Desktop renderer target.
        _speechPlaybackCoordinator = new SpeechPlaybackCoordinator(
            _rendererSession,
            _speechPlaybackService,
            CharacterRendererTarget.Desktop);
        // The prompt builder shares the same character AI client, token provider and LLM client as
        // the rest of the daemon.
        _promptBuilderService = new CharacterPromptBuilderService(_characterAiClient, _backendAccessTokenProvider, _llmChatClient);
        // When the environment yields no trace writer, the sink stays null. Otherwise the sink is
        // the Write method bound to that one writer instance.
        TtsQaTraceWriter? ttsQaTraceWriter = TtsQaTraceWriter.TryCreateFromEnvironment();
        Action<TtsSpeechSegmentTraceEvent, byte[]?>? speechTraceSink = ttsQaTraceWriter is null
            ? null
            : ttsQaTraceWriter.Write;
        // The pipeline gets the lip-sync factory, a static id generator that returns a new
        // "speech" id per call, and the segment failure callback. The optional trace sink is
        // passed through, and so is emotionAnalysisClient, which may still be null.
        _ttsSpeechPlaybackPipeline = new TtsSpeechPlaybackPipeline(
            _speechClient,
            _speechPlaybackCoordinator,
            CreateLipSyncTrack,
            static () => CreateId("speech"),
            OnSpeechSegmentFailed,
            speechTraceSink,
            emotionAnalysisClient);
    }

    /// <summary>
    /// Builds the capture service on a host it does not own. Both arguments are checked before
    /// construction, and the health argument is passed as null.
    /// </summary>
    internal static DesktopVoiceCaptureService CreateDefaultVoiceCaptureService(
        IDesktopAudioOperationHost audioHost,
        IDesktopAudioDeviceService audioDeviceService)
    {
        // A null host or device service throws ArgumentNullException here, before any service
        // object is created.
        ArgumentNullException.ThrowIfNull(audioHost);
        ArgumentNullException.ThrowIfNull(audioDeviceService);
        // ownsHost is false because the engine belongs to the passed host; the capture
        // service shares it with the device and playback services rather than starting its own.
        return new DesktopVoiceCaptureService(audioHost, health: null, ownsHost: false, audioDeviceService);
    }
}
