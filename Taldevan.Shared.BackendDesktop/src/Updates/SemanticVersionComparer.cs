/*
 * Parses and orders version strings under Semantic Versioning rules without exposing the parsed
 * form. TryParse drops build metadata after '+', takes pre-release identifiers after the first
 * '-', and reads major.minor.patch as BigInteger, so long numbers do not overflow. Compare parses
 * both sides and orders them by the core numbers, then by pre-release identifiers. Build metadata
 * is validated but plays no part in ordering.
 */
using System.Globalization;
using System.Numerics;

namespace Taldevan.Shared.BackendDesktop.Updates;

/// <summary>Semantic Version 2.0.0 comparison.</summary>
public static class SemanticVersionComparer
{
    /// <summary>
    /// The 64-character cap applies only here, so Compare and TryParse accept longer strings.
    /// </summary>
    public static bool IsValid(string? value) =>
        value is { Length: <= 64 } && TryParse(value, out _);

    public static int Compare(string? left, string? right)
    {
        var leftValid = TryParse(left, out var leftVersion);
        var rightValid = TryParse(right, out var rightVersion);
        // An unparseable side sorts below a valid one, and two invalid values compare equal, e.g.
        // Compare("1.0.0", "junk") returns 1.
        if (!leftValid || !rightValid) return leftValid ? 1 : rightValid ? -1 : 0;

        var comparison = leftVersion!.Major.CompareTo(rightVersion!.Major);
        if (comparison != 0) return comparison;
        comparison = leftVersion.Minor.CompareTo(rightVersion.Minor);
        if (comparison != 0) return comparison;
        comparison = leftVersion.Patch.CompareTo(rightVersion.Patch);
        if (comparison != 0) return comparison;
        return ComparePreRelease(leftVersion.PreRelease, rightVersion.PreRelease);
    }

    static int ComparePreRelease(
        IReadOnlyList<PreReleaseIdentifier>? left,
        IReadOnlyList<PreReleaseIdentifier>? right
    )
    {
        // A missing pre-release ranks higher, so 1.0.0 is greater than 1.0.0-rc.1.
        if (left is null) return right is null ? 0 : 1;
        if (right is null) return -1;

        var count = Math.Min(left.Count, right.Count);
        for (var index = 0; index < count; index++)
        {
            var first = left[index];
            var second = right[index];
            int comparison;
            if (first.IsNumeric && second.IsNumeric)
            {
                comparison = first.NumericValue.CompareTo(second.NumericValue);
                if (comparison != 0) return comparison;
            }
            else if (first.IsNumeric != second.IsNumeric)
            {
                // Numeric identifiers rank below alphanumeric ones, so 1.0.0-1 is less than
                // 1.0.0-alpha.
                return first.IsNumeric ? -1 : 1;
            }
            else
            {
                // Ordinal comparison orders by character code, so uppercase letters sort before
                // lowercase ones.
                comparison = StringComparer.Ordinal.Compare(first.Text, second.Text);
                if (comparison != 0) return comparison;
            }
        }

        // When all shared identifiers are equal, the longer list wins: 1.0.0-alpha is less than
        // 1.0.0-alpha.1.
        return left.Count.CompareTo(right.Count);
    }

    static bool TryParse(
        string? value,
        out ParsedVersion? version
    )
    {
        version = null;
        if (string.IsNullOrEmpty(value)) return false;

        var withoutBuild = value;
        var buildSeparator = value.IndexOf('+');
        if (buildSeparator >= 0)
        {
            // A second '+' is rejected, and build identifiers may carry leading zeros, unlike
            // pre-release ones.
            if (value.IndexOf('+', buildSeparator + 1) >= 0) return false;
            if (!AreIdentifiersValid(value[(buildSeparator + 1)..], rejectNumericLeadingZeros: false)) return false;
            withoutBuild = value[..buildSeparator];
        }

        IReadOnlyList<PreReleaseIdentifier>? preRelease = null;
        // The first '-' left after build removal starts the pre-release, so later hyphens stay
        // inside identifiers, e.g. 1.0.0-x-y has the single identifier "x-y".
        var preReleaseSeparator = withoutBuild.IndexOf('-');
        string core;
        if (preReleaseSeparator >= 0)
        {
            core = withoutBuild[..preReleaseSeparator];
            if (!TryParsePreRelease(withoutBuild[(preReleaseSeparator + 1)..], out preRelease)) return false;
        }
        else
        {
            core = withoutBuild;
        }

        var parts = core.Split('.');
        if (parts.Length != 3
            || !TryParseCoreIdentifier(parts[0], out var major)
            || !TryParseCoreIdentifier(parts[1], out var minor)
            || !TryParseCoreIdentifier(parts[2], out var patch))
        {
            return false;
        }

        version = new ParsedVersion(major, minor, patch, preRelease);
        return true;
    }

    static bool TryParseCoreIdentifier(string value, out BigInteger number)
    {
        number = BigInteger.Zero;
        // The value must be digits only with no leading zero: "0" passes, while "01" and "+1"
        // fail.
        return IsAsciiDigits(value)
            && !HasNumericLeadingZero(value)
            && BigInteger.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number);
    }

    static bool TryParsePreRelease(
        string value,
        out IReadOnlyList<PreReleaseIdentifier>? identifiers
    )
    {
        identifiers = null;
        // Validation runs first, so empty identifiers as in "1.0.0-a..b" and numeric ones with
        // leading zeros such as "01" are refused.
        if (!AreIdentifiersValid(value, rejectNumericLeadingZeros: true)) return false;

        var parsed = new List<PreReleaseIdentifier>();
        foreach (var identifier in value.Split('.'))
        {
            var numeric = IsAsciiDigits(identifier);
            var number = BigInteger.Zero;
            if (numeric && !BigInteger.TryParse(identifier, NumberStyles.None, CultureInfo.InvariantCulture, out number))
                return false;
            parsed.Add(new PreReleaseIdentifier(identifier, numeric, number));
        }

        identifiers = parsed;
        return true;
    }

    static bool AreIdentifiersValid(string value, bool rejectNumericLeadingZeros)
    {
        if (string.IsNullOrEmpty(value))
            return false;

        foreach (var identifier in value.Split('.'))
        {
            // Each identifier must be non-empty and use only ASCII letters, digits or '-'.
            if (identifier.Length == 0 || identifier.Any(character => !IsAsciiLetterOrDigit(character) && character != '-'))
                return false;
            if (rejectNumericLeadingZeros && IsAsciiDigits(identifier) && HasNumericLeadingZero(identifier))
                return false;
        }

        return true;
    }

    static bool IsAsciiDigits(string value) =>
        value.Length > 0 && value.All(character => character is >= '0' and <= '9');

    static bool IsAsciiLetterOrDigit(char value) =>
        value is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9');

    /// <summary>
    /// A lone "0" is allowed, but any longer digit string starting with '0' is flagged.
    /// </summary>
    static bool HasNumericLeadingZero(string value) =>
        value.Length > 1 && value[0] == '0';

    /// <summary>
    /// A null PreRelease means there was no '-' suffix, which ComparePreRelease ranks above any
    /// pre-release.
    /// </summary>
    sealed record ParsedVersion(
        BigInteger Major,
        BigInteger Minor,
        BigInteger Patch,
        IReadOnlyList<PreReleaseIdentifier>? PreRelease
    );

    /// <summary>
    /// Text is kept for ordinal comparison; NumericValue is meaningful only when IsNumeric is true.
    /// </summary>
    readonly record struct PreReleaseIdentifier(string Text, bool IsNumeric, BigInteger NumericValue);
}
