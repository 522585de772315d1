/*
 * Edits an ObservableCollection in place until it matches a desired list, using single inserts and
 * removes instead of clearing and refilling it. Each position is fixed left to right: a matching
 * item is kept, an equal item found further right is moved down, and a missing item is inserted.
 * Trailing extras are then removed. For example, target A,B,C with desired B,C becomes B,A,C, then
 * B,C,A, and finally B,C.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Taldevan.Desktop.Collections;

internal static class IncrementalCollectionSync
{
    public static void Apply<T>(
        ObservableCollection<T> target,
        IReadOnlyList<T> desired)
    {
        for (var index = 0; index < desired.Count; index++)
        {
            var desiredItem = desired[index];
            if (index < target.Count && EqualityComparer<T>.Default.Equals(target[index], desiredItem))
            {
                continue;
            }

            // The search starts past the current index so positions already settled are never
            // disturbed. With duplicates, the nearest equal item is taken.
            var existingIndex = IndexOf(target, desiredItem, index + 1);
            if (existingIndex >= 0)
            {
                // existingIndex is greater than index, so removing it does not shift the slot
                // about to be filled.
                target.RemoveAt(existingIndex);
            }

            target.Insert(index, desiredItem);
        }

        for (var index = target.Count - 1; index >= desired.Count; index--)
        {
            target.RemoveAt(index);
        }
    }

    private static int IndexOf<T>(IReadOnlyList<T> items, T item, int startIndex)
    {
        for (var index = startIndex; index < items.Count; index++)
        {
            if (EqualityComparer<T>.Default.Equals(items[index], item))
            {
                return index;
            }
        }

        return -1;
    }
}
