/*
 * Holds five fixed lists of Japanese recording prompts, each with a katakana reading, an extended
 * flag and a source id, and cuts a chosen list down to ten or thirty entries. GetSentences always
 * serves the current list, while GetSentencesForSession picks a list from a version string. The
 * three middle lists are built by replacing a few numbered entries of the list declared just above
 * them, so the order of the static fields matters. GetSentenceKey hashes a sentence's fields into
 * a lowercase hex key, and it accepts either a sentence or a sentence state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.Services;

public static class VoiceRecordingCorpus
{
    /// <summary>
    /// Take returns only these two sizes. In every list, entries 1–10 have IsExtended false and
    /// entries 11–30 have it true, so the basic size never includes an extended sentence.
    /// </summary>
    public const int BasicSentenceCount = 10;
    public const int ExtendedSentenceCount = 30;

    /// <summary>
    /// GetSentencesForSession matches these strings exactly, so renaming one sends any caller still
    /// holding the old string to the legacy list.
    /// </summary>
    public const string CurrentVersion = "ita-curated-v5";
    public const string PreviousVersion = "ita-curated-v4";
    public const string VersionThreeVersion = "ita-curated-v3";
    public const string VersionTwoVersion = "ita-curated-v2";
    public const string LegacyVersion = "ita-curated-v1";

    /// <summary>
    /// The targetCount only chooses between 10 and 30 entries; for example, 25 gives the first 10.
    /// </summary>
    public static IReadOnlyList<VoiceRecordingSentence> GetSentences(int targetCount)
    {
        return Take(CurrentSentences, targetCount);
    }

    public static IReadOnlyList<VoiceRecordingSentence> GetSentencesForSession(int targetCount, string corpusVersion)
    {
        // A string that equals none of the four newer versions, including null or empty, falls
        // through to the legacy list, not the current one.
        var source = corpusVersion switch
        {
            CurrentVersion => CurrentSentences,
            PreviousVersion => PreviousSentences,
            VersionThreeVersion => VersionThreeSentences,
            VersionTwoVersion => VersionTwoSentences,
            _ => LegacySentences
        };
        return Take(source, targetCount);
    }

    internal static string GetSentenceKey(VoiceRecordingSentence sentence)
    {
        // Both overloads pass the same five fields in the same order, so a sentence and a state
        // with equal fields get equal keys.
        return GetSentenceKey(sentence.Number, sentence.Text, sentence.Reading, sentence.IsExtended, sentence.SourceId);
    }

    internal static string GetSentenceKey(VoiceRecordingSentenceState sentence)
    {
        return GetSentenceKey(sentence.Number, sentence.Text, sentence.Reading, sentence.IsExtended, sentence.SourceId);
    }

    internal static string GetSentenceKey(
        int number,
        string text,
        string reading,
        bool isExtended,
        string? sourceId)
    {
        // The newline separators keep fields apart, so text "ab" with reading "c" does not join to
        // the same string as "a" with "bc". A null sourceId hashes the same as an empty one. The
        // bool is written as "True" or "False".
        var combined = $"{number}\n{text}\n{reading}\n{isExtended}\n{sourceId ?? string.Empty}";
        // SHA-256 gives 32 bytes, which become 64 hex characters; ToHexString writes uppercase,
        // hence the lowering. A change to any of the five fields changes the key.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(combined))).ToLowerInvariant();
    }

    private static IReadOnlyList<VoiceRecordingSentence> Take(IReadOnlyList<VoiceRecordingSentence> sentences, int targetCount)
    {
        // Any value below 30, including zero or negative, yields 10, and anything from 30 up
        // yields 30. For example, 29 gives 10 and 100 gives 30.
        var count = targetCount >= ExtendedSentenceCount ? ExtendedSentenceCount : BasicSentenceCount;
        // ToArray builds a new array on each call. Every list holds exactly 30 entries, so both
        // sizes are always filled.
        return sentences.Take(count).ToArray();
    }

    /// <summary>
    /// Listed by Number from 1 to 30. The derived lists below match on Number, so numbers must stay
    /// unique.
    /// </summary>
    private static readonly IReadOnlyList<VoiceRecordingSentence> CurrentSentences =
    [
        new(1, "勉強中は話しかけないで。", "ベンキョーチュウワハナシカケナイデ。", false, "RECITATION324_169"),
        new(2, "私はポピュラー音楽を聞きたい。", "ワタシワポピュラーオンガクヲキキタイ。", false, "EMOTION100_021"),
        new(3, "猫はにゃーにゃーと鳴く。", "ネコワニャーニャートナク。", false, "EMOTION100_022"),
        new(4, "彼女はスタッフをまとめていけると思いますか？", "カノジョワスタッフヲマトメテイケルトオモイマスカ？", false, "EMOTION100_028"),
        new(5, "プロ野球はどのチームが優勝するだろう？", "プロヤキュウワドノチームガユウショースルダロー？", false, "RECITATION324_229"),
        new(6, "どこからかパチパチと音が聞こえる。", "ドコカラカパチパチトオトガキコエル。", false, "RECITATION324_228"),
        new(7, "時間はあるんだから、安全運転してくれよ。", "ジカンワアルンダカラ、アンゼンウンテンシテクレヨ。", false, "EMOTION100_066"),
        new(8, "およそ六百メートル先を右折です。", "オヨソロッピャクメートルサキヲウセツデス。", false, "RECITATION324_067"),
        new(9, "旅行客が楽しめるように工夫しましょう。", "リョコーキャクガタノシメルヨーニクフウシマショー。", false, "RECITATION324_098"),
        new(10, "今まで明るかった二階の窓は、急にまっくらになってしまいました。", "イママデアカルカッタニカイノマドワ、キュウニマックラニナッテシマイマシタ。", false, "RECITATION324_222"),
        new(11, "彼が解雇されるとは妙な話だ。", "カレガカイコサレルトワミョーナハナシダ。", true, "EMOTION100_008"),
        new(12, "彼女は彼にぴょこんとおじぎをした。", "カノジョワカレニピョコントオジギヲシタ。", true, "EMOTION100_018"),
        new(13, "その会社の急速な成長は、その独特な戦略によるものだった。", "ソノカイシャノキュウソクナセーチョーワ、ソノドクトクナセンリャクニヨルモノダッタ。", true, "EMOTION100_025"),
        new(14, "この丘からは何百万という星が見える。", "コノオカカラワナンビャクマントユウホシガミエル。", true, "EMOTION100_044"),
        new(15, "鉛筆は折れやすくて不便です。", "エンピツワオレヤスクテフベンデス。", true, "RECITATION324_219"),
        new(16, "私はこの本に八百円を払った。", "ワタシワコノホンニハッピャクエンヲハラッタ。", true, "EMOTION100_037"),
        new(17, "気分が悪くて入院したが、結果的にはたいしたことはなかった。", "キブンガワルクテニュウインシタガ、ケッカテキニワタイシタコトワナカッタ。", true, "EMOTION100_038"),
        new(18, "みんな揃って海に飛び込んだ。", "ミンナソロッテウミニトビコンダ。", true, "RECITATION324_270"),
        new(19, "彼女は息子に家で行儀よくするように言った。", "カノジョワムスコニイエデギョーギヨクスルヨーニイッタ。", true, "EMOTION100_035"),
        new(20, "ぴゅうぴゅう風が吹きこんでくる。", "ピュウピュウカゼガフキコンデクル。", true, "EMOTION100_078"),
        new(21, "チョコの在庫あったかな？", "チョコノザイコアッタカナ？", true, "RECITATION324_060"),
        new(22, "ストレスは適度に発散しましょう。", "ストレスワテキドニハッサンシマショー。", true, "RECITATION324_264"),
        new(23, "とてもうれしそうにぴょんぴょん跳ねて出ていった。", "トテモウレシソーニピョンピョンハネテデテイッタ。", true, "RECITATION324_083"),
        new(24, "仏教はインド由来の宗教です。", "ブッキョーワインドユライノシュウキョーデス。", true, "RECITATION324_089"),
        new(25, "本番前はメチャメチャ不安になる。", "ホンバンマエワメチャメチャフアンニナル。", true, "RECITATION324_091"),
        new(26, "客人をもてなすのは当然です。", "キャクジンヲモテナスノワトーゼンデス。", true, "RECITATION324_097"),
        new(27, "こんな冗談のようなニュースはない。", "コンナジョーダンノヨーナニュースワナイ。", true, "RECITATION324_099"),
        new(28, "開店当初プリンが一番売れていた。", "カイテントーショプリンガイチバンウレテイタ。", true, "RECITATION324_102"),
        new(29, "是非お話させて頂きたいと思います。", "ゼヒオハナシサセテイタダキタイトオモイマス。", true, "RECITATION324_109"),
        new(30, "読み進むにつれ、ますます興味が湧いた。", "ヨミススムニツレ、マスマスキョーミガワイタ。", true, "RECITATION324_137")
    ];

    /// <summary>
    /// Static fields initialise in the order they are written, so this must stay below
    /// CurrentSentences or it would read null. Select maps entries one to one, so order and count
    /// are kept, and only entries 5, 6, 10 and 30 differ from the current list.
    /// </summary>
    private static readonly IReadOnlyList<VoiceRecordingSentence> PreviousSentences =
        CurrentSentences.Select(sentence => sentence.Number switch
        {
            5 => new VoiceRecordingSentence(5, "すみません、この辺に詳しくないんです。", "スミマセン、コノヘンニクワシクナインデス。", false, "EMOTION100_058"),
            6 => new VoiceRecordingSentence(6, "とりあえず店の前、掃除しといてくれ。打ち水も頼む。", "トリアエズミセノマエ、ソージシトイテクレ。ウチミズモタノム。", false, "EMOTION100_060"),
            10 => new VoiceRecordingSentence(10, "私のポケットの中には携帯電話が入っています。", "ワタシノポケットノナカニワケータイデンワガハイッテイマス。", false, "RECITATION324_113"),
            30 => new VoiceRecordingSentence(30, "彼女は出来るだけぴったりと耳をあてて聴きました。", "カノジョワデキルダケピッタリトミミヲアテテキキマシタ。", true, "RECITATION324_119"),
            _ => sentence
        }).ToArray();

    /// <summary>
    /// Derived from the v4 list rather than the current one, so besides its own replacements at 1,
    /// 15, 18 and 22 it also carries v4's entries at 5, 6, 10 and 30.
    /// </summary>
    private static readonly IReadOnlyList<VoiceRecordingSentence> VersionThreeSentences =
        PreviousSentences.Select(sentence => sentence.Number switch
        {
            1 => new VoiceRecordingSentence(1, "あっベルが鳴ってる。", "アッベルガナッテル。", false, "EMOTION100_017"),
            15 => new VoiceRecordingSentence(15, "牛乳はあなたの体に良いだろう、毎日飲んだほうがいい。", "ギュウニュウワアナタノカラダニヨイダロー、マイニチノンダホーガイイ。", true, "EMOTION100_029"),
            18 => new VoiceRecordingSentence(18, "そんなに慌てて運転して、一体どこへ行こうってんだよ。", "ソンナニアワテテウンテンシテ、イッタイドコエイコーッテンダヨ。", true, "EMOTION100_065"),
            22 => new VoiceRecordingSentence(22, "結局のところお互い五十歩百歩だ。", "ケッキョクノトコロオタガイゴジュッポヒャッポダ。", true, "RECITATION324_071"),
            _ => sentence
        }).ToArray();

    /// <summary>
    /// Derived from v3 with only entries 14 and 19 replaced, so every change made for v3 and v4 is
    /// carried into v2 as well.
    /// </summary>
    private static readonly IReadOnlyList<VoiceRecordingSentence> VersionTwoSentences =
        VersionThreeSentences.Select(sentence => sentence.Number switch
        {
            14 => new VoiceRecordingSentence(14, "私はいつもミネラルウォーターを持ち歩いています。", "ワタシワイツモミネラルウォーターヲモチアルイテイマス。", true, "EMOTION100_026"),
            19 => new VoiceRecordingSentence(19, "太陽も花も楽しめないし、私たちの子供時代も楽しめないのよ。", "タイヨーモハナモタノシメナイシ、ワタシタチノコドモジダイモタノシメナイノヨ。", true, "EMOTION100_074"),
            _ => sentence
        }).ToArray();

    /// <summary>
    /// Written out in full rather than derived. Some texts reappear in newer lists under other
    /// numbers or flags: "およそ六百メートル先を右折です。" is number 15 and extended here, but number 8 and not
    /// extended in the current list. Because number and flag are part of the hash, the two keys
    /// differ.
    /// </summary>
    private static readonly IReadOnlyList<VoiceRecordingSentence> LegacySentences =
    [
        new(1, "目標は一等賞です。", "モクヒョーワイットーショーデス。", false, "RECITATION324_018"),
        new(2, "アフタヌーンティーを楽しみましょう。", "アフタヌーンティーヲタノシミマショー。", false, "RECITATION324_020"),
        new(3, "早速召使い全員に知らせましょう。", "サッソクメシツカイゼンインニシラセマショー。", false, "RECITATION324_026"),
        new(4, "ろくすっぽ休憩をとらず働いた。", "ロクスッポキュウケーヲトラズハタライタ。", false, "RECITATION324_029"),
        new(5, "かつて一人で国府に侵入した。", "カツテヒトリデコクフニシンニュウシタ。", false, "RECITATION324_030"),
        new(6, "四国でお遍路を行脚しよう。", "シコクデオヘンロヲアンギャシヨー。", false, "RECITATION324_033"),
        new(7, "先生は、立ったままニュースを見ていました。", "センセーワ、タッタママニュースヲミテイマシタ。", false, "RECITATION324_035"),
        new(8, "友達へニューイヤーカードを送ろう。", "トモダチエニューイヤーカードヲオクロー。", false, "RECITATION324_037"),
        new(9, "社長からの指示です。", "シャチョーカラノシジデス。", false, "RECITATION324_049"),
        new(10, "蛙がピョコピョコ飛び回っています。", "カエルガピョコピョコトビマワッテイマス。", false, "RECITATION324_051"),
        new(11, "魔境に足を踏み入れる。", "マキョーニアシヲフミイレル。", true, "RECITATION324_052"),
        new(12, "スピリッツとは蒸留酒の事です。", "スピリッツトワジョーリュウシュノコトデス。", true, "RECITATION324_054"),
        new(13, "ポピュラーなソフトを使いセキュアな状態を復旧する。", "ポピュラーナソフトヲツカイセキュアナジョータイヲフッキュウスル。", true, "RECITATION324_059"),
        new(14, "チョコの在庫あったかな？", "チョコノザイコアッタカナ？", true, "RECITATION324_060"),
        new(15, "およそ六百メートル先を右折です。", "オヨソロッピャクメートルサキヲウセツデス。", true, "RECITATION324_067"),
        new(16, "新店オープンのレセプションに沢山のお客さんを招待した。", "シンテンオープンノレセプションニタクサンノオキャクサンヲショータイシタ。", true, "RECITATION324_068"),
        new(17, "結局のところお互い五十歩百歩だ。", "ケッキョクノトコロオタガイゴジュッポヒャッポダ。", true, "RECITATION324_071"),
        new(18, "突拍子もない話だが、決して嘘ではない。", "トッピョーシモナイハナシダガ、ケッシテウソデワナイ。", true, "RECITATION324_072"),
        new(19, "ネットで懸案の解決を目指す。", "ネットデケンアンノカイケツヲメザス。", true, "RECITATION324_073"),
        new(20, "切れ味鋭いペティナイフは使い勝手が良い。", "キレアジスルドイペティナイフワツカイガッテガヨイ。", true, "RECITATION324_074"),
        new(21, "指をくわえてぴゅーと一声口笛を吹いた。", "ユビヲクワエテピュートヒトコエクチブエヲフイタ。", true, "RECITATION324_075"),
        new(22, "タコのグニャグニャした感触が嫌だ。", "タコノグニャグニャシタカンショクガイヤダ。", true, "RECITATION324_079"),
        new(23, "日本政府からの百兆円を超える予算要求。", "ニホンセーフカラノヒャクチョーエンヲコエルヨサンヨーキュウ。", true, "RECITATION324_045"),
        new(24, "写経の美しさに私は仰天してしまった。", "シャキョーノウツクシサニワタシワギョーテンシテシマッタ。", true, "RECITATION324_046"),
        new(25, "クレンペ教頭は無骨な男だが、自分の学問の秘密には深く浸っていた。", "クレンペキョートーワブコツナオトコダガ、ジブンノガクモンノヒミツニワフカクヒタッテイタ。", true, "RECITATION324_076"),
        new(26, "すべての獲物を望みどおりに狙う技術がある。", "スベテノエモノヲノゾミドオリニネラウギジュツガアル。", true, "RECITATION324_078"),
        new(27, "彼女はハンドバッグを開けて家の鍵を探してみたが、見つからなかった。", "カノジョワハンドバッグヲアケテイエノカギヲサガシテミタガ、ミツカラナカッタ。", true, "EMOTION100_027"),
        new(28, "私たちは、抽象的意識的自己を否定することで、本当の自己とは身心一如だということを知る。", "ワタシタチワ、チュウショーテキイシキテキジコヲヒテースルコトデ、ホントーノジコトワシンジンイチニョダトユウコトヲシル。", true, "RECITATION324_080"),
        new(29, "鹿島明神が釘で刺し貫いて、魚が動かないようにしている。", "カシマミョージンガクギデサシツラヌイテ、サカナガウゴカナイヨーニシテイル。", true, "RECITATION324_081"),
        new(30, "仏教はインド由来の宗教です。", "ブッキョーワインドユライノシュウキョーデス。", true, "RECITATION324_089")
    ];
}
