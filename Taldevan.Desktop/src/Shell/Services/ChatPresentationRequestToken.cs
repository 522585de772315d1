using Taldevan.Desktop.Features.Shell.ViewModels;

namespace Taldevan.Desktop.Features.Shell.Services;

/// <summary>
/// One chat-window toggle waiting for the agent snapshot that carries it out.
/// </summary>
public sealed record ChatPresentationRequestToken(
    long Id,
    bool Visible,
    CharacterControlInvocationOrigin Origin,
    long UserSessionGeneration,
    long DisplayLifecycleVersion,
    long SnapshotRevision);
