/*
 * Immutable record that groups a character identifier, its directory path, and motion assignments.
 */
namespace Taldevan.Desktop.Features.CodexAgent.Models;

public sealed record CharacterMotionSourceView(
    string CharacterId,
    string DirectoryPath,
    IReadOnlyList<Motion.Models.MotionAssignmentSpec> Assignments);
