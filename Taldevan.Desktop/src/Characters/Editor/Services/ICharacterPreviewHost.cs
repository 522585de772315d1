/*
 * Declares what a character preview host offers its callers: activating the preview, queuing
 * display settings and window interaction, publishing, retrying or reloading model context, and
 * obtaining resident context proofs. Most members take a RendererOwnerLease, which ties each
 * request to the owner lease the caller holds. The Try members follow the .NET bool-plus-out
 * pattern, so a proof is meaningful only when the call returns true.
 */
using Taldevan.Desktop.Features.CharacterPreview.Models;
using Taldevan.Desktop.Features.CharacterPreview.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.CodexAgent.Services;
using System.Collections.Frozen;

namespace Taldevan.Desktop.Features.Characters.Editor.Services;

public interface ICharacterPreviewHost
{
    void ActivatePreview();
    /// <summary>
    /// There are two overloads: one passes explicit CharacterPreviewBounds, the other passes only
    /// the lease.
    /// </summary>
    void QueuePreviewDisplaySettings(
        RendererOwnerLease ownerLease,
        CharacterPreviewBounds bounds);
    void QueuePreviewDisplaySettings(RendererOwnerLease ownerLease);
    void QueuePreviewWindowInteraction(RendererOwnerLease ownerLease);
    bool PublishModelContext(RendererModelContextPublishRequest request);
    /// <summary>
    /// This overload also hands back, through acceptedIdentity, the ModelIntentIdentity that the
    /// host accepted.
    /// </summary>
    bool PublishModelContext(
        RendererModelContextPublishRequest request,
        out ModelIntentIdentity acceptedIdentity);
    bool RetryCurrentDesired(RendererOwnerLease ownerLease);
    bool ReloadCurrentDesired(RendererOwnerLease ownerLease);
    bool IsCurrentModelCatalogRequest(RendererOwnerLease ownerLease, string requestId);
    string GetCurrentModelLoadRequestId(RendererOwnerLease ownerLease);
    bool TryCreateResidentContextProof(
        CharacterRendererTarget target,
        out RendererResidentContextProof proof);
    bool TryBeginPreviewCalibration(
        RendererOwnerLease ownerLease,
        ModelIntentIdentity expectedIdentity,
        RendererNormalMotionIssuanceToken expectedNormalMotionIssuance,
        out RendererResidentContextProof proof);
    /// <summary>
    /// Takes the terminal event and the Action to run for it, and returns a bool result.
    /// </summary>
    bool TryApplyCurrentModelContextTerminal(
        RendererModelContextTerminalEvent terminal,
        Action apply);
}
