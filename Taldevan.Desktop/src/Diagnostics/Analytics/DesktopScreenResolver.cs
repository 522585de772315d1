/*
 * Turns a snapshot of desktop UI state into an analytics screen name and an optional authoring
 * mode. Resolve checks three things in order: a standalone window, then the sign-in state, then
 * the home screen. For the two character-authoring home screens it hands off to ResolveAuthoring,
 * which chooses between the creation wizard step and the editor tab. Every name comes from the
 * constants, inline literals or the question table. Any enum value or question id outside those
 * sets throws instead of producing a free-form name.
 */
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using Taldevan.Desktop.Features.Shell.ViewModels;

namespace Taldevan.Desktop.Features.Diagnostics.Analytics;

/// <summary>
/// Flat input for Resolve. Most fields are read only when the earlier ones make them relevant:
/// SettingsScreen matters only when HomeScreen is Settings, and CharacterWizardQuestionId only on
/// the Questions wizard step.
/// </summary>
internal sealed record DesktopScreenState(
    bool IsAuthenticated,
    bool IsAuthSessionRestoring,
    bool IsLoginInProgress,
    HomeScreenKind HomeScreen,
    SettingsScreenKind SettingsScreen,
    bool IsCharacterWizardVisible,
    CharacterWizardScreen CharacterWizardScreen,
    string? CharacterWizardQuestionId,
    CharacterEditorTab CharacterEditorTab,
    DesktopIndependentScreen? IndependentScreen = null);

/// <summary>
/// AuthoringMode is "create" or "edit" for the two authoring home screens and null for every other
/// result.
/// </summary>
internal sealed record DesktopScreenResolution(string ScreenName, string? AuthoringMode);

internal static class DesktopScreenResolver
{
    /// <summary>
    /// Screen names returned by Resolve; the wizard and editor names are literals inside
    /// ResolveAuthoring instead.
    /// </summary>
    internal const string AuthSessionRestore = "auth.session_restore";
    internal const string AuthWelcome = "auth.welcome";
    internal const string AuthLoginPending = "auth.login_pending";
    internal const string CharacterLibrary = "character.library";
    internal const string VoiceLibrary = "voice.library";
    internal const string MarketplaceLibrary = "marketplace.library";
    internal const string SettingsHome = "settings.home";
    internal const string SettingsVad = "settings.vad";
    internal const string SettingsUpdate = "settings.update";
    internal const string SettingsDiagnostics = "settings.diagnostics";
    internal const string WorkChatWindow = "work_chat.window";
    internal const string VoicepacketCreationWindow = "voice.create.window";
    internal const string ConversationChatOverlay = "conversation.chat_overlay";

    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive, so "World" is not a known id and throws
    /// in ResolveQuestionScreen.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> QuestionScreens = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["world"] = "character.create.question.world",
        ["race"] = "character.create.question.race",
        ["ai_nature"] = "character.create.question.ai_nature",
        ["modern_role"] = "character.create.question.modern_role",
        ["gender"] = "character.create.question.gender",
        ["position"] = "character.create.question.position",
        ["distance"] = "character.create.question.distance",
        ["personality_core"] = "character.create.question.personality_core",
        ["first_person"] = "character.create.question.first_person",
        ["second_person"] = "character.create.question.second_person",
        ["speech_habit"] = "character.create.question.speech_habit",
        ["sentence_ending"] = "character.create.question.sentence_ending",
        ["formality"] = "character.create.question.formality",
        ["ng"] = "character.create.question.ng"
    };

    /// <summary>
    /// Builds a new array from the table's keys on every read, exposing the accepted ids without
    /// handing out the dictionary itself.
    /// </summary>
    internal static IReadOnlyCollection<string> AllowedQuestionIds => QuestionScreens.Keys.ToArray();

    internal static DesktopScreenResolution Resolve(DesktopScreenState state)
    {
        // A standalone window takes priority over everything else, including sign-in state, so a
        // work chat window resolves to "work_chat.window" even while signed out.
        if (state.IndependentScreen is { } independent)
        {
            var independentScreenName = independent switch
            {
                DesktopIndependentScreen.WorkChatWindow => WorkChatWindow,
                DesktopIndependentScreen.VoicepacketCreationWindow => VoicepacketCreationWindow,
                DesktopIndependentScreen.ConversationChatOverlay => ConversationChatOverlay,
                _ => throw new ArgumentOutOfRangeException(nameof(state), independent, null)
            };
            return new DesktopScreenResolution(
                independentScreenName,
                null);
        }

        // Signed-out states never reach the home-screen switch. Restoring a session outranks a
        // pending login, so when both flags are true the result is "auth.session_restore".
        if (!state.IsAuthenticated)
        {
            var authScreenName = state.IsAuthSessionRestoring
                ? AuthSessionRestore
                : state.IsLoginInProgress ? AuthLoginPending : AuthWelcome;
            return new DesktopScreenResolution(
                authScreenName,
                null);
        }

        // HomeScreenKind.WorkChat maps to the same name as the standalone work chat window, so the
        // screen name alone cannot tell the two apart.
        return state.HomeScreen switch
        {
            HomeScreenKind.Characters => new DesktopScreenResolution(CharacterLibrary, null),
            HomeScreenKind.WorkChat => new DesktopScreenResolution(WorkChatWindow, null),
            HomeScreenKind.Voices => new DesktopScreenResolution(VoiceLibrary, null),
            HomeScreenKind.Marketplace => new DesktopScreenResolution(MarketplaceLibrary, null),
            HomeScreenKind.Settings => new DesktopScreenResolution(
                state.SettingsScreen switch
                {
                    SettingsScreenKind.Top => SettingsHome,
                    SettingsScreenKind.Vad => SettingsVad,
                    SettingsScreenKind.Update => SettingsUpdate,
                    SettingsScreenKind.Diagnostics => SettingsDiagnostics,
                    _ => throw new ArgumentOutOfRangeException(nameof(state), state.SettingsScreen, null)
                },
                null),
            HomeScreenKind.CreateCharacter => ResolveAuthoring(state, "create"),
            HomeScreenKind.EditCharacter => ResolveAuthoring(state, "edit"),
            _ => throw new ArgumentOutOfRangeException(nameof(state), state.HomeScreen, null)
        };
    }

    /// <summary>
    /// Looks up the analytics name for a wizard question id. An unknown id, or one that differs
    /// only in case, throws ArgumentOutOfRangeException instead of yielding a generic name.
    /// </summary>
    internal static string ResolveQuestionScreen(string questionId)
    {
        if (!QuestionScreens.TryGetValue(questionId, out var screenName))
        {
            throw new ArgumentOutOfRangeException(nameof(questionId), questionId, "Unreviewed character wizard question.");
        }

        return screenName;
    }

    /// <summary>
    /// Wizard visibility picks the source of the name: the wizard step when visible, otherwise the
    /// editor tab. The mode is attached unchanged, so an edit session with the wizard visible
    /// yields a "character.create..." name with mode "edit".
    /// </summary>
    private static DesktopScreenResolution ResolveAuthoring(DesktopScreenState state, string authoringMode)
    {
        // A null question id throws only when Questions is the visible step; no other step and no
        // editor tab ever reads the id.
        var screenName = state.IsCharacterWizardVisible
            ? state.CharacterWizardScreen switch
            {
                CharacterWizardScreen.VrmSelection => "character.create.vrm_selection",
                CharacterWizardScreen.Start => "character.create.path_choice",
                CharacterWizardScreen.Presets => "character.create.preset",
                CharacterWizardScreen.Questions => ResolveQuestionScreen(
                    state.CharacterWizardQuestionId ?? throw new InvalidOperationException(
                        "The visible character question must have a reviewed id.")),
                CharacterWizardScreen.VoiceSelection => "character.create.voice_selection",
                CharacterWizardScreen.Purpose => "character.create.purpose",
                CharacterWizardScreen.WorkerEngineSelection => "character.create.worker_engine",
                CharacterWizardScreen.Naming => "character.create.naming",
                CharacterWizardScreen.FewShotCalibration => "character.create.few_shot_calibration",
                CharacterWizardScreen.Birth => "character.create.birth",
                _ => throw new ArgumentOutOfRangeException(nameof(state), state.CharacterWizardScreen, null)
            }
            : state.CharacterEditorTab switch
            {
                CharacterEditorTab.Profile => "character.editor.profile",
                CharacterEditorTab.Appearance => "character.editor.appearance",
                CharacterEditorTab.Expression => "character.editor.expression",
                CharacterEditorTab.Motion => "character.editor.motion",
                CharacterEditorTab.Conversation => "character.editor.conversation",
                CharacterEditorTab.Voice => "character.editor.voice",
                CharacterEditorTab.Integration => "character.editor.integration",
                _ => throw new ArgumentOutOfRangeException(nameof(state), state.CharacterEditorTab, null)
            };
        // Example: CreateCharacter with the wizard hidden and the Voice tab selected gives
        // ("character.editor.voice", "create").
        return new DesktopScreenResolution(screenName, authoringMode);
    }
}
