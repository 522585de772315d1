/*
 * Drives the voicepacket picker view model through opening, loading, selection and a failed load
 * without any backend, handing it voicepackets directly. Loading takes two calls. BeginLoad sets
 * the busy flag, and ApplyLoaded or FailLoad clears it. The selected id survives a failed load.
 */
using Taldevan.Desktop.Features.Voice.Models;
using Taldevan.Desktop.Features.Voice.ViewModels;

namespace Taldevan.Tests.Voice;

public sealed class VoicepacketPickerTests
{
    [Fact]
    public void Load_ShowsTheListKeepsAMissingSelectionAndReportsFailures()
    {
        var publicVoice = Voicepacket("PUBLIC", "公式");
        var ownVoice = Voicepacket("PRIVATE", "自分");
        var missingId = Guid.NewGuid();
        var picker = new VoicepacketPickerViewModel();
        // The character name is trimmed before it is put into the subtitle asserted below.
        picker.Open("  ミオ ", null);

        picker.BeginLoad();
        Assert.True(picker.IsBusy);
        picker.ApplyLoaded([publicVoice, ownVoice], ownVoice.Id);

        // A selection outside the default voices moves the picker to Mine.
        Assert.False(picker.IsBusy);
        Assert.Equal("キャラクター: ミオ", picker.CharacterSubtitle);
        Assert.True(picker.IsMineScope);
        // Mine lists a null "no voicepacket" entry first and then the user's own voicepacket. The
        // public one is not shown in this scope.
        Assert.Equal([null, ownVoice.Id], picker.Items.Select(item => item.Id));

        picker.SelectVoicepacketId(missingId);
        // An id that is not in the list is added as a missing item and stays selected rather than
        // being dropped.
        Assert.Contains(picker.Items, item => item.Id == missingId && item.IsMissing && item.IsSelected);

        picker.BeginLoad();
        picker.FailLoad("offline");
        Assert.Equal(("offline", false), (picker.LoadErrorMessage, picker.IsBusy));
        Assert.Equal(missingId, picker.SelectedVoicepacketId);
    }

    private static DesktopVoicepacket Voicepacket(string scope, string name) =>
        new(Guid.NewGuid(), null, scope, name, "mio", 0, "", "", null, null, null, null, null, null, "",
            DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);
}
