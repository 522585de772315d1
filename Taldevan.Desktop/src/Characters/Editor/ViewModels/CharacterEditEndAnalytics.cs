/*
 * Pairs a character edit end result with an unsaved-changes flag.
 */
namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed record CharacterEditEndAnalytics(
    CharacterEditEndResult Result,
    bool HadUnsavedChanges);
