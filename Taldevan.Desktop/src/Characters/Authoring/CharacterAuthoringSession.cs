/*
 * Tracks the one character draft being authored, its wizard and preview flags, and the fingerprint
 * of its last saved state, with change notifications from the MVVM toolkit's generated properties.
 * Saves are guarded by a lease that carries only its identity. TryBeginSave issues it.
 * TryApplySavedDraft or TryMarkDraftSaved record a result only while that lease is still current
 * and the draft object is unchanged, and CompleteSave clears it. Reset, BeginWizard and
 * BeginEditor drop any active lease, so a save that finishes after the draft was replaced is
 * ignored.
 */
using System.Runtime.CompilerServices;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Characters.Authoring;

public sealed partial class CharacterAuthoringSession : ObservableObject
{
    /// <summary>
    /// The save in flight, compared by reference, so only the lease most recently returned by
    /// TryBeginSave counts as current.
    /// </summary>
    private CharacterAuthoringSaveLease? _activeSaveLease;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDraft))]
    private CharacterEditorDraftView? _draft;

    [ObservableProperty]
    private bool _isCharacterWizardCompleted;

    [ObservableProperty]
    private bool _isCharacterWizardPreviewMode;

    [ObservableProperty]
    private bool _isCharacterEditorPreviewMode;

    [ObservableProperty]
    private string _savedFingerprint = string.Empty;

    /// <summary>
    /// Changed only by TryBeginSave, CompleteSave and InvalidateActiveSave, which is why the setter
    /// is private.
    /// </summary>
    private bool _isSaving;

    public bool IsSaving
    {
        get => _isSaving;
        private set => SetProperty(ref _isSaving, value);
    }

    public bool HasDraft => Draft is not null;

    public void Reset()
    {
        InvalidateActiveSave();
        Draft = null;
        IsCharacterWizardCompleted = false;
        IsCharacterWizardPreviewMode = false;
        IsCharacterEditorPreviewMode = false;
        SavedFingerprint = string.Empty;
    }

    public void BeginWizard(CharacterEditorDraftView draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        InvalidateActiveSave();
        Draft = draft;
        IsCharacterWizardCompleted = false;
        SavedFingerprint = string.Empty;
    }

    /// <summary>
    /// Unlike BeginWizard, this marks the wizard completed and keeps the caller's fingerprint,
    /// which defaults to empty.
    /// </summary>
    public void BeginEditor(CharacterEditorDraftView draft, string savedFingerprint = "")
    {
        ArgumentNullException.ThrowIfNull(draft);
        InvalidateActiveSave();
        Draft = draft;
        IsCharacterWizardCompleted = true;
        SavedFingerprint = savedFingerprint;
    }

    public CharacterAuthoringSaveLease? TryBeginSave(CharacterEditorDraftView expectedDraft)
    {
        ArgumentNullException.ThrowIfNull(expectedDraft);
        // A second concurrent save is refused by returning null rather than throwing, and so is a
        // save for a draft object other than the current one.
        if (IsSaving || !ReferenceEquals(Draft, expectedDraft))
            return null;
        var lease = new CharacterAuthoringSaveLease();
        _activeSaveLease = lease;
        IsSaving = true;
        return lease;
    }

    public bool IsCurrentSave(CharacterAuthoringSaveLease? lease) =>
        lease is not null && ReferenceEquals(_activeSaveLease, lease);

    public void CompleteSave(CharacterAuthoringSaveLease? lease)
    {
        if (!IsCurrentSave(lease))
            return;
        _activeSaveLease = null;
        IsSaving = false;
    }

    public bool TryApplySavedDraft(
        CharacterAuthoringSaveLease? lease,
        CharacterEditorDraftView expectedDraft,
        CharacterEditorDraftView savedDraft,
        string savedFingerprint)
    {
        ArgumentNullException.ThrowIfNull(expectedDraft);
        ArgumentNullException.ThrowIfNull(savedDraft);
        // The argument checks run before the lease check, so an unusable saved draft throws even
        // when the save is already stale.
        if (savedDraft.Mode != CharacterEditorMode.Edit || string.IsNullOrWhiteSpace(savedDraft.CharacterId))
            throw new ArgumentException("保存済みの編集用下書きが必要です。", nameof(savedDraft));
        if (!IsCurrentSave(lease) || !ReferenceEquals(Draft, expectedDraft))
            return false;
        SavedFingerprint = savedFingerprint;
        Draft = savedDraft;
        return true;
    }

    public bool TryMarkDraftSaved(
        CharacterAuthoringSaveLease? lease,
        CharacterEditorDraftView expectedDraft,
        string savedFingerprint)
    {
        ArgumentNullException.ThrowIfNull(expectedDraft);
        if (!IsCurrentSave(lease) || !ReferenceEquals(Draft, expectedDraft))
            return false;
        SavedFingerprint = savedFingerprint;
        return true;
    }

    public void CompleteWizard() => IsCharacterWizardCompleted = true;

    public void ReturnToWizard() => IsCharacterWizardCompleted = false;

    private void InvalidateActiveSave()
    {
        _activeSaveLease = null;
        IsSaving = false;
    }
}

/// <summary>
/// Carries no data and is compared only by reference. Its internal constructor keeps creation
/// inside this assembly.
/// </summary>
public sealed class CharacterAuthoringSaveLease
{
    internal CharacterAuthoringSaveLease()
    {
    }
}
