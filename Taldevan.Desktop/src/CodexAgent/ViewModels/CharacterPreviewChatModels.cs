/*
 * Immutable records carrying a prompt-polish preview conversation and the prompt builder's
 * generated system prompt, examples and greeting.
 */
using System.Collections.Generic;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Characters.Models;

namespace Taldevan.Desktop.Features.CodexAgent.ViewModels;

public sealed record CharacterPromptPolishPreview(
    string Title,
    IReadOnlyList<CharacterPreviewChatMessage> History,
    string UserMessage,
    string AssistantReply);

/// <summary>
/// One preview turn, pairing a transcript role with its text.
/// </summary>
public sealed record CharacterPreviewChatMessage(TranscriptRole Role, string Text);

public sealed record CharacterPromptBuilderResult(
    string SystemPrompt,
    IReadOnlyList<CharacterFewShotExample> FewShotExamples,
    string Greeting);
