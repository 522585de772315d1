/*
 * Maps a free-text cue and a posture to a spot motion state definition in the catalog. The cue is
 * trimmed and lower-cased, then compared ordinally with the part of each state key after ".spot.".
 */
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Motion.Services;

public sealed class MotionCueResolver
{
    private const string SpotKeySegment = ".spot.";

    public MotionCueResolution Resolve(string? cue, MotionPosture posture)
    {
        var normalizedCue = NormalizeCue(cue);
        // Only standing and sitting postures can resolve, and a blank cue never does.
        if (normalizedCue is null || posture is not (MotionPosture.Standing or MotionPosture.Sitting))
        {
            return MotionCueResolution.Unresolved;
        }

        // The first matching definition in catalog order wins.
        var definition = MotionStateCatalog.All.FirstOrDefault(candidate =>
            candidate.Kind == MotionPlaybackRequestKind.Spot &&
            candidate.Posture == posture &&
            string.Equals(
                GetCue(candidate),
                normalizedCue,
                StringComparison.Ordinal));

        return definition is null
            ? MotionCueResolution.Unresolved
            : new MotionCueResolution(definition);
    }

    private static string? NormalizeCue(string? cue)
    {
        return string.IsNullOrWhiteSpace(cue)
            ? null
            : cue.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// For a key such as "x.spot.wave" this returns "wave"; a key with no ".spot." segment, or one
    /// ending right after it, gives null.
    /// </summary>
    private static string? GetCue(MotionStateDefinition definition)
    {
        var key = definition.Key.Value;
        var separatorIndex = key.IndexOf(SpotKeySegment, StringComparison.Ordinal);
        if (separatorIndex < 0)
        {
            return null;
        }

        var cueStartIndex = separatorIndex + SpotKeySegment.Length;
        return cueStartIndex < key.Length
            ? key[cueStartIndex..]
            : null;
    }
}
