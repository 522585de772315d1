namespace Taldevan.Desktop.Features.CharacterRenderer.Services;

/// <summary>Identifies one active authority scope for a motion-source lease.</summary>
public readonly record struct RendererMotionSourceActivationId
{
    /// <summary>Creates a distinct scope identifier. An empty GUID is not meaningful.</summary>
    public RendererMotionSourceActivationId(Guid value)
    {
        // Rejecting Guid.Empty keeps every constructed ID distinct from
        // default(RendererMotionSourceActivationId), whose Value is empty.
        if (value == Guid.Empty)
        {
            throw new ArgumentException(
                "Motion-source activation ID must not be empty.",
                nameof(value));
        }

        Value = value;
    }

    /// <summary>The underlying distinct identifier.</summary>
    public Guid Value { get; }

    /// <summary>Serializes the identifier as its lowercase 32-digit hexadecimal form.</summary>
    public override string ToString() => Value.ToString("N");
}
