/*
 * Drives the character creation wizard view model through its steps: VRM selection, presets, the
 * voice step, the question flow, the name check and a failing birth save. Each test gets a fresh
 * temporary root folder and an authoring session started on a new draft. The view model is wired
 * to loopback clients, a signed-out auth fake, and the dispatcher and notification fakes from the
 * dialog tests. Dispose releases the view model first and then removes the folder with everything
 * tests wrote there.
 */
using Taldevan.Desktop.Features.CharacterRenderer.Services;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Characters.Wizard.ViewModels;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Desktop.Features.Motion.Services;
using Taldevan.Desktop.Features.Voice.Services;
using static Taldevan.Tests.Characters.CharacterDialogTests;

namespace Taldevan.Tests.Characters;

public sealed class CharacterWizardStepTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own folder for motion assets
    /// and VRM files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "wizard4-tests-" + Guid.NewGuid().ToString("N"));
    private readonly Notifications _notifications = new();
    /// <summary>
    /// Starts signed out; a test can replace its Error to control what the session lookup throws.
    /// </summary>
    private readonly SignedOut _auth = new();
    private readonly CharacterWizardViewModel _wizard;

    public CharacterWizardStepTests()
    {
        Directory.CreateDirectory(_root);
        var renderer = new CharacterRendererSession();
        var session = new CharacterAuthoringSession();
        // Puts the session into wizard mode with a blank draft that uses default lighting before
        // the view model is built on it.
        session.BeginWizard(CharacterEditorDraftView.CreateNew(LightingSettings.Default));
        // Port 1 on loopback gives the voice and motion catalog clients an address without any
        // listener behind it.
        var backend = new Uri("http://127.0.0.1:1/");
        var playback = new MotionPlaybackController(new MotionPlaybackService(renderer), new MotionAssetCatalog(_root));
        // The null arguments fill slots these steps are not expected to touch; any step that did
        // use one would throw a NullReferenceException.
        _wizard = new CharacterWizardViewModel(
            session,
            renderer,
            new RendererModelContextHost(renderer, new RendererMotionSourceActivationService(playback, new BodyMotionOrchestrator(renderer, playback))),
            playback,
            null!,
            _ => Task.CompletedTask,
            new InlineDispatcher(),
            _notifications,
            null!,
            null!,
            new DesktopVoicepacketClient(backend),
            _auth,
            new DesktopMotionCatalogClient(backend),
            null!,
            null!,
            () => LightingSettings.Default,
            CancellationToken.None);
        // Brings the wizard to the start of a new draft before each test runs.
        _wizard.PrepareForNewDraft();
    }

    public void Dispose()
    {
        _wizard.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public void Wizard_goes_from_the_VRM_through_a_preset_to_the_voice_and_back()
    {
        // Continuing with no VRM chosen stays on the selection step and raises exactly one alert.
        _wizard.ContinueFromCharacterWizardVrmSelectionCommand.Execute(null);
        Assert.True(_wizard.IsCharacterWizardVrmSelectionVisible);
        Assert.Equal("VRMが必要です", Assert.Single(_notifications.Alerts).Title);

        var vrm = Path.Combine(_root, "yuu.vrm");
        // Continuing accepts this one-byte file, so this step does not reject a VRM by its
        // contents.
        File.WriteAllBytes(vrm, [0]);
        _wizard.SetCharacterWizardVrmPath(vrm);
        _wizard.ContinueFromCharacterWizardVrmSelectionCommand.Execute(null);
        Assert.True(_wizard.IsCharacterWizardStartVisible);

        _wizard.ShowCharacterWizardPresetsCommand.Execute(null);
        Assert.True(_wizard.IsCharacterWizardPresetsVisible);
        var preset = _wizard.CharacterWizardPresets[0];
        // Picking a preset copies its name into the wizard and goes straight to voice selection.
        // Back from voice returns to the presets, not to the start step.
        _wizard.SelectCharacterWizardPresetCommand.Execute(preset);
        Assert.True(_wizard.IsCharacterWizardVoiceSelectionVisible);
        Assert.Equal(preset.Name, _wizard.CharacterWizardName);

        _wizard.BackFromCharacterWizardVoiceSelectionCommand.Execute(null);
        Assert.True(_wizard.IsCharacterWizardPresetsVisible);
    }

    [Fact]
    public void Wizard_questions_advance_on_a_single_choice_and_wait_for_text_the_option_asks_for()
    {
        // The question flow begins with the name still empty.
        _wizard.StartCharacterWizardQuestionsCommand.Execute(null);
        Assert.True(_wizard.IsCharacterWizardQuestionsVisible);
        Assert.Equal(string.Empty, _wizard.CharacterWizardName);

        var first = _wizard.SelectedCharacterWizardQuestion;
        // An option that needs no text advances at once to another question.
        _wizard.SelectCharacterWizardOptionCommand.Execute(first.Options.First(option => !option.RequiresTextInput));
        Assert.NotSame(first, _wizard.SelectedCharacterWizardQuestion);

        var second = _wizard.SelectedCharacterWizardQuestion;
        // An option that asks for text keeps the same question selected so the text can be
        // entered.
        _wizard.SelectCharacterWizardOptionCommand.Execute(second.Options.First(option => option.RequiresTextInput));
        Assert.Same(second, _wizard.SelectedCharacterWizardQuestion);

        // Previous restores the very same first question object, not a new one.
        _wizard.PreviousCharacterWizardStepCommand.Execute(null);
        Assert.Same(first, _wizard.SelectedCharacterWizardQuestion);
    }

    [Fact]
    public void Wizard_refuses_to_create_without_a_name()
    {
        // A name of only spaces counts as no name.
        _wizard.CharacterWizardName = "  ";
        Assert.False(_wizard.CompleteCharacterWizardCommand.CanExecute(null));

        _wizard.CharacterWizardName = "ユウ";
        Assert.True(_wizard.CompleteCharacterWizardCommand.CanExecute(null));
    }

    [Fact]
    public async Task Wizard_birth_save_cut_short_by_a_timeout_fails_so_it_can_be_retried()
    {
        var vrm = Path.Combine(_root, "yuu.vrm");
        File.WriteAllBytes(vrm, [0]);
        _wizard.SetCharacterWizardVrmPath(vrm);
        // A TaskCanceledException mimics a request cut short by a timeout; the save must end in
        // Failed so the retry command can run again.
        _auth.Error = new TaskCanceledException();

        await _wizard.RetrySaveCharacterWizardBirthCommand.ExecuteAsync(null);

        Assert.Equal(CharacterWizardBirthSaveState.Failed, _wizard.CharacterWizardBirthSaveState);
    }

    /// <summary>
    /// Signed-out auth fake: reports no user and throws Error on every session request.
    /// </summary>
    private sealed class SignedOut : IVoicepacketAuthService
    {
        public bool IsAuthenticated => false;

        public Guid? CurrentUserId => null;

        public Exception Error { get; set; } = new InvalidOperationException("ログインしていません。");

        public Task<Taldevan.Desktop.Features.Auth.Models.AuthSession> GetValidSessionAsync(CancellationToken cancellationToken) =>
            throw Error;
    }
}
