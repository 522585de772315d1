/*
 * Holds the enumerations for the character editor: its mode, tabs, dialog states and results,
 * grounding calibration progress, and the outcomes of saving and of ending an edit.
 */
using Taldevan.Desktop.Features.Characters.Models;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public enum CharacterEditorMode
{
    Create,
    Edit
}

public enum MotionSetSaveDialogMode
{
    Create,
    Update,
    Duplicate
}

public enum CharacterEditorTab
{
    Profile,
    Appearance,
    Expression,
    Motion,
    Conversation,
    Voice,
    Integration,
}

public enum CharacterCardImageDialogState
{
    Idle,
    Generating,
    ResultReady,
    QuotaExceeded,
}

public enum CharacterEditorDialogResult
{
    Cancel,
    Confirm,
    Save
}
public enum GroundingCalibrationState
{
    Closed,
    Opening,
    Active,
}

/// <summary>
/// CharacterEditSaveResult reports a single save attempt, while CharacterEditEndResult records how
/// the whole edit session ended.
/// </summary>
public enum CharacterEditSaveResult
{
    Success,
    ValidationFailed,
    Failed,
    Interrupted
}

public enum CharacterEditEndResult
{
    Saved,
    CancelNoChanges,
    DiscardedChanges,
    Navigation,
    AppClosed
}
