// Stand-in backend: the LLM paths. No language model runs here: every answer is computed from the
// request itself. A chat reply says back the user's last message; a requested JSON reply
// (responseSchema) is filled from the request; character authoring answers are built from the
// prompt's own sections; the card image is made from the image it is sent.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Taldevan.Shared.BackendDesktop.Llm;

namespace Taldevan.Stubs.Backend;

public static class LlmEndpoints
{
    private static readonly JsonSerializerOptions ReplyJson = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // The markers after which the program puts the user's own words in a prompt it builds.
    private static readonly string[] UserTextMarkers = ["入力:\n", "今回のユーザー発話:"];

    private static readonly string[] WorkWords =
    [
        "作って", "作成", "書いて", "直して", "修正", "実行", "調べて", "確認して", "追加して", "削除して", "変更して",
        "実装", "ビルド", "テスト", "インストール", "ファイル", "コマンド", "リファクタ",
        "create", "write", "fix", "run", "build", "implement", "add", "delete", "update", "make", "investigate",
        "refactor", "test", "install"
    ];

    private static readonly (string Emotion, string[] Words)[] EmotionWords =
    [
        ("happy", ["嬉しい", "うれしい", "楽しい", "ありがとう", "よかった", "好き", "最高", "やった", "happy", "glad", "thanks", "great", "love"]),
        ("angry", ["怒", "ムカ", "許さない", "ふざけ", "angry", "mad", "furious"]),
        ("sad", ["悲しい", "かなしい", "残念", "寂しい", "つらい", "辛い", "ごめん", "sad", "sorry", "unfortunately"]),
        ("surprised", ["びっくり", "驚", "まさか", "えっ", "本当に", "！？", "?!", "wow", "surprised"]),
        ("relaxed", ["のんびり", "ゆっくり", "ほっと", "落ち着", "安心", "relax", "calm"])
    ];

    public static void MapLlmEndpoints(this WebApplication app)
    {
        app.MapPost("api/llm/chat/completions", (LlmChatCompletionRequest request, HttpContext context) =>
        {
            if (ContentBlobs.OwnerOf(context) is null)
                return Results.Unauthorized();
            var content = Answer(request);
            return Results.Ok(new LlmChatCompletionResponse
            {
                Provider = request.Provider,
                Model = request.Model,
                Content = content,
                FinishReason = "stop",
                HistoryId = Guid.NewGuid(),
                Usage = UsageOf(request, content)
            });
        });

        app.MapPost("api/llm/chat/completions/stream", async (LlmChatCompletionRequest request, HttpContext context) =>
        {
            if (ContentBlobs.OwnerOf(context) is null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            var content = Answer(request);
            context.Response.ContentType = "text/event-stream";
            var historyId = Guid.NewGuid();
            // Each chunk holds 16 UTF-16 characters, with a shorter final one, so a 20-character
            // reply is sent as deltas of 16 and 4. If the 16th character is a high surrogate, the
            // chunk grows to 17 so the pair is not split.
            for (var start = 0; start < content.Length;)
            {
                var end = Math.Min(start + 16, content.Length);
                if (end < content.Length && char.IsHighSurrogate(content[end - 1]))
                    end++;
                var delta = content[start..end];
                start = end;
                await WriteEventAsync(context, new LlmChatCompletionStreamChunk
                {
                    Type = "delta",
                    Delta = delta,
                    Provider = request.Provider,
                    Model = request.Model,
                    HistoryId = historyId
                });
            }

            await WriteEventAsync(context, new LlmChatCompletionStreamChunk
            {
                Type = "completed",
                Content = content,
                FinishReason = "stop",
                Provider = request.Provider,
                Model = request.Model,
                HistoryId = historyId,
                Usage = UsageOf(request, content)
            });
            await context.Response.WriteAsync("data: [DONE]\n\n");
        });

        app.MapPost("api/llm/character-ai/generate-prompt", (CharacterAiCompletionRequest request, HttpContext context) =>
            CharacterAiReply(request, context));
        app.MapPost("api/llm/character-ai/preview", (CharacterAiCompletionRequest request, HttpContext context) =>
            CharacterAiReply(request, context));

        app.MapPost("api/llm/character-ai/card-images", (CharacterCardImageRequest request, HttpContext context) =>
        {
            if (ContentBlobs.OwnerOf(context) is null)
                return Results.Unauthorized();
            var source = string.IsNullOrWhiteSpace(request.BaseImageBase64) ? request.SourceImageBase64 : request.BaseImageBase64;
            byte[] image;
            try
            {
                image = Convert.FromBase64String(source);
            }
            catch (FormatException)
            {
                return Results.BadRequest(new { message = "画像のBase64を読み取れませんでした。" });
            }

            // A PNG is framed and re-encoded; a JPEG or WebP (which this stand-in cannot decode) is handed back as sent.
            var mimeType = image.AsSpan().StartsWith((byte[])[0xFF, 0xD8]) ? "image/jpeg"
                : image.Length > 12 && image.AsSpan(8, 4).SequenceEqual("WEBP"u8) ? "image/webp"
                : "image/png";
            try
            {
                if (mimeType == "image/png")
                    image = FramePng(image, request.Instruction + request.CharacterName);
            }
            catch (InvalidDataException exception)
            {
                return Results.BadRequest(new { message = "画像を読み取れませんでした: " + exception.Message });
            }

            return Results.Ok(new CharacterCardImageResponse { ImageBase64 = Convert.ToBase64String(image), MimeType = mimeType });
        });

        app.MapPost("api/voice/emotion/analyze", (EmotionRequest request, HttpContext context) =>
        {
            if (ContentBlobs.OwnerOf(context) is null)
                return Results.Unauthorized();
            var text = request.Text ?? string.Empty;
            // OrderByDescending keeps list order on ties, so "thanks, sorry" scores happy 1 and
            // sad 1 and gives happy. No hits at all gives neutral.
            var best = EmotionWords
                .Select(entry => (entry.Emotion, Hits: entry.Words.Count(word => text.Contains(word, StringComparison.OrdinalIgnoreCase))))
                .OrderByDescending(entry => entry.Hits)
                .First();
            return Results.Ok(new { topEmotion = best.Hits > 0 ? best.Emotion : "neutral" });
        });

        app.MapPost("api/observability/llm-spans", (JsonElement span, HttpContext context, StubStore store) =>
        {
            if (ContentBlobs.OwnerOf(context) is null)
                return Results.Unauthorized();
            store.Update("llm-spans.json", () => new List<JsonElement>(), spans => { spans.Add(span.Clone()); return spans.Count; });
            return Results.Accepted();
        });
    }

    private static IResult CharacterAiReply(CharacterAiCompletionRequest request, HttpContext context)
    {
        if (ContentBlobs.OwnerOf(context) is null)
            return Results.Unauthorized();
        var name = SectionAfter(request.Prompt, "キャラクター名: ", "\n").Trim();
        var content = request.Operation switch
        {
            CharacterAiOperations.Generation or CharacterAiOperations.Polish => GeneratedPrompt(request.Prompt, name),
            CharacterAiOperations.FewShotQuestionChoices => FewShotChoices(name),
            _ => new JsonObject { ["assistantReply"] = UserTextOf(request.Prompt) }
        };
        return Results.Ok(new CharacterAiCompletionResponse
        {
            Provider = "stand-in",
            Model = request.Model ?? "stand-in",
            Content = content.ToJsonString(ReplyJson),
            FinishReason = "stop"
        });
    }

    /// <summary>The system prompt is made of the wizard's answers the prompt carries; the greeting names the character.</summary>
    private static JsonObject GeneratedPrompt(string prompt, string name)
    {
        var wizard = SectionAfter(prompt, "ウィザード入力:\n\n", "\n\n現在の").Trim();
        var displayName = name.Length == 0 ? "キャラクター" : name;
        return new JsonObject
        {
            ["systemPrompt"] = $"あなたは「{displayName}」です。次の設定に沿って、自然で短い日本語で話してください。\n\n{wizard}".Trim(),
            ["greeting"] = $"{displayName}です。名前をつけてくれてありがとう。これからよろしくね。"
        };
    }

    /// <summary>Five questions in the order the program checks, each with three distinct choices naming the character.</summary>
    private static JsonObject FewShotChoices(string name)
    {
        var displayName = name.Length == 0 ? "私" : name;
        (string Category, string UserText)[] questions =
        [
            ("casual_chat", "今日はいい天気だね。"),
            ("emotional_support", "ちょっと疲れちゃった。"),
            ("task_support", "この作業、手伝ってくれる？"),
            ("gentle_disagreement", "もう全部やめちゃおうかな。"),
            ("signature_style", $"{displayName}らしい一言を聞かせて。")
        ];
        (string Label, string Format)[] styles =
        [
            ("短く返す", "{0}も、そう思う。"),
            ("ていねいに寄り添う", "{0}はちゃんと聞いているよ。「{1}」って、大事なことだね。"),
            ("明るく励ます", "よし、{0}と一緒にいこう！")
        ];
        return new JsonObject
        {
            ["questions"] = new JsonArray(questions.Select(question => (JsonNode)new JsonObject
            {
                ["category"] = question.Category,
                ["userText"] = question.UserText,
                ["choices"] = new JsonArray(styles.Select(style => (JsonNode)new JsonObject
                {
                    ["styleLabel"] = style.Label,
                    ["assistantText"] = string.Format(style.Format, displayName, question.UserText.TrimEnd('。', '？'))
                }).ToArray())
            }).ToArray())
        };
    }

    private static string Answer(LlmChatCompletionRequest request)
    {
        var lastUser = request.Messages.LastOrDefault(message => message.Role == "user");
        var userText = UserTextOf(lastUser?.Content ?? string.Empty);
        if (request.ResponseSchema is not { ValueKind: JsonValueKind.Object } schema)
            return userText;

        var everything = string.Join("\n", request.Messages.Select(message => message.Content));
        // The work flags can only be true when the prompt carries one of the work instructions and
        // not the phrase that turns work off.
        var workOffered = (everything.Contains("Set `shouldStartWork` to true only when", StringComparison.Ordinal)
                || everything.Contains("作業スレッド用の指示", StringComparison.Ordinal))
            && !everything.Contains("shouldStartWorkとshouldPassImagesToWorkはfalse", StringComparison.Ordinal);
        var startWork = workOffered && WorkWords.Any(word => userText.Contains(word, StringComparison.OrdinalIgnoreCase));
        var fill = new Filler(userText, startWork, startWork && lastUser!.Images.Count > 0);
        return fill.Value(schema, "reply").ToJsonString(ReplyJson);
    }

    private sealed record Filler(string UserText, bool StartWork, bool PassImages)
    {
        public JsonNode Value(JsonElement schema, string name)
        {
            var type = schema.TryGetProperty("type", out var typeElement) && typeElement.ValueKind == JsonValueKind.String
                ? typeElement.GetString()
                : "string";
            // An enum always yields its first option, whatever the type says.
            if (schema.TryGetProperty("enum", out var options) && options.GetArrayLength() > 0)
                return JsonNode.Parse(options[0].GetRawText())!;
            switch (type)
            {
                case "object":
                    var result = new JsonObject();
                    if (schema.TryGetProperty("properties", out var properties))
                    {
                        foreach (var property in properties.EnumerateObject())
                            result[property.Name] = Value(property.Value, property.Name);
                    }

                    return result;
                case "array":
                    // An array gets exactly one element, which is filled from the items schema.
                    return schema.TryGetProperty("items", out var items) ? new JsonArray(Value(items, name)) : new JsonArray();
                case "boolean":
                    return JsonValue.Create(name switch
                    {
                        "shouldStartWork" => StartWork,
                        "shouldPassImagesToWork" => PassImages,
                        _ => false
                    });
                case "integer" or "number":
                    // Numbers are the length of the user text, so "hello" gives 5.
                    return JsonValue.Create(UserText.Length);
                default:
                    // For example, with work offered and the text "fix the build", the string
                    // property reply becomes "fix the build", workPrompt gets the same text, and
                    // title gets the first words. The boolean shouldStartWork is true, because
                    // "fix" is a work word.
                    return JsonValue.Create(name switch
                    {
                        "workPrompt" => StartWork ? UserText : string.Empty,
                        "title" => StartWork ? TitleOf(UserText) : string.Empty,
                        _ => UserText
                    });
            }
        }
    }

    /// <summary>The first words of the text (up to four words or twenty characters).</summary>
    private static string TitleOf(string text)
    {
        var words = text.Split((char[])[' ', '\n', '\t', '、', '。'], StringSplitOptions.RemoveEmptyEntries);
        var title = string.Join(' ', words.Take(4));
        // For example, "please fix the build now" takes the four words "please fix the build",
        // which is exactly 20 characters, so it is kept whole.
        return title.Length <= 20 ? title : title[..20];
    }

    private static string UserTextOf(string prompt)
    {
        foreach (var marker in UserTextMarkers)
        {
            var at = prompt.LastIndexOf(marker, StringComparison.Ordinal);
            if (at >= 0)
                return prompt[(at + marker.Length)..].Trim();
        }

        return prompt.Trim();
    }

    private static string SectionAfter(string text, string start, string end)
    {
        var at = text.IndexOf(start, StringComparison.Ordinal);
        if (at < 0)
            return string.Empty;
        var from = at + start.Length;
        var to = text.IndexOf(end, from, StringComparison.Ordinal);
        return to < 0 ? text[from..] : text[from..to];
    }

    private static LlmChatUsage UsageOf(LlmChatCompletionRequest request, string content)
    {
        // Tokens are estimated as characters divided by 4, plus 1, so 10 characters count as 3
        // tokens.
        var input = request.Messages.Sum(message => message.Content.Length) / 4 + 1;
        var output = content.Length / 4 + 1;
        return new LlmChatUsage { InputTokens = input, OutputTokens = output, TotalTokens = input + output, ReasoningTokens = 0 };
    }

    private static async Task WriteEventAsync(HttpContext context, LlmChatCompletionStreamChunk chunk)
    {
        await context.Response.WriteAsync("data: " + JsonSerializer.Serialize(chunk, ReplyJson) + "\n\n");
        await context.Response.Body.FlushAsync();
    }

    /// <summary>
    /// Re-encodes the sent PNG (8-bit RGB or RGBA, not interlaced) inside a frame whose colour comes
    /// from the instruction text, as a new RGBA PNG.
    /// </summary>
    private static byte[] FramePng(byte[] png, string seed)
    {
        var (width, height, rgba) = PngCodec.Decode(png);
        var border = Math.Max(2, Math.Min(width, height) / 24);
        // The hash wraps on overflow and may go negative. Each 7-bit mask still gives 0 to 127, so
        // every channel lands between 96 and 223.
        var hash = seed.Aggregate(17, (value, c) => value * 31 + c);
        byte r = (byte)(96 + (hash & 0x7f)), g = (byte)(96 + ((hash >> 7) & 0x7f)), b = (byte)(96 + ((hash >> 14) & 0x7f));
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (x >= border && y >= border && x < width - border && y < height - border)
                    continue;
                var at = (y * width + x) * 4;
                rgba[at] = r;
                rgba[at + 1] = g;
                rgba[at + 2] = b;
                rgba[at + 3] = 255;
            }
        }

        return PngCodec.Encode(width, height, rgba);
    }

    public sealed record EmotionRequest(string? Text);
}
