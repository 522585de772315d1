/*
 * Immutable records that describe a character: few-shot chat examples, which model and provider to
 * use, motion and expression maps, and blend shape bindings. The maps carry a schema version along
 * with a `CurrentSchemaVersion` constant, and each has an `Empty` instance. Some properties are
 * marked so that System.Text.Json leaves them out of the output.
 */
using System.Text.Json.Serialization;
using Taldevan.Desktop.Features.CodexAgent.Models;
using Taldevan.Desktop.Features.Motion.Models;

namespace Taldevan.Desktop.Features.Characters.Models;

public sealed record CharacterFewShotExample(
    string UserText,
    string AssistantText);

public sealed record CharacterLlmSettings(
    WorkModelSettings Character,
    CharacterLlmProviderKind CharacterProvider = CharacterLlmProviderKind.Cerebras)
{
    /// <summary>
    /// Built once and shared: a stated Cerebras provider, a fast service tier and an effort of
    /// "none".
    /// </summary>
    public static CharacterLlmSettings Default { get; } = new(
        Character: new WorkModelSettings("cerebras-latest-model", Effort: "none", ServiceTier: "fast"),
        CharacterProvider: CharacterLlmProviderKind.Cerebras);
}

public sealed record CharacterMotionMap(
    int SchemaVersion,
    MotionAssignmentSpec[] Assignments,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] AppliedMotionSetMetadata? AppliedSet = null)
{
    public const int CurrentSchemaVersion = 3;

    /// <summary>
    /// Expression-bodied, so each access builds a new instance instead of sharing one.
    /// </summary>
    public static CharacterMotionMap Empty => new(
        CurrentSchemaVersion,
        Array.Empty<MotionAssignmentSpec>(),
        AppliedSet: null);

    /// <summary>
    /// Never read from or written to JSON, so it can only be set in code through `init`; a
    /// deserialized map always has false.
    /// </summary>
    [JsonIgnore]
    public bool IsInvalid { get; init; }
}

public sealed record CharacterExpressionMap(
    int SchemaVersion,
    CharacterExpressionDefinition[] Expressions)
{
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// A single shared instance, unlike `CharacterMotionMap.Empty`, which builds a new one on each
    /// access.
    /// </summary>
    public static CharacterExpressionMap Empty { get; } = new(
        CurrentSchemaVersion,
        Array.Empty<CharacterExpressionDefinition>());
}

public sealed record CharacterExpressionDefinition(
    string? Preset,
    string? CustomName,
    string? OverrideBlink,
    CharacterExpressionBlendShapeBinding[] BlendShapeBindings,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MotionCue = null);

public sealed record CharacterExpressionBlendShapeBinding(
    string RelativePath,
    int Index,
    string BlendShapeName,
    float Weight);
