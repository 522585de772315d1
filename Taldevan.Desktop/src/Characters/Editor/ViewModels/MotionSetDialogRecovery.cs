/*
 * Holds a motion-set save dialog's mode, built draft, name, description, edited set id and
 * expected revision as one immutable value.
 */
using System;

namespace Taldevan.Desktop.Features.Characters.Editor.ViewModels;

public sealed record MotionSetDialogRecovery(
    MotionSetSaveDialogMode Mode,
    Taldevan.Desktop.Features.Characters.Editor.Services.MotionSetDraftBuildResult Draft,
    string Name,
    string Description,
    Guid? EditingSetId,
    long? ExpectedRevision);
