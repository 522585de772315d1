namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// Workspaceの読み取りモデルと、入力領域のWorker表示状態をUI-only状態として保持する。
/// </summary>
/// <param name="Workspace">橘たらSession単一の読み取りモデル。</param>
/// <param name="WorkerTitle">Worker状態見出し。</param>
/// <param name="WorkerStatus">Worker状態文言。</param>
/// <param name="WorkerDetailText">Worker補足文言。</param>
/// <param name="CanStopWorker">実行中runへの停止操作を有効にするか。</param>
/// <param name="IsWorkerRunning">現在選択中ConversationのWorkがrunning中か。</param>
public sealed record AgentWorkChatSnapshot(
    CharacterChatWorkspaceSnapshot Workspace,
    string WorkerTitle,
    string WorkerStatus = "",
    string WorkerDetailText = "",
    bool CanStopWorker = false,
    bool IsWorkerRunning = false)
{
    /// <summary>表示状態スナップショットが選択中Conversationに属する既存のWorker結果を返す。</summary>
    public AgentWorkerResultView? LatestWorkerResult { get; init; }

    /// <summary>入力領域の文字起こし待ちだけに属し、選択中Conversationの履歴には含まれないメッセージ。</summary>
    public IReadOnlyList<VoiceTranscriptionPendingMessage> PendingVoiceTranscriptions { get; init; } = [];

    /// <summary>入力領域の返答作成中だけに属し、選択中Conversationの履歴には含まれないメッセージ。</summary>
    public AssistantResponsePendingMessage? PendingAssistantResponse { get; init; }
}

/// <summary>
/// 入力領域の文字起こし待ちメッセージを保持する。
/// </summary>
/// <param name="MessageId">待ちメッセージの表示用ID。</param>
/// <param name="Target">録音開始時のConversation対象。</param>
/// <param name="CreatedAt">待ち状態へ入った時刻。</param>
public sealed record VoiceTranscriptionPendingMessage(
    string MessageId,
    ChatConversationTarget Target,
    DateTimeOffset CreatedAt);

/// <summary>
/// 入力領域の返答作成中メッセージを保持する。
/// </summary>
/// <param name="MessageId">返答作成中メッセージの表示用ID。</param>
/// <param name="Target">返答生成開始時のConversation対象。</param>
/// <param name="CreatedAt">返答生成が始まった時刻。</param>
public sealed record AssistantResponsePendingMessage(
    string MessageId,
    ChatConversationTarget Target,
    DateTimeOffset CreatedAt);

/// <summary>
/// Worker実行結果の表示状態を保持する。
/// </summary>
/// <param name="WorkerRunId">結果通知に対応するWorker実行ID。</param>
/// <param name="Success">Worker処理が成功したか。</param>
public sealed record AgentWorkerResultView(
    string WorkerRunId,
    bool Success);
