using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon
{
    /// <summary>
    /// Reloads the selected character's work chats for the current workspace, keeping the active
    /// conversation selected. A result whose selection generation changed while loading is
    /// dropped. Characters that are not work assistants have no work chat.
    /// </summary>
    private async Task RefreshWorkChatSnapshotAsync(CancellationToken cancellationToken)
    {
        var character = _selectedCharacter;
        if (character.Purpose != CharacterPurpose.WorkAssistant)
        {
            lock (_workChatSelectionLock)
            {
                _workChatSnapshot = null;
            }

            return;
        }

        string? selectedConversationId;
        long selectionGeneration;
        lock (_workChatSelectionLock)
        {
            selectedConversationId = _activeWorkConversationId;
            selectionGeneration = _workChatSelectionGeneration;
        }

        var snapshot = await _chatHistoryStore
            .LoadWorkspaceSnapshotAsync(character.Id, _settings.Workspace, selectedConversationId, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        lock (_workChatSelectionLock)
        {
            if (selectionGeneration != _workChatSelectionGeneration ||
                !string.Equals(_selectedCharacter.Id, character.Id, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _workChatSnapshot = snapshot;
            _activeWorkConversationId = snapshot.SelectedConversation?.Id;
        }
    }
}
