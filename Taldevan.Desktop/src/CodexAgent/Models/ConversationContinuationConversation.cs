namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// 送信時点の選択中Conversationの時系列文脈。
/// </summary>
public sealed record ConversationContinuationConversation;
