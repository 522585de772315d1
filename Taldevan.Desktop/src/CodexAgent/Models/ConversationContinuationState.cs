namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// 選択中Conversationの時系列文脈と、橘キャラクター応答からの依頼文脈を表すJSON互換モデル。
/// </summary>
public sealed record ConversationContinuationState
{
    /// <summary>継続状態のスキーマ版。</summary>
    public int Version { get; init; } = 1;
    /// <summary>送信時点の選択中Conversationだけを含む箱の時系列文脈。</summary>
    public ConversationContinuationConversation Conversation { get; init; } = new();
    /// <summary>橘キャラクター応答がWork/Chat専用モジュールへ渡す依頼文脈。</summary>
    public ConversationContinuationAgentHandoff AgentHandoff { get; init; } = new();
}
