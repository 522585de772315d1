using System.Text;

namespace Taldevan.Desktop.Text;

// Shared Japanese search-key normalization for Desktop features (Search, Work
// and Knowledge toolbars).
//
// This is deliberately separate from WorkerMarkdownTextLayout.Normalize, which
// preserves line structure and leading/trailing whitespace for code blocks,
// tables, and math. Search only needs a stable comparison key for filter
// predicates.
//
// The intentional mappings:
// - Trim leading/trailing whitespace (callers may already do so; this is
//   idempotent when they do).
// - Unicode NFKC compatibility normalization so query text and item text
//   agree across the Desktop.
// - Katakana U+30A1..U+30F6 -> Hiragana U+3041..U+3096 by a fixed offset.
// - Katakana iteration marks U+30FD/U+30FE -> Hiragana U+309D/U+309E.
// - Invariant uppercase of every character after the kana mapping.
// - Intentionally NOT: long-vowel kana folding, pronunciation rewriting,
//   kanji<->kana conversion, or search-result highlight splitting.
internal static class JapaneseSearchNormalizer {
    public static string Normalize(string value) {
        // Null, empty and whitespace-only input all give an empty key, so blank queries compare
        // equal.
        if (string.IsNullOrWhiteSpace(value)) {
            return string.Empty;
        }

        // NFKC first folds half-width katakana to full-width, so those also reach the hiragana
        // mapping below.
        var normalized = value.Trim().Normalize(NormalizationForm.FormKC);
        var builder = new StringBuilder(normalized.Length);
        foreach (var raw in normalized) {
            char c = raw;
            if (c is >= '\u30a1' and <= '\u30f6') {
                // Katakana sits 0x60 above hiragana, e.g. U+30A2 ア becomes U+3042 あ;
                // U+30F7..U+30FA have no hiragana partner and are left as is.
                c = (char)(c - 0x60);
            } else if (c == '\u30fd') {
                c = 'ゝ';
            } else if (c == '\u30fe') {
                c = 'ゞ';
            }

            // Uppercasing after the kana step folds Latin case; kana have no case and pass through
            // unchanged.
            builder.Append(char.ToUpperInvariant(c));
        }

        return builder.ToString();
    }
}
