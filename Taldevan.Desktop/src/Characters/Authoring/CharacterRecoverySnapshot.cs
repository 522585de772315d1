/*
 * Records one recoverable authoring state and tests whether it still fits a character's current
 * server version.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Authoring;

public sealed record CharacterRecoverySnapshot(
    int SchemaVersion,
    string Scope,
    DateTimeOffset SavedAt,
    CharacterDraftRecoveryData Draft,
    string? SavedFingerprint,
    bool WizardCompleted,
    Dictionary<string, JsonElement> Wizard,
    Dictionary<string, JsonElement> Editor)
{
    /// <summary>
    /// A null stored update time or an empty stored fingerprint skips that check, but the character
    /// ID must be non-null and match.
    /// </summary>
    public bool MatchesServerVersion(string? characterId, DateTimeOffset? updatedAt, string? fingerprint) =>
        characterId is not null &&
        characterId == Draft.CharacterId &&
        (Draft.OriginalServerUpdatedAt is null || Draft.OriginalServerUpdatedAt == updatedAt) &&
        (string.IsNullOrEmpty(SavedFingerprint) || SavedFingerprint == fingerprint);
}
