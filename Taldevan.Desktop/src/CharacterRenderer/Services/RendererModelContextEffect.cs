using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

/// <summary>A successful renderer operation whose visibility must move with its session commit.</summary>
internal interface IRendererModelContextEffect
{
    void Publish();
}

/// <summary>
/// Captures successful model context transitions on the current thread and
/// publishes them only when the outermost scope completes.
/// </summary>
internal sealed class RendererModelContextEffectScope : IDisposable
{
    /// <summary>
    /// Per-thread, so effects produced on other threads are not captured and TryCapture returns
    /// false there.
    /// </summary>
    [ThreadStatic]
    private static RendererModelContextEffectScope? _current;

    private readonly RendererModelContextEffectScope? _parent;
    private readonly List<IRendererModelContextEffect> _effects = new();
    private bool _disposed;

    private RendererModelContextEffectScope()
    {
        _parent = _current;
        _current = this;
    }

    /// <summary>Starts capturing effects produced by the current thread.</summary>
    public static RendererModelContextEffectScope Begin() =>
        new();

    /// <summary>Defers a successful model-context transition to the current scope.</summary>
    public static bool TryCapture(IRendererModelContextEffect effect)
    {
        ArgumentNullException.ThrowIfNull(effect);
        if (_current is null)
            return false;

        _current._effects.Add(effect);
        return true;
    }

    public void Dispose()
    {
        // A second Dispose is a no-op and never republishes.
        if (_disposed)
            return;
        // Out-of-order disposal would restore the wrong parent and strand the inner scope's
        // effects, so it throws before anything changes.
        if (!ReferenceEquals(_current, this))
            throw new InvalidOperationException(
                "Renderer model-context effect scopes must be completed in nesting order.");

        _disposed = true;
        _current = _parent;
        if (_parent is not null)
        {
            // Nested scopes defer to the outermost one, so changes from an inner operation stay
            // invisible until the whole session commits.
            _parent._effects.AddRange(_effects);
            return;
        }

        ExceptionDispatchInfo? firstException = null;
        foreach (var effect in _effects)
        {
            try
            {
                effect.Publish();
            }
            catch (Exception exception)
            {
                firstException ??= ExceptionDispatchInfo.Capture(exception);
            }
        }

        // Rethrown only after every effect has run, so one failing Publish never hides the others;
        // later failures are dropped and the original stack trace is kept.
        firstException?.Throw();
    }
}
