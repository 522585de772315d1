/*
 * Contract for storing chat image attachments under RootPath: it saves, materializes and deletes
 * attachments, and purges a conversation's images in stages.
 */
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

    public interface IChatImageStore
    {
        string RootPath { get; }

        Task<AgentImageAttachment> SaveAsync(
            string conversationId,
            AgentImageAttachment attachment,
            CancellationToken cancellationToken);

        Task<AgentImageAttachment> MaterializeAsync(
            AgentImageAttachment attachment,
            bool includeDataUri,
            CancellationToken cancellationToken);

        Task DeleteAttachmentAsync(AgentImageAttachment attachment, CancellationToken cancellationToken);
        Task<bool> HasConversationImagesAsync(string conversationId, CancellationToken cancellationToken);
        Task<bool> HasStagedPurgeAsync(string operationId, CancellationToken cancellationToken);
        /// <summary>
        /// StageConversationPurgeAsync returns a ChatImagePurgeStage for an operation id,
        /// HasStagedPurgeAsync checks by that same operation id, and DeleteStagedPurgeAsync removes
        /// a staged purge by its trash storage key.
        /// </summary>
        Task<ChatImagePurgeStage> StageConversationPurgeAsync(
            string conversationId,
            string operationId,
            CancellationToken cancellationToken);
        Task DeleteStagedPurgeAsync(string trashStorageKey, CancellationToken cancellationToken);
        Task RecoverOrphanedTemporaryFilesAsync(CancellationToken cancellationToken);
    }
