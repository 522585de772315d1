/*
 * Turns a character's name and setup text into a finished system prompt, greeting and three
 * few-shot examples by sending Japanese instruction prompts to a character AI backend and checking
 * the JSON it returns. The optional polish path generates a first draft, runs three fixed test
 * conversations against it, then sends the draft and those replies back for a second rewrite. A
 * separate calibration path asks for five questions with three reply choices each and rejects the
 * whole batch if any item breaks its shape or content rules. Every model reply goes through
 * ExtractJsonObject and GetString, and each field falls back on its own when the reply is missing
 * or unusable. Each backend call first asks the token provider for a fresh access token.
 */
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using System.Net;
using System.Text;
using System.Text.Json;
using Taldevan.Shared.BackendDesktop.Llm;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Holds no mutable state beyond its injected dependencies, so one instance can serve several
/// calls. Every call builds its own prompt and parses its own reply.
/// </summary>
internal sealed class CharacterPromptBuilderService
{
    /// <summary>
    /// Backend client used for both the prompt-generation endpoint and the preview endpoint.
    /// </summary>
    private readonly IDesktopCharacterAiClient _characterAiClient;
    /// <summary>
    /// Invoked once per backend call rather than cached, so a token that expires between steps is
    /// fetched again for the next request.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _accessTokenProvider;
    /// <summary>
    /// Optional direct chat client, used only when the character AI backend rejects the few-shot
    /// choices operation as unsupported. When it is null, that rejection is rethrown.
    /// </summary>
    private readonly IDesktopLlmChatClient? _llmChatClient;
    /// <summary>
    /// Sent as the system message only on the direct chat fallback path. The character AI path
    /// sends only the user prompt, which repeats these rules in Japanese.
    /// </summary>
    private static readonly string FewShotQuestionChoicesSystemPrompt = string.Join(
        '\n',
        "You are the Daldalix Desktop character few-shot calibration generator.",
        "Create exactly five short Japanese user messages and exactly three immediately usable in-character assistant replies for each message.",
        "Use the supplied character settings as the source of truth.",
        "The categories must be casual_chat, emotional_support, task_support, gentle_disagreement, and signature_style in that order.",
        "For each user message, keep the reply meaning, stance, and intended outcome as similar as possible across the three choices.",
        "Vary speaking manner instead of conversational intent: pacing, length, vocabulary, sentence endings, interjections, pauses, humor, and directness.",
        "Give every choice a short, distinct Japanese styleLabel that describes its speaking quirk.",
        "Across the five questions, explore different quirks rather than repeating the same three styles.",
        "For signature_style, if a sentence ending or catchphrase is explicitly supplied, keep the phrase itself and vary only its frequency, placement, or emotional timing. Otherwise explore subtle inferred quirks such as asides, pauses, or short metaphors.",
        "Infer tasteful small quirks that the questionnaire may not capture, without overriding explicit settings or inventing facts.",
        "Before returning, compare every assistant reply against every explicit prohibition in the supplied settings and rewrite any violating reply.",
        "Do not invent a first-person pronoun that is absent from the settings.",
        "Do not include explanations, assumptions about the user's identity, or placeholders other than the reserved {{character_name}} token.",
        "Return only JSON that matches the supplied schema.");

    /// <summary>
    /// Parsed once when the type initializes and attached as the response schema on the direct chat
    /// fallback request. It fixes the field names but not the counts; ParseFewShotQuestionChoices
    /// enforces five questions and three choices.
    /// </summary>
    private static readonly JsonElement FewShotQuestionChoicesSchema = ParseSchema(
        """
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["questions"],
          "properties": {
            "questions": {
              "type": "array",
              "items": {
                "type": "object",
                "additionalProperties": false,
                "required": ["category", "userText", "choices"],
                "properties": {
                  "category": { "type": "string", "enum": ["casual_chat", "emotional_support", "task_support", "gentle_disagreement", "signature_style"] },
                  "userText": { "type": "string" },
                  "choices": {
                    "type": "array",
                    "items": {
                      "type": "object",
                      "additionalProperties": false,
                      "required": ["styleLabel", "assistantText"],
                      "properties": {
                        "styleLabel": { "type": "string" },
                        "assistantText": { "type": "string" }
                      }
                    }
                  }
                }
              }
            }
          }
        }
        """);

    /// <summary>
    /// Stores the dependencies as given, without null checks. Passing no chat client disables the
    /// fallback in RunFewShotQuestionChoicesAsync.
    /// </summary>
    public CharacterPromptBuilderService(
        IDesktopCharacterAiClient characterAiClient,
        Func<CancellationToken, Task<string>> accessTokenProvider,
        IDesktopLlmChatClient? llmChatClient = null)
    {
        _characterAiClient = characterAiClient;
        _accessTokenProvider = accessTokenProvider;
        _llmChatClient = llmChatClient;
    }

    /// <summary>
    /// Runs one "generation" request and returns a result whose three parts each fall back on their
    /// own. A blank or placeholder prompt becomes fallbackPrompt, fewer than three examples become
    /// fallbackFewShotExamples, and a bad greeting becomes fallbackGreeting. A reply with no
    /// parseable JSON object makes JsonDocument.Parse throw, and that exception is not caught here.
    /// </summary>
    public async Task<CharacterPromptBuilderResult> GenerateSystemPromptAsync(
        string characterName,
        string wizardInput,
        string fallbackPrompt,
        string fallbackGreeting,
        IReadOnlyList<CharacterFewShotExample> fallbackFewShotExamples,
        CancellationToken cancellationToken)
    {
        // Each entry becomes a paragraph once the list is joined with blank lines. The raw wizard
        // input is placed last in this block, and the optional sections are appended after it.
        var promptBuilder = new List<string>
        {
            "以下のキャラクター設定から、Daldalix Desktop 用の完成版 System Prompt を生成してください。",
            "出力する systemPrompt は、そのままキャラクターのシステムプロンプトとして保存できる文章にしてください。",
            "fewShotExamples には、このキャラクターらしさが自然に伝わる短い会話例を3件入れてください。",
            "greeting には、ユーザーがいま名前を付けた直後にキャラクターが初めて発する挨拶を1つ入れてください。",
            "greeting は口調・一人称・呼び方を反映し、1〜3文、80字程度までの自然な日本語にしてください。",
            "ユーザーの具体的な呼び名がウィザード入力に明示されている場合だけ、その呼び名を使用してください。明示されていない名前を推測せず、{user_name}、{{userName}}、<user_name>などの未展開placeholderも出力しないでください。",
            "ユーザーに見せる説明文ではなく、モデルへ渡す指示文として書いてください。",
            "会話例が含まれている場合は、その話し方や自然さを System Prompt に反映してください。",
            "会話例そのものは出力に含めず、会話例セクションも作らないでください。",
            "質問項目名、回答ラベル、スライダー値のような設計途中の表現は最終出力へ残さないでください。",
            "語尾や口癖は毎文機械的に繰り返さず、自然な頻度で出るように指示してください。",
            "キャラクターらしさは、語尾の固定よりもテンポ、距離感、励まし方、確認の仕方に落とし込んでください。",
            "出力は「役割」「話し方」「応答方針」「禁止事項」「ハンドオフ方針」のような安定した構成にしてください。",
            "fewShotExamples の assistantText でも、「こんにちは、君」「やあ、お前」「こんにちは、あなた」のような呼びかけは禁止です。",
            "fewShotExamples の assistantText は、二人称を使うなら文中だけで自然に使ってください。",
            "ウィザード入力に「二人称の扱い」がある場合は必ず守ってください。",
            $"キャラクター名: {characterName}",
            "ウィザード入力:",
            wizardInput
        };

        // The reserved-token note is added only when the name itself contains the token, matched
        // case-insensitively, so named characters never see it.
        if (characterName.Contains("{{character_name}}", StringComparison.OrdinalIgnoreCase))
        {
            promptBuilder.Add(
                "{{character_name}} は名前確定前だけ使う予約済みトークンです。キャラクター名が必要な箇所では、この綴りのまま使用してください。別の名前へ言い換えたり、ユーザー名として扱ったりしないでください。");
        }

        // Adds nothing when no fallback example has both texts non-blank, so no heading is left
        // without content.
        promptBuilder.AddRange(BuildFewShotExamplesPromptSection("現在の few-shot 参考例:", characterName, fallbackFewShotExamples));
        promptBuilder.AddRange(
        [
            "現在のフォールバック案:",
            fallbackPrompt
        ]);

        var prompt = string.Join("\n\n", promptBuilder);

        // The document is disposed at the end of the method, so all values are read out as strings
        // and records before returning.
        using var document = JsonDocument.Parse(ExtractJsonObject(await RunPromptGenerationAsync("generation", prompt, cancellationToken).ConfigureAwait(false)));
        var root = document.RootElement;
        var systemPrompt = GetString(root, "systemPrompt");
        var fewShotExamples = GetFewShotExamples(root, fallbackFewShotExamples);
        var greeting = NormalizeGreeting(GetString(root, "greeting"), fallbackGreeting);
        return new CharacterPromptBuilderResult(NormalizeSystemPrompt(systemPrompt, fallbackPrompt), fewShotExamples, greeting);
    }

    /// <summary>
    /// Failures in the first generation step propagate. Any exception from the preview or polish
    /// steps, other than cancellation, is swallowed and the first-pass result is returned.
    /// Cancellation propagates from every step. On success this makes five backend calls: one
    /// generation, three simulations and one polish.
    /// </summary>
    public async Task<CharacterPromptBuilderResult> GenerateSystemPromptWithSimulationPolishAsync(
        string characterName,
        string wizardInput,
        string fallbackPrompt,
        string fallbackGreeting,
        IReadOnlyList<CharacterFewShotExample> fallbackFewShotExamples,
        CancellationToken cancellationToken)
    {
        var generated = await GenerateSystemPromptAsync(
            characterName,
            wizardInput,
            fallbackPrompt,
            fallbackGreeting,
            fallbackFewShotExamples,
            cancellationToken).ConfigureAwait(false);

        try
        {
            var previews = await BuildPolishPreviewsAsync(
                generated.SystemPrompt,
                generated.FewShotExamples,
                cancellationToken).ConfigureAwait(false);

            return await PolishGeneratedPromptAsync(
                characterName,
                wizardInput,
                generated,
                previews,
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The first-pass result has already been normalized, so it is a complete fallback on
            // its own.
            return generated;
        }
    }

    /// <summary>
    /// Runs the same generation and the three simulated previews but skips the polish request and
    /// catches nothing. Any failure reaches the caller, which receives the draft and its previews
    /// for inspection.
    /// </summary>
    public async Task<CharacterPromptValidationReport> GenerateSystemPromptValidationReportAsync(
        string characterName,
        string wizardInput,
        string fallbackPrompt,
        string fallbackGreeting,
        IReadOnlyList<CharacterFewShotExample> fallbackFewShotExamples,
        CancellationToken cancellationToken)
    {
        var generated = await GenerateSystemPromptAsync(
            characterName,
            wizardInput,
            fallbackPrompt,
            fallbackGreeting,
            fallbackFewShotExamples,
            cancellationToken).ConfigureAwait(false);

        var previews = await BuildPolishPreviewsAsync(
            generated.SystemPrompt,
            generated.FewShotExamples,
            cancellationToken).ConfigureAwait(false);

        return new CharacterPromptValidationReport(generated, previews);
    }

    /// <summary>
    /// Convenience overload that passes a null model. The request then carries no model name.
    /// </summary>
    public Task<string> PreviewReplyAsync(
        string currentPrompt,
        IReadOnlyList<CharacterFewShotExample> fewShotExamples,
        IReadOnlyList<CharacterPreviewChatMessage> history,
        string userMessage,
        CancellationToken cancellationToken)
    {
        return PreviewReplyAsync(currentPrompt, fewShotExamples, history, userMessage, null, cancellationToken);
    }

    /// <summary>
    /// Uses the preview endpoint with operation "system_prompt_preview" and the caller's model.
    /// GeneratePreviewReplyAsync instead uses the generation endpoint with "simulation". A blank or
    /// missing assistantReply yields a fixed Japanese notice instead of an exception.
    /// </summary>
    public async Task<string> PreviewReplyAsync(
        string currentPrompt,
        IReadOnlyList<CharacterFewShotExample> fewShotExamples,
        IReadOnlyList<CharacterPreviewChatMessage> history,
        string userMessage,
        string? model,
        CancellationToken cancellationToken)
    {
        var prompt = BuildPreviewPrompt(currentPrompt, fewShotExamples, history, userMessage);

        using var document = JsonDocument.Parse(ExtractJsonObject(await RunPreviewAsync("system_prompt_preview", prompt, model, cancellationToken).ConfigureAwait(false)));
        var assistantReply = GetString(document.RootElement, "assistantReply");

        return string.IsNullOrWhiteSpace(assistantReply) ? "応答を生成できませんでした。" : assistantReply.Trim();
    }

    /// <summary>
    /// The Japanese prompt repeats the category order, the counts and the prohibition rules that
    /// ParseFewShotQuestionChoices later enforces, so a compliant reply passes validation.
    /// </summary>
    public async Task<IReadOnlyList<CharacterFewShotCalibrationQuestion>> GenerateFewShotQuestionChoicesAsync(
        string characterName,
        string wizardInput,
        CancellationToken cancellationToken)
    {
        var prompt = string.Join("\n\n",
            "以下の設定を持つキャラクターについて、話し方の好みを選ぶための会話候補を生成してください。",
            "questions は casual_chat、emotional_support、task_support、gentle_disagreement、signature_style の順で5件にしてください。",
            "各 userText はユーザーが実際にキャラクターへ話しかける自然で短い日本語にしてください。",
            "各 choices は、話し方のクセが異なる3件にしてください。",
            "assistantText は説明やラベルではなく、そのまま few-shot に保存できるキャラクターの返答にしてください。",
            "styleLabel は『短く余白を残す』『不器用に気づかう』のように、その候補固有の話し方を短い日本語で表してください。",
            "3候補は返答の意味、立場、促す行動をできるだけ揃え、話を広げるかどうかではなく、テンポ、文の長さ、語彙、語尾、間投詞、間、ユーモア、率直さを変えてください。",
            "5問を通して同じ3つの差を繰り返さず、各場面で別の話し方のクセを比較してください。",
            "signature_style では、設定に語尾や口癖があれば語そのものは変えず、控えめ、感情が動いた時、要所で印象的に使うなど、頻度・位置・感情との連動を変えてください。",
            "語尾や口癖が未設定なら、独り言、間、短い比喩など、設定から自然に推測できる小さなクセを比較してください。",
            "質問項目の回答を言い換えるだけでなく、設定から自然に推測できる小さなクセを提案してください。",
            "明示された設定や禁止事項を上書きせず、キャラクターやユーザーについて新しい事実を捏造しないでください。",
            "出力前に各 assistantText をキャラクター設定のすべての禁止事項と照合し、違反する候補は書き直してください。",
            "命令口調や高圧的な言い方が禁止されている場合は、『しなよ』『やりな』『しなさい』『言われた通りに』を使わず、質問・提案・共同作業の形にしてください。",
            "設定に一人称が明示されていない場合は、一人称を推測せず自己言及を避けてください。",
            "ユーザーの名前や属性を推測せず、予約済みの {{character_name}} 以外の placeholder を含めないでください。",
            "将来必ず何かを実行すると約束せず、その場で返せる内容にしてください。",
            $"キャラクター名: {characterName}",
            "キャラクター設定:",
            wizardInput);

        // The backend call sits outside the try below, so network and HTTP errors reach the caller
        // unwrapped. Only parse and validation failures are converted.
        var rawText = await RunFewShotQuestionChoicesAsync(prompt, cancellationToken).ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(ExtractJsonObject(rawText));
            return ParseFewShotQuestionChoices(document.RootElement, wizardInput);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            throw new CharacterFewShotCalibrationValidationException("話し方の候補を正しい形式で生成できませんでした。", exception);
        }
    }

    /// <summary>
    /// One access token is fetched and reused for both the primary attempt and the fallback
    /// request.
    /// </summary>
    private async Task<string> RunFewShotQuestionChoicesAsync(string prompt, CancellationToken cancellationToken)
    {
        var accessToken = await _accessTokenProvider(cancellationToken).ConfigureAwait(false);
        try
        {
            // The primary attempt goes to the preview endpoint with a fixed model name and no
            // system message.
            var response = await _characterAiClient.PreviewAsync(
                accessToken,
                CreateRequest("few_shot_question_choices", prompt, "cerebras-latest-model"),
                cancellationToken).ConfigureAwait(false);
            return response.Content;
        }
        catch (DesktopCharacterAiException exception) when (IsUnsupportedFewShotOperation(exception))
        {
            if (_llmChatClient is null)
            {
                throw;
            }

            // The fallback sends the English system prompt plus the same user prompt, constrains
            // output to the schema, disables reasoning and caps the reply at 3072 tokens. The
            // metadata tags the request as a compatibility fallback.
            var response = await _llmChatClient.CompleteAsync(
                accessToken,
                new LlmChatCompletionRequest
                {
                    Provider = "cerebras",
                    Model = "cerebras-latest-model",
                    Messages =
                    [
                        new LlmChatMessage("system", FewShotQuestionChoicesSystemPrompt),
                        new LlmChatMessage("user", prompt)
                    ],
                    ResponseSchema = FewShotQuestionChoicesSchema,
                    ReasoningEffort = "none",
                    MaxCompletionTokens = 3072,
                    Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["trigger"] = "character_few_shot_calibration",
                        ["compatibility_fallback"] = "unsupported_character_ai_operation"
                    }
                },
                cancellationToken).ConfigureAwait(false);
            return response.Content;
        }
    }

    /// <summary>
    /// Requires HTTP 400 and then looks for the phrase in Detail, or in Message when Detail is
    /// null, ignoring case.
    /// </summary>
    private static bool IsUnsupportedFewShotOperation(DesktopCharacterAiException exception)
    {
        if (exception.StatusCode != HttpStatusCode.BadRequest)
        {
            return false;
        }

        return (exception.Detail ?? exception.Message).Contains(
            "operation is not supported for character AI",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Clone is required because the JsonDocument is disposed on return. An element taken from a
    /// disposed document cannot be read afterwards.
    /// </summary>
    private static JsonElement ParseSchema(string schema)
    {
        using var document = JsonDocument.Parse(schema);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Few-shot turns are labelled "assistant" here rather than with the character name, matching
    /// the role labels used in the history section.
    /// </summary>
    private static string BuildPreviewPrompt(
        string currentPrompt,
        IReadOnlyList<CharacterFewShotExample> fewShotExamples,
        IReadOnlyList<CharacterPreviewChatMessage> history,
        string userMessage)
    {
        var promptBuilder = new List<string>
        {
            "以下の System Prompt を使って、テスト会話の文脈を引き継いでキャラクターとして応答してください。",
            "System Prompt の改稿案や説明は出さず、実際の応答だけを assistantReply に返してください。",
            "現在の System Prompt:",
            currentPrompt
        };

        promptBuilder.AddRange(BuildFewShotExamplesPromptSection("参考 few-shot 会話例:", "assistant", fewShotExamples));

        promptBuilder.AddRange(
        [
            "これまでのテスト会話:",
            FormatPreviewHistory(history),
            "今回のユーザー発話:",
            userMessage
        ]);

        return string.Join("\n\n", promptBuilder);
    }

    /// <summary>
    /// Messages with any role other than user or assistant are dropped, as are blank ones, and
    /// numbering is applied after filtering. For example, [user "a", another role "x", assistant "
    /// b "] gives "1. user: a\n2. assistant: b". An empty result becomes a fixed no-history marker.
    /// </summary>
    private static string FormatPreviewHistory(IReadOnlyList<CharacterPreviewChatMessage> history)
    {
        var lines = history
            .Where(message => message.Role is TranscriptRole.User or TranscriptRole.Assistant)
            .Where(message => !string.IsNullOrWhiteSpace(message.Text))
            .Select((message, index) => $"{index + 1}. {FormatPreviewHistoryRole(message.Role)}: {Truncate(message.Text.Trim(), 1200)}")
            .ToArray();

        return lines.Length == 0 ? "(履歴なし)" : string.Join('\n', lines);
    }

    /// <summary>
    /// Any role other than Assistant maps to "user". In practice only user and assistant messages
    /// reach this after filtering.
    /// </summary>
    private static string FormatPreviewHistoryRole(TranscriptRole role)
    {
        return role == TranscriptRole.Assistant ? "assistant" : "user";
    }

    /// <summary>
    /// The ellipsis is appended after cutting, so a 1500-character message becomes 1200 characters
    /// plus "...", 1203 in total.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        return value.Length <= maxLength ? value : value[..maxLength] + "...";
    }

    /// <summary>
    /// The fallback greeting is vetted too: if it is blank or contains a placeholder, a fixed
    /// Japanese greeting is used instead.
    /// </summary>
    private static string NormalizeGreeting(string? greeting, string fallbackGreeting)
    {
        var safeFallback = string.IsNullOrWhiteSpace(fallbackGreeting)
            || ContainsUnresolvedUserNamePlaceholder(fallbackGreeting)
                ? "名前をくれてありがとう。これからよろしく。"
                : fallbackGreeting.Trim();

        if (string.IsNullOrWhiteSpace(greeting) || ContainsUnresolvedUserNamePlaceholder(greeting))
        {
            return safeFallback;
        }

        // Line breaks become spaces and runs of spaces collapse to one. For example, "やあ\r\n
        // よろしく" becomes "やあ よろしく".
        var normalized = string.Join(
            " ",
            greeting
                .Replace("\r", " ", StringComparison.Ordinal)
                .Replace("\n", " ", StringComparison.Ordinal)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return safeFallback;
        }

        if (normalized.Length <= 90)
        {
            return normalized;
        }

        // A 100-character greeting is cut to 90 characters, any trailing comma, full stop,
        // question or exclamation marks and spaces are removed, and "。" is added, giving at most
        // 91 characters.
        var shortened = normalized[..90].TrimEnd('、', '。', '！', '？', '!', '?', ' ');
        return string.IsNullOrWhiteSpace(shortened) ? safeFallback : shortened + "。";
    }

    /// <summary>
    /// Picks the first usable value in this order: the generated prompt, then the trimmed fallback,
    /// then a fixed instruction. A value is usable when it is non-blank and free of user-name
    /// placeholders. In the polish step the fallback is the first-pass prompt.
    /// </summary>
    private static string NormalizeSystemPrompt(string? systemPrompt, string fallbackPrompt)
    {
        var safeFallback = string.IsNullOrWhiteSpace(fallbackPrompt)
            || ContainsUnresolvedUserNamePlaceholder(fallbackPrompt)
                ? "キャラクターとして、自然で短い日本語で応答してください。"
                : fallbackPrompt.Trim();

        return !string.IsNullOrWhiteSpace(systemPrompt)
            && !ContainsUnresolvedUserNamePlaceholder(systemPrompt)
                ? systemPrompt.Trim()
                : safeFallback;
    }

    /// <summary>
    /// Whitespace, underscores and hyphens are removed and the text is lowercased before matching,
    /// so "{User_Name}", "{ user-name }" and "&lt;USER NAME&gt;" all count as placeholders.
    /// </summary>
    private static bool ContainsUnresolvedUserNamePlaceholder(string value)
    {
        var normalized = new string(value
            .Where(character => !char.IsWhiteSpace(character) && character != '_' && character != '-')
            .Select(char.ToLowerInvariant)
            .ToArray());

        return normalized.Contains("{username}", StringComparison.Ordinal)
            || normalized.Contains("{{username}}", StringComparison.Ordinal)
            || normalized.Contains("${username}", StringComparison.Ordinal)
            || normalized.Contains("<username>", StringComparison.Ordinal)
            || normalized.Contains("[username]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Recovers an object wrapped in extra text. For example, "```json\n{\"a\":1}\n```" yields the
    /// span from the first '{' to the last '}'. Without a usable pair the trimmed text is returned,
    /// and JsonDocument.Parse then throws.
    /// </summary>
    private static string ExtractJsonObject(string rawText)
    {
        var trimmed = rawText.Trim();
        if (trimmed.StartsWith('{') && trimmed.EndsWith('}'))
        {
            return trimmed;
        }

        var startIndex = trimmed.IndexOf('{', StringComparison.Ordinal);
        var endIndex = trimmed.LastIndexOf('}');
        return startIndex >= 0 && endIndex > startIndex
            ? trimmed[startIndex..(endIndex + 1)]
            : trimmed;
    }

    /// <summary>
    /// Missing properties and JSON null, objects or arrays yield null. Numbers return their raw
    /// text, and booleans return "true" or "false". TryGetProperty throws InvalidOperationException
    /// when the element is not an object.
    /// </summary>
    private static string? GetString(JsonElement element, string propertyName)
    {
        return element.TryGetProperty(propertyName, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null
            }
            : null;
    }

    /// <summary>
    /// All-or-nothing: the first rule broken throws and discards the whole batch. Questions must be
    /// exactly five, follow the category order exactly and have distinct user texts. Each question
    /// needs exactly three choices with distinct labels and distinct texts.
    /// </summary>
    private static IReadOnlyList<CharacterFewShotCalibrationQuestion> ParseFewShotQuestionChoices(
        JsonElement root,
        string wizardInput)
    {
        if (!root.TryGetProperty("questions", out var questionsElement)
            || questionsElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("questions is required.");
        }

        var expectedCategories = new[]
        {
            "casual_chat",
            "emotional_support",
            "task_support",
            "gentle_disagreement",
            "signature_style"
        };
        var questionElements = questionsElement.EnumerateArray().ToArray();
        if (questionElements.Length != expectedCategories.Length)
        {
            throw new InvalidOperationException("Exactly five questions are required.");
        }

        var questions = new List<CharacterFewShotCalibrationQuestion>(expectedCategories.Length);
        var userTexts = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < questionElements.Length; index++)
        {
            var questionElement = questionElements[index];
            var category = GetString(questionElement, "category")?.Trim();
            var userText = GetString(questionElement, "userText")?.Trim();
            // The HashSet is shared across all five questions, so two questions whose user texts
            // differ only in spacing, punctuation or case are rejected as duplicates.
            if (!string.Equals(category, expectedCategories[index], StringComparison.Ordinal)
                || IsInvalidCalibrationText(userText)
                || !userTexts.Add(NormalizeForComparison(userText!)))
            {
                throw new InvalidOperationException("Question category or text is invalid.");
            }

            if (!questionElement.TryGetProperty("choices", out var choicesElement)
                || choicesElement.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidOperationException("choices is required.");
            }

            var choiceElements = choicesElement.EnumerateArray().ToArray();
            if (choiceElements.Length != 3)
            {
                throw new InvalidOperationException("Exactly three choices are required.");
            }

            var choices = new List<CharacterFewShotQuestionChoice>(3);
            // These two sets are created per question, so the same label or reply may appear under
            // different questions but not twice within one question.
            var styleLabels = new HashSet<string>(StringComparer.Ordinal);
            var assistantTexts = new HashSet<string>(StringComparer.Ordinal);
            foreach (var choiceElement in choiceElements)
            {
                var styleLabel = GetString(choiceElement, "styleLabel")?.Trim();
                var assistantText = GetString(choiceElement, "assistantText")?.Trim();
                // The null-forgiving operators are safe only because the Is-Invalid checks reject
                // null first, and the || chain stops evaluating at the first failure.
                if (IsInvalidStyleLabel(styleLabel)
                    || !styleLabels.Add(NormalizeForComparison(styleLabel!))
                    || IsInvalidCalibrationText(assistantText)
                    || IsInvalidFewShotAssistantText(assistantText!)
                    || ViolatesExplicitCalibrationConstraints(wizardInput, assistantText!)
                    || !assistantTexts.Add(NormalizeForComparison(assistantText!)))
                {
                    throw new InvalidOperationException("Choice style label or text is invalid.");
                }

                choices.Add(new CharacterFewShotQuestionChoice(styleLabel!, assistantText!));
            }

            questions.Add(new CharacterFewShotCalibrationQuestion(category!, userText!, choices));
        }

        return questions;
    }

    /// <summary>
    /// Limits a user text or reply to 240 UTF-16 characters after trimming and rejects user-name
    /// placeholders.
    /// </summary>
    private static bool IsInvalidCalibrationText(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            || value.Length > 240
            || ContainsUnresolvedUserNamePlaceholder(value);
    }

    /// <summary>
    /// Style labels get a tighter 32-character limit than the 240 allowed for question and reply
    /// texts.
    /// </summary>
    private static bool IsInvalidStyleLabel(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            || value.Length > 32
            || ContainsUnresolvedUserNamePlaceholder(value);
    }

    /// <summary>
    /// Triggered by the mere presence of any of the three terms anywhere in the wizard input,
    /// regardless of surrounding wording. Once triggered, any reply containing one of the four
    /// imperative phrases fails.
    /// </summary>
    private static bool ViolatesExplicitCalibrationConstraints(string wizardInput, string assistantText)
    {
        if (!(wizardInput.Contains("命令口調", StringComparison.Ordinal)
            || wizardInput.Contains("高圧的命令", StringComparison.Ordinal)
            || wizardInput.Contains("命令形", StringComparison.Ordinal)))
        {
            return false;
        }

        string[] imperativePatterns =
        [
            "しなよ",
            "やりな",
            "しなさい",
            "言われた通りに"
        ];
        return imperativePatterns.Any(pattern => assistantText.Contains(pattern, StringComparison.Ordinal));
    }

    /// <summary>
    /// Drops whitespace and every Unicode punctuation character, including full-width ones such as
    /// "。" and "！", then lowercases. For example, "やあ！ 元気？" and "やあ元気" compare equal.
    /// </summary>
    private static string NormalizeForComparison(string value)
    {
        return new string(value.Where(character => !char.IsWhiteSpace(character) && !char.IsPunctuation(character))
            .Select(char.ToLowerInvariant)
            .ToArray());
    }

    /// <summary>
    /// Returns an empty sequence when there is nothing to show, so callers can AddRange without
    /// checking first.
    /// </summary>
    private static IEnumerable<string> BuildFewShotExamplesPromptSection(
        string heading,
        string characterName,
        IReadOnlyList<CharacterFewShotExample> examples)
    {
        var serialized = FormatFewShotExamples(characterName, examples);
        return serialized is null
            ? []
            : [heading, serialized];
    }

    /// <summary>
    /// Keeps only pairs where both sides are non-blank. Each pair is rendered as a user line
    /// followed by a line prefixed with the supplied speaker label, and pairs are separated by
    /// blank lines.
    /// </summary>
    private static string? FormatFewShotExamples(string characterName, IReadOnlyList<CharacterFewShotExample> examples)
    {
        var serialized = examples
            .Where(example => !string.IsNullOrWhiteSpace(example.UserText) && !string.IsNullOrWhiteSpace(example.AssistantText))
            .Select(example => string.Join("\n",
            [
                $"ユーザー: {example.UserText.Trim()}",
                $"{characterName}: {example.AssistantText.Trim()}"
            ]))
            .ToArray();
        return serialized.Length == 0 ? null : string.Join("\n\n", serialized);
    }

    /// <summary>
    /// A missing or non-array property, or fewer than three items, returns the fallback list
    /// unchanged and without sanitizing. More than three items are truncated to the first three.
    /// Items that are not objects make GetString throw.
    /// </summary>
    private static IReadOnlyList<CharacterFewShotExample> GetFewShotExamples(
        JsonElement root,
        IReadOnlyList<CharacterFewShotExample> fallbackFewShotExamples)
    {
        if (!root.TryGetProperty("fewShotExamples", out var examplesElement) || examplesElement.ValueKind != JsonValueKind.Array)
        {
            return fallbackFewShotExamples;
        }

        var examples = examplesElement.EnumerateArray()
            .Select(item => new CharacterFewShotExample(
                GetString(item, "userText")?.Trim() ?? string.Empty,
                GetString(item, "assistantText")?.Trim() ?? string.Empty))
            .Take(3)
            .ToArray();

        return examples.Length == 3 ? SanitizeFewShotExamples(examples, fallbackFewShotExamples) : fallbackFewShotExamples;
    }

    /// <summary>
    /// Replaces items one slot at a time, so valid generated examples are kept. For example, if
    /// slot 1 is invalid and the fallback list has one entry, slot 1 comes from
    /// SafeFewShotFallbacks[1].
    /// </summary>
    private static IReadOnlyList<CharacterFewShotExample> SanitizeFewShotExamples(
        IReadOnlyList<CharacterFewShotExample> generatedExamples,
        IReadOnlyList<CharacterFewShotExample> fallbackFewShotExamples)
    {
        var sanitized = new CharacterFewShotExample[generatedExamples.Count];
        for (var i = 0; i < generatedExamples.Count; i++)
        {
            var generated = generatedExamples[i];
            var fallback = ResolveSafeFewShotFallback(fallbackFewShotExamples, i);
            sanitized[i] = IsInvalidFewShotExample(generated) ? fallback : generated;
        }

        return sanitized;
    }

    /// <summary>
    /// Prefers the caller's fallback at the same index when it is itself valid, otherwise uses the
    /// built-in set. The modulo only matters for indexes of 3 or more, which GetFewShotExamples
    /// never produces.
    /// </summary>
    private static CharacterFewShotExample ResolveSafeFewShotFallback(
        IReadOnlyList<CharacterFewShotExample> fallbackFewShotExamples,
        int index)
    {
        if (index < fallbackFewShotExamples.Count)
        {
            var fallback = fallbackFewShotExamples[index];
            if (!IsInvalidFewShotExample(fallback))
            {
                return fallback;
            }
        }

        return SafeFewShotFallbacks[index % SafeFewShotFallbacks.Length];
    }

    /// <summary>
    /// Unlike the assistant text, the user text is checked only for blankness and placeholders, not
    /// for the forbidden greeting forms.
    /// </summary>
    private static bool IsInvalidFewShotExample(CharacterFewShotExample example)
    {
        return string.IsNullOrWhiteSpace(example.UserText)
            || IsInvalidFewShotAssistantText(example.AssistantText)
            || ContainsUnresolvedUserNamePlaceholder(example.UserText)
            || ContainsUnresolvedUserNamePlaceholder(example.AssistantText);
    }

    /// <summary>
    /// Matched as exact ordinal substrings, so the comma and no-comma spelling of each
    /// greeting-plus-pronoun form is listed separately.
    /// </summary>
    private static readonly string[] InvalidPronounVocatives =
    [
        "こんにちは、あなた",
        "こんにちはあなた",
        "やあ、あなた",
        "やああなた",
        "こんにちは、君",
        "こんにちは君",
        "やあ、君",
        "やあ君",
        "こんにちは、お前",
        "こんにちはお前",
        "やあ、お前",
        "やあお前"
    ];

    /// <summary>
    /// Each entry passes IsInvalidFewShotExample, which keeps ResolveSafeFewShotFallback's last
    /// resort valid.
    /// </summary>
    private static readonly CharacterFewShotExample[] SafeFewShotFallbacks =
    [
        new("こんにちは", "こんにちは。今日はどうしたの？"),
        new("少し手伝って", "もちろん。まず状況を整理しよう。"),
        new("ちょっと不安", "大丈夫。次の一歩を一緒に決めよう。")
    ];

    private static bool IsInvalidFewShotAssistantText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        return InvalidPronounVocatives.Any(pattern => text.Contains(pattern, StringComparison.Ordinal));
    }

    /// <summary>
    /// Runs the scenarios one after another, one backend call each, and stops at the first failure.
    /// The previews keep the scenario order for the polish prompt.
    /// </summary>
    private async Task<IReadOnlyList<CharacterPromptPolishPreview>> BuildPolishPreviewsAsync(
        string currentPrompt,
        IReadOnlyList<CharacterFewShotExample> fewShotExamples,
        CancellationToken cancellationToken)
    {
        var scenarios = CreateDefaultPolishScenarios();
        var previews = new List<CharacterPromptPolishPreview>(scenarios.Length);
        foreach (var scenario in scenarios)
        {
            var assistantReply = await GeneratePreviewReplyAsync(
                currentPrompt,
                fewShotExamples,
                scenario.History,
                scenario.UserMessage,
                cancellationToken).ConfigureAwait(false);
            previews.Add(new CharacterPromptPolishPreview(
                scenario.Title,
                scenario.History,
                scenario.UserMessage,
                assistantReply));
        }

        return previews;
    }

    /// <summary>
    /// Sends the draft, the original input, the examples and the simulated replies as a "polish"
    /// request. The first-pass values serve as fallbacks, so any field the polish reply omits or
    /// spoils keeps its draft value.
    /// </summary>
    private async Task<CharacterPromptBuilderResult> PolishGeneratedPromptAsync(
        string characterName,
        string wizardInput,
        CharacterPromptBuilderResult generated,
        IReadOnlyList<CharacterPromptPolishPreview> previews,
        CancellationToken cancellationToken)
    {
        var promptBuilder = new List<string>
        {
            "以下は一度生成した Daldalix Desktop 用のキャラクター System Prompt 案です。",
            "代表的なテスト会話での応答例も添えます。キャラクター設定は変えずに、会話の自然さだけを改善してください。",
            "特に、語尾の機械的な繰り返し、不自然な幼さ、押しつけがましさ、説明くささを避けてください。",
            "話し方は、固定語尾の反復よりもテンポ、距離感、励まし方、提案のやわらかさで整えてください。",
            "語尾や口癖を使う場合も、毎文ではなく自然な頻度に調整してください。",
            "fewShotExamples は systemPrompt の自然さを支えるように必要なら書き直してください。",
            "設定意図は維持しつつ、会話として違和感の少ない形へ磨いてください。",
            $"キャラクター名: {characterName}",
            "元のウィザード入力:",
            wizardInput,
            "現在の systemPrompt:",
            generated.SystemPrompt,
            "現在の greeting:",
            generated.Greeting
        };

        // Same reserved-token rule as in generation, asking the model to keep the token spelling
        // through the rewrite.
        if (characterName.Contains("{{character_name}}", StringComparison.OrdinalIgnoreCase))
        {
            promptBuilder.Add(
                "{{character_name}} は名前確定前だけ使う予約済みトークンです。改善後もこの綴りを維持し、別の名前へ言い換えないでください。");
        }

        promptBuilder.AddRange(BuildFewShotExamplesPromptSection("現在の few-shot 参考例:", characterName, generated.FewShotExamples));
        promptBuilder.Add(FormatPolishPreviewSection(previews));

        var prompt = string.Join("\n\n", promptBuilder);

        using var document = JsonDocument.Parse(ExtractJsonObject(await RunPromptGenerationAsync("polish", prompt, cancellationToken).ConfigureAwait(false)));
        var root = document.RootElement;
        var polishedPrompt = GetString(root, "systemPrompt");
        var polishedExamples = GetFewShotExamples(root, generated.FewShotExamples);
        var polishedGreeting = NormalizeGreeting(GetString(root, "greeting"), generated.Greeting);
        return new CharacterPromptBuilderResult(NormalizeSystemPrompt(polishedPrompt, generated.SystemPrompt), polishedExamples, polishedGreeting);
    }

    /// <summary>
    /// Each preview becomes a "###" block. The history lines appear only when the scenario has
    /// prior messages, followed by the user message and the current reply.
    /// </summary>
    private static string FormatPolishPreviewSection(IReadOnlyList<CharacterPromptPolishPreview> previews)
    {
        var sections = previews.Select(preview =>
        {
            var items = new List<string>
            {
                $"### {preview.Title}"
            };

            if (preview.History.Count > 0)
            {
                items.Add("直前の会話:");
                items.Add(FormatPreviewHistory(preview.History));
            }

            items.Add("ユーザー発話:");
            items.Add(preview.UserMessage);
            items.Add("現在の応答例:");
            items.Add(preview.AssistantReply);

            return string.Join("\n", items);
        });

        return "代表テスト会話と現在の応答例:\n\n" + string.Join("\n\n", sections);
    }

    /// <summary>
    /// Returns a new array on each call. Each scenario has one prior user message and a follow-up
    /// question, and the three scenarios produce the three simulated previews.
    /// </summary>
    private static CharacterPromptPolishScenario[] CreateDefaultPolishScenarios()
    {
        return
        [
            new CharacterPromptPolishScenario(
                "疲れている相手への寄り添い",
                [new CharacterPreviewChatMessage(TranscriptRole.User, "今日はちょっとへとへと。")],
                "このあと少し楽になるにはどうしたらいい？"),
            new CharacterPromptPolishScenario(
                "最初の一歩を提案する会話",
                [new CharacterPreviewChatMessage(TranscriptRole.User, "やることはあるけど気が重い。")],
                "何から始めるのがよさそう？"),
            new CharacterPromptPolishScenario(
                "不安へのやわらかい返答",
                [new CharacterPreviewChatMessage(TranscriptRole.User, "うまくできるか少し不安。")],
                "こんなとき、どう声をかけてくれる？")
        ];
    }

    /// <summary>
    /// The same prompt shape as PreviewReplyAsync, but it goes through the generation endpoint with
    /// operation "simulation" and no model override.
    /// </summary>
    private async Task<string> GeneratePreviewReplyAsync(
        string currentPrompt,
        IReadOnlyList<CharacterFewShotExample> fewShotExamples,
        IReadOnlyList<CharacterPreviewChatMessage> history,
        string userMessage,
        CancellationToken cancellationToken)
    {
        var previewPrompt = BuildPreviewPrompt(currentPrompt, fewShotExamples, history, userMessage);

        using var document = JsonDocument.Parse(
            ExtractJsonObject(await RunPromptGenerationAsync("simulation", previewPrompt, cancellationToken).ConfigureAwait(false)));
        var assistantReply = GetString(document.RootElement, "assistantReply");

        return string.IsNullOrWhiteSpace(assistantReply) ? "応答を生成できませんでした。" : assistantReply.Trim();
    }

    /// <summary>
    /// Serves the "generation", "polish" and "simulation" operations through the generation
    /// endpoint, leaving the model unset.
    /// </summary>
    private async Task<string> RunPromptGenerationAsync(
        string operation,
        string prompt,
        CancellationToken cancellationToken)
    {
        var accessToken = await _accessTokenProvider(cancellationToken).ConfigureAwait(false);
        var request = CreateRequest(operation, prompt);
        var response = await _characterAiClient.GeneratePromptAsync(
            accessToken,
            request,
            cancellationToken).ConfigureAwait(false);
        return response.Content;
    }

    private async Task<string> RunPreviewAsync(
        string operation,
        string prompt,
        string? model,
        CancellationToken cancellationToken)
    {
        var accessToken = await _accessTokenProvider(cancellationToken).ConfigureAwait(false);
        var request = CreateRequest(operation, prompt, model);
        var response = await _characterAiClient.PreviewAsync(
            accessToken,
            request,
            cancellationToken).ConfigureAwait(false);
        return response.Content;
    }

    /// <summary>
    /// When model is null the request carries no model name. Only the preview paths set one.
    /// </summary>
    private static CharacterAiCompletionRequest CreateRequest(
        string operation,
        string prompt,
        string? model = null)
    {
        return new CharacterAiCompletionRequest
        {
            Operation = operation,
            Prompt = prompt,
            Model = model
        };
    }

    /// <summary>
    /// The title becomes the preview heading. The history and user message are passed unchanged to
    /// the preview prompt and copied into the resulting preview.
    /// </summary>
    private sealed record CharacterPromptPolishScenario(
        string Title,
        IReadOnlyList<CharacterPreviewChatMessage> History,
        string UserMessage);
}
