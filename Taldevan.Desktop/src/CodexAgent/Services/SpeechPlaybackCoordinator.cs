/*
 * Plays one piece of synthesized speech and drives the character renderer's expression and lip
 * sync alongside it. Every public PlayAsync overload funnels into PlayTrackedForOwnerAsync. It
 * receives either a caller-supplied owner lease, which must match this coordinator's lip-sync
 * target, or whatever lease the renderer session currently holds for that target. With an owner,
 * the expression is applied first, then the lip-sync track is queued and started, then the audio
 * is awaited, and lip sync is stopped in a finally block. Without an owner, the audio plays and
 * the renderer is not touched. Two static helpers prepare WAV bytes, either for direct playback or
 * for joining segments together.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using LipSyncSharp;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed class SpeechPlaybackCoordinator
{
    public static readonly TimeSpan PlaybackEdgeFade = TimeSpan.FromMilliseconds(5);
    public static readonly TimeSpan TtsSilencePadding = TimeSpan.FromMilliseconds(60);
    /// <summary>
    /// Internal silence cutoff and the minimum speech before it are passed to TrimForTtsPlayback
    /// only when a caller asks for long silences to be cut; otherwise both are sent as zero.
    /// </summary>
    public static readonly TimeSpan TtsLongSilenceCutoff = TimeSpan.FromMilliseconds(700);
    public static readonly TimeSpan TtsMinimumSpeechBeforeSilenceCutoff = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Sample amplitude level handed to TrimForTtsPlayback as its silence threshold, together with
    /// the 60 ms padding above.
    /// </summary>
    public const double TtsSilenceThreshold = 0.015;
    public const double TtsPlaybackGain = 0.5;

    public static readonly TimeSpan LipSyncStartDelay = TimeSpan.FromMilliseconds(80);
    public static readonly TimeSpan PlaybackTailDelay = TimeSpan.FromMilliseconds(40);
    public static readonly TimeSpan ExpressionNeutralResetDelay = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Used by every overload that takes no explicit timing: the lip sync starts 80 ms after the
    /// call, and both delays are also handed to the playback service.
    /// </summary>
    public static readonly SpeechPlaybackTiming DefaultTiming = new(LipSyncStartDelay, PlaybackTailDelay);
    /// <summary>
    /// Zero start and tail delays, for segments that play straight after one another.
    /// </summary>
    public static readonly SpeechPlaybackTiming SegmentContinuationTiming = new(TimeSpan.Zero, TimeSpan.Zero);

    private readonly CharacterRendererSession _rendererSession;
    private readonly IDesktopSpeechPlaybackService _playbackService;
    private readonly CharacterRendererTarget _lipSyncTarget;
    private readonly ExpressionPlayer _expressionPlayer;

    public SpeechPlaybackCoordinator(
        CharacterRendererSession rendererSession,
        IDesktopSpeechPlaybackService playbackService,
        CharacterRendererTarget lipSyncTarget = CharacterRendererTarget.Desktop)
    {
        _rendererSession = rendererSession;
        _playbackService = playbackService;
        _lipSyncTarget = lipSyncTarget;
        // The expression player is read from the session once here and reused for every call.
        _expressionPlayer = rendererSession.ExpressionPlayer;
    }

    internal ExpressionPlayer ExpressionPlayer => _expressionPlayer;

    public async Task PlayAsync(
        string speechId,
        byte[] normalizedWavBytes,
        LipSyncTrack? lipSyncTrack,
        CancellationToken cancellationToken)
    {
        await PlayAsync(
            speechId,
            normalizedWavBytes,
            lipSyncTrack,
            expressionName: null,
            DefaultTiming,
            cancellationToken).ConfigureAwait(false);
    }

    public Task PlayAsync(
        string speechId,
        byte[] normalizedWavBytes,
        LipSyncTrack? lipSyncTrack,
        string? expressionName,
        CancellationToken cancellationToken)
    {
        return PlayAsync(
            speechId,
            normalizedWavBytes,
            lipSyncTrack,
            expressionName,
            DefaultTiming,
            cancellationToken);
    }

    public async Task PlayAsync(
        string speechId,
        byte[] normalizedWavBytes,
        LipSyncTrack? lipSyncTrack,
        string? expressionName,
        SpeechPlaybackTiming timing,
        CancellationToken cancellationToken)
    {
        await PlayTrackedAsync(
            speechId,
            normalizedWavBytes,
            lipSyncTrack,
            expressionName,
            timing,
            onExpressionApplied: null,
            cancellationToken).ConfigureAwait(false);
    }

    public Task PlayAsync(
        RendererOwnerLease? ownerLease,
        string speechId,
        byte[] normalizedWavBytes,
        LipSyncTrack? lipSyncTrack,
        string? expressionName,
        SpeechPlaybackTiming timing,
        CancellationToken cancellationToken)
    {
        // Only a supplied lease is checked; passing null skips the check and plays the audio
        // without any renderer work.
        if (ownerLease is not null && ownerLease.Value.Target != _lipSyncTarget)
        {
            throw new ArgumentException("Speech owner lease must match the lip sync target.", nameof(ownerLease));
        }

        return PlayTrackedForOwnerAsync(
            ownerLease,
            speechId,
            normalizedWavBytes,
            lipSyncTrack,
            expressionName,
            timing,
            onExpressionApplied: null,
            cancellationToken);
    }

    internal Task PlayTrackedAsync(
        string speechId,
        byte[] normalizedWavBytes,
        LipSyncTrack? lipSyncTrack,
        string? expressionName,
        SpeechPlaybackTiming timing,
        Action<ExpressionLease>? onExpressionApplied,
        CancellationToken cancellationToken)
    {
        // Looks up the renderer's current owner for this target on each call, so a call made while
        // nothing owns the renderer still plays the audio but applies no expression or lip sync.
        RendererOwnerLease? ownerLease = _rendererSession.TryGetCurrentOwnerLease(_lipSyncTarget, out RendererOwnerLease currentLease)
            ? currentLease
            : null;
        return PlayTrackedForOwnerAsync(
            ownerLease,
            speechId,
            normalizedWavBytes,
            lipSyncTrack,
            expressionName,
            timing,
            onExpressionApplied,
            cancellationToken);
    }

    private async Task PlayTrackedForOwnerAsync(
        RendererOwnerLease? ownerLease,
        string speechId,
        byte[] normalizedWavBytes,
        LipSyncTrack? lipSyncTrack,
        string? expressionName,
        SpeechPlaybackTiming timing,
        Action<ExpressionLease>? onExpressionApplied,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(timing);
        ValidateTiming(timing);

        bool hasOwner = ownerLease is not null;
        string? normalizedExpressionName = NormalizeExpressionName(expressionName);
        // The expression is applied only when the trimmed name is non-blank, an owner exists and
        // TryApply succeeds; the callback fires only in that case.
        if (normalizedExpressionName is not null &&
            hasOwner &&
            _expressionPlayer.TryApply(ownerLease!.Value, normalizedExpressionName, out ExpressionLease expressionLease))
        {
            onExpressionApplied?.Invoke(expressionLease);
        }

        if (lipSyncTrack is not null && hasOwner)
        {
            _rendererSession.QueueSetLipSyncTrack(ownerLease!.Value, speechId, lipSyncTrack);
            // The start delay is rounded to whole milliseconds, e.g. 80 ms gives 80; Math.Round's
            // default to-even rule turns 12.5 ms into 12.
            _rendererSession.QueueStartLipSync(ownerLease!.Value, speechId, (int)Math.Round(timing.StartDelay.TotalMilliseconds));
        }

        try
        {
            // Timing is forwarded so the playback service applies the same start and tail delays
            // the lip sync was queued with.
            await _playbackService.PlayAsync(normalizedWavBytes, timing, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Same condition as the start, so a stop is queued exactly when a start was, even if
            // playback throws or is cancelled.
            if (lipSyncTrack is not null && hasOwner)
            {
                _rendererSession.QueueStopLipSync(ownerLease!.Value, speechId);
            }
        }
    }

    /// <summary>
    /// Trims silence, resamples to 16 kHz mono, halves the amplitude with the 0.5 gain, fades 5 ms
    /// at each edge and encodes mono WAV. With cutLongInternalSilence false, zero is passed for
    /// both long-silence values.
    /// </summary>
    public static byte[] NormalizeWavForPlayback(byte[] wavBytes, bool cutLongInternalSilence = true)
    {
        return Pcm16WavAudio.FromWav(wavBytes)
            .TrimForTtsPlayback(
                TtsSilenceThreshold,
                TtsSilencePadding,
                cutLongInternalSilence ? TtsLongSilenceCutoff : TimeSpan.Zero,
                cutLongInternalSilence ? TtsMinimumSpeechBeforeSilenceCutoff : TimeSpan.Zero)
            .ResampleMono(16000)
            .ApplyGain(TtsPlaybackGain)
            .ApplyEdgeFade(PlaybackEdgeFade)
            .ToMonoWav();
    }

    /// <summary>
    /// Same trim with long-silence cutting always on, plus the edge fade, but with no resampling or
    /// gain step.
    /// </summary>
    public static byte[] NormalizeWavForSegmentConcatenation(byte[] wavBytes)
    {
        return Pcm16WavAudio.FromWav(wavBytes)
            .TrimForTtsPlayback(
                TtsSilenceThreshold,
                TtsSilencePadding,
                TtsLongSilenceCutoff,
                TtsMinimumSpeechBeforeSilenceCutoff)
            .ApplyEdgeFade(PlaybackEdgeFade)
            .ToMonoWav();
    }

    /// <summary>
    /// Zero delays are allowed, as in SegmentContinuationTiming; only negative ones throw.
    /// </summary>
    private static void ValidateTiming(SpeechPlaybackTiming timing)
    {
        if (timing.StartDelay < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timing), "Playback start delay must be non-negative.");
        }

        if (timing.TailDelay < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timing), "Playback tail delay must be non-negative.");
        }
    }

    /// <summary>
    /// Blank or whitespace names become null, so no expression is attempted; " happy " becomes
    /// "happy".
    /// </summary>
    private static string? NormalizeExpressionName(string? expressionName)
    {
        return string.IsNullOrWhiteSpace(expressionName) ? null : expressionName.Trim();
    }
}
