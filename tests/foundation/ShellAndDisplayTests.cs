using Avalonia;
using Avalonia.Styling;
using Taldevan.Desktop.Features.Display.Services;
using Taldevan.Desktop.Features.Shell.Models;
using Taldevan.Desktop.Features.Shell.Services;
using Taldevan.Desktop.Features.Vrm.Models;
using Taldevan.Desktop.Features.Vrm.Services;

namespace Taldevan.Tests.Foundation;

public sealed class ShellAndDisplayTests
{
    [Fact]
    public async Task AppearanceSettings_RoundTripAndFallBackToTheSystemTheme()
    {
        using var directory = new TemporaryDirectory();
        var store = new AppAppearanceSettingsStore(Path.Combine(directory.Path, "appearance.json"));

        Assert.Equal(AppAppearanceSettingsState.Default, store.Load());
        await store.SaveAsync(new AppAppearanceSettingsState(" DARK ") { ReduceMotion = true }, CancellationToken.None);
        var loaded = await store.LoadAsync(CancellationToken.None);
        await File.WriteAllTextAsync(Path.Combine(directory.Path, "appearance.json"), "{not json");

        Assert.Equal(new AppAppearanceSettingsState(AppThemeModes.Dark) { ReduceMotion = true }, loaded);
        Assert.Equal(ThemeVariant.Dark, AppThemeVariantMapper.ToThemeVariant(loaded.ThemeMode));
        Assert.Equal(ThemeVariant.Default, AppThemeVariantMapper.ToThemeVariant("sepia"));
        Assert.Equal(AppAppearanceSettingsState.Default, store.Load());
    }

    [Fact]
    public void DragCoordinator_IsActiveOnlyBetweenBeginAndReset()
    {
        var drag = new CharacterWindowDragCoordinator("test");
        Assert.False(drag.IsActive);

        drag.Begin(new PixelPoint(10, 10), new PixelPoint(100, 100));
        Assert.True(drag.IsActive);
        Assert.True(drag.TryGetWindowPosition(new PixelPoint(15, 30), out var position));
        drag.Reset();

        Assert.Equal(new PixelPoint(105, 120), position);
        Assert.False(drag.IsActive);
    }

    [Fact]
    public async Task OfficialVrmCache_ReportsACacheHitWithoutTouchingTheNetwork()
    {
        using var directory = new TemporaryDirectory();
        using var client = new DesktopVrmModelClient(new Uri("https://vrm.foundation.test/"), new ScriptedHandler(
            _ => throw new InvalidOperationException("must not be called")));
        using var cache = new OfficialVrmModelCacheService(client, directory.Path);
        var modelId = Guid.NewGuid();
        await File.WriteAllBytesAsync(cache.BuildCachePath(modelId), new byte[64]);
        var reports = new List<OfficialVrmModelDownloadProgress>();
        cache.ProgressChanged += reports.Add;

        var path = await cache.GetOrDownloadAsync(null, modelId, 64, CancellationToken.None);

        Assert.Equal(cache.BuildCachePath(modelId), path);
        var report = Assert.Single(reports);
        Assert.True(report.IsCacheHit);
        Assert.Equal(100, report.Percent);
    }
}
