/*
 * Defines the data for a one-question-at-a-time calibration step: each question pairs a scene
 * category and a user utterance with a list of candidate reply styles. CategoryLabel maps the five
 * known category keys to Japanese display text, and any other key, including an unexpected one,
 * falls back to a generic scene label. Validation failures are reported through a dedicated
 * exception type.
 */
using System.Text.Json;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>一問一答の調整質問の選択肢</summary>
/// <param name="StyleLabel">語尾・感情・負担感を短く表したラベル</param>
/// <param name="AssistantText">質問者の発話に自然に返る日本語の返答</param>
public sealed record CharacterFewShotQuestionChoice(string StyleLabel, string AssistantText);

/// <summary>一問一答の調整質問</summary>
/// <param name="Category">日常や感情的なサポートなどの場面。</param>
/// <param name="UserText">ユーザーからの日本語の問いかけ。</param>
/// <param name="Choices">3 つの日本語返答スタイル</param>
public sealed record CharacterFewShotCalibrationQuestion(
    string Category,
    string UserText,
    IReadOnlyList<CharacterFewShotQuestionChoice> Choices
)
{
    /// <summary>場面を呼びすぎない文言に変換した display label</summary>
    public string CategoryLabel => Category switch
    {
        "casual_chat" => "日常のひとこと",
        "emotional_support" => "気分が沈んだとき",
        "task_support" => "作業が止まったとき",
        "gentle_disagreement" => "意見が少し違うとき",
        "signature_style" => "言葉のクセ",
        _ => "会話の場面",
    };
}

/// <summary>
/// few-shot 調整の検証に失敗したことを表す例外
/// </summary>
internal sealed class CharacterFewShotCalibrationValidationException : DesktopCharacterAiException
{
    /// <summary>
    /// The only constructor requires an inner exception, so a validation failure is always raised
    /// wrapping the underlying error rather than on its own.
    /// </summary>
    public CharacterFewShotCalibrationValidationException(
        string message,
        Exception innerException
    )
        : base(message, innerException) { }
}
