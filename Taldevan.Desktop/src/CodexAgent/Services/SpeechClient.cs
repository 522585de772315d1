/*
 * Sends recorded WAV audio to a backend speech-to-text endpoint and turns text into WAV audio
 * through backend text-to-speech endpoints, with a bearer token on each request. Synthesis
 * normalizes the text, splits it into speech segments and requests each one, retrying failed HTTP
 * calls. Each returned clip is inspected, and a clip that looks silent, clipped, padded or broken
 * by a long gap is split into smaller pieces and requested again, at most two levels deep. All
 * pieces are normalized and joined into one WAV. The selected voicepacket and marketplace voice
 * are exclusive of each other and feed the overloads that take no explicit voice.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Taldevan.Desktop.Features.Auth.Services;
using Taldevan.Desktop.Features.Updates.Services;
using Taldevan.Shared.BackendDesktop.Characters;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed class SpeechClient : ISpeechClient
{
    /// <summary>
    /// Depth 0 is the segment as first requested; a segment can be re-split at most twice, and
    /// results at depth 2 are returned even if they still look suspicious.
    /// </summary>
    private const int MaxSynthesisFallbackDepth = 2;
    /// <summary>
    /// Untrimmed audio of at least 3.8 s is what makes the "too long for the text" checks apply.
    /// </summary>
    private const int UpstreamFixedDurationThresholdMs = 3_800;
    /// <summary>
    /// Clips shorter than 0.5 s are never flagged as suspicious.
    /// </summary>
    private const int MinimumSuspiciousDurationMs = 500;
    private const double SuspiciousPeakThreshold = 0.08;
    /// <summary>
    /// Also serves as the silence threshold for trimming and for the internal-silence scan, not
    /// only as the RMS floor.
    /// </summary>
    private const double SuspiciousRmsThreshold = 0.015;
    /// <summary>
    /// Expected bounds on trimmed duration per speech character; for 10 characters the clip must
    /// last at least 1400 ms and, when those checks apply, at most 3600 ms.
    /// </summary>
    private const double DurationPerSpeechCharacterMs = 140;
    private const double MaxDurationPerSpeechCharacterMs = 360;

    /// <summary>
    /// A quiet gap of 700 ms that starts at least 500 ms after the first voiced sample and has
    /// speech after it marks the clip as suspicious.
    /// </summary>
    private static readonly TimeSpan SuspiciousSilenceCutoff = TimeSpan.FromMilliseconds(700);

    private static readonly TimeSpan SuspiciousMinimumSpeechBeforeSilence =
        TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Web defaults give camelCase property names, so the request records serialize as "text",
    /// "voicepacketId", "releaseId" and "itemId".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly Func<CancellationToken, Task<string>>? _accessTokenProvider;
    /// <summary>
    /// Used only when no token provider was given; a provider always takes precedence.
    /// </summary>
    private string? _accessToken;
    private Guid? _selectedVoicepacketId;
    private MarketplaceCharacterVoiceReferenceDto? _selectedMarketplaceVoice;

    public SpeechClient()
        : this(DesktopBackendHttpClient.Create(ResolveBackendBaseUriFromEnvironment()))
    {
    }

    public SpeechClient(Func<CancellationToken, Task<string>> accessTokenProvider)
        : this(DesktopBackendHttpClient.Create(ResolveBackendBaseUriFromEnvironment()), null, accessTokenProvider)
    {
    }

    public SpeechClient(HttpClient httpClient)
        : this(httpClient, null)
    {
    }

    public SpeechClient(HttpClient httpClient, Uri? backendBaseUri)
        : this(httpClient, backendBaseUri, null)
    {
    }

    /// <summary>
    /// BaseAddress and Timeout can only be set before the HttpClient sends its first request, so
    /// the passed client must not have been used yet.
    /// </summary>
    public SpeechClient(
        HttpClient httpClient,
        Uri? backendBaseUri,
        Func<CancellationToken, Task<string>>? accessTokenProvider)
    {
        _httpClient = httpClient;
        _accessTokenProvider = accessTokenProvider;
        // Only scheme and authority are kept, so the relative "api/voice/..." paths always resolve
        // from the host root.
        _httpClient.BaseAddress = NormalizeBackendBaseUri(backendBaseUri ?? ResolveBackendBaseUriFromEnvironment());
        _httpClient.Timeout = TimeSpan.FromSeconds(300);
    }

    public void SetAccessToken(string? accessToken)
    {
        // A blank token is stored as null, and then no Authorization header is added.
        _accessToken = string.IsNullOrWhiteSpace(accessToken) ? null : accessToken.Trim();
    }

    public void SetSelectedVoicepacketId(Guid? voicepacketId)
    {
        // Guid.Empty is treated the same as null, which clears the selection.
        _selectedVoicepacketId = voicepacketId is { } id && id != Guid.Empty ? id : null;
        if (_selectedVoicepacketId.HasValue)
        {
            // Choosing a voicepacket drops any marketplace voice, but clearing the voicepacket
            // leaves the marketplace voice as it was.
            _selectedMarketplaceVoice = null;
        }
    }

    public void SetSelectedMarketplaceVoice(MarketplaceCharacterVoiceReferenceDto? reference)
    {
        // A reference with any empty ID counts as no selection and, like null, leaves the
        // voicepacket untouched.
        _selectedMarketplaceVoice = reference is not null
            && reference.ProductId != Guid.Empty
            && reference.ReleaseId != Guid.Empty
            && reference.ItemId != Guid.Empty
            ? reference
            : null;
        if (_selectedMarketplaceVoice is not null)
        {
            _selectedVoicepacketId = null;
        }
    }

    public async Task<TranscriptionResult> TranscribeAsync(byte[] wavBytes, CancellationToken cancellationToken)
    {
        return await TranscribeAsync(
            wavBytes,
            SpeechTranscriptionPurpose.Conversation,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<TranscriptionResult> TranscribeAsync(
        byte[] wavBytes,
        SpeechTranscriptionPurpose purpose,
        CancellationToken cancellationToken)
    {
        // Empty audio returns empty text with no confidence or duration and makes no network call.
        if (wavBytes.Length == 0)
        {
            return new TranscriptionResult(string.Empty, null, null);
        }

        using var form = new MultipartFormDataContent();
        using var audio = new ByteArrayContent(wavBytes);
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(audio, "file", "audio.wav");
        // The backend gets the purpose as a form field, either "voice-recording-validation" or
        // "conversation".
        form.Add(
            new StringContent(purpose == SpeechTranscriptionPurpose.VoiceRecordingValidation
                ? "voice-recording-validation"
                : "conversation"),
            "purpose");

        using var request = new HttpRequestMessage(HttpMethod.Post, "api/voice/stt/transcribe")
        {
            Content = form,
        };
        await SetAuthorizationAsync(request, cancellationToken).ConfigureAwait(false);
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that error exceptions can include the
        // server's detail.
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw CreateVoiceApiException("STT", response, body);
        }

        // A missing "text" gives an empty string and a missing or non-numeric confidence or
        // duration gives null; a "text" value that is neither a string nor null makes GetString
        // throw.
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        var text = root.TryGetProperty("text", out var textValue)
            ? textValue.GetString()?.Trim() ?? string.Empty
            : string.Empty;
        double? confidence = root.TryGetProperty("confidence", out var confidenceValue)
                             && confidenceValue.ValueKind == JsonValueKind.Number
            ? confidenceValue.GetDouble()
            : null;
        double? duration = root.TryGetProperty("duration", out var durationValue)
                           && durationValue.ValueKind == JsonValueKind.Number
            ? durationValue.GetDouble()
            : null;
        return new TranscriptionResult(text, confidence, duration);
    }

    /// <summary>
    /// Uses the current selection; with neither set, a plain speak request without a voice is sent.
    /// </summary>
    public Task<byte[]> SynthesizeAsync(string text, CancellationToken cancellationToken)
    {
        return SynthesizeAsync(text, _selectedVoicepacketId, _selectedMarketplaceVoice, cancellationToken);
    }

    public Task<byte[]> SynthesizeAsync(string text, Guid voicepacketId, CancellationToken cancellationToken)
    {
        // An empty ID is rejected here rather than falling back to the default voice as the
        // selected-voice path does.
        if (voicepacketId == Guid.Empty)
        {
            throw new ArgumentException("Voicepacket ID is empty.", nameof(voicepacketId));
        }

        return SynthesizeAsync(text, voicepacketId, null, cancellationToken);
    }

    public Task<byte[]> SynthesizeAsync(
        string text,
        MarketplaceCharacterVoiceReferenceDto marketplaceVoice,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(marketplaceVoice);
        if (marketplaceVoice.ProductId == Guid.Empty
            || marketplaceVoice.ReleaseId == Guid.Empty
            || marketplaceVoice.ItemId == Guid.Empty)
        {
            throw new ArgumentException(
                "Marketplace voice reference is invalid.",
                nameof(marketplaceVoice));
        }

        return SynthesizeAsync(text, null, marketplaceVoice, cancellationToken);
    }

    /// <summary>
    /// Segments are synthesized one at a time in text order, and the first exception stops the
    /// whole call; each clip is normalized before the clips are joined.
    /// </summary>
    private async Task<byte[]> SynthesizeAsync(
        string text,
        Guid? voicepacketId,
        MarketplaceCharacterVoiceReferenceDto? marketplaceVoice,
        CancellationToken cancellationToken)
    {
        var normalized = TtsStreamAudioAssembler.NormalizeTextForSpeech(text).Trim();
        if (normalized.Length == 0)
        {
            throw new ArgumentException("TTS text is empty.", nameof(text));
        }

        var speechSegments = TtsStreamAudioAssembler.SplitTextIntoSpeechSegments(normalized);
        var wavSegments = new List<byte[]>(speechSegments.Count);

        foreach (var segment in speechSegments)
        {
            var response = await SynthesizeSegmentAsync(
                    segment,
                    voicepacketId,
                    marketplaceVoice,
                    cancellationToken)
                .ConfigureAwait(false);
            wavSegments.Add(
                SpeechPlaybackCoordinator.NormalizeWavForSegmentConcatenation(response));
        }

        return TtsStreamAudioAssembler.NormalizeAndConcatenate(wavSegments);
    }

    /// <summary>
    /// Unlike SynthesizeAsync, this sends the text as a single segment with no initial splitting;
    /// only fallback splitting can still happen.
    /// </summary>
    public async Task<byte[]> SynthesizeSegmentAsync(string text, CancellationToken cancellationToken)
    {
        return await SynthesizeSegmentAsync(
                text,
                _selectedVoicepacketId,
                _selectedMarketplaceVoice,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<byte[]> SynthesizeSegmentAsync(
        string text,
        Guid? voicepacketId,
        MarketplaceCharacterVoiceReferenceDto? marketplaceVoice,
        CancellationToken cancellationToken)
    {
        // Normalizing again here means segments coming from SynthesizeAsync pass through
        // NormalizeTextForSpeech twice.
        var normalized = TtsStreamAudioAssembler.NormalizeTextForSpeech(text).Trim();
        if (normalized.Length == 0)
        {
            throw new ArgumentException("TTS text is empty.", nameof(text));
        }

        return await SynthesizeSpeechSegmentWithFallbackAsync(
            normalized,
            0,
            voicepacketId,
            marketplaceVoice,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Recursive: a suspicious clip at depth 0 is re-split, each piece is requested at depth 1, and
    /// a suspicious piece there splits again at depth 2. If splitting yields one piece or none, the
    /// original suspicious clip is returned.
    /// </summary>
    private async Task<byte[]> SynthesizeSpeechSegmentWithFallbackAsync(
        string text,
        int depth,
        Guid? voicepacketId,
        MarketplaceCharacterVoiceReferenceDto? marketplaceVoice,
        CancellationToken cancellationToken)
    {
        var wavBytes = await SynthesizeSpeechSegmentWithHttpRetryAsync(
            text,
            voicepacketId,
            marketplaceVoice,
            cancellationToken).ConfigureAwait(false);
        if (depth >= MaxSynthesisFallbackDepth ||
            !ShouldFallbackToSmallerSegments(text, wavBytes))
        {
            return wavBytes;
        }

        var fallbackSegments = TtsStreamAudioAssembler.SplitTextIntoFallbackSegments(text);
        // A single piece would only repeat the same request, so the first result is kept.
        if (fallbackSegments.Count <= 1)
        {
            return wavBytes;
        }

        var wavSegments = new List<byte[]>(fallbackSegments.Count);
        foreach (var segment in fallbackSegments)
        {
            var fallbackBytes = await SynthesizeSpeechSegmentWithFallbackAsync(
                segment,
                depth + 1,
                voicepacketId,
                marketplaceVoice,
                cancellationToken).ConfigureAwait(false);
            wavSegments.Add(
                SpeechPlaybackCoordinator.NormalizeWavForSegmentConcatenation(fallbackBytes));
        }

        return TtsStreamAudioAssembler.NormalizeAndConcatenate(wavSegments);
    }

    /// <summary>
    /// Loops until success; an exception the filter rejects (not retryable, or no attempts left)
    /// propagates, and cancelling during the delay also throws.
    /// </summary>
    private async Task<byte[]> SynthesizeSpeechSegmentWithHttpRetryAsync(
        string text,
        Guid? voicepacketId,
        MarketplaceCharacterVoiceReferenceDto? marketplaceVoice,
        CancellationToken cancellationToken)
    {
        var attempt = 1;
        while (true)
        {
            try
            {
                // The first attempt may reuse a pooled connection; each later attempt asks for the
                // connection to be closed after the response.
                return await SynthesizeSpeechSegmentAsync(
                    text,
                    voicepacketId,
                    marketplaceVoice,
                    forceFreshConnection: attempt > 1,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (
                TtsStreamAudioAssembler.ShouldRetry(ex, cancellationToken) &&
                TtsStreamAudioAssembler.HasAttemptsRemaining(attempt))
            {
                await Task.Delay(TtsStreamAudioAssembler.RetryDelay(attempt), cancellationToken)
                    .ConfigureAwait(false);
            }

            // Reached only after a caught failure and its delay.
            attempt++;
        }
    }

    /// <summary>
    /// The checks run in order and the first match decides. Example with 10 speech characters: a
    /// clip of 4000 ms untrimmed whose trimmed part lasts 1200 ms fails the 1400 ms minimum and
    /// returns true.
    /// </summary>
    private static bool ShouldFallbackToSmallerSegments(string text, byte[] wavBytes)
    {
        Pcm16WavAudio audio;
        try
        {
            audio = Pcm16WavAudio.FromWav(wavBytes);
        }
        catch
        {
            // Bytes that cannot be parsed as 16-bit PCM WAV are always treated as suspicious.
            return true;
        }

        if (audio.DurationMs < MinimumSuspiciousDurationMs)
        {
            return false;
        }

        var speechCharacterCount = TtsStreamAudioAssembler.CountSpeechCharacters(text);
        if (speechCharacterCount < 5)
        {
            return false;
        }

        // Uses the playback coordinator's padding and silence cutoffs but this class's lower RMS
        // threshold, so quiet speech is kept when judging the clip.
        var trimmed = audio.TrimForTtsPlayback(
            SuspiciousRmsThreshold,
            SpeechPlaybackCoordinator.TtsSilencePadding,
            SpeechPlaybackCoordinator.TtsLongSilenceCutoff,
            SpeechPlaybackCoordinator.TtsMinimumSpeechBeforeSilenceCutoff);
        // A trimmed clip whose peak or energy stays near zero is treated as failed synthesis.
        if (trimmed.PeakLevel < SuspiciousPeakThreshold ||
            CalculateRms(trimmed.MonoSamples) < SuspiciousRmsThreshold)
        {
            return true;
        }

        if (speechCharacterCount >= 8 &&
            trimmed.DurationMs < speechCharacterCount * DurationPerSpeechCharacterMs)
        {
            return true;
        }

        // Example: 8 characters allow at most 2880 ms trimmed, so a clip of 4000 ms with 3000 ms
        // trimmed is flagged.
        if (speechCharacterCount >= 6 &&
            audio.DurationMs >= UpstreamFixedDurationThresholdMs &&
            trimmed.DurationMs > speechCharacterCount * MaxDurationPerSpeechCharacterMs)
        {
            return true;
        }

        // With 12 or more characters, any clip of 3.8 s or more is flagged regardless of its
        // trimmed length.
        if (speechCharacterCount >= 12 &&
            audio.DurationMs >= UpstreamFixedDurationThresholdMs)
        {
            return true;
        }

        return HasLongInternalSilenceWithVoicedTail(
            audio,
            SuspiciousRmsThreshold,
            SuspiciousSilenceCutoff,
            SuspiciousMinimumSpeechBeforeSilence);
    }

    /// <summary>
    /// Root mean square of the samples; an empty list gives 0, which falls below the RMS threshold
    /// and counts as silent.
    /// </summary>
    private static double CalculateRms(IReadOnlyList<float> samples)
    {
        if (samples.Count == 0)
        {
            return 0;
        }

        double sum = 0;
        foreach (var sample in samples)
        {
            sum += sample * sample;
        }

        return Math.Sqrt(sum / samples.Count);
    }

    private static bool HasLongInternalSilenceWithVoicedTail(
        Pcm16WavAudio audio,
        double silenceThreshold,
        TimeSpan silenceCutoff,
        TimeSpan minimumSpeechBeforeSilence)
    {
        // Durations become sample counts; at 24000 Hz, 700 ms is 16800 samples and 500 ms is
        // 12000. The minimum of 1 keeps the cutoff from being zero.
        var silenceCutoffSamples = Math.Max(1, (int)Math.Round(silenceCutoff.TotalSeconds * audio.SampleRate));
        var minimumSpeechSamples = Math.Max(0, (int)Math.Round(minimumSpeechBeforeSilence.TotalSeconds * audio.SampleRate));
        var firstVoicedIndex = FindFirstVoicedSample(audio.MonoSamples, silenceThreshold);
        // Audio with no sample above the threshold counts as suspicious.
        if (firstVoicedIndex is null)
        {
            return true;
        }

        // Index where the current quiet run began, or null while samples are voiced.
        int? silentRunStart = null;
        for (var index = firstVoicedIndex.Value; index < audio.MonoSamples.Length; index++)
        {
            if (Math.Abs(audio.MonoSamples[index]) <= silenceThreshold)
            {
                silentRunStart ??= index;
                var silentRunLength = index - silentRunStart.Value + 1;
                // The run must be long enough, must start far enough after the first voiced
                // sample, and must be followed by voiced audio, so trailing silence at the end
                // never matches.
                if (silentRunLength >= silenceCutoffSamples &&
                    silentRunStart.Value - firstVoicedIndex.Value >= minimumSpeechSamples &&
                    HasVoicedSampleAfter(audio.MonoSamples, index + 1, silenceThreshold))
                {
                    return true;
                }
            }
            else
            {
                silentRunStart = null;
            }
        }

        return false;
    }

    private static int? FindFirstVoicedSample(IReadOnlyList<float> samples, double silenceThreshold)
    {
        for (var index = 0; index < samples.Count; index++)
        {
            if (Math.Abs(samples[index]) > silenceThreshold)
            {
                return index;
            }
        }

        return null;
    }

    private static bool HasVoicedSampleAfter(IReadOnlyList<float> samples, int start, double silenceThreshold)
    {
        // A negative start is clamped to 0, and a start past the end returns false.
        for (var index = Math.Max(0, start); index < samples.Count; index++)
        {
            if (Math.Abs(samples[index]) > silenceThreshold)
            {
                return true;
            }
        }

        return false;
    }

    private async Task<byte[]> SynthesizeSpeechSegmentAsync(
        string text,
        Guid? voicepacketId,
        MarketplaceCharacterVoiceReferenceDto? marketplaceVoice,
        bool forceFreshConnection,
        CancellationToken cancellationToken)
    {
        // A marketplace voice picks the marketplace endpoint; otherwise the standard endpoint is
        // used with or without a voicepacket.
        var path = marketplaceVoice is null ? "api/voice/tts/speak" : "api/voice/tts/marketplace/speak";
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(
                CreateTtsSpeakRequestBody(text, voicepacketId, marketplaceVoice),
                options: JsonOptions),
        };
        await SetAuthorizationAsync(request, cancellationToken).ConfigureAwait(false);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("audio/wav"));
        // Retries set Connection: close so that a failed pooled connection is not reused for the
        // next request.
        if (forceFreshConnection)
        {
            request.Headers.ConnectionClose = true;
        }

        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // Error mapping order: access errors (401, 403, 429) first, then 408 and 5xx as
        // HttpRequestException carrying the status code, and everything else as
        // InvalidOperationException.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var accessException = CreateAccessException(response, body);
            if (accessException is not null)
            {
                throw accessException;
            }

            var message = $"TTS failed: {(int)response.StatusCode} {body}";
            if (IsTransientTtsStatusCode(response.StatusCode))
            {
                throw new HttpRequestException(message, null, response.StatusCode);
            }

            throw new InvalidOperationException(message);
        }

        // The whole body is buffered and must contain audio samples, or EnsureContainsAudioSamples
        // decides how it fails.
        var wavBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        TtsStreamAudioAssembler.EnsureContainsAudioSamples(wavBytes);
        return wavBytes;
    }

    private async Task SetAuthorizationAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The provider is called again for every request, including each retry and each fallback
        // piece.
        var accessToken = _accessTokenProvider is null
            ? _accessToken
            : await _accessTokenProvider(cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }
    }

    private static Uri ResolveBackendBaseUriFromEnvironment()
    {
        return TaldevanAuthOptions.LoadFromEnvironment().BackendBaseUri;
    }

    private static Uri NormalizeBackendBaseUri(Uri uri)
    {
        return uri.AbsolutePath == "/"
            ? uri
            : new Uri(uri.Scheme + "://" + uri.Authority + "/");
    }

    private static bool IsTransientTtsStatusCode(System.Net.HttpStatusCode statusCode)
    {
        var code = (int)statusCode;
        // 408 and all 5xx codes, such as 500 and 503, count as transient; 400, 404 and other 4xx
        // do not.
        return code == 408 || code >= 500;
    }

    private static Exception CreateVoiceApiException(
        string serviceName,
        HttpResponseMessage response,
        string detail)
    {
        // Used for STT, where no status code is transient; the TTS path does its own mapping so
        // that it can tell transient errors apart.
        return CreateAccessException(response, detail)
               ?? new InvalidOperationException(
                   $"{serviceName} failed: {(int)response.StatusCode} {detail}");
    }

    private static VoiceAccessException? CreateAccessException(HttpResponseMessage response, string detail)
    {
        // Maps 401 to authentication-required, 403 to subscription-required and 429 to a
        // rate-limit exception with user-facing messages. Retry-After is passed only as a delta
        // and is null if absent or given as a date. All other codes return null.
        return response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => new VoiceAuthenticationRequiredException(
                "音声機能を利用するにはTatara Desktopへログインしてください。"),
            System.Net.HttpStatusCode.Forbidden => new VoiceSubscriptionRequiredException(
                "音声機能を利用するにはStandardプランが必要です。"),
            System.Net.HttpStatusCode.TooManyRequests => new VoiceRateLimitException(
                "音声リクエストが混み合っています。しばらく待ってから再試行してください。",
                response.Headers.RetryAfter?.Delta,
                detail),
            _ => null,
        };
    }

    /// <summary>
    /// A marketplace voice takes precedence over a voicepacket, and its ProductId is validated but
    /// not sent.
    /// </summary>
    private static object CreateTtsSpeakRequestBody(
        string text,
        Guid? voicepacketId,
        MarketplaceCharacterVoiceReferenceDto? marketplaceVoice)
    {
        if (marketplaceVoice is not null)
        {
            return new MarketplaceTtsSpeakRequest(
                marketplaceVoice.ReleaseId,
                marketplaceVoice.ItemId,
                text);
        }

        return voicepacketId is null
            ? new TtsSpeakRequest(text)
            : new TtsVoicepacketSpeakRequest(text, voicepacketId.Value);
    }

    private sealed record TtsSpeakRequest(
        string Text);

    private sealed record TtsVoicepacketSpeakRequest(
        string Text,
        Guid VoicepacketId);

    private sealed record MarketplaceTtsSpeakRequest(
        Guid ReleaseId,
        Guid ItemId,
        string Text);
}
