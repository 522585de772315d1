/*
 * Exception thrown when a motion set cannot be applied because some items are unavailable; it
 * exposes the count, which also appears in its message.
 */
namespace Taldevan.Desktop.Features.Motion.Services;

public sealed class MotionSetUnavailableItemsException : InvalidOperationException
{
    public MotionSetUnavailableItemsException(int unavailableItemCount)
        : base($"利用できないモーションが {unavailableItemCount} 件含まれるため、このセットは適用できません。")
    {
        UnavailableItemCount = unavailableItemCount;
    }

    public int UnavailableItemCount { get; }
}
