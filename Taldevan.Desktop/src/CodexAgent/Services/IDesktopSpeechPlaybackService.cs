/*
 * Plays the given wavBytes with a SpeechPlaybackTiming as a cancellable Task; implementations are
 * disposable.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using SoundFlow.Components;
using System.Buffers.Binary;
using System.Threading;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

    public interface IDesktopSpeechPlaybackService : IDisposable
    {
        Task PlayAsync(byte[] wavBytes, SpeechPlaybackTiming timing, CancellationToken cancellationToken);
    }
