/*
 * Checks that once the editor has loaded its voicepacket options, the voice tab names the
 * voicepacket whose id the draft holds; the expected name comes from the list the harness supplies
 * for that id.
 */
using Taldevan.Desktop.Features.Characters.Editor.ViewModels;
using Taldevan.Desktop.Features.Display.Models;
using Taldevan.Tests.Session;

namespace Taldevan.Tests.Preview;

[Collection("session")]
public sealed class EditorVoiceTabTests
{
    [Fact]
    public async Task VoiceTab_NamesTheCharactersVoicepacket_OnceTheEditorLoadedTheList()
    {
        await using var harness = new SessionHarness();
        var viewModel = harness.CreateViewModel();
        var draft = CharacterEditorDraftView.CreateNew(LightingSettings.Default);
        draft.SetVoicepacketId(Guid.Parse("5b0e7a52-6a43-4c1e-9a51-0c3f00000001"));
        viewModel.CharacterAuthoring.BeginEditor(draft);

        // The name is only asserted after this await, because it is looked up in the option list
        // that this call loads.
        await viewModel.CharacterEditor.LoadCharacterVoicepacketOptionsAsync(draft.VoicepacketId);

        Assert.Equal("みお (標準)", viewModel.CharacterEditor.SelectedCharacterVoicepacketName);
    }
}
