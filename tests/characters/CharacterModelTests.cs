/*
 * Tests how a profile resolves its preview image path. It also covers how petting-area settings
 * read and write JSON with per-field fallbacks and clamping, and how the tile image loader's
 * snapshot key follows changes to a file on disk. Profiles come from a helper that fixes every
 * field except the preview image and the folder.
 */
using System.Text.Json;
using Taldevan.Desktop.Features.Characters.Library.Services;
using Taldevan.Desktop.Features.Characters.Models;

namespace Taldevan.Tests.Characters;

public sealed class CharacterModelTests
{
    /// <summary>
    /// Only the preview image and the directory vary between calls; both timestamps are fixed at
    /// the Unix epoch.
    /// </summary>
    private static CharacterProfile Profile(string? previewImage, string directory) =>
        new(
            CharacterProfile.CurrentSchemaVersion,
            "c1",
            "ミナ",
            null,
            previewImage,
            null,
            "prompt.txt",
            CharacterLlmSettings.Default,
            DateTimeOffset.UnixEpoch,
            DateTimeOffset.UnixEpoch)
        {
            DirectoryPath = directory,
        };

    [Fact]
    public void Profile_ResolvesImagesAgainstItsFolder_AndPassesWebLinksThrough()
    {
        var directory = Path.Combine(Path.GetTempPath(), "mina");

        // A relative name is joined to the profile folder and an absolute web link comes back
        // unchanged. An empty folder or a blank image name yields null rather than a guessed path.
        Assert.Equal(Path.Combine(directory, "card.png"), Profile("card.png", directory).ResolvePreviewImagePath());
        Assert.Equal("https://cdn.example/card.png", Profile("https://cdn.example/card.png", directory).ResolvePreviewImagePath());
        Assert.Null(Profile("card.png", string.Empty).ResolvePreviewImagePath());
        Assert.Null(Profile(" ", directory).ResolvePreviewImagePath());
    }

    [Theory]
    [InlineData("null", 0f, 0.10f, 0.28f, 0.13f)]
    [InlineData("[1, 2]", 0f, 0.10f, 0.28f, 0.13f)]
    [InlineData("{\"centerOffsetXMeters\": 0.2, \"WidthMeters\": 5, \"HeightMeters\": \"x\"}", 0.2f, 0.10f, 0.80f, 0.13f)]
    public void PettingJson_FallsBackPerFieldAndClamps(string json, float x, float y, float width, float height)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        var settings = JsonSerializer.Deserialize<CharacterPettingSettings>(json, options);

        Assert.Equal(new CharacterPettingSettings(x, y, width, height), settings);
    }

    [Fact]
    public void PettingJson_WritesNormalizedValues()
    {
        // Default serializer options this time; the round trip brings values back normalized: NaN
        // becomes 0 and -3 is clamped to -0.5, while the in-range width and height pass unchanged.
        var json = JsonSerializer.Serialize(new CharacterPettingSettings(float.NaN, -3f, 0.3f, 0.1f));

        Assert.Equal(new CharacterPettingSettings(0f, -0.5f, 0.3f, 0.1f), JsonSerializer.Deserialize<CharacterPettingSettings>(json));
    }

    [Fact]
    public void TileImageKey_ChangesWhenTheFileChanges()
    {
        // A fresh name under the temp folder, so the first key is taken for a file that does not
        // exist yet.
        var path = Path.Combine(Path.GetTempPath(), "tile-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            var missing = CharacterTileImageLoader.BuildSnapshotKey(path);
            File.WriteAllBytes(path, [1, 2, 3]);
            var written = CharacterTileImageLoader.BuildSnapshotKey(path);
            // Rewriting with one more byte changes the file's size, and the key must change again,
            // so it depends on the file's state on disk and not only on its path.
            File.WriteAllBytes(path, [1, 2, 3, 4]);

            Assert.NotEqual(missing, written);
            Assert.NotEqual(written, CharacterTileImageLoader.BuildSnapshotKey(path));
        }
        finally
        {
            // File.Delete does not throw when the file is already gone, so cleanup is harmless
            // even if the write failed.
            File.Delete(path);
        }
    }
}
