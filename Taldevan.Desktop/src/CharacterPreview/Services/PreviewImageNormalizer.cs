using System.IO;
using Avalonia.Media.Imaging;

namespace Taldevan.Desktop.Features.CharacterPreview.Services;

/// <summary>
/// Turns a picked preview image into a PNG file, because the character keeps its preview as
/// preview.png.
/// </summary>
public static class PreviewImageNormalizer
{
    private static ReadOnlySpan<byte> PngSignature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// A file that already starts with the PNG signature is returned as it is. Any other image
    /// (JPEG, WebP) is decoded and written as a new PNG file in the temporary folder, whose path
    /// is returned. A file that cannot be decoded throws.
    /// </summary>
    public static string NormalizeToPng(string path)
    {
        if (IsPng(path))
        {
            return path;
        }

        using var bitmap = new Bitmap(path);
        var outputPath = Path.Combine(Path.GetTempPath(), $"daldalix-preview-{Guid.NewGuid():N}.png");
        using var output = File.Create(outputPath);
        bitmap.Save(output);
        return outputPath;
    }

    private static bool IsPng(string path)
    {
        Span<byte> header = stackalloc byte[8];
        using var input = File.OpenRead(path);
        return input.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length
            && header.SequenceEqual(PngSignature);
    }
}
