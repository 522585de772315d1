/*
 * Holds a VRM model's renderer stream registration together with its installed-asset usage lease,
 * exposes the registered URI and queues a VRM load through the shared renderer session; once
 * disposed, SourceUri and QueueLoad throw ObjectDisposedException.
 */
using System;
using System.Threading;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;

namespace Taldevan.Desktop.Features.Marketplace.Services;

internal sealed class MarketplaceVrmRendererLease : IDisposable
{
    private readonly CharacterRendererSession _renderer;
    private IDisposable? _usageLease;
    private CharacterRendererAssetRegistration? _registration;

    public MarketplaceVrmRendererLease(
        CharacterRendererSession renderer,
        CharacterRendererAssetRegistration registration,
        IDisposable usageLease,
        MarketplaceAssetIdentity identity)
    {
        _renderer = renderer;
        _registration = registration;
        _usageLease = usageLease;
        Identity = identity;
    }

    public MarketplaceAssetIdentity Identity { get; }

    public Uri SourceUri =>
        _registration?.Uri ?? throw new ObjectDisposedException(nameof(MarketplaceVrmRendererLease));

    public bool QueueLoad(
        RendererOwnerLease ownerLease,
        string requestId,
        CharacterExpressionMap expressionMap)
    {
        var registration = _registration ?? throw new ObjectDisposedException(nameof(MarketplaceVrmRendererLease));
        return _renderer.QueueLoadVrm(
            ownerLease,
            requestId,
            registration.Uri,
            $"{Identity.ItemId:N}.vrm",
            expressionMap);
    }

    /// <summary>
    /// Disposes the registration before the usage lease; the exchanges make repeated or concurrent
    /// calls dispose each one at most once.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref _registration, null)?.Dispose();
        Interlocked.Exchange(ref _usageLease, null)?.Dispose();
    }
}
