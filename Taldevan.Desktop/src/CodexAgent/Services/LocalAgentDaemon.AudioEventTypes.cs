/*
 * Supporting types for the agent daemon: a collector that queues speech-turn failures under keys,
 * a per-session channel that funnels audio device notifications to a single reader, and a one-shot
 * debounce ticket that reports through a supplied callback whose signature matches
 * TryEnqueueDebounceElapsed. Each DevicesChanged event carries a rising sequence number, so
 * comparing it with LatestDeviceSignalSequence shows whether a newer change has arrived since.
 * Once a session stops accepting, a final Stop event is written and the channel is completed, so
 * later enqueue attempts are dropped. The remaining records carry per-turn data for memory
 * ingestion and LLM observation.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Threading;
using Taldevan.Shared.BackendDesktop.Observability;
using Taldevan.Desktop.Features.CodexAgent.Models;
using LipSyncSharp;
using System.Threading.Channels;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    private sealed partial class SpeechTurnFailureCollector
    {
        public void Add(string key, string message)
        {
            Failures.Enqueue(new PersistedSpeechFailure(key, message));
        }

        public void AddLipSyncFailure(string message)
        {
            // Interlocked.Increment gives concurrent callers distinct numbers, so no two lip-sync
            // failures share a key.
            Add($"lipsync-{Interlocked.Increment(ref _lipSyncFailureIndex)}", message);
        }
    }

    private sealed record PersistedSpeechFailure(string Key, string Message);

    private sealed record AudioDeviceEvent(
        AudioDeviceEventKind Kind,
        long DeviceSignalSequence = 0,
        AudioDeviceRoutingState? RoutingState = null,
        AudioDeviceDebounceTicket? DebounceTicket = null);

    private sealed class AudioDeviceEventPumpSession
    {
        /// <summary>
        /// Several threads may write but only one pump reads; disallowing synchronous continuations
        /// keeps a writer from running the reader's continuation inline on its own thread.
        /// </summary>
        private readonly Channel<AudioDeviceEvent> _channel = Channel.CreateUnbounded<AudioDeviceEvent>(
            new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false
            });
        /// <summary>
        /// Starts at 0, so the first three device changes carry 1, 2 and 3; an event whose sequence
        /// is below LatestDeviceSignalSequence has been superseded.
        /// </summary>
        private long _latestDeviceSignalSequence;
        /// <summary>
        /// 1 while events are accepted; StopAccepting sets it to 0 and nothing sets it back.
        /// </summary>
        private int _accepting = 1;

        internal AudioDeviceEventPumpSession(long userSessionGeneration)
        {
            UserSessionGeneration = userSessionGeneration;
        }

        internal Task PumpTask { get; set; } = Task.CompletedTask;
        internal long UserSessionGeneration { get; }
        internal ChannelReader<AudioDeviceEvent> Reader => _channel.Reader;
        internal long LatestDeviceSignalSequence => Interlocked.Read(in _latestDeviceSignalSequence);

        internal void TryEnqueueDevicesChanged()
        {
            // Checked before incrementing, so a stopped session normally consumes no further
            // sequence numbers.
            if (Volatile.Read(ref _accepting) == 0) return;
            var sequence = Interlocked.Increment(ref _latestDeviceSignalSequence);
            _channel.Writer.TryWrite(new AudioDeviceEvent(AudioDeviceEventKind.DevicesChanged, sequence));
        }

        internal void TryEnqueueRoutingStateChanged(AudioDeviceRoutingState routingState)
        {
            if (Volatile.Read(ref _accepting) == 0) return;
            _channel.Writer.TryWrite(new AudioDeviceEvent(AudioDeviceEventKind.RoutingStateChanged, RoutingState: routingState));
        }

        internal bool TryEnqueueDebounceElapsed(AudioDeviceDebounceTicket ticket)
        {
            // Returns false when stopped or when the channel is already completed, so the caller
            // learns the elapsed signal was not queued.
            return Volatile.Read(ref _accepting) != 0
                && _channel.Writer.TryWrite(new AudioDeviceEvent(AudioDeviceEventKind.DebounceElapsed, DebounceTicket: ticket));
        }

        internal void StopAccepting()
        {
            // The exchange lets only the first call write Stop and complete the channel; repeated
            // calls return at once.
            if (Interlocked.Exchange(ref _accepting, 0) == 0) return;
            _channel.Writer.TryWrite(new AudioDeviceEvent(AudioDeviceEventKind.Stop));
            // Completing right after Stop makes Stop the last item; a writer that passed its gate
            // just before this gets false from TryWrite and its event is dropped.
            _channel.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Holds the device sequence and routing revision it was created for, and calls its callback at
    /// most once unless cancelled first.
    /// </summary>
    private sealed class AudioDeviceDebounceTicket
    {
        private readonly Func<AudioDeviceDebounceTicket, bool> _enqueueElapsed;
        private ITimer? _timer;
        private int _completed;

        public AudioDeviceDebounceTicket(
            long deviceSignalSequence,
            long expectedRoutingRevision,
            Func<AudioDeviceDebounceTicket, bool> enqueueElapsed)
        {
            _enqueueElapsed = enqueueElapsed;
            DeviceSignalSequence = deviceSignalSequence;
            ExpectedRoutingRevision = expectedRoutingRevision;
        }

        internal long DeviceSignalSequence { get; }
        internal long ExpectedRoutingRevision { get; }

        internal void Schedule(TimeProvider timeProvider, TimeSpan dueTime)
        {
            // An infinite period makes the timer fire only once.
            var timer = timeProvider.CreateTimer(
                static state => ((AudioDeviceDebounceTicket)state!).OnElapsed(),
                this,
                dueTime,
                Timeout.InfiniteTimeSpan);
            // Publishes the timer only if none is set yet; a second Schedule disposes its own new
            // timer and throws.
            var previous = Interlocked.CompareExchange(ref _timer, timer, null);
            if (previous is not null)
            {
                timer.Dispose();
                throw new InvalidOperationException("Audio device debounce ticket was scheduled more than once.");
            }

            // Cancel may win between timer publication and this publication-check.
            if (Volatile.Read(ref _completed) == 0)
            {
                return;
            }

            // Reached when Cancel ran first, or when a zero-delay timer already fired and found no
            // timer to dispose; the compare-exchange takes the timer back only if Cancel has not
            // already taken and disposed it.
            if (ReferenceEquals(Interlocked.CompareExchange(ref _timer, null, timer), timer))
            {
                timer.Dispose();
            }
        }

        internal void Cancel()
        {
            // Marking completion before taking the timer means a later OnElapsed sees the flag and
            // does nothing.
            Interlocked.Exchange(ref _completed, 1);
            Interlocked.Exchange(ref _timer, null)?.Dispose();
        }

        private void OnElapsed()
        {
            // Whichever of Cancel and OnElapsed sets the flag first wins, so the callback runs at
            // most once.
            if (Interlocked.Exchange(ref _completed, 1) != 0) return;
            Interlocked.Exchange(ref _timer, null)?.Dispose();
            _enqueueElapsed(this);
        }
    }

    /// <summary>
    /// Captures a user turn's character, conversation, input and time for later memory ingestion.
    /// </summary>
    private sealed record PendingMemoryTurnIngest(
        Guid CharacterId,
        string ConversationId,
        string UserInput,
        DateTimeOffset UserTimestamp);

    private sealed partial record CodexTurnObservation(
        ChatTurnContext Context,
        CodexLlmObservationTrace Trace,
        string SpanId,
        DateTimeOffset StartedAt,
        string Input,
        IReadOnlyList<LlmObservabilityMessage> InputMessages,
        string? Trigger,
        string ThreadId,
        string TurnId,
        string Provider,
        string Model,
        string Effort,
        string ServiceTier,
        string Operation,
        string Name,
        string Resource,
        string Kind,
        LlmObservabilityUsage Usage,
        string? WorkerProviderId = null);

}
