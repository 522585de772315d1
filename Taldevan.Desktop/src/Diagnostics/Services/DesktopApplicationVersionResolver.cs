/*
 * Picks a version string for an assembly: the informational version if it passes the safety check,
 * otherwise the assembly version, otherwise "unknown". A candidate passes only if it is non-blank,
 * at most 128 characters long, and made of ASCII letters, digits and . _ : + -. For example,
 * "1.4.0+abc123" is kept, while "1.4.0 beta" fails on the space and falls back.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Taldevan.Desktop.Features.Diagnostics.Services;

internal static class DesktopApplicationVersionResolver
{
    private const int MaximumVersionLength = 128;

    internal static string Resolve(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        return Resolve(
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            assembly.GetName().Version);
    }

    internal static string Resolve(string? informationalVersion, Version? assemblyVersion)
    {
        if (IsSafeVersion(informationalVersion))
        {
            return informationalVersion;
        }

        var normalizedAssemblyVersion = assemblyVersion?.ToString();
        return IsSafeVersion(normalizedAssemblyVersion)
            ? normalizedAssemblyVersion
            : "unknown";
    }

    /// <summary>
    /// NotNullWhen(true) tells the compiler that a true result means value is non-null, so callers
    /// can return it without a null-forgiving operator.
    /// </summary>
    private static bool IsSafeVersion([NotNullWhen(true)] string? value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > MaximumVersionLength)
        {
            return false;
        }

        foreach (var character in value)
        {
            if (!char.IsAsciiLetterOrDigit(character) &&
                character is not '.' and not '_' and not ':' and not '+' and not '-')
            {
                return false;
            }
        }

        return true;
    }
}
