/*
 * Projects a catalog definition into a key, folder path and display name, either throwing or
 * returning false for keys the catalog lacks.
 */
namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record MotionStateSelection(
    MotionStateKey State,
    string FolderName,
    string DisplayName)
{
    public static MotionStateSelection FromState(MotionStateKey state)
    {
        if (TryFromState(state, out var selection))
        {
            return selection;
        }

        throw new ArgumentOutOfRangeException(
            nameof(state),
            state,
            "Unsupported motion state.");
    }

    public static bool TryFromState(
        MotionStateKey state,
        out MotionStateSelection selection)
    {
        // On a miss, selection is set to null despite its type, so callers must test the result
        // before using it.
        if (!MotionStateCatalog.TryGet(state, out var definition))
        {
            selection = null!;
            return false;
        }

        selection = FromDefinition(definition);
        return true;
    }

    /// <summary>
    /// FolderName receives the definition's slash-separated FolderPath, not a single folder name.
    /// </summary>
    private static MotionStateSelection FromDefinition(
        MotionStateDefinition definition)
        => new(
            definition.Key,
            definition.FolderPath,
            definition.DisplayName);
}
