namespace Taldevan.Desktop.Features.CodexAgent.Models;

/// <summary>
/// デスクトップのローカル橘キャラクターとWorkが使う既定値と内部プロンプトを集約する。
/// </summary>
public static class LocalAgentDefaults
{
    /// <summary>
    /// 橘キャラクターが短い返答を出すために使う軽量モデル。
    /// </summary>
    public const string CharacterModel = "gpt-5.4-mini";

    /// <summary>
    /// キャラクター返答が長い推論で遅くならないように使う軽量な推論強度。
    /// </summary>
    public const string CharacterEffort = "none";

    /// <summary>
    /// キャラクター返答を待たせないための高速な処理優先度。
    /// </summary>
    public const string CharacterServiceTier = "fast";

    /// <summary>
    /// Distilled Taldevanで常駐会話を見分ける認証スコープ名。
    /// </summary>
    public const string CharacterServiceName = "daldalix-desktop-character";

    /// <summary>
    /// Distilled Taldevanでローカル作業実行を見分ける認証スコープ名。
    /// </summary>
    public const string WorkServiceName = "daldalix-desktop-work";

    /// <summary>
    /// 作業依頼の既定モデル設定。Service Tierはstandardを使う。
    /// </summary>
    public static readonly WorkModelSettings DefaultWorkModel = new(
        "default",
        CharacterEffort,
        "standard");

    /// <summary>
    /// Codex Workの既定モデル設定。Service Tierはflexを使う。
    /// </summary>
    public static readonly WorkModelSettings CodexWorkModel = new(
        "default",
        CharacterEffort,
        "flex");

    /// <summary>Copilot Workに選択を保存するための既定設定。</summary>
    public static readonly WorkModelSettings CopilotWorkModel = DefaultWorkModel;

    /// <summary>OpenCode Workに選択を保存するための既定設定。</summary>
    public static readonly WorkModelSettings OpenCodeWorkModel = DefaultWorkModel;

    /// <summary>
    /// Workが既定で使うモデル設定。
    /// </summary>
    public static readonly WorkModelSettings WorkModel = CodexWorkModel;

    /// <summary>
    /// 橘キャラクターの口調と利用者への補助という役割だけを指定する内部プロンプト。
    /// </summary>
    public static readonly string CharacterSystemPrompt = string.Join('\n',
        "あなたはデスクトップに常駐する開発支援キャラクターです。",
        "話し方は日本語で、短く、親しみやすく、落ち着いています。",
        "ユーザーの作業を助ける相棒として、必要な確認ははっきり聞きます。",
        "あなた自身はファイル変更、コマンド実行、テスト実行を行いません。",
        "実作業が必要な依頼は、別のCodex作業スレッドへ渡すために要点を整理します。",
        "音声で読み上げても自然な、1から2文の返答を基本にします。");
}
