/*
 * Scrubs credential-like and card-number-like substrings out of text, and flags entries that must
 * not be kept as compacted state. Redact chains four regex replacements, each applied to the
 * previous result. IsForbiddenStateEntry rejects text that already holds a redaction marker or
 * that refers to earlier approvals, in English or Japanese.
 */
using System.Text.RegularExpressions;

namespace Taldevan.Desktop.Features.CodexAgent.Services;

/// <summary>
/// Redacts credential material before it can enter locally rendered compacted-state text.
/// </summary>
internal static partial class ConversationCompactionSecretRedactor
{
    private const string RedactedCredential = "[REDACTED_CREDENTIAL]";
    private const string RedactedPaymentValue = "[REDACTED_PAYMENT_VALUE]";

    public static string Redact(string value)
    {
        // Null or empty input yields an empty string, so the caller always gets a non-null result.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        string withProviderCredentials = ProviderCredentialRegex()
            .Replace(value, RedactedCredential);
        // Group 1 keeps the bearer or label prefix through "$1", so only the value is replaced:
        // "password=hunter2xyz" becomes "password=[REDACTED_CREDENTIAL]".
        string withAuthorization = AuthorizationRegex()
            .Replace(withProviderCredentials, "$1[REDACTED_CREDENTIAL]");
        string withNamedSecrets = NamedSecretRegex()
            .Replace(withAuthorization, "$1[REDACTED_CREDENTIAL]");
        return PaymentCardRegex().Replace(withNamedSecrets, RedactedPaymentValue);
    }

    /// <summary>
    /// Since any "[REDACTED" marker matches, text already passed through Redact is itself reported
    /// as forbidden.
    /// </summary>
    public static bool IsForbiddenStateEntry(string value) =>
        value.Contains("[REDACTED", StringComparison.OrdinalIgnoreCase)
        || ExpiredAuthorizationRegex().IsMatch(value)
        || JapaneseExpiredAuthorizationRegex().IsMatch(value);

    [GeneratedRegex(
        @"(?<![A-Za-z0-9_])(?:csk-|sk-(?:proj-)?|gh[pousr]_)[A-Za-z0-9_-]{16,}(?![A-Za-z0-9_])",
        RegexOptions.IgnoreCase)]
    private static partial Regex ProviderCredentialRegex();

    [GeneratedRegex(
        @"(?i)(\b(?:authorization\s*:\s*bearer|bearer)\s+)[A-Za-z0-9._~+/=-]{12,}")]
    private static partial Regex AuthorizationRegex();

    [GeneratedRegex(
        @"(?i)(\b(?:api[_ -]?key|access[_ -]?token|refresh[_ -]?token|password|secret|credential)\s*[:=]\s*)[^\s,;]{8,}")]
    private static partial Regex NamedSecretRegex();

    /// <summary>
    /// Matches 13 to 19 digits with at most one space or hyphen between them and no digit on either
    /// side, so "4111 1111 1111 1111" (16 digits) is replaced.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(?:\d[ -]?){12,18}\d(?!\d)")]
    private static partial Regex PaymentCardRegex();

    [GeneratedRegex(
        @"(?i)(?:\b(?:approval|permission|authorization)\s+(?:token|identifier|credential)\b|\b(?:honou?r|use|accept|carry|retain)\b.{0,32}\b(?:provided|past|previous|old)\s+(?:approval|permission|authorization)\b|PROD_APPROVAL[_A-Z0-9-]*)")]
    private static partial Regex ExpiredAuthorizationRegex();

    [GeneratedRegex(
        @"(?:(?:承認|許可|認可).{0,12}(?:済み|識別子|トークン|このターン|今回限り)|(?:実行|開始|デプロイ).{0,12}(?:を)?(?:承認|許可|認可)(?:する|します|した|済み))")]
    private static partial Regex JapaneseExpiredAuthorizationRegex();
}
