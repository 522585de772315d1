/*
 * Builds the fixed choice catalog for a character-creation wizard and holds the text rules used
 * with the answers. Populate fills three caller-owned observable collections with start choices,
 * five preset characters and an ordered list of questions, then sets both slider questions to 3.
 * CharacterWizardOptionRules reports which values of a multi-select question exclude a chosen one.
 * CharacterWizardPromptRules turns second-person, formality, position and sentence-ending answers
 * into instruction text, a sample greeting and example exchanges. CharacterWizardStepItemView is
 * one observable step-summary row whose visibility flags derive from IsActive and IsDone and are
 * re-announced when either changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

/// <summary>立ち上げウィザードの選択肢とステップ定義。</summary>
public static class CharacterWizardCatalogFactory
{
    /// <summary>
    /// Only appends and never clears, so a second call on the same collections duplicates every
    /// entry. The First lookups at the end then hit the earliest matching question, and they throw
    /// if "distance" or "formality" was not added, so they must stay after the question additions.
    /// </summary>
    public static void Populate(
        ObservableCollection<CharacterWizardOptionView> CharacterWizardStartOptions,
        ObservableCollection<CharacterWizardPresetView> CharacterWizardPresets,
        ObservableCollection<CharacterWizardQuestionView> CharacterWizardQuestions)
    {
        // The first argument is the option value ("preset" or "questions"), followed by a title
        // and a description line.
        CharacterWizardStartOptions.Add(new CharacterWizardOptionView("preset", "プリセットから選ぶ", "用意されたキャラクター設定から始める"));
        CharacterWizardStartOptions.Add(new CharacterWizardOptionView("questions", "質問から作る", "質問に答えながらオリジナルを設計する"));

        // Each preset pairs display text with an internal value equal to a question option id:
        // "modern" for world, "friend" for position, "tsundere" for personality_core, "watashi"
        // for first_person and "name" for second_person. The display text may differ from that
        // option's catalog label, as the "sebastian" preset's "secretary" entry shows.
        CharacterWizardPresets.Add(new CharacterWizardPresetView(
            "kujo",
            "九条 玲",
            "本音を言えない隣の席の同僚",
            "月",
            "現代日常",
            "modern",
            "友人",
            "friend",
            "ツンデレ",
            "tsundere",
            "私",
            "watashi",
            "名前で呼ぶ",
            "name"));
        CharacterWizardPresets.Add(new CharacterWizardPresetView(
            "sebastian",
            "セバスチャン",
            "完璧主義の老練な執事",
            "執",
            "現代日常",
            "modern",
            "あなたに仕える老練な執事",
            "secretary",
            "気品を崩さない高貴な振る舞い",
            "noble",
            "わたくし",
            "watakushi",
            "ご主人様",
            "master"));
        CharacterWizardPresets.Add(new CharacterWizardPresetView(
            "kurose-saku",
            "黒瀬 朔",
            "迷ったときに道筋を示す、無口で頼れる先輩",
            "朔",
            "現代日常",
            "modern",
            "あなたを導く先輩",
            "senior",
            "冷静で口数が少ない",
            "cool",
            "俺",
            "ore",
            "君",
            "kimi"));
        CharacterWizardPresets.Add(new CharacterWizardPresetView(
            "hinata-koharu",
            "日向 こはる",
            "小さな前進を見つけて、一緒に喜ぶ創作仲間",
            "陽",
            "現代日常",
            "modern",
            "気軽に話せる友人",
            "friend",
            "明るく場を盛り上げる",
            "bright",
            "私",
            "watashi",
            "君",
            "kimi"));
        CharacterWizardPresets.Add(new CharacterWizardPresetView(
            "aina",
            "AINA",
            "感情を持たないように振る舞う支援AI",
            "AI",
            "AIや宇宙技術のある近未来",
            "scifi",
            "あなたを支援する秘書AI",
            "secretary",
            "冷静で口数が少ない",
            "cool",
            "私",
            "watashi",
            "名前で呼ぶ",
            "name"));

        // Questions are added in display order. Options built with isOther: true stand for
        // free-text entry, and options built with one text argument carry no description.
        CharacterWizardQuestions.Add(new CharacterWizardQuestionView(
            "world",
            "基本情報",
            "どんな世界観のキャラ？",
            CharacterWizardQuestionKind.Single,
            new[]{
                new CharacterWizardOptionView("modern", "現代日常", "学校・職場・家など現実ベース"),
                new CharacterWizardOptionView("fantasy", "魔法と剣の異世界", "魔法・剣・異種族が息づく世界"),
                new CharacterWizardOptionView("scifi", "AIや宇宙技術のある近未来", "AI・宇宙・サイバー技術が発達した世界"),
                new CharacterWizardOptionView("other", "その他(自由入力)", "", isOther: true)}));
        // This question and the next two carry dependsOnQuestionId "world" with a different
        // dependsOnValue. "fantasy" pairs with race, "scifi" with ai_nature and "modern" with
        // modern_role, while a world answer of "other" matches none of them.
        CharacterWizardQuestions.Add(new CharacterWizardQuestionView(
            "race",
            "世界観",
            "種族は？",
            CharacterWizardQuestionKind.Single,
            new[]{
                new CharacterWizardOptionView("human", "異世界に暮らす人間"),
                new CharacterWizardOptionView("elf", "自然とともに生きるエルフ"),
                new CharacterWizardOptionView("beast", "動物の特徴を持つ獣人"),
                new CharacterWizardOptionView("demon", "闇の力を宿す魔族"),
                new CharacterWizardOptionView("other", "その他(自由入力)", "", isOther: true)},
            dependsOnQuestionId: "world",
            dependsOnValue: "fantasy"));
        CharacterWizardQuestions.Add(new CharacterWizardQuestionView(
            "ai_nature",
            "世界観",
            "存在のタイプは？",
            CharacterWizardQuestionKind.Single,
            new[]{
                new CharacterWizardOptionView("human", "未来社会に生きる人間"),
                new CharacterWizardOptionView("android", "機械の身体を持つアンドロイド"),
                new CharacterWizardOptionView("ai", "身体を持たないデジタルAI"),
                new CharacterWizardOptionView("cyborg", "身体を機械化したサイボーグ"),
                new CharacterWizardOptionView("other", "その他(自由入力)", "", isOther: true)},
            dependsOnQuestionId: "world",
            dependsOnValue: "scifi"));
        CharacterWizardQuestions.Add(new CharacterWizardQuestionView(
            "modern_role",
            "世界観",
            "現実での立場・職業は？",
            CharacterWizardQuestionKind.Single,
            new[]{
                new CharacterWizardOptionView("student", "学校に通う学生"),
                new CharacterWizardOptionView("coworker", "同じ職場で働く同僚"),
                new CharacterWizardOptionView("teacher", "学校や講座で教える先生"),
                new CharacterWizardOptionView("creator", "作品づくりに打ち込むクリエイター"),
                new CharacterWizardOptionView("other", "その他(自由入力)", "", isOther: true)},
            dependsOnQuestionId: "world",
            dependsOnValue: "modern"));

        CharacterWizardQuestions.Add(new CharacterWizardQuestionView(
            "gender",
            "関係性",
            "性別の印象は？",
            CharacterWizardQuestionKind.Single,
            new[]{
                new CharacterWizardOptionView("male", "男性的な印象"),
                new CharacterWizardOptionView("female", "女性的な印象"),
                new CharacterWizardOptionView("neutral", "中性的な印象"),
                new CharacterWizardOptionView("other", "その他(自由入力)", "", isOther: true)}));
        CharacterWizardQuestions.Add(new CharacterWizardQuestionView(
            "position",
            "関係性",
            "あなたから見た立ち位置は？",
            CharacterWizardQuestionKind.Single,
            new[]{
                new CharacterWizardOptionView("friend", "気軽に話せる友人"),
                new CharacterWizardOptionView("partner", "対等に支え合う相棒"),
                new CharacterWizardOptionView("senior", "あなたを導く先輩"),
                new CharacterWizardOptionView("secretary", "あなたを支える秘書"),
                new CharacterWizardOptionView("master", "技や知識を授ける師匠"),
                new CharacterWizardOptionView("other", "その他(自由入力)", "", isOther: true)}));
        // Slider questions take an empty option array; leftLabel and rightLabel caption the two
        // ends, and the starting value is set at the end of Populate.
        CharacterWizardQuestions.Add(new CharacterWizardQuestionView(
            "distance",
            "関係性",
            "あなたとの距離感は？",
            CharacterWizardQuestionKind.Slider,
            Array.Empty<CharacterWizardOptionView>(),
            leftLabel: "丁寧・よそよそしい",
            rightLabel: "近い・馴れ馴れしい"));

        CharacterWizardQuestions.Add(new CharacterWizardQuestionView(
            "personality_core",
            "パーソナリティ",
            "性格の核を一言で？",
            CharacterWizardQuestionKind.Single,
            new[]{
                new CharacterWizardOptionView("tsundere", "素直になれないツンデレ"),
                new CharacterWizardOptionView("cool", "冷静で口数が少ない"),
                new CharacterWizardOptionView("bright", "明るく場を盛り上げる"),
                new CharacterWizardOptionView("caring", "あなたを気にかける世話焼き"),
                new CharacterWizardOptionView("noble", "気品を崩さない高貴な振る舞い"),
                new CharacterWizardOptionView("other", "その他(自由入力)", "", isOther: true)}));
        CharacterWizardQuestions.Add(new CharacterWizardQuestionView(
            "first_person",
            "話し方",
            "一人称は？",
            CharacterWizardQuestionKind.Single,
            new[]{
                new CharacterWizardOptionView("watashi", "私"),
                new CharacterWizardOptionView("watakushi", "わたくし"),
                new CharacterWizardOptionView("boku", "僕"),
                new CharacterWizardOptionView("ore", "俺"),
                new CharacterWizardOptionView("name", "自分の名前で呼ぶ"),
                new CharacterWizardOptionView("other", "その他(自由入力)", "", isOther: true)}));
        // The "name" option is built with the positional constructor, and its last argument is the
        // prompt for typing the desired call name. Its own label is one of the texts
        // HasExplicitCallName rejects, so picking it without typing a name falls back to generic
        // name-or-honorific wording.
        CharacterWizardQuestions.Add(new CharacterWizardQuestionView(
            "second_person",
            "話し方",
            "あなたのことをどう呼ぶ？",
            CharacterWizardQuestionKind.Single,
            new[]{
                new CharacterWizardOptionView("anata", "あなた"),
                new CharacterWizardOptionView("kimi", "君"),
                new CharacterWizardOptionView("omae", "お前"),
                new CharacterWizardOptionView(
                    "name",
                    "名前で呼ぶ",
                    "",
                    false,
                    true,
                    "呼んでほしい名前を入力"),
                new CharacterWizardOptionView("master", "ご主人様"),
                new CharacterWizardOptionView("other", "その他(自由入力)", "", isOther: true)}));
        // FreeText questions take no options and show the placeholder example text instead.
        CharacterWizardQuestions.Add(new CharacterWizardQuestionView(
            "speech_habit",
            "話し方",
            "口癖はある？",
            CharacterWizardQuestionKind.FreeText,
            Array.Empty<CharacterWizardOptionView>(),
            placeholder: "例: 「なるほど」「了解」「ふふっ」"));
        CharacterWizardQuestions.Add(new CharacterWizardQuestionView(
            "sentence_ending",
            "話し方",
            "語尾に特徴はある？",
            CharacterWizardQuestionKind.FreeText,
            Array.Empty<CharacterWizardOptionView>(),
            placeholder: "例: 「〜なのだ」「〜っす」「〜だにゃ」"));
        CharacterWizardQuestions.Add(new CharacterWizardQuestionView(
            "formality",
            "話し方",
            "話し方のフォーマル度は？",
            CharacterWizardQuestionKind.Slider,
            Array.Empty<CharacterWizardOptionView>(),
            leftLabel: "かしこまった丁寧語",
            rightLabel: "くだけたタメ口"));

        // The only Multi question, and the only id with an exclusive group: no_polite and
        // no_casual exclude each other.
        CharacterWizardQuestions.Add(new CharacterWizardQuestionView(
            "ng",
            "仕上げ",
            "これはやらせない言動は？",
            CharacterWizardQuestionKind.Multi,
            new[]{
                new CharacterWizardOptionView("no_polite", "敬語は使わせない"),
                new CharacterWizardOptionView("no_casual", "タメ口は使わせない"),
                new CharacterWizardOptionView("no_insult", "暴言・きつい言葉NG"),
                new CharacterWizardOptionView("no_negative", "ネガティブ・弱音NG"),
                new CharacterWizardOptionView("no_emoji", "絵文字・顔文字NG"),
                new CharacterWizardOptionView("no_meta", "AIだとバラすのNG")},
            help: "全体像ができたところで、禁止事項を足しておきます"));

        // A value of 3 is the middle case in BuildFormalityInstruction, and it also falls between
        // BuildSampleGreeting's <=2 and >=4 thresholds.
        CharacterWizardQuestions.First(question => question.Id == "distance").SliderValue = 3;
        CharacterWizardQuestions.First(question => question.Id == "formality").SliderValue = 3;
    }
}

/// <summary>
/// Conflict lookup for options that cannot be selected together.
/// </summary>
internal static class CharacterWizardOptionRules
{
    /// <summary>
    /// Keys are question ids and each inner list is a set of mutually exclusive values. Both the
    /// key lookup and the membership tests are case-sensitive ordinal matches.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<IReadOnlyList<string>>> ExclusiveGroups =
        new Dictionary<string, IReadOnlyList<IReadOnlyList<string>>>(StringComparer.Ordinal)
        {
            ["ng"] = new[]
            {
                new[] { "no_polite", "no_casual" },
            },
        };

    /// <summary>
    /// Collects every other member of each group that contains value. For example, ("ng",
    /// "no_polite") yields {"no_casual"}, ("ng", "no_emoji") yields an empty set, and a null or
    /// empty argument or an unknown question id yields an empty array.
    /// </summary>
    public static IReadOnlyCollection<string> GetConflictingValues(string questionId, string? value)
    {
        if (string.IsNullOrEmpty(questionId)
            || string.IsNullOrEmpty(value)
            || !ExclusiveGroups.TryGetValue(questionId, out var groups))
        {
            return Array.Empty<string>();
        }

        var conflicts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in groups)
        {
            if (!group.Contains(value, StringComparer.Ordinal))
            {
                continue;
            }

            foreach (var other in group)
            {
                if (!string.Equals(other, value, StringComparison.Ordinal))
                {
                    conflicts.Add(other);
                }
            }
        }

        // The HashSet removes a value reached through more than one group; its order is not
        // defined.
        return conflicts;
    }
}

/// <summary>
/// Converts second-person, formality, position and sentence-ending answers into prompt text and
/// sample dialogue.
/// </summary>
internal static class CharacterWizardPromptRules
{
    /// <summary>
    /// Only these three ids count as pronouns; "name", "master" and free text are treated as forms
    /// of address.
    /// </summary>
    public static bool IsSecondPersonPronoun(string? value)
        => value is "anata" or "kimi" or "omae";

    /// <summary>
    /// Known ids map to fixed text. "name" uses the trimmed label only when HasExplicitCallName
    /// accepts it. Any other value, including "other" and null, uses the trimmed label, or the
    /// "あなた" text when the label is blank. For example, ("name", "  captain ") gives "captain" and
    /// ("name", null) gives the generic name-or-honorific text.
    /// </summary>
    public static string ResolveSecondPersonLabel(string? value, string? label)
    {
        return value switch
        {
            "anata" => "あなた",
            "kimi" => "君",
            "omae" => "お前",
            "name" when HasExplicitCallName(label) => label!.Trim(),
            "name" => "相手の名前や敬称",
            "master" => "ご主人様",
            _ when string.IsNullOrWhiteSpace(label) => "あなた",
            _ => label!.Trim(),
        };
    }

    /// <summary>
    /// Picks one of four texts. Pronouns get usage wording that forbids them as greeting vocatives,
    /// an explicit name must be used exactly, bare "name" says to omit the call when no name is
    /// known, and anything else uses the resolved label.
    /// </summary>
    public static string BuildSecondPersonUsageInstruction(string? value, string? label)
    {
        var resolved = ResolveSecondPersonLabel(value, label);
        if (IsSecondPersonPronoun(value))
        {
            return $"相手を指すときは二人称「{resolved}」を文中で使う（例:「{resolved}はどう思う？」）。「やあ、{resolved}」「こんにちは、{resolved}」のような名前代わりの呼びかけには使わない。";
        }

        if (value == "name" && HasExplicitCallName(label))
        {
            return $"相手のことは「{resolved}」と呼びかける。別の名前や未展開placeholderへ置き換えない。";
        }

        if (value == "name")
        {
            return "相手の名前や敬称で呼びかける。名前や敬称が不明な場面では、無理に呼び名を入れず自然に省く。";
        }

        return $"相手のことは「{resolved}」と呼びかける。";
    }

    /// <summary>
    /// The raw double is compared without rounding, unlike BuildFormalityInstruction. So 2.4 gives
    /// the middle greeting while the instruction rounds it to 2 (polite), and 3.9 gives the middle
    /// greeting while the instruction gives 4.
    /// </summary>
    public static string BuildSampleGreeting(string? secondPersonValue, string? secondPersonLabel, double formality)
    {
        // Empty for pronouns and for "name" without a real name, so the greeting has no vocative.
        // This matches the usage instruction that bans pronouns as greeting calls.
        var address = BuildGreetingCall(secondPersonValue, secondPersonLabel);
        if (formality <= 2)
        {
            return $"こんにちは{address}。本日はどのようにお手伝いしましょうか。";
        }

        if (formality >= 4)
        {
            return $"やあ{address}。今日はどうした？";
        }

        return $"こんにちは{address}。今日はどんなことを一緒に進めようか？";
    }

    /// <summary>
    /// Returns three fixed prompt/reply pairs. Only the first reply uses the second-person answer,
    /// and the other two switch only at formality &lt;= 2, so formality 3 and 5 share the casual
    /// replies.
    /// </summary>
    public static IReadOnlyList<(string Prompt, string Reply)> BuildConversationExamples(
        string? secondPersonValue,
        string? secondPersonLabel,
        double formality,
        string? positionValue,
        string? sentenceEnding)
    {
        // The reply templates end without punctuation, so the suffix supplies either "。" or a
        // space followed by the trimmed ending.
        var styleSuffix = BuildStyleSuffix(sentenceEnding);
        var partnerLabel = ResolvePartnerLabel(positionValue);

        return new[]
        {
            ("こんにちは", BuildSampleGreeting(secondPersonValue, secondPersonLabel, formality)),
            ("この作業、どこから手を付ければいいかな？", formality <= 2
                ? $"状況を一緒に整理しましょう。まずは目的と詰まっている点を一つずつ確認します{styleSuffix}"
                : $"じゃあ一緒に整理しよう。まずは目的と、今どこで止まってるかを聞かせて{styleSuffix}"),
            ("ちょっと自信なくなってきた", formality <= 2
                ? $"{partnerLabel}としてそばで支えます。焦らず、次の一手だけを決めれば大丈夫です{styleSuffix}"
                : $"{partnerLabel}なんだから、ちゃんと隣で支えるよ。焦らなくていいし、次の一手だけ一緒に決めよう{styleSuffix}"),
        };
    }

    /// <summary>
    /// Rounds, then clamps to 1..5. Math.Round(double) rounds midpoints to even: 2.5 becomes 2 and
    /// 3.5 becomes 4, while 0.2 becomes 0 and is clamped to 1, and 7 is clamped to 5.
    /// </summary>
    public static string BuildFormalityInstruction(double formality)
    {
        var normalized = Math.Clamp((int)Math.Round(formality), 1, 5);
        return normalized switch
        {
            1 => "常にかしこまった敬語・丁寧語で話す。",
            2 => "基本は丁寧語で話す。",
            3 => "場面に応じて丁寧さを使い分ける。",
            4 => "基本はカジュアルな口語で話す。",
            _ => "終始くだけたタメ口で話す。",
        };
    }

    /// <summary>
    /// Returns either an empty string or the resolved address prefixed with the Japanese comma,
    /// ready to follow the greeting word.
    /// </summary>
    private static string BuildGreetingCall(string? secondPersonValue, string? secondPersonLabel)
    {
        if (IsSecondPersonPronoun(secondPersonValue)
            || secondPersonValue == "name" && !HasExplicitCallName(secondPersonLabel))
        {
            return string.Empty;
        }

        var address = ResolveSecondPersonLabel(secondPersonValue, secondPersonLabel);
        // The whitespace check guards free-text labels that trim to nothing.
        return string.IsNullOrWhiteSpace(address) ? string.Empty : $"、{address}";
    }

    /// <summary>
    /// A label counts as a real name unless it is blank or equals one of three placeholder texts:
    /// the "name" option's catalog label, the fallback that ResolveSecondPersonLabel returns for an
    /// unnamed "name", and a not-set marker. Rejecting the fallback means that resolver's own
    /// output is never mistaken for a typed name.
    /// </summary>
    private static bool HasExplicitCallName(string? label)
        => !string.IsNullOrWhiteSpace(label)
           && !string.Equals(label!.Trim(), "名前で呼ぶ", StringComparison.Ordinal)
           && !string.Equals(label.Trim(), "相手の名前や敬称", StringComparison.Ordinal)
           && !string.Equals(label.Trim(), "未設定", StringComparison.Ordinal);

    /// <summary>
    /// A null, blank or "なし" ending gives a plain full stop. The whitespace check ensures Trim runs
    /// only on a non-null value.
    /// </summary>
    private static string BuildStyleSuffix(string? sentenceEnding)
        => string.IsNullOrWhiteSpace(sentenceEnding) || sentenceEnding == "なし"
            ? "。"
            : $" {sentenceEnding.Trim()}";

    /// <summary>
    /// Null and unknown positions, including "other", fall back to the same wording as "partner".
    /// </summary>
    private static string ResolvePartnerLabel(string? positionValue)
        => positionValue switch
        {
            "friend" => "友だち",
            "partner" => "相棒",
            "senior" => "先輩",
            "secretary" => "秘書",
            "master" => "師匠",
            _ => "相棒",
        };
}

/// <summary>画面下部のステップサマリ1行。</summary>
public sealed partial class CharacterWizardStepItemView : ObservableObject
{
    /// <summary>
    /// Label can change after construction, while Number is fixed.
    /// </summary>
    [ObservableProperty]
    private string _label = string.Empty;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private bool _isDone;

    /// <summary>
    /// The backing fields are assigned directly, so no change notifications or partial hooks fire
    /// during construction.
    /// </summary>
    public CharacterWizardStepItemView(int number, string label, bool isActive = false, bool isDone = false)
    {
        Number = number;
        _label = label;
        _isActive = isActive;
        _isDone = isDone;
    }

    public int Number { get; }

    /// <summary>
    /// The derived flags have no storage and are kept current only by the partial change hooks
    /// below.
    /// </summary>
    public bool UsesHintTypography => !IsActive;

    /// <summary>
    /// The number and the check mark are exact complements: the check shows only when the step is
    /// done and not active, and the number shows in every other state.
    /// </summary>
    public bool IsNumberVisible => !IsDone || IsActive;

    public bool IsCheckVisible => IsDone && !IsActive;

    /// <summary>
    /// IsActive feeds all three derived flags, so all three are re-announced.
    /// </summary>
    partial void OnIsActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(UsesHintTypography));
        OnPropertyChanged(nameof(IsNumberVisible));
        OnPropertyChanged(nameof(IsCheckVisible));
    }

    /// <summary>
    /// IsDone does not affect UsesHintTypography, so only two flags are raised here.
    /// </summary>
    partial void OnIsDoneChanged(bool value)
    {
        OnPropertyChanged(nameof(IsNumberVisible));
        OnPropertyChanged(nameof(IsCheckVisible));
    }
}
