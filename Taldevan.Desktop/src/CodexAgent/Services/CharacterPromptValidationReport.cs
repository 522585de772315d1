using System.Text.Json;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// 生成されたキャラクター prompt と、その polish preview をまとめた検証結果
/// </summary>
public sealed record CharacterPromptValidationReport(
    CharacterPromptBuilderResult Generated,
    IReadOnlyList<CharacterPromptPolishPreview> Previews
);
