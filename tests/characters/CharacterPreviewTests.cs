/*
 * Checks the preview bounds math and the preview image normalizer. Bounds take a layout position
 * and size, a screen position and a render scale. Layout values are multiplied by the scale while
 * the screen position passes through as given.
 */
using Taldevan.Desktop.Features.CharacterPreview.Services;

namespace Taldevan.Tests.Characters;

public sealed class CharacterPreviewTests
{
    [Fact]
    public void BoundsCalculator_ScalesLayoutToPixels_AndKeepsTheScreenPosition()
    {
        // With scale 1.5: X 10 becomes 15, Y 20 becomes 30, width 300 becomes 450 and height 200
        // becomes 300, while the screen point 1000,500 is kept.
        var bounds = CharacterPreviewBoundsCalculator.Calculate(10, 20, 300, 200, 1000, 500, 1.5);

        Assert.Equal(1000, bounds.ScreenX);
        Assert.Equal(500, bounds.ScreenY);
        Assert.Equal(15, bounds.ParentX);
        Assert.Equal(30, bounds.ParentY);
        Assert.Equal(450, bounds.Width);
        Assert.Equal(300, bounds.Height);
        Assert.Equal(1.5, bounds.RenderScaling);
    }

    [Fact]
    public void BoundsCalculator_TreatsUnusableScalingAsOne()
    {
        // NaN scaling is replaced by 1, so the width of 300 stays 300.
        var bounds = CharacterPreviewBoundsCalculator.Calculate(10, 20, 300, 200, 0, 0, double.NaN);

        Assert.Equal(300, bounds.Width);
        Assert.Equal(1, bounds.RenderScaling);
    }

    [Fact]
    public void ImageNormalizer_ReturnsAPngFileAsItIs()
    {
        var path = Path.Combine(Path.GetTempPath(), $"characters3-{Guid.NewGuid():N}.png");
        // The first eight bytes are the standard PNG signature, followed by a chunk length. That
        // is enough for the normalizer to treat the file as PNG and return the input path itself.
        File.WriteAllBytes(path, [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13]);
        try
        {
            Assert.Equal(path, PreviewImageNormalizer.NormalizeToPng(path));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
