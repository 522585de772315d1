/*
 * An immutable, selectable model option pairing provider, settings and image-input support.
 */
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed record CharacterLlmModelOptionView(
    string Label,
    CharacterLlmProviderKind Provider,
    WorkModelSettings Settings,
    bool SupportsImageInput,
    bool IsDefault = false)
{
    /// <summary>
    /// List controls that call ToString show the option by its Label.
    /// </summary>
    public override string ToString() => Label;
}
