/*
 * Covers desktop shell and display services: appearance settings persistence and theme mapping,
 * the character window drag math, the official VRM model cache, card image refinement, and
 * matching chat window presentation requests to later snapshots. Each test builds its services
 * directly, using ScriptedHandler and TemporaryDirectory from the shared fakes where a network or
 * folder is needed.
 */
using Avalonia;
using Avalonia.Styling;
using Taldevan.Desktop.Features.CharacterPreview.Services;
using Taldevan.Desktop.Features.CodexAgent.Services;
using Taldevan.Desktop.Features.Display.Services;
using Taldevan.Desktop.Features.Shell.Models;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Shell.ViewModels;
using Taldevan.Desktop.Features.Vrm.Models;
using Taldevan.Desktop.Features.Vrm.Services;
using Taldevan.Shared.BackendDesktop.Llm;

namespace Taldevan.Tests.Foundation;

public sealed class ShellAndDisplayTests
{
    [Fact]
    public async Task AppearanceSettings_RoundTripAndFallBackToTheSystemTheme()
    {
        using var directory = new TemporaryDirectory();
        var store = new AppAppearanceSettingsStore(Path.Combine(directory.Path, "appearance.json"));

        // Before any save the settings file does not exist yet, and Load must return the default
        // state.
        Assert.Equal(AppAppearanceSettingsState.Default, store.Load());
        // The padded, upper-case theme value must come back normalized to AppThemeModes.Dark after
        // a save and reload.
        await store.SaveAsync(new AppAppearanceSettingsState(" DARK ") { ReduceMotion = true }, CancellationToken.None);
        var loaded = await store.LoadAsync(CancellationToken.None);
        // Corrupting the file after the load checks the fallback: unparsable JSON makes Load
        // return the default state instead of throwing, while the value already loaded stays as it
        // was.
        await File.WriteAllTextAsync(Path.Combine(directory.Path, "appearance.json"), "{not json");

        Assert.Equal(new AppAppearanceSettingsState(AppThemeModes.Dark) { ReduceMotion = true }, loaded);
        Assert.Equal(ThemeVariant.Dark, AppThemeVariantMapper.ToThemeVariant(loaded.ThemeMode));
        // An unknown mode name maps to ThemeVariant.Default, which leaves the choice to the system
        // theme.
        Assert.Equal(ThemeVariant.Default, AppThemeVariantMapper.ToThemeVariant("sepia"));
        Assert.Equal(AppAppearanceSettingsState.Default, store.Load());
    }

    [Fact]
    public void DragCoordinator_IsActiveOnlyBetweenBeginAndReset()
    {
        var drag = new CharacterWindowDragCoordinator("test");
        Assert.False(drag.IsActive);

        // With starting points (10,10) and (100,100), a move to (15,30) is a shift of (5,20) from
        // the first, so the window position must be (105,120).
        drag.Begin(new PixelPoint(10, 10), new PixelPoint(100, 100));
        Assert.True(drag.IsActive);
        Assert.True(drag.TryGetWindowPosition(new PixelPoint(15, 30), out var position));
        // Reset comes before the position assert, so the out value must stay valid after the drag
        // ends.
        drag.Reset();

        Assert.Equal(new PixelPoint(105, 120), position);
        Assert.False(drag.IsActive);
    }

    [Fact]
    public async Task OfficialVrmCache_ReportsACacheHitWithoutTouchingTheNetwork()
    {
        using var directory = new TemporaryDirectory();
        // Every request through this handler throws, so the test fails if the cache touches the
        // network.
        using var client = new DesktopVrmModelClient(new Uri("https://vrm.foundation.test/"), new ScriptedHandler(
            _ => throw new InvalidOperationException("must not be called")));
        using var cache = new OfficialVrmModelCacheService(client, directory.Path);
        var modelId = Guid.NewGuid();
        // A 64-byte file already at the cache path, with 64 passed as the expected size, must
        // count as downloaded.
        await File.WriteAllBytesAsync(cache.BuildCachePath(modelId), new byte[64]);
        var reports = new List<OfficialVrmModelDownloadProgress>();
        cache.ProgressChanged += reports.Add;

        var path = await cache.GetOrDownloadAsync(null, modelId, 64, CancellationToken.None);

        Assert.Equal(cache.BuildCachePath(modelId), path);
        // A cache hit must raise exactly one progress report, flagged as a hit and already at 100
        // percent.
        var report = Assert.Single(reports);
        Assert.True(report.IsCacheHit);
        Assert.Equal(100, report.Percent);
    }

    /// <summary>
    /// Only card image generation is supported; it records each request and answers with the bytes
    /// 1, 2, 3 as WebP, so the test can compare the written file with what the client returned.
    /// </summary>
    private sealed class CardImageClient : IDesktopCharacterAiClient
    {
        public List<CharacterCardImageRequest> Requests { get; } = [];

        public Task<CharacterAiCompletionResponse> GeneratePromptAsync(string accessToken, CharacterAiCompletionRequest request, CancellationToken cancellationToken)
            => throw new NotSupportedException();

        public Task<CharacterAiCompletionResponse> PreviewAsync(string accessToken, CharacterAiCompletionRequest request, CancellationToken cancellationToken)
            => throw new NotSupportedException();

        public Task<CharacterCardImageResponse> GenerateCardImageAsync(string accessToken, CharacterCardImageRequest request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(new CharacterCardImageResponse { ImageBase64 = Convert.ToBase64String([1, 2, 3]), MimeType = "image/webp" });
        }
    }

    [Fact]
    public async Task CardImage_RefinesTheGivenImageIntoANewFile_AndNeedsASignedInUser()
    {
        using var directory = new TemporaryDirectory();
        var basePath = Path.Combine(directory.Path, "base.png");
        await File.WriteAllBytesAsync(basePath, [9, 9]);
        var client = new CardImageClient();
        // The token lambda captures this local, so setting it to null later makes the same service
        // see a signed-out user.
        string? token = "token";
        var service = new CharacterCardImageGenerationService(null!, client, _ => Task.FromResult(token), directory.Path);

        // The result must be a new .webp file holding the client's bytes, and the request must
        // carry the refinement operation and the base image [9, 9] as Base64.
        var refined = await service.RefineAsync(basePath, "笑顔に", "ミク", CancellationToken.None);
        token = null;

        Assert.EndsWith(".webp", refined);
        Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(refined));
        var request = Assert.Single(client.Requests);
        Assert.Equal(CharacterCardImageOperations.Refinement, request.Operation);
        Assert.Equal(Convert.ToBase64String([9, 9]), request.BaseImageBase64);
        // Without a token the call must throw InvalidOperationException before sending, which is
        // why the client still holds a single request.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RefineAsync(basePath, "x", null, CancellationToken.None));
        Assert.Single(client.Requests);
    }

    [Fact]
    public void ChatPresentation_MatchesOnlyALaterSnapshotOfTheSameSessionAndDisplay()
    {
        var requests = new ChatPresentationRequestCoordinator();
        // The request is tied to the flag true, the values 3 and 7 and snapshot revision 10; only
        // a later snapshot with the same three values may consume it.
        var token = requests.Begin(true, CharacterControlInvocationOrigin.RecoverySurface, 3, 7, latestSnapshotRevision: 10);

        // Sequence 10 equals the revision rather than following it, and the next two calls change
        // the flag and then the first value; all three must fail and leave the request pending.
        Assert.False(requests.TryConsume(true, 3, 7, snapshotSequence: 10, out _));
        Assert.False(requests.TryConsume(false, 3, 7, snapshotSequence: 11, out _));
        Assert.False(requests.TryConsume(true, 4, 7, snapshotSequence: 11, out _));
        Assert.True(requests.TryConsume(true, 3, 7, snapshotSequence: 11, out var matched));
        // A request begun from the recovery surface is presented without activating the window.
        Assert.Equal(new ChatWindowPresentationRequest(true, ActivateWindow: false), matched);
        // The match at 11 consumed the request, so a later snapshot finds nothing to present.
        Assert.False(requests.TryConsume(true, 3, 7, snapshotSequence: 12, out _));

        var stale = requests.Begin(false, CharacterControlInvocationOrigin.Default, 3, 7, 12);
        var newer = requests.Begin(true, CharacterControlInvocationOrigin.Default, 3, 7, 12);
        // Canceling the older token leaves the newer request in place, and that one, begun with
        // the default origin, asks to activate the window.
        requests.Cancel(stale);
        Assert.True(requests.TryConsume(true, 3, 7, 13, out var activated));
        Assert.True(activated.ActivateWindow);
        requests.Begin(true, CharacterControlInvocationOrigin.Default, 3, 7, 13);
        // Invalidate drops the pending request, so even a matching later snapshot finds nothing.
        requests.Invalidate();
        Assert.False(requests.TryConsume(true, 3, 7, 14, out _));
        Assert.NotEqual(token.Id, newer.Id);
    }
}
