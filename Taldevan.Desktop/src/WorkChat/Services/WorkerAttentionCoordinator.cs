using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Diagnostics.Services;
using Taldevan.Desktop.Features.WorkChat.Models;

namespace Taldevan.Desktop.Features.WorkChat.Services;

/// <summary>
/// Turns agent snapshots into attention cues: a new approval request, or a worker run that has just
/// finished. Each snapshot gives at most one cue, and an approval gives a cue only once.
/// </summary>
public sealed class WorkerAttentionCoordinator
{
    private const int SoundSampleRate = 16000;

    private readonly IDesktopSpeechPlaybackService _playback;
    private readonly CancellationToken _shutdownToken;
    private readonly HashSet<string> _seenApprovalIds = new(StringComparer.Ordinal);
    private bool _wasWorkRunning;

    public WorkerAttentionCoordinator(IDesktopSpeechPlaybackService playback, CancellationToken shutdownToken)
    {
        _playback = playback;
        _shutdownToken = shutdownToken;
    }

    /// <summary>
    /// Forgets what earlier snapshots showed, so the next session starts with no approval seen and
    /// no run in progress.
    /// </summary>
    public void Reset()
    {
        _seenApprovalIds.Clear();
        _wasWorkRunning = false;
    }

    public WorkerAttentionCue? Observe(AgentSnapshot snapshot, WorkerAttentionSettingsState settings)
    {
        var newApproval = snapshot.Approvals.FirstOrDefault(approval => !_seenApprovalIds.Contains(approval.Id));
        // Approvals that are gone are forgotten, so the set stays as small as the open requests.
        _seenApprovalIds.IntersectWith(snapshot.Approvals.Select(approval => approval.Id));
        foreach (var approval in snapshot.Approvals)
        {
            _seenApprovalIds.Add(approval.Id);
        }

        var workCompleted = _wasWorkRunning && !snapshot.IsWorkRunning;
        _wasWorkRunning = snapshot.IsWorkRunning;

        if (newApproval is not null && settings.NotifyOnApprovalWait)
        {
            return new WorkerAttentionCue(WorkerAttentionKind.ApprovalWait, "WorkerAIが承認を待っています", newApproval.Title);
        }

        if (workCompleted && settings.NotifyOnWorkCompleted)
        {
            return new WorkerAttentionCue(WorkerAttentionKind.WorkCompleted, "WorkerAIの作業が完了しました", snapshot.LastStatus);
        }

        return null;
    }

    /// <summary>
    /// Plays a short chime through the speech playback service; playback failures are recorded and
    /// never reach the caller.
    /// </summary>
    public void PlaySound(WorkerAttentionCue cue)
    {
        var frequency = cue.Kind == WorkerAttentionKind.ApprovalWait ? 880d : 660d;
        _ = PlayAsync(CreateChime(frequency));
    }

    private async Task PlayAsync(byte[] wavBytes)
    {
        try
        {
            await _playback.PlayAsync(wavBytes, new SpeechPlaybackTiming(TimeSpan.Zero, TimeSpan.Zero), _shutdownToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_shutdownToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            DiagnosticsBootstrap.CaptureHandledException("worker_attention_sound", exception);
        }
    }

    /// <summary>
    /// A 16-bit mono WAV of a 0.25 s sine tone that fades out, so it ends without a click.
    /// </summary>
    internal static byte[] CreateChime(double frequency)
    {
        var samples = new float[SoundSampleRate / 4];
        for (var i = 0; i < samples.Length; i++)
        {
            var envelope = 1d - i / (double)samples.Length;
            samples[i] = (float)(Math.Sin(2 * Math.PI * frequency * i / SoundSampleRate) * envelope * 0.3);
        }

        return Pcm16WavAudio.ToMonoWav(samples, SoundSampleRate);
    }
}
