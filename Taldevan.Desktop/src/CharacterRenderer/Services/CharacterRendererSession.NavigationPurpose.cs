/*
 * Adds to the session a private flush-effect record type and a private enum of navigation
 * purposes, with fixed numeric values from zero through two.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Models;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

public sealed partial class CharacterRendererSession : IAsyncDisposable, IRendererModelContextTransport
{
    private sealed partial record RendererFlushRequestedEffect : IRendererModelContextEffect;

    private enum RendererNavigationPurpose
    {
        InitialAttachment = 0,
        OwnerInactiveQuarantine = 1,
        ResetRecovery = 2,
    }
}
