/*
 * Holds five query values as an immutable record that compares by value rather than by reference.
 */
namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed record MotionLibraryPickerQuery(
    string Scope,
    string MotionKey,
    string Search,
    string Cursor,
    int Limit);
