/*
 * Holds the shared definitions for the character wizard view model: time limits for its generation
 * steps, a pattern for finding character-name placeholders in text, a list of property names, and
 * small private record types that group related values.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Characters.Editor.Services;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.CharacterRenderer.Models;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Library.ViewModels;
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Voice.Services;
using Taldevan.Desktop.Features.Voice.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using global::FluentIcons.Common;
using Taldevan.Desktop.Features.CodexAgent.ViewModels;

namespace Taldevan.Desktop.Features.Characters.Wizard.ViewModels;

public sealed partial class CharacterWizardViewModel : ObservableObject, IDisposable
{
    private static readonly TimeSpan CharacterWizardSystemPromptGenerationTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan CharacterWizardFewShotQuestionGenerationTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan CharacterWizardCardImageGenerationTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Matches a "character name" placeholder in any letter case, either wrapped in one of the
    /// delimiter forms ${ }, %…%, &lt;…&gt;, […], {…} or (…), or bare. Inside a wrapper the two
    /// words may be joined by whitespace, underscores, hyphens or Unicode format characters, or not
    /// at all, so "&lt;Character Name&gt;", "{{character_name}}" and "(charactername)" all match.
    /// The bare form needs at least one underscore, hyphen or format character and no ASCII letter
    /// or digit on either side. So "character-name" matches, but plain "character name" does not.
    /// "my_character_name" yields "character_name", because an underscore is allowed before it.
    /// </summary>
    private static readonly Regex CharacterWizardNamePlaceholderPattern = new(
        @"(?:\$\{\s*character[\s_\-\p{Cf}]*name\s*\}|%+\s*character[\s_\-\p{Cf}]*name\s*%+|<+\s*character[\s_\-\p{Cf}]*name\s*>+|\[+\s*character[\s_\-\p{Cf}]*name\s*\]+|\{+\s*character[\s_\-\p{Cf}]*name\s*\}+|\(+\s*character[\s_\-\p{Cf}]*name\s*\)+|(?<![A-Za-z0-9])character[_\-\p{Cf}]+name(?![A-Za-z0-9]))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Nine property names of the wizard, kept as plain strings.
    /// </summary>
    private static readonly string[] RecoveryInputs =
    [
        "CharacterWizardName",
        "CharacterWizardBirthGreeting",
        "CharacterWizardFewShotCustomReply",
        "IsCharacterWizardGenerated",
        "IsCharacterWizardSystemPromptReady",
        "SelectedCharacterWizardVrmSource",
        "CharacterWizardBirthSavedCharacterId",
        "CharacterWizardBirthSaveState",
        "CharacterWizardBirthSaveErrorMessage"
    ];

    /// <summary>
    /// Pairs an optional renderer owner lease with the lifecycle version it was taken under.
    /// </summary>
    private readonly record struct WizardRendererOperation(
        RendererOwnerLease? OwnerLease,
        long LifecycleVersion);

    private sealed record CharacterWizardSystemPromptGenerationOutcome(
        CharacterPromptBuilderResult Generated,
        CharacterCreationGenerationResult GenerationResult);

    /// <summary>
    /// Bundles a cancellation source with a token, so the holder can both trigger and observe
    /// cancellation.
    /// </summary>
    private sealed record CharacterWizardCompletionContext(
        CancellationTokenSource Cancellation,
        CancellationToken CancellationToken);

    private sealed partial record CharacterWizardBirthGreetingAudioKey(
        long SessionVersion,
        CharacterEditorDraftView Draft,
        CharacterWizardBirthGreetingVoice Voice,
        string Greeting);
}
