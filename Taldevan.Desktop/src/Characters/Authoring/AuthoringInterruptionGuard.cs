using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Taldevan.Desktop.Features.CharacterPreview.Services;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Characters.Services;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Shared.BackendDesktop;
using System.Threading.Tasks;

namespace Taldevan.Desktop.Features.Characters.Authoring;

/// <summary>
/// The creator-facing authoring contract. It centralizes asset picking and validation so
/// Wizard, Editor, and Library create or edit shared Sources/Characters/&lt;id&gt; folders.
/// </summary>
public interface ICharacterAuthoringCoordinator
{
    Task OpenWizardAsync();
    Task OpenEditorAsync(string characterId);
    Task StartCharacterAsync(string characterId);
    Task OpenLibraryAsync();
    /// <summary>
    /// Cancels authoring that is in progress.
    /// </summary>
    Task CancelAuthoringAsync();
}

/// <summary>
/// Logout and UpdateRestart interrupt authoring as well as navigation and app exit.
/// </summary>
public enum AuthoringInterruptionKind
{
    Navigate,
    AppExit,
    UpdateRestart,
    Logout
}

public enum AuthoringInterruptionDecision
{
    // No saved configuration row represents a pending authoring source swap in this phase.
    // Navigation and restart proceed immediately; exit can wait for a persistence/save duration.
    Proceed,
    // Reserved for Change modes that have a concrete no-save policy.
    BlockSaving,
    /// <summary>
    /// These three confirmations ask the user before work is lost: local work, the wizard, or
    /// editor changes.
    /// </summary>
    ConfirmPendingLocalWorkDiscard,
    ConfirmWizardQuit,
    ConfirmEditorDiscard
}

public interface IAuthoringInterruptionGuard
{
    /// <summary>
    /// Returns true when the interruption may go ahead.
    /// </summary>
    Task<bool> ConfirmInterruptionAsync(AuthoringInterruptionKind kind);
}
