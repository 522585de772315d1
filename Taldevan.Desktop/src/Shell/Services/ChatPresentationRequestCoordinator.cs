using Taldevan.Desktop.Features.Shell.ViewModels;

namespace Taldevan.Desktop.Features.Shell.Services;

/// <summary>
/// Pairs a chat-window toggle with the later snapshot that shows its result, so the window is
/// presented the way the toggle's origin asked. Only the newest toggle waits; a snapshot matches it
/// when it is newer than the toggle, shows the requested visibility and belongs to the same user
/// session and display.
/// </summary>
internal sealed class ChatPresentationRequestCoordinator
{
    private readonly object _gate = new();
    private long _lastId;
    private ChatPresentationRequestToken? _pending;

    public ChatPresentationRequestToken Begin(
        bool visible,
        CharacterControlInvocationOrigin origin,
        long userSessionGeneration,
        long displayLifecycleVersion,
        long latestSnapshotRevision)
    {
        lock (_gate)
        {
            _pending = new ChatPresentationRequestToken(
                ++_lastId,
                visible,
                origin,
                userSessionGeneration,
                displayLifecycleVersion,
                latestSnapshotRevision);
            return _pending;
        }
    }

    /// <summary>
    /// Withdraws the request, unless a newer one has replaced it.
    /// </summary>
    public void Cancel(ChatPresentationRequestToken request)
    {
        lock (_gate)
        {
            if (_pending?.Id == request.Id)
            {
                _pending = null;
            }
        }
    }

    public bool TryConsume(
        bool visible,
        long userSessionGeneration,
        long displayLifecycleVersion,
        long snapshotSequence,
        out ChatWindowPresentationRequest request)
    {
        lock (_gate)
        {
            if (_pending is { } pending
                && pending.Visible == visible
                && pending.UserSessionGeneration == userSessionGeneration
                && pending.DisplayLifecycleVersion == displayLifecycleVersion
                && snapshotSequence > pending.SnapshotRevision)
            {
                _pending = null;
                request = ChatWindowPresentationRequest.FromOrigin(visible, pending.Origin);
                return true;
            }
        }

        request = default;
        return false;
    }

    /// <summary>
    /// Forgets any waiting request, as when the session or the display changes.
    /// </summary>
    public void Invalidate()
    {
        lock (_gate)
        {
            _pending = null;
        }
    }
}
