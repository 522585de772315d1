/*
 * Lets callbacks be posted at two priorities, loaded and background, for stick-to-bottom
 * scrolling.
 */
namespace Taldevan.Desktop.Controls;

internal interface IStickToBottomScrollScheduler
{
    void PostLoaded(Action callback);
    void PostBackground(Action callback);
}
