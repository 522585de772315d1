/*
 * Three immutable positional records, each holding the values of one analytics event and compared
 * by value rather than by reference.
 */
using System;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

public sealed record CharacterCreationGenerationAnalytics(
    CharacterCreationRoute Route,
    CharacterCreationGenerationResult Result,
    TimeSpan Duration);

/// <summary>
/// Carries only the action, with no route, result or duration.
/// </summary>
public sealed record CharacterOfficialVrmCoachAnalytics(
    CharacterOfficialVrmCoachAction Action);

public sealed record CharacterCardImageGenerationAnalytics(
    CharacterCreationRoute Route,
    CharacterCardImageGenerationResult Result,
    TimeSpan Duration);
