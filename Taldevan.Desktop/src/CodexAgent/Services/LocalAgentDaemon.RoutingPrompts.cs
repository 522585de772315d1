/*
 * Builds the text prompts and chat message lists that go to the character model, and decides how
 * attached images are described and whether they reach the worker model. Character requests are
 * assembled either as an ordered list of role-tagged messages (BuildBackendCharacterMessages) or
 * as one routing prompt string (BuildUserRoutingPromptCore), which the thin wrapper overloads call
 * with or without recent conversation and a per-turn context. When a ChatTurnContext is given, its
 * values replace the daemon's own fields such as the selected character, settings, work state and
 * last work result. Image capability checks for the character model and the worker model feed both
 * the prompt text and the user-facing attachment status.
 */
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;
using Taldevan.Shared.BackendDesktop.Llm;
using Taldevan.Shared.BackendDesktop.Observability;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

public sealed partial class LocalAgentDaemon : IAsyncDisposable
{
    /// <summary>
    /// Message order is fixed: character prompt and memory as system messages (each skipped when
    /// blank), then routing or normal-chat instructions as a developer message, an optional
    /// continuation developer message, up to five few-shot user/assistant pairs, the recent history
    /// with normalized roles, and finally the current input carrying its images. If any attachment
    /// lacks a data URI, ToBackendLlmImage throws and no list is returned.
    /// </summary>
    internal static IReadOnlyList<LlmChatMessage> BuildBackendCharacterMessages(
        string characterPrompt,
        string? memoryBlock,
        IReadOnlyList<CharacterFewShotExample>? fewShotExamples,
        IReadOnlyList<LlmObservabilityMessage> recentMessages,
        string currentUserInput,
        IReadOnlyList<AgentImageAttachment> imageAttachments,
        bool canUseWorkerAi = true,
        string? continuationStateJson = null)
    {
        var messages = new List<LlmChatMessage>();

        if (!string.IsNullOrWhiteSpace(characterPrompt))
        {
            messages.Add(new LlmChatMessage("system", characterPrompt));
        }

        if (!string.IsNullOrWhiteSpace(memoryBlock))
        {
            messages.Add(new LlmChatMessage("system", memoryBlock));
        }

        messages.Add(new LlmChatMessage(
            "developer",
            canUseWorkerAi
                ? CharacterRoutingService.Instructions
                : CharacterRoutingService.NormalChatInstructions));

        if (!string.IsNullOrWhiteSpace(continuationStateJson))
        {
            messages.Add(new LlmChatMessage(
                "developer",
                ConversationCompactionService.BuildContinuationDeveloperMessage(continuationStateJson)));
        }

        messages.AddRange(BuildBackendFewShotMessages(fewShotExamples));

        messages.AddRange(recentMessages
            .Select(message => new LlmChatMessage(
                NormalizeBackendChatRole(message.Role),
                message.Content)));

        messages.Add(new LlmChatMessage("user", currentUserInput)
        {
            Images = imageAttachments
                .Select(ToBackendLlmImage)
                .ToArray()
        });

        return messages;
    }

    /// <summary>
    /// Throws rather than sending an image without data.
    /// </summary>
    private static LlmChatImage ToBackendLlmImage(AgentImageAttachment attachment)
    {
        return new LlmChatImage(
            attachment.DataUri ?? throw new InvalidOperationException("画像添付のdata URIを読み込めませんでした。"));
    }

    /// <summary>
    /// Produces one flat text prompt for testing a draft system prompt in preview chat:
    /// instructions, the draft prompt, optional few-shot lines, numbered history and the new user
    /// message, with sections separated by blank lines.
    /// </summary>
    private static string BuildCharacterAiResponseTestPrompt(
        string currentPrompt,
        IReadOnlyList<CharacterFewShotExample>? fewShotExamples,
        IReadOnlyList<CharacterPreviewChatMessage> history,
        string userMessage)
    {
        var sections = new List<string>
        {
            "以下の System Prompt を使って、テスト会話の文脈を引き継いでキャラクターとして応答してください。",
            "System Prompt の改稿案や説明は出さず、実際の応答だけを assistantReply に返してください。",
            "現在の System Prompt:",
            currentPrompt
        };

        // Take(5) runs before the blank filter, so if the second of six examples is blank only
        // four pairs are used, and the sixth is never considered.
        var fewShotLines = (fewShotExamples ?? [])
            .Take(5)
            .Where(example => !string.IsNullOrWhiteSpace(example.UserText)
                && !string.IsNullOrWhiteSpace(example.AssistantText))
            .SelectMany(example => new[]
            {
                $"user: {example.UserText.Trim()}",
                $"assistant: {example.AssistantText.Trim()}"
            })
            .ToArray();

        if (fewShotLines.Length > 0)
        {
            sections.Add("参考 few-shot 会話例:");
            sections.Add(string.Join('\n', fewShotLines));
        }

        // Numbering comes after filtering, so it stays contiguous: history of user, a blank
        // assistant turn, then user gives "1. user: …" and "2. user: …".
        var historyLines = history
            .Where(message => message.Role is TranscriptRole.Assistant or TranscriptRole.User)
            .Where(message => !string.IsNullOrWhiteSpace(message.Text))
            .Select((message, index) =>
                $"{index + 1}. {(message.Role == TranscriptRole.Assistant ? "assistant" : "user")}: {message.Text.Trim()}")
            .ToArray();

        sections.Add("これまでのテスト会話:");
        // An empty history still gets its header plus a placeholder line, so the section layout
        // stays the same.
        sections.Add(historyLines.Length == 0 ? "(履歴なし)" : string.Join('\n', historyLines));
        sections.Add("今回のユーザー発話:");
        sections.Add(userMessage);

        return string.Join("\n\n", sections);
    }

    /// <summary>
    /// Uses the same selection rule as the test prompt (first five examples, blank pairs dropped,
    /// text trimmed) but yields separate user and assistant messages.
    /// </summary>
    private static IEnumerable<LlmChatMessage> BuildBackendFewShotMessages(IReadOnlyList<CharacterFewShotExample>? fewShotExamples)
    {
        return (fewShotExamples ?? [])
            .Take(5)
            .Where(example => !string.IsNullOrWhiteSpace(example.UserText)
                && !string.IsNullOrWhiteSpace(example.AssistantText))
            .SelectMany(example => new[]
            {
                new LlmChatMessage("user", example.UserText.Trim()),
                new LlmChatMessage("assistant", example.AssistantText.Trim())
            });
    }

    /// <summary>
    /// Unknown or blank roles fall back to "user"; for example " Assistant " becomes "assistant",
    /// while "function" or null becomes "user".
    /// </summary>
    private static string NormalizeBackendChatRole(string? role)
    {
        if (string.IsNullOrWhiteSpace(role))
        {
            return "user";
        }

        var normalized = role.Trim().ToLowerInvariant();
        return normalized is "system" or "developer" or "user" or "assistant" or "tool"
            ? normalized
            : "user";
    }

    /// <summary>
    /// Input for a work thread is just the fixed work instructions as a system message followed by
    /// the work prompt as the user message.
    /// </summary>
    private static IReadOnlyList<LlmObservabilityMessage> BuildWorkInputMessages(string workPrompt)
    {
        return
        [
            new LlmObservabilityMessage("system", WorkThreadDeveloperInstructions),
            new LlmObservabilityMessage("user", workPrompt)
        ];
    }

    /// <summary>
    /// The three non-backend overloads include recent conversation in the prompt text, while the
    /// three BuildBackendUserRoutingPrompt overloads below pass includeRecentConversation false;
    /// otherwise each pair forwards the same arguments.
    /// </summary>
    private string BuildUserRoutingPrompt(string text)
    {
        return BuildUserRoutingPromptCore(text, [], includeRecentConversation: true, context: null);
    }

    private string BuildUserRoutingPromptWithImages(string text, IReadOnlyList<AgentImageAttachment> imageAttachments)
    {
        return BuildUserRoutingPromptCore(text, imageAttachments, includeRecentConversation: true, context: null);
    }

    private string BuildUserRoutingPromptWithImages(
        string text,
        IReadOnlyList<AgentImageAttachment> imageAttachments,
        ChatTurnContext context)
    {
        return BuildUserRoutingPromptCore(text, imageAttachments, includeRecentConversation: true, context);
    }

    private string BuildBackendUserRoutingPrompt(string text)
    {
        return BuildBackendUserRoutingPrompt(text, []);
    }

    private string BuildBackendUserRoutingPrompt(string text, IReadOnlyList<AgentImageAttachment> imageAttachments)
    {
        return BuildUserRoutingPromptCore(text, imageAttachments, includeRecentConversation: false, context: null);
    }

    private string BuildBackendUserRoutingPrompt(
        string text,
        IReadOnlyList<AgentImageAttachment> imageAttachments,
        ChatTurnContext context)
    {
        return BuildUserRoutingPromptCore(text, imageAttachments, includeRecentConversation: false, context);
    }

    /// <summary>
    /// Each turn setting reads from context when one is given, otherwise from the daemon's fields;
    /// with no context, worker use is allowed only when the selected character's purpose is
    /// WorkAssistant. Sections are joined with blank lines, and the raw input always comes last.
    /// </summary>
    private string BuildUserRoutingPromptCore(
        string text,
        IReadOnlyList<AgentImageAttachment> imageAttachments,
        bool includeRecentConversation,
        ChatTurnContext? context = null)
    {
        imageAttachments ??= [];
        var canUseWorkerAi = context?.CanUseWorkerAi ?? _selectedCharacter.Purpose == CharacterPurpose.WorkAssistant;
        var isWorkRunning = context?.IsWorkRunning ?? _isWorkRunning;
        var lastWorkTitle = context?.LastWorkTitle ?? _lastWorkTitle;
        var lastWorkSummary = context?.LastWorkSummary ?? _lastWorkSummary;

        var sections = new List<string>();

        // Worker mode asks for a short character reply plus a work instruction and states whether
        // a work thread is running; normal-chat mode tells the model to leave the work fields
        // false or empty and not to promise file checks, commands or later reports.
        if (canUseWorkerAi)
        {
            sections.Add("ユーザーからの入力です。キャラクターとして短く応答し、実作業が必要なら作業スレッド用の指示にまとめてください。");
            sections.Add(isWorkRunning
                ? "現在作業スレッドが実行中です。追加作業や修正指示なら、既存作業への追加入力として扱ってください。"
                : "現在実行中の作業スレッドはありません。");
        }
        else
        {
            sections.Add("通常チャットへの入力です。WorkerAIは利用せず、キャラクター自身の会話応答だけを返してください。");
            sections.Add("shouldStartWorkとshouldPassImagesToWorkはfalse、workPromptとtitleは空文字にしてください。ファイル確認、コマンド実行、後からの作業報告を約束しないでください。");
        }
        // Normal chat always uses the image text that forbids passing images to the worker; in
        // worker mode the context overload checks the context's settings instead of the daemon's
        // current settings.
        sections.Add(!canUseWorkerAi
            ? BuildNormalChatImageRoutingContext(imageAttachments)
            : context is null
                ? BuildImageRoutingContext(imageAttachments)
                : BuildImageRoutingContext(imageAttachments, context));

        // The last work result is included only in worker mode and only when its summary is not
        // blank, cut down to 1800 characters through Truncate.
        if (canUseWorkerAi && !string.IsNullOrWhiteSpace(lastWorkSummary))
        {
            sections.Add(string.Join(
                "\n",
                "直近の作業スレッド結果があります。ユーザーが「さっき」「結果」「何があった」などと聞いた場合は、この内容を使って答えてください。",
                "タイトル: " + lastWorkTitle,
                "最終応答: " + Truncate(lastWorkSummary, 1800)));
        }

        if (includeRecentConversation)
        {
            // History is added only when it yields non-blank text, so an empty history adds no
            // header.
            var recentConversation = context is null
                ? BuildRecentConversationContext()
                : BuildRecentConversationContext(context.RecentMessages);
            if (!string.IsNullOrWhiteSpace(recentConversation))
            {
                sections.Add(string.Join(
                    "\n",
                    "直近の会話履歴です。ユーザーが前の発話や返答に触れた場合は、この履歴を使って自然に答えてください。",
                    recentConversation));
            }
        }

        sections.Add("入力:\n" + text);

        return string.Join("\n\n", sections);
    }

    /// <summary>
    /// Every branch here sets shouldPassImagesToWork to false; with images, it lists each as name,
    /// media type and formatted size, one per line.
    /// </summary>
    private static string BuildNormalChatImageRoutingContext(IReadOnlyList<AgentImageAttachment> imageAttachments)
    {
        if (imageAttachments.Count == 0)
        {
            return "添付画像: 0枚。shouldPassImagesToWorkはfalseにしてください。";
        }

        var sections = new List<string>
        {
            $"添付画像: {imageAttachments.Count}枚。画像はこのターンの入力に含まれています。",
            "通常チャットではWorkerAIを利用できないため、shouldPassImagesToWorkはfalseにしてください。画像についてはキャラクター自身の応答だけに使ってください。"
        };

        sections.AddRange(imageAttachments.Select((attachment, index) =>
            $"画像{index + 1}: {attachment.FileName} ({attachment.MediaType}, {FormatBytes(attachment.ByteCount)})"));
        return string.Join("\n", sections);
    }

    /// <summary>
    /// Same text as the context overload; only the source of worker image support differs, here the
    /// daemon's current settings. Capability is read before the empty check, so it is evaluated
    /// even with no images.
    /// </summary>
    private string BuildImageRoutingContext(IReadOnlyList<AgentImageAttachment> imageAttachments)
    {
        var workerCanAcceptImages = CanCurrentWorkerAcceptImages();
        if (imageAttachments.Count == 0)
        {
            return "添付画像: 0枚。shouldPassImagesToWorkはfalseにしてください。";
        }

        var sections = new List<string>
        {
            $"添付画像: {imageAttachments.Count}枚。画像はこのターンの入力に含まれています。",
            $"WorkerAI画像入力対応: {(workerCanAcceptImages ? "可能" : "不可")}。",
            "画像が実作業に必要で、WorkerAIが画像入力に対応している場合だけshouldPassImagesToWorkをtrueにしてください。",
            "画像が不要、またはWorkerAIが画像入力に対応していない場合はshouldPassImagesToWorkをfalseにしてください。対応不可でも作業に画像情報が必要なら、あなたが画像から読み取った要点をworkPromptに文章で含めてください。"
        };

        sections.AddRange(imageAttachments.Select((attachment, index) =>
            $"画像{index + 1}: {attachment.FileName} ({attachment.MediaType}, {FormatBytes(attachment.ByteCount)})"));
        return string.Join("\n", sections);
    }

    /// <summary>
    /// Worker image support comes from context.Settings, so a turn uses the settings it captured.
    /// </summary>
    private string BuildImageRoutingContext(IReadOnlyList<AgentImageAttachment> imageAttachments, ChatTurnContext context)
    {
        var workerCanAcceptImages = CanWorkerAcceptImages(context.Settings);
        if (imageAttachments.Count == 0)
        {
            return "添付画像: 0枚。shouldPassImagesToWorkはfalseにしてください。";
        }

        var sections = new List<string>
        {
            $"添付画像: {imageAttachments.Count}枚。画像はこのターンの入力に含まれています。",
            $"WorkerAI画像入力対応: {(workerCanAcceptImages ? "可能" : "不可")}。",
            "画像が実作業に必要で、WorkerAIが画像入力に対応している場合だけshouldPassImagesToWorkをtrueにしてください。",
            "画像が不要、またはWorkerAIが画像入力に対応していない場合はshouldPassImagesToWorkをfalseにしてください。対応不可でも作業に画像情報が必要なら、あなたが画像から読み取った要点をworkPromptに文章で含めてください。"
        };

        sections.AddRange(imageAttachments.Select((attachment, index) =>
            $"画像{index + 1}: {attachment.FileName} ({attachment.MediaType}, {FormatBytes(attachment.ByteCount)})"));
        return string.Join("\n", sections);
    }

    private bool CanCurrentCharacterAcceptImages()
    {
        return CanCharacterAcceptImages(_selectedCharacter);
    }

    /// <summary>
    /// Model resolution: take the provider kind, use the provider's default model when the
    /// character's model is blank, normalize it into the request model, then ask whether that model
    /// accepts images.
    /// </summary>
    private static bool CanCharacterAcceptImages(CharacterProfile character)
    {
        var providerKind = ResolveBackendCharacterProviderKind(character.Llm.CharacterProvider);
        var defaultModel = ResolveBackendCharacterModel(providerKind);
        var configuredModel = string.IsNullOrWhiteSpace(character.Llm.Character.Model)
            ? defaultModel
            : character.Llm.Character.Model;
        var requestModel = NormalizeBackendCharacterRequestModel(providerKind, configuredModel);

        return IsCharacterImageInputModel(providerKind, requestModel);
    }

    private bool CanCurrentWorkerAcceptImages()
    {
        return CanWorkerAcceptImages(_settings);
    }

    /// <summary>
    /// The TryGetProviderConfiguration result is not checked; whatever configuration comes out is
    /// passed on, and a missing model descriptor counts as no image support through the comparison
    /// with true.
    /// </summary>
    private bool CanWorkerAcceptImages(AgentSettings settings)
    {
        settings.TryGetProviderConfiguration(settings.ResolvedRuntime.ProviderId, out var configuration);
        var currentModel = ResolveSelectedWorkModelDescriptor(configuration);
        return currentModel?.SupportsImageInput == true;
    }

    /// <summary>
    /// Images go to the worker only when there are any, the route asked for them and the context's
    /// worker model accepts images; otherwise an empty list is returned, and when all hold the same
    /// source list is returned.
    /// </summary>
    private IReadOnlyList<AgentImageAttachment> ResolveWorkerImageAttachments(
        CharacterRoute route,
        IReadOnlyList<AgentImageAttachment> sourceImageAttachments,
        ChatTurnContext context)
    {
        if (sourceImageAttachments.Count == 0
            || !route.ShouldPassImagesToWork
            || !CanWorkerAcceptImages(context.Settings))
        {
            return [];
        }

        return sourceImageAttachments;
    }

    /// <summary>
    /// Checks run in order: character model support first (nothing else matters without it), then
    /// whether the character is a work assistant, then worker image support.
    /// </summary>
    private string ResolveImageAttachmentStatus()
    {
        if (!CanCurrentCharacterAcceptImages())
        {
            return "現在のキャラクターモデルは画像入力に対応していません。Cerebrasは最新モデルまたは Qwen 3.8 27Bだけ画像添付できます。";
        }

        if (_selectedCharacter.Purpose != CharacterPurpose.WorkAssistant)
        {
            return "Character AIが画像を読み取ります。";
        }

        if (!CanCurrentWorkerAcceptImages())
        {
            return "Character AIが読み取り、WorkerAIには文章で渡します。";
        }

        return "必要に応じてWorkerAIにも画像を渡します。";
    }

    /// <summary>
    /// Same ordering as ResolveImageAttachmentStatus, but driven by the context's character,
    /// CanUseWorkerAi flag and settings instead of daemon fields.
    /// </summary>
    private string ResolveImageAttachmentStatusForContext(ChatTurnContext context)
    {
        if (!CanCharacterAcceptImages(context.Character))
        {
            return "現在のキャラクターモデルは画像入力に対応していません。Cerebrasは最新モデルまたは Qwen 3.8 27Bだけ画像添付できます。";
        }

        if (!context.CanUseWorkerAi)
        {
            return "Character AIが画像を読み取ります。";
        }

        if (!CanWorkerAcceptImages(context.Settings))
        {
            return "Character AIが読み取り、WorkerAIには文章で渡します。";
        }

        return "必要に応じてWorkerAIにも画像を渡します。";
    }

    /// <summary>
    /// With no images only the trimmed text is returned; otherwise a bracketed count and total size
    /// line is added, then one line per image, for example two images give "[添付画像: 2枚 / 合計 …]"
    /// followed by "画像1" and "画像2".
    /// </summary>
    private static string FormatTextWithImageSummary(
        string text,
        IReadOnlyList<AgentImageAttachment> imageAttachments)
    {
        var trimmed = text.Trim();
        if (imageAttachments.Count == 0)
        {
            return trimmed;
        }

        var totalBytes = imageAttachments.Sum(attachment => attachment.ByteCount);
        var lines = imageAttachments.Select((attachment, index) =>
            $"画像{index + 1}: {attachment.FileName} ({attachment.MediaType}, {FormatBytes(attachment.ByteCount)})");

        return $"{trimmed}\n\n[添付画像: {imageAttachments.Count}枚 / 合計 {FormatBytes(totalBytes)}]\n{string.Join("\n", lines)}";
    }

    /// <summary>
    /// Needs at least two history entries; the last one is always dropped before filtering, so a
    /// history of only the current message yields an empty string.
    /// </summary>
    private string BuildRecentConversationContext()
    {
        var entries = BuildRecentConversationHistory().ToArray();

        // 最後のユーザーメッセージは input に入っているので除く
        if (entries.Length <= 1)
        {
            return string.Empty;
        }

        // Placeholder "..." entries and blank texts are removed before TakeLast, so the
        // RoutingHistoryLimit counts only real user and assistant turns, each trimmed and cut to
        // 800 characters.
        var priorEntries = entries
            .Take(entries.Length - 1)
            .Where(entry => entry.Role is TranscriptRole.User or TranscriptRole.Assistant)
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Text) && entry.Text.Trim() != "...")
            .TakeLast(RoutingHistoryLimit)
            .Select(entry => $"{FormatRoutingHistoryRole(entry.Role)}: {Truncate(entry.Text.Trim(), 800)}")
            .ToArray();

        return priorEntries.Length == 0
            ? string.Empty
            : string.Join("\n", priorEntries);
    }

    /// <summary>
    /// Unlike the field-based overload, no final entry is dropped here, and role matching is exact,
    /// so "User" in capitals is filtered out; kept roles are printed as given.
    /// </summary>
    private static string BuildRecentConversationContext(IReadOnlyList<LlmObservabilityMessage> recentMessages)
    {
        var priorEntries = recentMessages
            .Where(message => message.Role is "user" or "assistant")
            .Where(message => !string.IsNullOrWhiteSpace(message.Content) && message.Content.Trim() != "...")
            .TakeLast(RoutingHistoryLimit)
            .Select(message => $"{message.Role}: {Truncate(message.Content.Trim(), 800)}")
            .ToArray();

        return priorEntries.Length == 0
            ? string.Empty
            : string.Join("\n", priorEntries);
    }
}
