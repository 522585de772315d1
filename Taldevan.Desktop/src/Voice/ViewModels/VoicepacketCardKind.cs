/*
 * The three kinds of card shown in the voicepacket catalog: voicepacket, job and recording
 * session.
 */
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Taldevan.Desktop.Features.Voice.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public enum VoicepacketCardKind
{
    Voicepacket,
    Job,
    RecordingSession
}
