/*
 * Maps any stored or supplied channel value onto the single known channel, so old, blank or
 * unknown values all load as stable, and gives that channel its display name.
 */
namespace Taldevan.Desktop.Features.Updates.Models;

/// <summary>
/// Daldalix Desktop のアップデートチャンネル。現在の外部配布は安定版のみだが、保存値の互換変換を保つ。
/// </summary>
public static class DaldalixUpdateChannels
{
    public const string Stable = "stable";

    public static readonly string[] All = [Stable];

    /// <summary>
    /// Null, padded, mixed-case or unknown input all return "stable"; for example " STABLE " and
    /// "beta" both give "stable".
    /// </summary>
    public static string Normalize(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            Stable => Stable,
            _ => Stable
        };

    public static string ToDisplayName(string? value)
        => Normalize(value) switch
        {
            Stable => "安定版",
            _ => "安定版"
        };
}
