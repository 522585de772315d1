/*
 * Describes one entry in a voicepacket picker: a known voice, the unset placeholder, or an id that
 * is not in the list. DetailText ranks these states, and ToString returns Name so a list control
 * shows it.
 */
using System;
using Taldevan.Desktop.Features.Voice.Models;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

public sealed record VoicepacketOptionView(
    Guid? Id,
    string Name,
    string Scope,
    bool IsMissing,
    bool IsOfficial)
{
    /// <summary>
    /// Shared instance. Its null Id makes DetailText return 未選択.
    /// </summary>
    public static VoicepacketOptionView Empty { get; } = new(null, "未設定", string.Empty, false, false);

    public string DetailText
    {
        get
        {
            // The order matters: an unset id is checked first, then missing, then official. Only
            // after those does the scope pick Marketplace or own voice.
            if (Id is null)
            {
                return "未選択";
            }

            if (IsMissing)
            {
                return "一覧にありません";
            }

            if (IsOfficial)
            {
                return "公式";
            }

            return string.Equals(Scope, "MARKET", StringComparison.OrdinalIgnoreCase)
                ? "Marketplace"
                : "自分のボイス";
        }
    }

    public static VoicepacketOptionView FromVoicepacket(
        Taldevan.Desktop.Features.Voice.Models.DesktopVoicepacket voicepacket,
        Guid? currentUserId = null)
    {
        // Uses the same classifier as the cards, so a voice marked official here is also official
        // on its card.
        var isOfficial = VoicepacketCatalogClassifier.IsDefaultVoicepacket(
            voicepacket,
            currentUserId);

        return new VoicepacketOptionView(
            voicepacket.Id,
            voicepacket.Name,
            voicepacket.Scope,
            false,
            isOfficial);
    }

    public static VoicepacketOptionView Missing(Guid voicepacketId)
    {
        // The id is put into the name with hyphens (format D), so an unknown voice stays
        // recognizable; IsMissing true gives 一覧にありません.
        return new VoicepacketOptionView(
            voicepacketId,
            $"不明なボイス ({voicepacketId:D})",
            string.Empty,
            true,
            false);
    }

    public override string ToString()
    {
        return Name;
    }
}
