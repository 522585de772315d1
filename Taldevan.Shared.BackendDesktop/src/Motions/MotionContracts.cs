/*
 * Holds the string vocabularies used for motion sets and the request records that clients send.
 * Each values class pairs its constants with an ordinal, case-sensitive IsSupported check. That
 * check returns false for null and for any other casing. The records carry what a client sends to
 * create or update a set and its items.
 */
namespace Taldevan.Shared.BackendDesktop.Motions;

public static class MotionSetListScopeValues
{
    public const string Official = "official";
    public const string Mine = "mine";

    public static bool IsSupported(string value)
        => string.Equals(value, Official, StringComparison.Ordinal)
            || string.Equals(value, Mine, StringComparison.Ordinal);
}

public static class MotionSetVisibilityValues
{
    /// <summary>
    /// Visibility values are upper-case, unlike the lower-case scope, origin and status values, so
    /// "public" fails IsSupported.
    /// </summary>
    public const string Public = "PUBLIC";
    public const string Private = "PRIVATE";

    public static bool IsSupported(string value)
        => string.Equals(value, Public, StringComparison.Ordinal)
            || string.Equals(value, Private, StringComparison.Ordinal);
}

public static class MotionSetOriginValues
{
    public const string Official = "official";
    public const string Mine = "mine";

    public static bool IsSupported(string value)
        => string.Equals(value, Official, StringComparison.Ordinal)
            || string.Equals(value, Mine, StringComparison.Ordinal);

    /// <summary>
    /// A set with no owner is official, and any non-null owner id makes it mine.
    /// </summary>
    public static string FromOwnerUserId(System.Guid? ownerUserId)
        => ownerUserId is null ? Official : Mine;
}

public static class MotionSetStatusValues
{
    public const string Draft = "draft";
    public const string Published = "published";
    public const string Active = "active";
    public const string Archived = "archived";

    public static bool IsSupported(string value)
        => string.Equals(value, Draft, StringComparison.Ordinal)
            || string.Equals(value, Published, StringComparison.Ordinal)
            || string.Equals(value, Active, StringComparison.Ordinal)
            || string.Equals(value, Archived, StringComparison.Ordinal);
}

public static class MotionSetUnavailableReasonValues
{
    public const string Inactive = "motion_inactive";
    public const string Inaccessible = "motion_inaccessible";

    public static bool IsSupported(string value)
        => string.Equals(value, Inactive, StringComparison.Ordinal)
            || string.Equals(value, Inaccessible, StringComparison.Ordinal);
}

public sealed record CreateMotionSetRequest(
    string Name,
    string? Description,
    IReadOnlyList<MotionSetItemRequest> Items);

/// <summary>
/// Unlike creation, an update carries ExpectedRevision alongside the full item list.
/// </summary>
public sealed record UpdateMotionSetRequest(
    string Name,
    string? Description,
    long ExpectedRevision,
    IReadOnlyList<MotionSetItemRequest> Items);

/// <summary>
/// TargetMotionKey is a plain string that this record does not check.
/// AssignableMotionStateKeys.IsSupported is the membership test for such keys. FadeSeconds may be
/// null.
/// </summary>
public sealed record MotionSetItemRequest(
    System.Guid MotionId,
    string TargetMotionKey,
    double? FadeSeconds);
