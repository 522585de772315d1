/*
 * Holds one snapshot of a character edit in progress: mode, identifiers, form inputs as raw JSON
 * elements, motions, few-shot examples, expression map, lighting state and the server update time
 * it began from.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Taldevan.Desktop.Features.Characters.Models;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

/// <summary>
/// Record equality compares the arrays and dictionary by reference, so two snapshots with identical
/// contents are unequal.
/// </summary>
public sealed record CharacterDraftRecoveryData(
    CharacterEditorMode Mode,
    string? CharacterId,
    Guid? CreateOperationId,
    Guid? VrmAssetId,
    Dictionary<string, JsonElement> Inputs,
    MotionAssignmentSpec[] Motions,
    string[] MotionPreviewPaths,
    CharacterFewShotExample[] FewShotExamples,
    CharacterExpressionMap ExpressionMap,
    string LightingMode,
    int LightingProfileVersion,
    LightingSettings AppliedLighting,
    LightingSettings InheritedLighting,
    bool HasLightingChanges,
    string[] MotionDisplayNames,
    DateTimeOffset? OriginalServerUpdatedAt);
