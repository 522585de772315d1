/*
 * Turns worker session JSON into deduplicated text lines and trims long text at a line boundary,
 * closing any open code fence. It also loads the character library, migrates a legacy voicepacket
 * setting, and builds an AgentSnapshot of daemon, character, work, audio and readiness state for
 * SnapshotChanged. Shared state flows through _selectedCharacter, _settings and _characterLibrary.
 * Loading or migration updates these fields, and snapshot building reads them. Snapshots are built
 * under _snapshotEmissionLock and are checked against the user session generation both before and
 * after they are built.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Motion.Models;
using SoundFlow.Abstracts;
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Components;
using SoundFlow.Enums;
using SoundFlow.Interfaces;
using SoundFlow.Providers;
using SoundFlow.Structs;
using Avalonia.Threading;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Walks the JSON depth-first and collects values whose property names mark them as content
    /// into lines; seen drops repeats. Array items inherit the enclosing property name, so strings
    /// inside a "text" array count. Example: {"item":{"text":"hi","id":3}} recurses into item at
    /// depth 1 and reaches text at depth 2, which adds "hi"; id is skipped because it is not a
    /// content name.
    /// </summary>
    private static void CollectWorkerSessionContent(
        JsonElement element,
        List<string> lines,
        HashSet<string> seen,
        string propertyName,
        int depth)
    {
        // Recursion stops once depth exceeds this constant, and deeper subtrees are dropped
        // without notice.
        if (depth > AudioRoutingCompareExchangeAttemptCount)
        {
            return;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    CollectWorkerSessionContent(
                        property.Value,
                        lines,
                        seen,
                        property.Name,
                        depth + 1);
                }

                break;
            // An all-string command array such as ["git","status"] becomes one line, "git status",
            // with blank items removed. An empty array also passes All, but it joins to "" and is
            // then ignored by AddWorkerSessionLine. Mixed arrays fall through to per-item
            // recursion under the same property name.
            case JsonValueKind.Array when IsWorkerCommandProperty(propertyName):
                var commandItems = element.EnumerateArray().ToArray();
                if (commandItems.All(item => item.ValueKind == JsonValueKind.String))
                {
                    AddWorkerSessionLine(
                        string.Join(" ", commandItems
                            .Select(item => item.GetString())
                            .Where(value => !string.IsNullOrWhiteSpace(value))),
                        lines,
                        seen);
                    break;
                }

                foreach (var item in element.EnumerateArray())
                {
                    CollectWorkerSessionContent(item, lines, seen, propertyName, depth + 1);
                }

                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                {
                    CollectWorkerSessionContent(item, lines, seen, propertyName, depth + 1);
                }

                break;
            // Strings under names that are not content names are ignored, as are nulls under any
            // name.
            case JsonValueKind.String when IsWorkerContentProperty(propertyName):
                AddWorkerSessionLine(element.GetString(), lines, seen);
                break;
            // Numbers and booleans are kept as raw JSON text, so a status of true is recorded as
            // the line "true".
            case JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
                when IsWorkerContentProperty(propertyName):
                AddWorkerSessionLine(element.GetRawText(), lines, seen);
                break;
        }
    }

    /// <summary>
    /// Matching trims the name and ignores case, so "  Text " counts as content.
    /// </summary>
    private static bool IsWorkerContentProperty(string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return false;
        }

        return propertyName.Trim().ToLowerInvariant() switch
        {
            "text" or
            "content" or
            "message" or
            "summary" or
            "command" or
            "output" or
            "stdout" or
            "stderr" or
            "status" or
            "cmd" or
            "title" or
            "error" => true,
            _ => false
        };
    }

    /// <summary>
    /// These names are a subset of the content names; a null name yields false.
    /// </summary>
    private static bool IsWorkerCommandProperty(string? propertyName)
    {
        var normalized = propertyName?.Trim().ToLowerInvariant();
        return normalized is "command" or "cmd";
    }

    /// <summary>
    /// Line endings are normalized before deduplication, so "a\r\nb" and "a\nb" collapse into one
    /// entry. Lines keep the order in which they first appear.
    /// </summary>
    private static void AddWorkerSessionLine(
        string? value,
        List<string> lines,
        HashSet<string> seen)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var normalized = NormalizeWorkerSessionContent(value);
        if (!seen.Add(normalized))
        {
            return;
        }

        lines.Add(normalized);
    }

    /// <summary>
    /// CRLF must be replaced before lone CR; in the reverse order each CRLF would become two
    /// newlines.
    /// </summary>
    private static string NormalizeWorkerSessionContent(string value)
    {
        return value.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    }

    /// <summary>
    /// Prefers to cut at a newline. With maxLength 100, a last newline at index 60 (at least 50) is
    /// used. One at 20 falls below half, so the next newline from 100 to 612 is taken, otherwise a
    /// hard cut at 100. The result can therefore exceed maxLength by up to 512 characters plus the
    /// ellipsis line and any closing fence.
    /// </summary>
    private static string TruncateWorkerSessionContent(string text, int maxLength)
    {
        if (text.Length <= maxLength)
        {
            return text;
        }

        var cutIndex = text.LastIndexOf('\n', maxLength - 1);
        // A missing newline gives -1, which also lands in this branch.
        if (cutIndex < maxLength / 2)
        {
            var nextNewline = text.IndexOf('\n', maxLength);
            cutIndex = nextNewline >= 0 && nextNewline <= maxLength + 512
                ? nextNewline
                : maxLength;
        }

        // If the cut would fall between a high and a low surrogate, it steps back one char so the
        // pair is dropped whole instead of being split.
        if (cutIndex > 0 && cutIndex < text.Length &&
            char.IsHighSurrogate(text[cutIndex - 1]) && char.IsLowSurrogate(text[cutIndex]))
        {
            cutIndex--;
        }

        // Trailing line breaks are trimmed before the "..." marker line so no blank line appears
        // before it.
        var truncated = text[..cutIndex].TrimEnd('\r', '\n') + "\n...";
        // If the kept text ends inside a code fence, a matching fence is appended. For example,
        // "```cs\ncode\n..." gains "\n```", so the marker is not swallowed into the code block.
        var openingFence = FindOpenWorkerSessionCodeFence(truncated);
        return openingFence is null ? truncated : truncated + "\n" + openingFence;
    }

    /// <summary>
    /// Tracks fences line by line. A fence opens with at most three leading spaces and a run of
    /// three or more backticks or tildes. It closes on a line with the same character, a run at
    /// least as long, and only whitespace after it. Returns a fence of the open run's length, or
    /// null when none is open.
    /// </summary>
    private static string? FindOpenWorkerSessionCodeFence(string text)
    {
        char? marker = null;
        var markerLength = 0;
        foreach (var line in text.Split('\n'))
        {
            var index = 0;
            // At most four spaces are counted; reaching four means the line is indented code, not
            // a fence.
            while (index < line.Length && index < 4 && line[index] == ' ')
            {
                index++;
            }

            if (index > 3 || index >= line.Length || line[index] is not ('`' or '~'))
            {
                continue;
            }

            var candidate = line[index];
            var length = 0;
            while (index + length < line.Length && line[index + length] == candidate)
            {
                length++;
            }

            if (length < 3)
            {
                continue;
            }

            // An opening fence may carry trailing text such as "```python", which is allowed only
            // here.
            if (marker is null)
            {
                marker = candidate;
                markerLength = length;
                continue;
            }

            // Inside an open fence, a run with a different character, a shorter length or trailing
            // text is treated as content and does not close the fence.
            if (marker == candidate &&
                length >= markerLength &&
                string.IsNullOrWhiteSpace(line[(index + length)..]))
            {
                marker = null;
                markerLength = 0;
            }
        }

        return marker.HasValue
            ? new string(marker.Value, markerLength)
            : null;
    }

    /// <summary>
    /// Both chat generations advance only when the id (compared ignoring case) or the purpose
    /// changes. Replacing the profile with one that differs in other fields keeps the generations.
    /// </summary>
    private void SetSelectedCharacterProfile(CharacterProfile character)
    {
        lock (_normalChatContextGate)
        {
            if (!string.Equals(_selectedCharacter.Id, character.Id, StringComparison.OrdinalIgnoreCase) ||
                _selectedCharacter.Purpose != character.Purpose)
            {
                _normalChatContextGeneration++;
                _normalChatRefreshRequestGeneration++;
            }

            _selectedCharacter = character;
        }
    }

    /// <summary>
    /// Loads the library, selects its chosen character and passes that character's voices to the
    /// speech client. Cancellation propagates. Any other failure installs the fallback character,
    /// clears voices and records the error. With warnings, the first three are shown; with 5
    /// warnings, for example, three lines are followed by "ほか 2 件".
    /// </summary>
    private async Task LoadCharacterLibraryAsync(string? selectedCharacterId, CancellationToken cancellationToken)
    {
        try
        {
            var library = await _characterLibraryStore
                .LoadAsync(selectedCharacterId, cancellationToken)
                .ConfigureAwait(false);
            // Checked after the await so that a cancelled call never stores a library that arrived
            // late.
            cancellationToken.ThrowIfCancellationRequested();
            _characterLibrary = library;
            SetSelectedCharacterProfile(_characterLibrary.SelectedCharacter);
            _settings = _settings with { SelectedCharacterId = _selectedCharacter.Id };
            _speechClient.SetSelectedVoicepacketId(_selectedCharacter.VoicepacketId);
            _speechClient.SetSelectedMarketplaceVoice(_selectedCharacter.MarketplaceVoice);

            if (_characterLibrary.Warnings.Count > 0)
            {
                _lastError = string.Join(
                    Environment.NewLine,
                    _characterLibrary.Warnings.Take(3));
                if (_characterLibrary.Warnings.Count > 3)
                {
                    _lastError += $"{Environment.NewLine}ほか {_characterLibrary.Warnings.Count - 3} 件";
                }

                _lastStatus = "一部キャラクター設定を読み込めませんでした。";
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation that arrives alongside a load failure is rethrown instead of installing
            // the fallback.
            cancellationToken.ThrowIfCancellationRequested();
            _characterLibrary = null;
            SetSelectedCharacterProfile(CreateFallbackCharacter());
            _settings = _settings with { SelectedCharacterId = _selectedCharacter.Id };
            _speechClient.SetSelectedVoicepacketId(null);
            _speechClient.SetSelectedMarketplaceVoice(null);
            _lastError = "キャラクター設定の読み込みに失敗しました: " + ex.Message;
        }
    }

    /// <summary>
    /// Moves a global SelectedVoicepacketId from settings onto the selected character, then clears
    /// the setting. A null or empty Guid only resyncs the speech client. An empty loaded library
    /// clears the setting and voices. A character without a voicepacket receives the legacy id
    /// through the store. A character that already has one keeps it, and the legacy value is
    /// discarded.
    /// </summary>
    private async Task MigrateLegacySelectedVoicepacketAsync(CancellationToken cancellationToken)
    {
        if (_settings.SelectedVoicepacketId is not { } legacyVoicepacketId ||
            legacyVoicepacketId == Guid.Empty)
        {
            _speechClient.SetSelectedVoicepacketId(_selectedCharacter.VoicepacketId);
            _speechClient.SetSelectedMarketplaceVoice(_selectedCharacter.MarketplaceVoice);
            return;
        }

        // A null library does not match this pattern, so after a failed load the migration
        // continues past this branch.
        if (_characterLibrary is { Characters.Count: 0 })
        {
            await CommitSettingsMutationAsync(
                current => current with { SelectedVoicepacketId = null },
                cancellationToken).ConfigureAwait(false);
            _speechClient.SetSelectedVoicepacketId(null);
            _speechClient.SetSelectedMarketplaceVoice(null);
            return;
        }

        if (!_selectedCharacter.VoicepacketId.HasValue)
        {
            var library = await _characterLibraryStore
                .SetCharacterVoicepacketAsync(_selectedCharacter.Id, legacyVoicepacketId, cancellationToken)
                .ConfigureAwait(false);
            // Checked before adopting the returned library so that a cancelled call leaves the
            // current selection untouched.
            cancellationToken.ThrowIfCancellationRequested();
            _characterLibrary = library;
            SetSelectedCharacterProfile(_characterLibrary.SelectedCharacter);
        }

        // The setting is cleared only after the character update, so a failure in the store call
        // leaves the legacy id in settings.
        await CommitSettingsMutationAsync(
            current => current with { SelectedVoicepacketId = null },
            cancellationToken).ConfigureAwait(false);
        _speechClient.SetSelectedVoicepacketId(_selectedCharacter.VoicepacketId);
        _speechClient.SetSelectedMarketplaceVoice(_selectedCharacter.MarketplaceVoice);
    }

    /// <summary>
    /// Without a library, only the current character is listed. A loaded but empty library yields
    /// an empty list, not the fallback.
    /// </summary>
    private IReadOnlyList<CharacterSummaryView> BuildCharacterSummaries()
    {
        if (_characterLibrary is null)
        {
            return BuildCharacterSummaries([_selectedCharacter]);
        }

        return _characterLibrary.Characters.Count == 0
            ? Array.Empty<CharacterSummaryView>()
            : BuildCharacterSummaries(_characterLibrary.Characters);
    }

    private IReadOnlyList<CharacterSummaryView> BuildCharacterSummaries(IReadOnlyList<CharacterProfile> characters)
    {
        // Each summary is told the selected id so it can mark which entry is current.
        return characters.Select(character =>
            CharacterSummaryView.FromProfile(character, _selectedCharacter.Id)).ToArray();
    }

    /// <summary>
    /// Returns null unless the character has a directory and a valid, non-empty motion map.
    /// Assignments missing a target or a loadable asset are dropped, and null is also returned when
    /// none remain.
    /// </summary>
    private CharacterMotionSourceView? BuildSelectedCharacterMotionSource()
    {
        if (string.IsNullOrWhiteSpace(_selectedCharacter.DirectoryPath) ||
            _selectedCharacter.MotionMap.IsInvalid ||
            _selectedCharacter.MotionMap.Assignments.Length == 0)
        {
            return null;
        }

        var assignments = _selectedCharacter.MotionMap.Assignments
            .Where(assignment => !string.IsNullOrWhiteSpace(assignment.Target) &&
                                 assignment.Asset is not null &&
                                 HasLoadableMotionAsset(assignment.Asset))
            .ToArray();
        return assignments.Length == 0
            ? null
            : new CharacterMotionSourceView(
                _selectedCharacter.Id,
                _selectedCharacter.DirectoryPath,
                assignments);
    }

    /// <summary>
    /// A non-blank Path makes any asset loadable, whatever its source. Otherwise a "marketplace"
    /// source needs product, release and item ids that are all non-empty. A "catalog" source needs
    /// a non-empty motion id. Sources are compared ignoring case, and any other source is rejected.
    /// </summary>
    internal static bool HasLoadableMotionAsset(MotionAssetRef asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (!string.IsNullOrWhiteSpace(asset.Path))
        {
            return true;
        }

        if (string.Equals(asset.Source, "marketplace", StringComparison.OrdinalIgnoreCase))
        {
            return asset.ProductId is { } productId &&
                   productId != Guid.Empty &&
                   asset.ReleaseId is { } releaseId &&
                   releaseId != Guid.Empty &&
                   asset.ItemId is { } itemId &&
                   itemId != Guid.Empty;
        }

        return string.Equals(asset.Source, "catalog", StringComparison.OrdinalIgnoreCase) &&
               asset.MotionId is { } motionId &&
               motionId != Guid.Empty;
    }

    /// <summary>
    /// Builds a conversation-only default used when the library cannot load. Both timestamps are
    /// taken at call time, so two fallbacks differ in those fields.
    /// </summary>
    private static CharacterProfile CreateFallbackCharacter()
    {
        var now = DateTimeOffset.UtcNow;
        return new CharacterProfile(
            7,
            "default",
            "Daldalix",
            "落ち着いた会話で作業を支える標準キャラクター",
            null,
            null,
            "prompt.txt",
            CharacterLlmSettings.Default,
            now,
            now,
            CharacterPurpose.ConversationOnly)
        {
            PromptText = LocalAgentDefaults.CharacterSystemPrompt,
            MotionMap = CharacterMotionMap.Empty
        };
    }

    private bool IsCharacterThread(string? threadId)
    {
        // A blank id never matches, even when the stored thread id is also blank.
        return !string.IsNullOrWhiteSpace(threadId) &&
               threadId == _characterThreadId;
    }

    private bool IsWorkThread(string? threadId)
    {
        // The same blank-id rule applies here, so an unset work thread matches nothing.
        return !string.IsNullOrWhiteSpace(threadId) &&
               threadId == _workThreadId;
    }

    private IReadOnlyList<VoiceTranscriptionPendingMessage>
        GetPendingWorkChatVoiceTranscriptions()
    {
        // Copied under the lock into an array ordered oldest first, so callers get a stable list.
        lock (_voiceInputTasksLock)
        {
            return _pendingVoiceTranscriptions.Values
                .Where(pending =>
                    pending.Target.SourceKind == ChatSourceKind.WorkChat)
                .OrderBy(pending => pending.CreatedAt)
                .ToArray();
        }
    }

    /// <summary>
    /// Reads the session generation under _userSessionLock and returns early if it differs from the
    /// expected one. It then builds under _snapshotEmissionLock and rechecks the generation
    /// afterwards. A snapshot built while the session changed is dropped, so data from an old
    /// session is never published.
    /// </summary>
    private void EmitSnapshot(long? expectedUserSessionGeneration = null)
    {
        if (IsRuntimeEventSnapshotSuppressed())
        {
            return;
        }

        long userSessionGeneration;
        AgentSnapshot snapshot;
        lock (_userSessionLock)
        {
            userSessionGeneration = _userSessionGeneration;
            if (expectedUserSessionGeneration.HasValue &&
                userSessionGeneration != expectedUserSessionGeneration.Value)
            {
                return;
            }
        }

        lock (_snapshotEmissionLock)
        {
            // Incremented inside the lock so numbers rise in build order. Snapshots dropped by the
            // later check still use up a number, so receivers may see gaps.
            var snapshotSequence = ++_snapshotSequence;
            // Work-assistant characters get the work chat and approvals with an empty transcript.
            // Other purposes get an empty work chat and no approvals, but do get the transcript
            // and normal chat conversation id.
            var isWorkActivity = _selectedCharacter.Purpose == CharacterPurpose.WorkAssistant;
            // The fifth work-chat flag needs a connection, a running task, and both thread and
            // turn ids to be present.
            var workChat = isWorkActivity
                ? new AgentWorkChatSnapshot(
                    _workChatSnapshot,
                    _workerTitle,
                    _workerStatus,
                    _workerDetailText,
                    _codexConnected && _isWorkRunning && !string.IsNullOrWhiteSpace(_workThreadId) &&
                        !string.IsNullOrWhiteSpace(_workTurnId),
                    _isWorkRunning)
                {
                    LatestWorkerResult = _latestWorkerResult,
                    PendingVoiceTranscriptions = GetPendingWorkChatVoiceTranscriptions(),
                    PendingAssistantResponse =
                        Volatile.Read(ref _pendingWorkChatAssistantResponse)
                }
                : new AgentWorkChatSnapshot(null, string.Empty);
            snapshot = new AgentSnapshot(
                _daemonStatus,
                _codexConnected,
                _authStatus,
                _settings.Workspace,
                _selectedCharacter.Id,
                BuildCharacterSummaries(),
                _characterLibrary?.Revision ?? 0,
                _selectedCharacter.PromptText,
                _isCharacterResponding,
                isWorkActivity && _isWorkRunning,
                _isVoiceListening,
                _isChatVisible,
                _voiceStatus,
                _voiceInputLevel,
                _lastStatus,
                _lastError,
                isWorkActivity ? Array.Empty<TranscriptEntry>() : _transcript.ToArray(),
                _microphones.ToArray(),
                _settings.SelectedMicrophoneDeviceId,
                _selectedCharacter.VoicepacketId,
                isWorkActivity ? _approvals.ToArray() : Array.Empty<ApprovalRequestView>(),
                _selectedCharacter.Llm.Character,
                ResolveCurrentWorkModel(),
                _workModelOptions,
                BuildSelectedCharacterMotionSource(),
                _selectedCharacter.Purpose,
                workChat,
                _settings.ResolvedRuntime.Provider,
                _providerRegistry.ResolveDisplayName(_settings.ResolvedRuntime.ProviderId),
                _codexConnected,
                _providerAvailable,
                _providerUnavailableMessage,
                CanCurrentCharacterAcceptImages(),
                _selectedCharacter.Purpose == CharacterPurpose.WorkAssistant &&
                    CanCurrentWorkerAcceptImages(),
                ResolveImageAttachmentStatus(),
                _voiceCaptureEnabled,
                IsVoiceInterruptAvailable(),
                userSessionGeneration,
                _workModelCatalogAvailable,
                _workModelCatalogUnavailableMessage,
                _workConfiguration,
                BuildRuntimeReadinessSnapshot(),
                _settings.ResolvedRuntime.ProviderId,
                snapshotSequence,
                ResolveSavedCodexPermissionMode())
            {
                // Effective device fields fall back to empty strings when routing has no effective
                // device; only the speaker ordinal stays null.
                Speakers = _speakers.ToArray(),
                MicrophoneSelectionMode = _settings.MicrophoneSelectionMode,
                SpeakerSelectionMode = _settings.SpeakerSelectionMode,
                SelectedSpeakerDeviceName = _selectedSpeakerDeviceName,
                SelectedSpeakerDeviceNameOrdinal = _selectedSpeakerDeviceNameOrdinal,
                EffectiveMicrophoneDeviceId = _audioRoutingState.EffectiveMicrophone
                    ?.DeviceId
                    ?? string.Empty,
                EffectiveMicrophoneDeviceLabel = _audioRoutingState.EffectiveMicrophone?.Label
                    ?? string.Empty,
                EffectiveSpeakerDeviceName = _audioRoutingState.EffectiveSpeaker?.DeviceName
                    ?? string.Empty,
                EffectiveSpeakerDeviceNameOrdinal = _audioRoutingState.EffectiveSpeaker
                    ?.DeviceNameOrdinal,
                EffectiveSpeakerDeviceLabel = _audioRoutingState.EffectiveSpeaker?.Label
                    ?? string.Empty,
                NormalChatConversationId = isWorkActivity
                    ? null
                    : _normalChatSnapshot?.ActiveConversation.Id
            };
        }

        // Second check: the session may have changed while the snapshot was being built.
        lock (_userSessionLock)
        {
            if (_userSessionGeneration != userSessionGeneration ||
                (expectedUserSessionGeneration.HasValue &&
                 userSessionGeneration != expectedUserSessionGeneration.Value))
            {
                return;
            }
        }

        // Raised after every lock is released, so handlers never run while these locks are held.
        SnapshotChanged?.Invoke(snapshot);
    }

    /// <summary>
    /// Reads permission_mode from the "openai-codex" provider configuration. A missing
    /// configuration or missing string yields "standard"; any other value is normalized by
    /// CodexPermissionModes.
    /// </summary>
    private string ResolveSavedCodexPermissionMode()
    {
        if (!_settings.TryGetProviderConfiguration(
                "openai-codex",
                out var configuration) ||
            !configuration.TryGetString("permission_mode", out var value))
        {
            return "standard";
        }

        return CodexPermissionModes.Normalize(value);
    }

    /// <summary>
    /// Unavailable takes precedence over Working, and Working over the daemon status. "ready" is
    /// Ready when connected, and Error when not connected but an error exists. An unknown or null
    /// status with an error is Error. Status matching ignores case.
    /// </summary>
    private static AgentHealthStatusCategory ResolveHealthStatusCategory(
        string? daemonStatus,
        bool isConnected,
        bool isAvailable,
        bool isWorking,
        bool hasLastError)
    {
        if (!isAvailable)
        {
            return AgentHealthStatusCategory.Unavailable;
        }

        if (isWorking)
        {
            return AgentHealthStatusCategory.Working;
        }

        return daemonStatus?.ToLowerInvariant() switch
        {
            "stopped" => AgentHealthStatusCategory.Stopped,
            "starting" => AgentHealthStatusCategory.Starting,
            "ready" when isConnected => AgentHealthStatusCategory.Ready,
            "ready" when hasLastError => AgentHealthStatusCategory.Error,
            "ready" => AgentHealthStatusCategory.Ready,
            _ when hasLastError => AgentHealthStatusCategory.Error,
            _ => AgentHealthStatusCategory.Unknown
        };
    }

    private AgentRuntimeReadinessSnapshot BuildRuntimeReadinessSnapshot()
    {
        // Connected wins. A "starting" daemon is Connecting. A recorded connection failure is
        // Failed. Anything else is Disconnected.
        var connection = _codexConnected
            ? AgentConnectionState.Connected
            : string.Equals(_daemonStatus, "starting", StringComparison.OrdinalIgnoreCase)
                ? AgentConnectionState.Connecting
                : _providerUnavailableIsConnectionFailure
                    ? AgentConnectionState.Failed
                    : AgentConnectionState.Disconnected;
        // Auth strings are mapped ignoring case. Unrecognized values become Unknown, which does
        // not block runnability.
        var normalizedAuthentication = _authStatus.ToLowerInvariant() switch
        {
            "authenticated" => AgentAuthenticationState.Authenticated,
            "required" or "login_required" or "unauthenticated" or "missing" =>
                AgentAuthenticationState.Required,
            "failed" or "error" => AgentAuthenticationState.Failed,
            _ => AgentAuthenticationState.Unknown
        };
        // Runnable only when all four hold: installed and available, connected, auth neither
        // Required nor Failed, and a runnable work configuration.
        var isRunnable = _providerInstallationState == AgentInstallationState.Available &&
                         connection == AgentConnectionState.Connected &&
                         normalizedAuthentication is not (AgentAuthenticationState.Required or
                         AgentAuthenticationState.Failed) &&
                         _workConfiguration.IsRunnable;
        // The message follows the same precedence: installation problem, then a disconnected or
        // failed connection, then auth, then the configuration's own message. A Connecting state
        // falls through to the auth and configuration checks.
        var message = _providerInstallationState is AgentInstallationState.Missing or
            AgentInstallationState.Invalid
            ? _providerUnavailableMessage
            : connection is AgentConnectionState.Disconnected or AgentConnectionState.Failed
                ? _providerUnavailableMessage
                : normalizedAuthentication is AgentAuthenticationState.Required or
                    AgentAuthenticationState.Failed
                    ? "WorkerAI Providerの認証状態を設定画面で再確認してください。"
                    : _workConfiguration.Message;
        return new AgentRuntimeReadinessSnapshot(
            _providerInstallationState,
            connection,
            normalizedAuthentication,
            _workConfiguration.State,
            isRunnable,
            message);
    }

    /// <summary>
    /// Atomically bumps the configuration request generation and clears the model options. It then
    /// publishes a NotRequested configuration that carries message; the same text becomes the model
    /// catalog's unavailable message.
    /// </summary>
    private void ResetWorkConfiguration(string message)
    {
        Interlocked.Increment(ref _runtimeConfigurationRequestGeneration);
        _workModelOptions = Array.Empty<AgentModelDescriptor>();
        _publishedWorkConfiguration = new AgentConfigurationSnapshot(
            AgentConfigurationPublicationState.NotRequested,
            Array.Empty<AgentConfigurationOptionDescriptor>(),
            message);
        // The working and published configurations point to the same instance after a reset.
        _workConfiguration = _publishedWorkConfiguration;
        _workModelCatalogAvailable = false;
        _workModelCatalogUnavailableMessage = message;
    }
}
