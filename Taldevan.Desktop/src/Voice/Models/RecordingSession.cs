using System;

namespace Taldevan.Desktop.Features.Voice.Models;

/// <summary>Voicepacket job submit request. Mirrors Taldevan's simple submit request surface.</summary>
public sealed record VoicepacketJobCreateRequest(
    string Name,
    string SourceObjectKey,
    bool EnableSplitting,
    float MinSec,
    float MaxSec,
    int MinSilenceDurMs,
    string TtsKind = "livetoon");

/// <summary>V4 voicepack create (full VAD split options).</summary>
public sealed record VoicepacketCreateRequest(
    string Name,
    string SourceObjectKey,
    bool EnableVad,
    float MinSec,
    float MaxSec,
    int MinSilenceDurMs,
    int SpeechPadMs,
    string TtsKind = "mio",
    Guid? RequestId = null);

/// <summary>A single recording-script entry (Taldevan emotion-project items + daldalix extensions).</summary>
public sealed record VoiceRecordingSentence(
    int Number,
    string Text,
    string Reading,
    bool IsExtended,
    string SourceId);
