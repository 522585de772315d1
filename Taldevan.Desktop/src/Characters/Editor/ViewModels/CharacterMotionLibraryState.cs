/*
 * Event arguments reporting the outcome of motion-set operations: a save carries the saved set's
 * details and the dialog mode used, and a delete carries the removed set's id. Both are read-only
 * after construction.
 */
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed class MotionSetSavedEventArgs : EventArgs
{
    public MotionSetSavedEventArgs(
        DesktopMotionSetDetails motionSet,
        MotionSetSaveDialogMode mode)
    {
        MotionSet = motionSet;
        Mode = mode;
    }

    public DesktopMotionSetDetails MotionSet { get; }

    public MotionSetSaveDialogMode Mode { get; }
}

public sealed class MotionSetDeletedEventArgs : EventArgs
{
    public MotionSetDeletedEventArgs(Guid motionSetId)
    {
        MotionSetId = motionSetId;
    }

    public Guid MotionSetId { get; }
}
