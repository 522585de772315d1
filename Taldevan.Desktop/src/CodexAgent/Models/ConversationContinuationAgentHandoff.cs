namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// 橘キャラクター応答がWork/Chat専用モジュールへ渡す依頼文脈。
/// </summary>
public sealed record ConversationContinuationAgentHandoff;
