/*
 * String constants that name character AI operations and card image operations. Both classes
 * define "generation", so a value on its own does not show which class it came from.
 */
namespace Taldevan.Shared.BackendDesktop.Llm;

public static class CharacterAiOperations
{
    public const string Generation = "generation";
    public const string Simulation = "simulation";
    public const string Polish = "polish";
    /// <summary>
    /// Values made of several words are written in lowercase snake_case.
    /// </summary>
    public const string SystemPromptPreview = "system_prompt_preview";
    public const string ResponseTest = "response_test";
    public const string FewShotQuestionChoices = "few_shot_question_choices";
}

public static class CharacterCardImageOperations
{
    public const string Generation = "generation";
    public const string Refinement = "refinement";
}
