namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

/// <summary>Identifies one caller-directed renderer transport load submission.</summary>
public readonly record struct RendererTransportLoadRequestId : IEquatable<RendererTransportLoadRequestId>
{
    /// <summary>Creates a distinct identifier. An empty GUID is not meaningful.</summary>
    public RendererTransportLoadRequestId(Guid value)
    {
        // An empty GUID would compare equal to default(RendererTransportLoadRequestId), so it is
        // rejected to keep every real ID distinct from the default.
        if (value == Guid.Empty)
        {
            throw new ArgumentException(
                "Renderer transport request ID must not be empty.",
                nameof(value));
        }

        Value = value;
    }

    /// <inheritdoc cref="RendererTransportLoadRequestId(Guid)" />
    public Guid Value { get; }

    /// <summary>Serializes the identifier as its lowercase 32-digit hexadecimal form.</summary>
    public override string ToString() => Value.ToString("N");
}
