namespace Taldevan.Desktop.Features.CharacterRenderer.Models;

/// <summary>
/// Anchors a model intent to its character and VRM identity while retaining the per-render source revision.
/// Later modifier phases can therefore rebase without rediscovering the selected model.
/// </summary>
public sealed record ModelIntentIdentity
{
    public ModelIntentIdentity(string? characterId, VrmIdentity vrmIdentity, long modelIntentRevision)
    {
        ArgumentNullException.ThrowIfNull(vrmIdentity);

        // Null means no character; an empty or whitespace ID is rejected so the two states cannot
        // be confused.
        if (characterId != null && string.IsNullOrWhiteSpace(characterId))
            throw new ArgumentException("Character ID must be null or non-empty.", nameof(characterId));
        if (modelIntentRevision < 0)
            throw new ArgumentOutOfRangeException(nameof(modelIntentRevision));

        CharacterId = characterId;
        VrmIdentity = vrmIdentity;
        ModelIntentRevision = modelIntentRevision;
    }

    public string? CharacterId { get; }

    public VrmIdentity VrmIdentity { get; }

    public long ModelIntentRevision { get; }

    /// <summary>
    /// Keeps the character and revision unchanged, for example when the VRM identity gains an asset
    /// alias.
    /// </summary>
    public ModelIntentIdentity WithVrmIdentity(VrmIdentity vrmIdentity)
        => new(CharacterId, vrmIdentity, ModelIntentRevision);
}
