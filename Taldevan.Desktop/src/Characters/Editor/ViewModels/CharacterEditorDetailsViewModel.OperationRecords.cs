/*
 * Holds a static list of editor property names and readonly record structs that bundle drafts,
 * revision numbers, cancellation and renderer lease state for editor operations.
 */
using Taldevan.Desktop.Async;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed partial class CharacterEditorDetailsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// nameof keeps each entry in step with renamed properties.
    /// </summary>
    private static readonly string[] RecoveryInputs =
    {
        nameof(SelectedCharacterEditorTab),
        nameof(SystemPromptEditorText),
        nameof(SystemPromptAssistantDraft),
        nameof(ResponseTestMessage),
        nameof(IsSystemPromptEditorOpen),
        nameof(ExpressionBlendShapeFilterText)
    };

    /// <summary>
    /// The draft may be null; equality compares all three fields.
    /// </summary>
    private readonly record struct LocalAuthoringOperation(
        CharacterEditorDraftView? Draft,
        int Revision,
        CancellationToken CancellationToken);

    /// <summary>
    /// Keeps its own revision, separate from the one inside Authoring.
    /// </summary>
    private readonly record struct MotionPreviewOperation(
        LocalAuthoringOperation Authoring,
        int Revision,
        CancellationOperation Cancellation);

    private readonly record struct PreviewOperationToken(
        RendererOwnerLease OwnerLease,
        long LifecycleVersion);
}
