/*
 * Defines the severity levels and the fixed string codes used to label issues found in a motion
 * set draft.
 */
using System.Text.Json.Serialization;
using Taldevan.Shared.BackendDesktop.Observability;
using Taldevan.Shared.BackendDesktop.Memory;
using System.Collections.Frozen;

namespace Taldevan.Desktop.Features.Characters.Editor.Services;

public enum MotionSetDraftIssueSeverity
{
    Warning,
    Blocking,
}

/// <summary>
/// The codes are snake_case string constants, so they can be compared and stored as plain text.
/// </summary>
public static class MotionSetDraftIssueCodes
{
    public const string UnknownTarget = "unknown_target";
    public const string UnsupportedSource = "unsupported_source";
    public const string MissingMotionId = "missing_motion_id";
    public const string DuplicateItem = "duplicate_item";
    public const string UnavailableMotion = "unavailable_motion";
    public const string NoCatalogAssignments = "no_catalog_assignments";
}
