using SoundFlow.Components;
using SoundFlow.Providers;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Plays speech WAVs on the audio engine's playback device, one at a time, waiting the timing's
/// start delay before and tail delay after each. An engine without a playback device gets one:
/// playback only while no one captures, or mixed so a running capture keeps its device.
/// </summary>
internal sealed class DesktopSpeechPlaybackService : IDesktopSpeechPlaybackService
{
    private readonly IDesktopAudioOperationHost _audioHost;
    private readonly IDesktopAudioDeviceService? _audioDeviceService;
    private readonly MicrophoneCaptureCoordinator? _microphoneCaptureCoordinator;
    /// <summary>
    /// A single permit makes concurrent PlayAsync calls queue, so clips and their delays never
    /// overlap.
    /// </summary>
    private readonly SemaphoreSlim _playbackGate = new(1, 1);
    private int _disposed;

    public DesktopSpeechPlaybackService(
        IDesktopAudioOperationHost audioHost,
        IDesktopAudioDeviceService? audioDeviceService = null,
        MicrophoneCaptureCoordinator? microphoneCaptureCoordinator = null)
    {
        _audioHost = audioHost ?? throw new ArgumentNullException(nameof(audioHost));
        _audioDeviceService = audioDeviceService;
        _microphoneCaptureCoordinator = microphoneCaptureCoordinator;
    }

    public async Task PlayAsync(byte[] wavBytes, SpeechPlaybackTiming timing, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(wavBytes);
        ArgumentNullException.ThrowIfNull(timing);
        // The WAV is parsed before the gate is taken, so a malformed file fails at once instead of
        // waiting behind another clip.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var audio = Pcm16WavAudio.FromWav(wavBytes);
        // If this wait is cancelled, the exception is thrown before the try block, so the finally
        // never releases a permit it did not take.
        await _playbackGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (timing.StartDelay > TimeSpan.Zero)
            {
                await Task.Delay(timing.StartDelay, cancellationToken).ConfigureAwait(false);
            }

            // An empty WAV builds no player, but both delays are still applied.
            if (audio.MonoSamples.Length > 0)
            {
                await PlaySamplesAsync(audio, cancellationToken).ConfigureAwait(false);
            }

            if (timing.TailDelay > TimeSpan.Zero)
            {
                await Task.Delay(timing.TailDelay, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _playbackGate.Release();
        }
    }

    public void Dispose()
    {
        // The exchange lets only the first of several concurrent calls dispose the gate.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _playbackGate.Dispose();
        }
    }

    private async Task PlaySamplesAsync(Pcm16WavAudio audio, CancellationToken cancellationToken)
    {
        var device = ResolvePlaybackDevice();
        using var provider = new RawDataProvider(audio.MonoSamples, audio.SampleRate);
        var player = new SoundPlayer(device.Engine, device.Format, provider);
        // RunContinuationsAsynchronously keeps the awaiting code off the thread that raises
        // PlaybackEnded.
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before Play, so an end raised immediately is not missed.
        player.PlaybackEnded += (_, _) => ended.TrySetResult();
        device.MasterMixer.AddComponent(player);
        try
        {
            player.Play();
            await ended.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Stopping and removing the player also runs on cancellation, so a cancelled clip goes
            // silent and no player stays in the mixer.
            player.Stop();
            device.MasterMixer.RemoveComponent(player);
            player.Dispose();
        }
    }

    private SoundFlow.Abstracts.Devices.AudioPlaybackDevice ResolvePlaybackDevice()
    {
        try
        {
            // An InvalidOperationException here is taken to mean the engine has no playback device
            // yet; the capability is then added and the device read once more.
            return _audioHost.GetPlaybackDevice();
        }
        catch (InvalidOperationException)
        {
            if (_microphoneCaptureCoordinator?.CurrentState.IsAcquired == true)
            {
                _audioHost.EnsureMixedCapability();
            }
            else
            {
                _audioHost.EnsurePlaybackCapability();
            }

            // Once the capability has changed, a named preferred output device is selected again
            // before the device is read.
            if (_audioDeviceService is not null && !string.IsNullOrWhiteSpace(_audioDeviceService.PreferredPlaybackDeviceName))
            {
                _audioDeviceService.SetPlaybackDevice(
                    _audioDeviceService.PreferredPlaybackDeviceName,
                    _audioDeviceService.PreferredPlaybackDeviceNameOrdinal);
            }

            return _audioHost.GetPlaybackDevice();
        }
    }
}
