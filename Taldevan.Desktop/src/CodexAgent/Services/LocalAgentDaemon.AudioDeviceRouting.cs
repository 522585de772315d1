/*
 * Handles character reply previews, skipping past conversation history, and audio device refresh
 * and routing for the local agent daemon. A preview builds a prompt from the character settings
 * being edited. It sends that prompt to the backend LLM chat client when the provider is OpenAI,
 * and to the character AI client otherwise, then reads the assistantReply field from the JSON
 * reply. Audio refreshes and device-change reconciliation take four gates in a fixed order, pause
 * the continuous conversation capture, let the capture coordinator decide a routing, persist its
 * preference and copy it into the fields that snapshots read. Routing states carry revisions, so
 * each apply step compares them with the device service's current revision and an older result
 * never overwrites a newer one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using Taldevan.Shared.BackendDesktop;
using Taldevan.Shared.BackendDesktop.Llm;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon
{
    /// <summary>
    /// Returns the character's next reply for a preview chat, or a fixed fallback message when the
    /// parsed reply is blank. Both provider paths send the same prompt built by
    /// BuildCharacterAiResponseTestPrompt with the operation name "response_test".
    /// </summary>
    public async Task<string> PreviewCharacterResponseAsync(
        string currentPrompt,
        IReadOnlyList<CharacterFewShotExample> fewShotExamples,
        IReadOnlyList<CharacterPreviewChatMessage> history,
        string userMessage,
        CharacterLlmSettings llmSettings,
        CancellationToken cancellationToken)
    {
        // The operation scope is disposed when the method exits. Its token replaces the caller's
        // token, so every later await and cancellation check observes the scope's token.
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken)
            .ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;

        // Only the OpenAI kind goes through the generic backend LLM chat path. Every other kind
        // falls through to the character AI client below.
        var providerKind = ResolveBackendCharacterProviderKind(llmSettings.CharacterProvider);
        if (providerKind == CharacterLlmProviderKind.OpenAI)
        {
            return await PreviewBackendLlmCharacterResponseAsync(
                currentPrompt,
                fewShotExamples,
                history,
                userMessage,
                llmSettings,
                "response_test",
                cancellationToken).ConfigureAwait(false);
        }

        // A fresh access token is fetched for each preview, and cancellation is checked again
        // before the network call starts.
        var accessToken = await _backendAccessTokenProvider(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var response = await _characterAiClient.PreviewAsync(
            accessToken,
            new CharacterAiCompletionRequest
            {
                Operation = "response_test",
                Prompt = BuildCharacterAiResponseTestPrompt(currentPrompt, fewShotExamples, history, userMessage),
                Model = ResolveCharacterPreviewRequestModel(llmSettings),
                Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["session_id"] = _conversationId,
                    ["conversation_id"] = _conversationId,
                    ["desktop_session_id"] = _rendererSession.SessionId,
                    ["trigger"] = "character_response_preview",
                    ["workspace"] = _settings.Workspace,
                    ["character_id"] = _selectedCharacter.Id
                }
            },
            cancellationToken).ConfigureAwait(false);
        // A cancellation that arrives while the request is in flight is raised here instead of
        // going on to parse the response.
        cancellationToken.ThrowIfCancellationRequested();

        // JsonDocument.Parse throws if the text returned by ExtractJsonObject is not valid JSON,
        // so a malformed reply surfaces as an exception, not as the fallback text.
        using var document = JsonDocument.Parse(ExtractJsonObject(response.Content));
        var reply = GetString(document.RootElement, "assistantReply");
        // A null, empty or whitespace-only reply yields the fallback message. Any other reply is
        // trimmed, for example "  Hi  " becomes "Hi".
        return string.IsNullOrWhiteSpace(reply) ? "応答を生成できませんでした。" : reply.Trim();
    }

    /// <summary>
    /// Sends the preview prompt as a structured chat completion. A developer message tells the
    /// model to return only the next utterance in the given JSON form, and the user message carries
    /// the full prompt. The operation argument becomes the metadata trigger.
    /// </summary>
    private async Task<string> PreviewBackendLlmCharacterResponseAsync(
        string currentPrompt,
        IReadOnlyList<CharacterFewShotExample> fewShotExamples,
        IReadOnlyList<CharacterPreviewChatMessage> history,
        string userMessage,
        CharacterLlmSettings llmSettings,
        string operation,
        CancellationToken cancellationToken)
    {
        // The provider kind is resolved again from the settings, because the reasoning-effort
        // normalisation below needs both the kind and the model.
        var providerKind = ResolveBackendCharacterProviderKind(llmSettings.CharacterProvider);
        var provider = ResolveBackendCharacterProvider(providerKind);
        var model = ResolveCharacterPreviewRequestModel(llmSettings);
        // ResponseSchema constrains the output to the shape CharacterPreviewResponseSchema
        // describes, and MaxCompletionTokens caps the reply at 1024 tokens.
        var request = new LlmChatCompletionRequest
        {
            Provider = provider,
            Model = model,
            Messages =
            [
                new LlmChatMessage(
                    "developer",
                    "編集途中のキャラクター設定を使って次の発話だけを返してください。設定文の説明や開示はせず、指定されたJSON形式だけを返してください。"),
                new LlmChatMessage(
                    "user",
                    BuildCharacterAiResponseTestPrompt(
                        currentPrompt,
                        fewShotExamples,
                        history,
                        userMessage))
            ],
            ResponseSchema = ToJsonElement(CharacterPreviewResponseSchema()),
            ReasoningEffort = NormalizeBackendCharacterReasoningEffort(
                providerKind,
                model,
                llmSettings.Character.Effort),
            MaxCompletionTokens = 1024,
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["session_id"] = _conversationId,
                ["conversation_id"] = _conversationId,
                ["desktop_session_id"] = _rendererSession.SessionId,
                ["trigger"] = operation,
                ["workspace"] = _settings.Workspace,
                ["character_id"] = _selectedCharacter.Id
            }
        };
        var accessToken = await _backendAccessTokenProvider(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var response = await _llmChatClient.CompleteAsync(accessToken, request, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Parsing is the same as in the public method: extract a JSON object, read assistantReply,
        // fall back when it is blank.
        using var document = JsonDocument.Parse(ExtractJsonObject(response.Content));
        var reply = GetString(document.RootElement, "assistantReply");
        return string.IsNullOrWhiteSpace(reply) ? "応答を生成できませんでした。" : reply.Trim();
    }
    /// <summary>
    /// Returns the result of ResetNormalChatContextForFutureTurnsAsync. On a non-cancellation
    /// failure it records a user-facing error and pushes a snapshot before rethrowing.
    /// </summary>
    public async Task<bool> SkipConversationHistoryAsync(CancellationToken cancellationToken)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken)
            .ConfigureAwait(false);
        cancellationToken = operationCancellation.Token;

        try
        {
            return await ResetNormalChatContextForFutureTurnsAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without setting _lastError, so a cancelled skip does not
            // show up as an error.
            throw;
        }
        catch (Exception exception)
        {
            // The exception message is appended to the error text, and the snapshot makes that
            // text visible before the exception propagates to the caller.
            _lastError = "過去履歴の取得をスキップできませんでした: " + exception.Message;
            EmitSnapshot();
            throw;
        }
    }

    /// <summary>
    /// Chooses between the full routing refresh and the microphone-only legacy refresh based on
    /// whether a routing state has been published yet.
    /// </summary>
    public async Task RefreshMicrophonesAsync(CancellationToken cancellationToken = default)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken)
            .ConfigureAwait(false);
        // A nonzero revision means the device service already holds a routing state. The full
        // refresh then updates both microphones and speakers, and errors are thrown to the caller.
        if (_audioDeviceService.CurrentRoutingState.Revision != 0)
        {
            await RefreshAudioDevicesCoreAsync(operationCancellation.Token, throwOnError: true).ConfigureAwait(false);
            return;
        }

        // Before any routing exists (revision 0), only the microphone list is refreshed. The core
        // method returns the failure as an exception object instead of throwing it.
        var captureFailure = await RefreshMicrophonesCoreAsync(
            operationCancellation.Token,
            true,
            true,
            true,
            null).ConfigureAwait(false);
        if (captureFailure is not null)
        {
            // The returned failure becomes the inner exception, so the cause is kept under a
            // user-facing message.
            throw new InvalidOperationException("マイク一覧の再読み込みに失敗しました。", captureFailure);
        }
    }

    /// <summary>
    /// Public entry for a full device refresh. Failures are thrown because throwOnError is true.
    /// </summary>
    public async Task RefreshAudioDevicesAsync(CancellationToken cancellationToken = default)
    {
        using var operationCancellation = await CreateUserSessionOperationCancellationAsync(cancellationToken)
            .ConfigureAwait(false);
        await RefreshAudioDevicesCoreAsync(operationCancellation.Token, throwOnError: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Re-reads devices and publishes a new routing under all four audio gates. It pauses
    /// continuous capture during the change and resumes it afterwards. If the microphone is held
    /// while no routing exists yet, it switches to the legacy refresh. When throwOnError is false,
    /// failures other than cancellation only set _lastError.
    /// </summary>
    private async Task RefreshAudioDevicesCoreAsync(
        CancellationToken cancellationToken,
        bool throwOnError = false)
    {
        try
        {
            // The user-session generation is captured before any gate is awaited. The check after
            // the gates then detects a session that ended or restarted while this call was
            // waiting.
            var userSessionGeneration = CaptureRunningUserSessionGeneration(cancellationToken);
            // The gate order here (routing, push-to-talk transition, microphone, speaker) is the
            // same as in ReconcileAudioRoutingAfterDeviceChangeAsync. Keeping both methods in one
            // order stops them from each holding a gate the other waits for.
            await _audioRoutingGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await _pushToTalkTransitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    await _microphoneDeviceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        await _speakerDeviceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                        try
                        {
                        EnsureRunningUserSessionGeneration(userSessionGeneration, cancellationToken);
                        // The state is read once under the gates. Both the suspend choice and the
                        // routing decision compare against this snapshot's revision, so they agree
                        // even if the service publishes meanwhile.
                        var observedState = _audioDeviceService.CurrentRoutingState;
                        // 未取得状態からの初回取得では継続音声入力を停止しない。
                        var suspendedCapture = observedState.Revision == 0
                            ? null
                            : await SuspendContinuousCaptureForAudioRoutingAsync(
                                    userSessionGeneration)
                                .ConfigureAwait(false);
                        // routingState stays null when the decision defers. The deferral flag, not
                        // the null value, decides whether the apply step runs.
                        AudioDeviceRoutingState? routingState = null;
                        var deferredForActiveCapture = false;
                        try
                        {
                            // The callback receives the coordinator's current capture state and
                            // returns the routing to publish, or null to defer. An exception
                            // thrown inside it reaches the catch below.
                            routingState = _microphoneCaptureCoordinator.ExecuteRoutingDecision(
                                captureState =>
                                {
                                    // The NotSupportedException travels through the
                                    // resume-and-rethrow catch (a no-op here, since nothing was
                                    // suspended at revision 0) to the outer handler, which runs
                                    // the legacy refresh.
                                    if (observedState.Revision == 0 && captureState.IsAcquired)
                                    {
                                        // 未取得状態でマイクが確保されているときは旧経路へ回す。
                                        throw new NotSupportedException();
                                    }

                                    // The microphone counts as held by the capture that was just
                                    // paused only when the owner is Conversation and the lease id
                                    // matches the one recorded at suspension. Any other holder,
                                    // including a different Conversation lease, defers the change.
                                    var ownedByContinuousCapture =
                                        suspendedCapture is not null
                                        && captureState.OwnerKind
                                            is MicrophoneCaptureOwnerKind.Conversation
                                        && captureState.LeaseId == suspendedCapture.CaptureLeaseId;
                                    if (captureState.IsAcquired && !ownedByContinuousCapture)
                                    {
                                        // 継続音声入力以外がマイクを確保している間は経路を変更せず保留する。
                                        deferredForActiveCapture = true;
                                        MarkAudioRoutingDeferredUntilMicrophoneAvailable();
                                        return null;
                                    }

                                    // At revision 0 the preference is built from the saved
                                    // settings, and publishing is tried against revision 0. If
                                    // that compare-and-publish fails, control falls through to
                                    // ReconcileCurrentRouting.
                                    if (observedState.Revision == 0
                                        && _audioDeviceService.TryReconcileRouting(
                                            CreateAudioRoutingPreference(),
                                            observedState.Revision,
                                            _voiceCaptureEnabled,
                                            out var safeDefaultRouting))
                                    {
                                        // 未取得状態では現在の設定から経路を解決する。
                                        return safeDefaultRouting;
                                    }

                                    return _audioDeviceService.ReconcileCurrentRouting(
                                        _voiceCaptureEnabled);
                                });
                            // On deferral nothing is applied, and the deferred-dirty flag is left
                            // as it is.
                            if (!deferredForActiveCapture)
                            {
                                // Persists the routing's preference if needed and copies the state
                                // into memory before capture resumes, so the resumed capture uses
                                // the service's latest routing.
                                await ApplyPublishedAudioRoutingStateCoreAsync(
                                        userSessionGeneration,
                                        routingState!,
                                        cancellationToken)
                                    .ConfigureAwait(false);
                                await ResumeContinuousCaptureAfterAudioRoutingAsync(
                                        suspendedCapture,
                                        _audioDeviceService.CurrentRoutingState)
                                    .ConfigureAwait(false);
                                // The flag is cleared only after a successful apply and resume. A
                                // deferral recorded earlier therefore stays pending if either step
                                // throws.
                                Interlocked.Exchange(ref _deferredAudioRoutingDirty, 0);
                            }
                        }
                        catch
                        {
                            // On failure the paused capture is restored or abandoned. The saved
                            // microphone id serves as the fallback when the current routing has
                            // revision 0.
                            await ResumeContinuousCaptureAfterAudioRoutingAsync(
                                    suspendedCapture,
                                    _audioDeviceService.CurrentRoutingState,
                                    _settings.SelectedMicrophoneDeviceId)
                                .ConfigureAwait(false);
                            throw;
                        }
                    }
                    finally
                    {
                        _speakerDeviceGate.Release();
                    }
                    }
                    finally
                    {
                        _microphoneDeviceGate.Release();
                    }
                }
                finally
                {
                    _pushToTalkTransitionGate.Release();
                }
            }
            finally
            {
                _audioRoutingGate.Release();
            }

            // The snapshot is emitted after every gate is released, and it is tagged with the
            // captured session generation.
            EmitSnapshot(userSessionGeneration);
        }
        catch (NotSupportedException)
        {
            // The legacy refresh receives the caller's token and the same throwOnError, so it
            // reports failures the same way.
            await RefreshAudioDevicesLegacyCoreAsync(cancellationToken, throwOnError).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException && !throwOnError)
        {
            // Reached only when throwOnError is false, because the filter excludes cancellation
            // and the throwing mode. Both of those propagate to the caller.
            _lastError = "音声デバイスの再読み込みに失敗しました: " + exception.Message;
            EmitSnapshot();
        }
    }

    /// <summary>
    /// Refreshes microphones and then speakers. Each helper returns its failure instead of
    /// throwing, so the second refresh still runs when the first fails.
    /// </summary>
    private async Task RefreshAudioDevicesLegacyCoreAsync(
        CancellationToken cancellationToken,
        bool throwOnError)
    {
        var microphoneFailure = await RefreshMicrophonesCoreAsync(
            cancellationToken,
            false,
            true,
            true,
            null).ConfigureAwait(false);
        var speakerFailure = await RefreshSpeakersCoreAsync(
            cancellationToken).ConfigureAwait(false);
        // The snapshot is published before any exception, so the lists that did load become
        // visible even when the call then throws.
        EmitSnapshot();
        // && binds tighter than ||, so this returns when not throwing or when both refreshes
        // succeeded.
        if (!throwOnError || microphoneFailure is null && speakerFailure is null)
        {
            return;
        }

        // Null entries are filtered out. One failure becomes the inner exception directly, and two
        // are wrapped together in an AggregateException.
        var failures = new[] { microphoneFailure, speakerFailure }
            .Where(failure => failure is not null)
            .Cast<Exception>()
            .ToArray();
        throw new InvalidOperationException(
            "音声デバイスの再読み込みに失敗しました。接続状態を確認してください。",
            failures.Length == 1 ? failures[0] : new AggregateException(failures));
    }

    /// <summary>
    /// Re-evaluates routing after a device notification, but only if the routing revision still
    /// equals expectedRoutingRevision. A NotSupportedException from any step ends the call
    /// silently.
    /// </summary>
    private async Task ReconcileAudioRoutingAfterDeviceChangeAsync(
        long userSessionGeneration,
        long expectedRoutingRevision,
        CancellationToken cancellationToken)
    {
        // The routing gate is taken before the try, so the finally below releases it only once it
        // is actually held.
        await _audioRoutingGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureRunningUserSessionGeneration(userSessionGeneration, cancellationToken);

            // 通知処理の直前に別操作が発行した最新版を自動検出で古く戻さない。
            if (_audioDeviceService.CurrentRoutingState.Revision != expectedRoutingRevision)
            {
                return;
            }

            // The inner gates are awaited in the same order as in the refresh path.
            await _pushToTalkTransitionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await _microphoneDeviceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    await _speakerDeviceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        // The session and revision checks are repeated after the inner gates,
                        // because another operation may have published while this call waited for
                        // them.
                        EnsureRunningUserSessionGeneration(userSessionGeneration, cancellationToken);
                        if (_audioDeviceService.CurrentRoutingState.Revision
                            != expectedRoutingRevision)
                        {
                            return;
                        }

                        // With a push-to-talk turn active or pending, a device change that left
                        // its microphone connected is deferred. A change that removed the
                        // microphone stops the turn first.
                        if (HasActiveOrPendingPushToTalkTurn())
                        {
                            var activeRouting = _audioDeviceService.CurrentRoutingState;
                            // A null or blank effective device id skips the still-connected check
                            // and falls through to stopping the push-to-talk turn.
                            var activeEffectiveMicrophoneId = activeRouting.EffectiveMicrophone?.DeviceId;
                            // 使用中のマイクがまだ接続されていれば、録音中は評価を保留する。
                            if (!string.IsNullOrWhiteSpace(activeEffectiveMicrophoneId)
                                && _audioDeviceService.GetCaptureDevices().Any(device =>
                                    string.Equals(
                                        device.DeviceId,
                                        activeEffectiveMicrophoneId,
                                        StringComparison.Ordinal)))
                            {
                                MarkAudioRoutingDeferredUntilMicrophoneAvailable();
                                return;
                            }

                            // 使用中のマイクが外れた場合は Push-to-Talk を中止してから経路を再評価する。
                            await StopActivePushToTalkForMicrophoneChangeAsync().ConfigureAwait(false);
                        }

                        // Unlike the refresh path, this suspends whenever continuous capture
                        // qualifies, because the revision here has already matched a published
                        // state.
                        var suspendedCapture = await SuspendContinuousCaptureForAudioRoutingAsync(
                                userSessionGeneration)
                            .ConfigureAwait(false);
                        AudioDeviceRoutingState? routingState = null;
                        var deferredForExternalCapture = false;
                        try
                        {
                            routingState = _microphoneCaptureCoordinator.ExecuteRoutingDecision(
                                captureState =>
                                {
                                    // Conversation-test, character-training and push-to-talk
                                    // holders block the change. A Conversation holder does not,
                                    // because its capture was just suspended.
                                    if (IsExternalMicrophoneCapture(captureState))
                                    {
                                        deferredForExternalCapture = true;
                                        MarkAudioRoutingDeferredUntilMicrophoneAvailable();
                                        return null;
                                    }

                                    return _audioDeviceService.ReconcileCurrentRouting(
                                        _voiceCaptureEnabled);
                                });
                            if (deferredForExternalCapture)
                            {
                                return;
                            }

                            // A routing is applied only when no deferral happened, so routingState
                            // is non-null here.
                            await ApplyPublishedAudioRoutingStateCoreAsync(
                                    userSessionGeneration,
                                    routingState!,
                                    cancellationToken)
                                .ConfigureAwait(false);
                            await ResumeContinuousCaptureAfterAudioRoutingAsync(
                                    suspendedCapture,
                                    _audioDeviceService.CurrentRoutingState)
                                .ConfigureAwait(false);
                            Interlocked.Exchange(ref _deferredAudioRoutingDirty, 0);
                        }
                        catch (Exception routingException)
                        {
                            // Resuming is attempted even after a routing failure. If resuming also
                            // throws, both exceptions are raised together, so neither cause is
                            // lost.
                            try
                            {
                                await ResumeContinuousCaptureAfterAudioRoutingAsync(
                                        suspendedCapture,
                                        _audioDeviceService.CurrentRoutingState)
                                    .ConfigureAwait(false);
                            }
                            catch (Exception resumeException)
                            {
                                throw new AggregateException(
                                    routingException,
                                    resumeException);
                            }

                            // A plain rethrow keeps the routing exception's original stack when
                            // the resume succeeded.
                            throw;
                        }
                    }
                    finally
                    {
                        _speakerDeviceGate.Release();
                    }
                }
                finally
                {
                    _microphoneDeviceGate.Release();
                }
            }
            finally
            {
                _pushToTalkTransitionGate.Release();
            }
        }
        catch (NotSupportedException)
        {
            // NotSupportedException ends the call without error. Unlike the refresh path, no
            // legacy fallback runs here.
            return;
        }
        finally
        {
            _audioRoutingGate.Release();
        }
    }

    /// <summary>
    /// Applies a routing state published by another path, but only while its session generation is
    /// still running and its revision is still current. The snapshot is emitted after the gate is
    /// released.
    /// </summary>
    private async Task ApplyPublishedAudioRoutingStateAsync(
        long userSessionGeneration,
        AudioDeviceRoutingState routingState,
        CancellationToken cancellationToken)
    {
        // 公開された対応表の反映は、他の経路変更と相互排他で行う。
        await _audioRoutingGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A stale generation or a newer revision makes this call a no-op, and no snapshot is
            // emitted.
            if (!IsRunningUserSessionGeneration(userSessionGeneration) ||
                _audioDeviceService.CurrentRoutingState.Revision != routingState.Revision)
            {
                return;
            }

            await ApplyPublishedAudioRoutingStateCoreAsync(
                userSessionGeneration,
                routingState,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _audioRoutingGate.Release();
        }

        if (IsRunningUserSessionGeneration(userSessionGeneration))
        {
            EmitSnapshot(userSessionGeneration);
        }
    }

    /// <summary>
    /// Callers must already hold _audioRoutingGate. The state is matched against the latest
    /// revision before persisting and again before copying it into memory.
    /// </summary>
    private async Task ApplyPublishedAudioRoutingStateCoreAsync(
        long userSessionGeneration,
        AudioDeviceRoutingState routingState,
        CancellationToken cancellationToken)
    {
        EnsureRunningUserSessionGeneration(userSessionGeneration, cancellationToken);
        // This may swap in the service's newer state when its preference is unchanged. A changed
        // preference stops the apply.
        if (!TryResolveLatestEquivalentRoutingState(routingState, out routingState))
        {
            return;
        }

        // The settings are written only when they differ from the routing's preference, so an
        // unchanged preference causes no settings mutation.
        if (!AudioRoutingPreferenceMatchesSettings(routingState.Preference))
        {
            try
            {
                await CommitAudioRoutingPreferenceAsync(
                        routingState.Preference,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // 保存に失敗しても、より新しい状態を古い試行結果で戻さない。
                var authoritativeRouting = _audioDeviceService.CurrentRoutingState;
                // Whichever revision is higher is kept in memory. For example, an authoritative
                // revision 8 wins over a candidate revision 6, while a candidate revision 9 wins
                // over an authoritative revision 7.
                ApplyAudioRoutingStateInMemory(authoritativeRouting.Revision >= routingState.Revision
                    ? authoritativeRouting
                    : routingState);
                throw;
            }
        }

        EnsureRunningUserSessionGeneration(userSessionGeneration, cancellationToken);
        if (!TryResolveLatestEquivalentRoutingState(routingState, out routingState))
        {
            return;
        }

        // 設定の保存中に別の試行が状態を更新し得るため、反映直前にも同じ照合を行う。
        ApplyAudioRoutingStateInMemory(routingState);
    }

    /// <summary>
    /// Copies the five persisted routing fields into the settings through a with-expression. The
    /// explicit playback flag carried by the preference is not among them.
    /// </summary>
    private Task<AgentSettings> CommitAudioRoutingPreferenceAsync(
        AudioDeviceRoutingPreference preference,
        CancellationToken cancellationToken)
    {
        return CommitSettingsMutationAsync(
            current => current with
            {
                MicrophoneSelectionMode = preference.MicrophoneSelectionMode,
                SelectedMicrophoneDeviceId = preference.SelectedMicrophoneDeviceId,
                SpeakerSelectionMode = preference.SpeakerSelectionMode,
                SelectedSpeakerDeviceName = preference.SelectedSpeakerDeviceName,
                SelectedSpeakerDeviceNameOrdinal = preference.SelectedSpeakerDeviceNameOrdinal
            },
            cancellationToken);
    }

    /// <summary>
    /// Returns the candidate when its revision is current. With a newer revision it returns the
    /// current state, and the result is true only if the preference is unchanged.
    /// </summary>
    private bool TryResolveLatestEquivalentRoutingState(
        AudioDeviceRoutingState candidate,
        out AudioDeviceRoutingState resolved)
    {
        var currentRouting = _audioDeviceService.CurrentRoutingState;
        // Same revision: nothing has been published since the candidate was made, so it is used as
        // is.
        if (currentRouting.Revision == candidate.Revision)
        {
            resolved = candidate;
            return true;
        }

        // 選好が変わっていなければ最新の状態を採用し、変わっていれば反映を見送る。
        if (currentRouting.Preference != candidate.Preference)
        {
            // Here resolved holds the current state, but callers stop on false and do not read it.
            resolved = currentRouting;
            return false;
        }

        // For example, a candidate at revision 5 with the current state at revision 7 and an equal
        // preference resolves to the revision-7 state.
        resolved = currentRouting;
        return true;
    }

    /// <summary>
    /// Builds a preference from the saved settings plus the in-memory explicit playback flag. It is
    /// used whenever no routing has been published yet (revision 0).
    /// </summary>
    private AudioDeviceRoutingPreference CreateAudioRoutingPreference()
    {
        return new AudioDeviceRoutingPreference(
            _settings.MicrophoneSelectionMode,
            _settings.SelectedMicrophoneDeviceId,
            _settings.SpeakerSelectionMode,
            _settings.SelectedSpeakerDeviceName,
            _settings.SelectedSpeakerDeviceNameOrdinal,
            _isExplicitPlaybackDevicePreferenceActive);
    }

    /// <summary>
    /// Compares the five persisted fields. The microphone id is compared case-sensitively and the
    /// speaker name case-insensitively, so "Speakers" matches "speakers". The explicit playback
    /// flag is not compared.
    /// </summary>
    private bool AudioRoutingPreferenceMatchesSettings(AudioDeviceRoutingPreference preference)
    {
        return _settings.MicrophoneSelectionMode == preference.MicrophoneSelectionMode
            && string.Equals(
                _settings.SelectedMicrophoneDeviceId,
                preference.SelectedMicrophoneDeviceId,
                StringComparison.Ordinal)
            && _settings.SpeakerSelectionMode == preference.SpeakerSelectionMode
            && string.Equals(
                _settings.SelectedSpeakerDeviceName,
                preference.SelectedSpeakerDeviceName,
                StringComparison.OrdinalIgnoreCase)
            && _settings.SelectedSpeakerDeviceNameOrdinal
                == preference.SelectedSpeakerDeviceNameOrdinal;
    }

    /// <summary>
    /// Replaces the routing state and both device lists under the snapshot lock, so a snapshot
    /// never mixes old and new lists.
    /// </summary>
    private void ApplyAudioRoutingStateInMemory(AudioDeviceRoutingState routingState)
    {
        lock (_snapshotEmissionLock)
        {
            _audioRoutingState = routingState;
            _microphones.Clear();
            _microphones.AddRange(routingState.Microphones);
            _speakers.Clear();
            _speakers.AddRange(routingState.Speakers);
            // The speaker selection comes from _settings, not from routingState. It is only up to
            // date when the preference has been committed first, as the apply path does.
            _selectedSpeakerDeviceName = _settings.SelectedSpeakerDeviceName;
            _selectedSpeakerDeviceNameOrdinal = _settings.SelectedSpeakerDeviceNameOrdinal;
        }
    }

    private bool IsExternalMicrophoneCaptureActive()
    {
        return IsExternalMicrophoneCapture(_microphoneCaptureCoordinator.CurrentState);
    }

    /// <summary>
    /// Only these three owner kinds count as external. Conversation and any other owner kinds
    /// return false.
    /// </summary>
    private static bool IsExternalMicrophoneCapture(MicrophoneCaptureState state)
    {
        return state.OwnerKind is
            MicrophoneCaptureOwnerKind.ConversationTest or
            MicrophoneCaptureOwnerKind.CharacterTraining or
            MicrophoneCaptureOwnerKind.PushToTalk;
    }

    /// <summary>
    /// 選択したマイクを新しいトランスポートへ適用する前に、継続音声入力を
    /// ownershipの世代付きで安全に停止し、成功時だけ会話所有権を解放する。
    /// </summary>
    private async Task<SuspendedContinuousCapture?> SuspendContinuousCaptureForAudioRoutingAsync(
        long userSessionGeneration)
    {
        // The coordinator state and the session id are read once, so the checks and the recorded
        // suspension use the same values.
        var captureState = _microphoneCaptureCoordinator.CurrentState;
        var captureSessionId = _conversationCaptureSessionId;
        // Nothing is suspended, and null is returned, unless the Conversation owner holds the
        // microphone, voice capture is enabled and a capture session id exists.
        if (captureState.OwnerKind != MicrophoneCaptureOwnerKind.Conversation ||
            !_voiceCaptureEnabled ||
            captureSessionId is null)
        {
            return null;
        }

        // CancellationToken.None is used so that only a stopped user session, not a caller's
        // cancellation, ends the suspension at this point.
        EnsureRunningUserSessionGeneration(userSessionGeneration, CancellationToken.None);
        // The lease id, the user-session and voice-input-mode generations and the lifecycle are
        // recorded so the resume step can check that nothing changed. Without a continuous
        // lifecycle, the character display lifecycle is captured instead.
        var suspended = new SuspendedContinuousCapture(
            captureSessionId.Value,
            captureState.LeaseId,
            userSessionGeneration,
            Interlocked.Read(ref _voiceInputModeGeneration),
            Volatile.Read(ref _continuousVoiceInputLifecycle)
                ?? CaptureCharacterDisplayVoiceInputLifecycle());
        // The session id is cleared and the capture generation increased before the stop is
        // awaited, so the old session is no longer current while the stop runs.
        _conversationCaptureSessionId = null;
        Interlocked.Increment(ref _voiceCaptureGeneration);
        try
        {
            // The stop discards captured audio and cannot be cancelled. A false result is turned
            // into an exception, so it takes the same abandon path as a thrown error.
            if (!await _voiceCaptureService.StopAsync(
                    captureSessionId.Value,
                    VoiceCaptureStopMode.Discard,
                    cancellationToken: CancellationToken.None).ConfigureAwait(false))
            {
                throw new InvalidOperationException("切り替え前の音声入力を停止できませんでした。");
            }
        }
        catch
        {
            // The captured session id is passed in explicitly, because the field was already
            // cleared.
            await AbandonSuspendedContinuousCaptureAsync(suspended, captureSessionId)
                .ConfigureAwait(false);
            throw;
        }

        // These display values are set only after a successful stop, so the UI reports the switch
        // only when the capture really stopped.
        _isVoiceListening = false;
        _voiceInputLevel = 0;
        _voiceStatus = "切り替え中";
        return suspended;
    }

    /// <summary>
    /// 入力デバイス、出力デバイス、会話リソースの再適用が成功した場合だけ、
    /// 停止時と同じ表示意図で継続音声入力を再開する。再開条件を満たさない場合は
    /// 新しい所有権を成功扱いしないよう、成功時にのみ会話所有権を保持する。
    /// </summary>
    private async Task ResumeContinuousCaptureAfterAudioRoutingAsync(
        SuspendedContinuousCapture? suspended,
        AudioDeviceRoutingState routingState,
        string? legacyMicrophoneDeviceId = null)
    {
        // Null means nothing was suspended, so there is nothing to resume or abandon.
        if (suspended is null)
        {
            return;
        }

        if (!CanResumeSuspendedContinuousCapture(suspended))
        {
            await AbandonSuspendedContinuousCaptureAsync(suspended).ConfigureAwait(false);
            return;
        }

        string captureMicrophoneDeviceId;
        // With a published routing, the effective microphone is used. When it is missing, an empty
        // id is passed on to the restore step.
        if (routingState.Revision != 0)
        {
            captureMicrophoneDeviceId = routingState.EffectiveMicrophone?.DeviceId ?? string.Empty;
        }
        else
        {
            // Without a published routing, the explicit legacy id is preferred over the saved
            // setting. An id that cannot be resolved abandons the capture.
            var resolvedMicrophone = ResolveMicrophoneForOperation(
                legacyMicrophoneDeviceId ?? _settings.SelectedMicrophoneDeviceId);
            if (resolvedMicrophone is null)
            {
                await AbandonSuspendedContinuousCaptureAsync(suspended).ConfigureAwait(false);
                return;
            }

            captureMicrophoneDeviceId = resolvedMicrophone.DeviceId;
        }

        var restored = await RestoreSuspendedContinuousCaptureAsync(
            suspended,
            captureMicrophoneDeviceId).ConfigureAwait(false);
        // Marking the suspension completed makes any later abandon call a no-op, so a restored
        // capture cannot be discarded by a later cleanup.
        if (restored)
        {
            suspended.IsCompleted = true;
        }
        else
        {
            await AbandonSuspendedContinuousCaptureAsync(suspended).ConfigureAwait(false);
        }
    }

    /// <summary>入力・出力・会話の各設定再適用が成功し、再開条件も変わっていないか確認する。</summary>
    private bool CanResumeSuspendedContinuousCapture(SuspendedContinuousCapture suspended)
    {
        // Every condition must still hold: not completed, capture enabled, no session started
        // meanwhile, a lease present, both generations unchanged and the lifecycle not cancelled.
        if (suspended.IsCompleted ||
            !_voiceCaptureEnabled ||
            _conversationCaptureSessionId is not null ||
            _microphoneCaptureLease is null ||
            !IsCurrentClickToggleMode(suspended.VoiceInputModeGeneration) ||
            !IsCurrentCharacterDisplayVoiceInputGeneration(
                suspended.Lifecycle.Generation) ||
            suspended.Lifecycle.CancellationToken.IsCancellationRequested)
        {
            return false;
        }

        var captureState = _microphoneCaptureCoordinator.CurrentState;
        // The coordinator must still show the same Conversation lease that was recorded when
        // capture was suspended.
        if (captureState.OwnerKind != MicrophoneCaptureOwnerKind.Conversation ||
            captureState.LeaseId != suspended.CaptureLeaseId)
        {
            return false;
        }

        // The user-session fields are read under their lock, so state, generation and cancellation
        // are checked as one consistent set.
        lock (_userSessionLock)
        {
            return _userSessionState == UserSessionState.Active &&
                   _userSessionGeneration == suspended.UserSessionGeneration &&
                   _userSessionCancellation is not null &&
                   !_userSessionCancellation.IsCancellationRequested;
        }
    }

    /// <summary>再開に失敗した停止済みエポックを死蔵させず、必要な停止と所有権解放を行う。</summary>
    private async Task AbandonSuspendedContinuousCaptureAsync(
        SuspendedContinuousCapture suspended,
        VoiceCaptureSessionId? sessionId = null)
    {
        // IsCompleted is set before any await, so repeated or concurrent abandon calls after the
        // first one return here.
        if (suspended.IsCompleted)
        {
            return;
        }

        suspended.IsCompleted = true;
        // An explicit session id takes precedence, because the suspend path has already cleared
        // the field before calling.
        var captureSessionId = sessionId ?? _conversationCaptureSessionId;
        _conversationCaptureSessionId = null;
        Interlocked.Increment(ref _voiceCaptureGeneration);

        if (captureSessionId is not null)
        {
            try
            {
                await _voiceCaptureService.StopAsync(
                        captureSessionId.Value,
                        VoiceCaptureStopMode.Discard,
                        cancellationToken: CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // A failed discard is only traced. The lease release and the stopped-state reset
                // below still run.
                Trace.TraceWarning(
                    "[audio-routing] Failed to discard capture after routing failure: " +
                    exception.Message);
            }
        }

        // The lease is released only while the coordinator still shows the suspended lease, so a
        // newer owner's lease is never released here.
        if (_microphoneCaptureCoordinator.CurrentState.LeaseId == suspended.CaptureLeaseId)
        {
            ReleaseMicrophoneCaptureLease();
        }

        SetVoiceCaptureStoppedState();
    }

    /// <summary>
    /// Applies a preference change with compare-and-publish against the observed revision. It
    /// retries up to AudioRoutingCompareExchangeAttemptCount times when another publish wins, and
    /// returns the preference the change started from.
    /// </summary>
    private AudioDeviceRoutingState ReconcileManualAudioRouting(
        Func<AudioDeviceRoutingPreference, AudioDeviceRoutingPreference> mutation,
        bool requireCaptureDevice,
        bool stageOnly,
        out AudioDeviceRoutingPreference previousPreference)
    {
        ArgumentNullException.ThrowIfNull(mutation);

        for (var attempt = 0; attempt < AudioRoutingCompareExchangeAttemptCount; attempt++)
        {
            var observedState = _audioDeviceService.CurrentRoutingState;
            // At revision 0 there is no published preference, so the mutation starts from the
            // saved settings.
            var candidatePreference = observedState.Revision == 0
                ? CreateAudioRoutingPreference()
                : observedState.Preference;
            var mutatedPreference = mutation(candidatePreference);
            // stageOnly only stages the preference. Otherwise routing is reconciled, with
            // requireCaptureDevice passed through. Both publish only if the revision still matches
            // the observed one.
            var published = stageOnly
                ? _audioDeviceService.TryStageRoutingPreference(
                    mutatedPreference,
                    observedState.Revision,
                    out var stagedRouting)
                : _audioDeviceService.TryReconcileRouting(
                    mutatedPreference,
                    observedState.Revision,
                    requireCaptureDevice,
                    out stagedRouting);
            if (published)
            {
                // The out value is the preference the mutation was applied to, so callers can
                // compare it with or restore the earlier choice.
                previousPreference = candidatePreference;
                return stagedRouting;
            }
        }

        // Reached when every attempt lost to a concurrent revision change, so no selection was
        // published.
        throw new InvalidOperationException(
            "音声デバイスが連続して変更されたため、選択を確定できませんでした。");
    }
}
