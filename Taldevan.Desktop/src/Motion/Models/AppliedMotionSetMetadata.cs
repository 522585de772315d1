/*
 * Immutable value record holding an applied motion set's identity, timestamp and optional revision
 * data.
 */
using System;

namespace Taldevan.Desktop.Features.Motion.Models;

public sealed record AppliedMotionSetMetadata(
    Guid Id,
    string Name,
    DateTimeOffset AppliedAt,
    long? Revision = null,
    string? MotionAssignmentFingerprint = null);
