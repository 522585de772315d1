/*
 * Starts a character that has a VRM model through the session view model, against a fake backend
 * seeded with a subscription, a character list and a downloadable model file. The tests check that
 * the view model asks for the character windows, and that it asks to close them again when opening
 * them throws. Each test signs in before starting the character.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.Characters.Authoring;
using Taldevan.Shared.BackendDesktop.Characters;
using Taldevan.Tests.Session;

namespace Taldevan.Tests.Desktop;

/// <summary>
/// Shares the "session" collection with the other tests that use the session harness.
/// </summary>
[Collection("session")]
public sealed class CharacterDisplayStartTests
{
    [Fact]
    public async Task StartingACharacterWithAVrm_RequestsTheCharacterWindows()
    {
        await using var harness = new SessionHarness();
        var character = SeedCharacter(harness);
        await using var viewModel = harness.CreateViewModel();
        var requests = 0;
        viewModel.CharacterWindowsRequested += () => requests++;

        await viewModel.ToggleLoginCommand.ExecuteAsync(null);
        // The start goes through the authoring coordinator interface, with the character id
        // formatted as "D".
        await ((ICharacterAuthoringCoordinator)viewModel).StartCharacterAsync(character.Id.ToString("D"));

        // The status message serves as the failure text, so a failed start shows why.
        Assert.True(requests > 0, viewModel.StatusMessage);
    }

    [Fact]
    public async Task AStartThatFailsBeforeTheFirstFrame_ClosesTheCharacterWindowsAgain()
    {
        await using var harness = new SessionHarness();
        var character = SeedCharacter(harness);
        await using var viewModel = harness.CreateViewModel();
        var closes = 0;
        // Throwing from the window request makes the start fail before any frame is drawn. That
        // failure is the path the close request must follow.
        viewModel.CharacterWindowsRequested += () => throw new InvalidOperationException("no window");
        viewModel.CharacterWindowsCloseRequested += () => closes++;

        await viewModel.ToggleLoginCommand.ExecuteAsync(null);
        await ((ICharacterAuthoringCoordinator)viewModel).StartCharacterAsync(character.Id.ToString("D"));

        Assert.True(closes > 0, viewModel.StatusMessage);
    }

    /// <summary>
    /// Seeds the fake backend with an active subscription, a single character with a VRM asset, a
    /// read URL for that asset, and the model file itself. Both tests reuse it.
    /// </summary>
    private static CharacterResponse SeedCharacter(SessionHarness harness)
    {
        var vrmAssetId = Guid.NewGuid();
        var empty = JsonSerializer.SerializeToElement(new { });
        var character = new CharacterResponse(Guid.NewGuid(), Guid.NewGuid(), "Aoi", "", "companion", null, null, vrmAssetId, "",
            new CharacterLlmSettingsDto("codex", "m", "low", "default"), null, [], empty, empty, empty,
            DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch);
        var answers = harness.Backend.Answers;
        answers["/api/billing/subscription"] = """{"status":"active","isActive":true,"cancelAtPeriodEnd":false,"canManageBilling":true,"checkoutMode":"portal"}""";
        answers["/api/characters"] = JsonSerializer.Serialize(new[] { character }, JsonSerializerOptions.Web);
        // The read URL points back at the fake backend's `/aoi.vrm`, and its expiry is far in the
        // future, so the download is served locally and stays valid. `$$` allows literal braces in
        // the interpolated JSON.
        answers[$"/api/user-data/assets/{vrmAssetId:D}/read-url"] = $$"""{"assetId":"{{vrmAssetId:D}}","url":"{{harness.Backend.BaseUri}}aoi.vrm","expiresAt":"2100-01-01T00:00:00Z"}""";
        answers["/aoi.vrm"] = "glTF";
        // Creates `.local/share` under the harness home folder before the character is started.
        Directory.CreateDirectory(Path.Combine(harness.Home, ".local", "share"));
        return character;
    }
}
