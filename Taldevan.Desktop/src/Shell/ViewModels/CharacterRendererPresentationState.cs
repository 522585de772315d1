namespace Taldevan.Desktop.Features.Shell.ViewModels;

/// <summary>
/// Whether the character is shown in its physical drag presentation.
/// </summary>
public sealed record CharacterRendererPresentationState(bool IsDragPresentationVisible);
