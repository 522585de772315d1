/*
 * Holds fixed defaults for the built-in character and its file names, plus the choices for a
 * character's purpose and LLM provider.
 */
namespace Taldevan.Desktop.Features.Characters.Models;

public static class CharacterDefaults
{
    public const string DefaultCharacterId = "default";
    public const string DefaultDisplayName = "Daldalix";
    public const string DefaultDescription = "落ち着いた会話で作業を支える標準キャラクター";
    /// <summary>
    /// These constants name the per-character files and the library file, so every reader and
    /// writer uses the same spelling.
    /// </summary>
    public const string DefaultPromptFileName = "prompt.txt";
    public const string DefaultManifestFileName = "character.json";
    public const string DefaultMotionMapFileName = "motions.json";
    public const string DefaultExpressionMapFileName = "expressions.json";
    public const string LibraryFileName = "character-library.json";
}

public enum CharacterPurpose
{
    ConversationOnly,
    WorkAssistant
}

public enum CharacterLlmProviderKind
{
    Codex,
    Cerebras,
    Google,
    OpenAI
}
