/*
 * Holds the enumerations for the character creation wizard: its screens, route, exit destination
 * and VRM source, its question kinds, and the result of each generation and save step.
 */
namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

public enum CharacterCreationExitDestination
{
    Display,
    Editor,
    Library,
}

/// <summary>
/// Completed and Finished are separate screens, so code that checks for the wizard's end must name
/// the right one.
/// </summary>
public enum CharacterWizardScreen
{
    VrmSelection,
    Start,
    Presets,
    Questions,
    VoiceSelection,
    Purpose,
    WorkerEngineSelection,
    Naming,
    FewShotCalibration,
    Birth,
    Review,
    ManualEntry,
    Completed,
    Finished
}

public enum CharacterCreationRoute
{
    Undecided,
    Preset,
    Questions
}

/// <summary>
/// Adds Fallback between success and failure, and keeps Timeout apart from Failed.
/// </summary>
public enum CharacterCreationGenerationResult
{
    Success,
    Fallback,
    Timeout,
    Failed
}

public enum CharacterOfficialVrmCoachAction
{
    Shown,
    Clicked
}

public enum CharacterCreationSaveResult
{
    Success,
    ValidationFailed,
    Failed,
    Interrupted
}

/// <summary>
/// Tracks the birth-screen save while it runs, whereas CharacterCreationSaveResult holds only the
/// final outcome.
/// </summary>
public enum CharacterWizardBirthSaveState
{
    Idle,
    Saving,
    Saved,
    Failed
}

public enum CharacterCardImageGenerationResult
{
    Success,
    Timeout,
    Failed
}

public enum CharacterWizardQuestionKind
{
    Single,
    Multi,
    Slider,
    FreeText
}

public enum CharacterWizardVrmSource
{
    LocalFile,
    Official
}
