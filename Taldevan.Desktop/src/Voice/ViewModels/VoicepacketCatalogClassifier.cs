/*
 * Decides whether a voicepacket counts as a default catalog entry, so that cards and picker
 * options both rely on one rule.
 */
using System;

namespace Taldevan.Desktop.Features.Voice.ViewModels;

internal static class VoicepacketCatalogClassifier
{
    public const string PublicScope = "PUBLIC";

    /// <summary>
    /// A public voice is default unless the current user owns it. With no user id, every public
    /// voice is default.
    /// </summary>
    public static bool IsDefaultVoicepacket(
        Taldevan.Desktop.Features.Voice.Models.DesktopVoicepacket voicepacket,
        Guid? currentUserId)
    {
        return IsPublicScope(voicepacket.Scope) &&
            (currentUserId is null || voicepacket.UserId != currentUserId);
    }

    public static bool IsPublicScope(string? scope)
    {
        // Matching ignores case; a null scope gives false.
        return string.Equals(scope, PublicScope, StringComparison.OrdinalIgnoreCase);
    }
}
