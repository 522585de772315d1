/*
 * Checks encoded image bytes by reading only their headers. It accepts PNG or JPEG, takes the
 * dimensions from the PNG IHDR chunk or the first JPEG start-of-frame segment, and enforces byte,
 * per-edge and total-pixel limits. Validate reports each refusal by throwing
 * WorkerMarkdownImageLoadException, whose Failure carries the failure kind and message.
 */
using System.Buffers.Binary;
namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal sealed record WorkerMarkdownValidatedImage(
    WorkerMarkdownImageFormat Format,
    int Width,
    int Height);

internal sealed record WorkerMarkdownLoadedImage(
    byte[] EncodedBytes,
    WorkerMarkdownValidatedImage ImageInfo);

internal sealed class WorkerMarkdownImageLoadException : Exception
{
    public WorkerMarkdownImageLoadException(
        WorkerMarkdownImageFailure failure,
        Exception? innerException = null)
        : base(failure.Detail, innerException)
    {
        Failure = failure;
    }

    public WorkerMarkdownImageFailure Failure { get; }
}

internal static class WorkerMarkdownImageValidator
{
    public const int MaximumEncodedBytes = 8 * 1024 * 1024;
    public const int MaximumDimension = 8192;
    public const long MaximumPixels = 16_000_000;
    public const int MaximumDecodedLongestEdge = 1024;

    private static ReadOnlySpan<byte> PngSignature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// The byte limit is checked before parsing, and PNG is tried before JPEG. A media type is
    /// compared only when one is declared, so null accepts either format. 8192×8192 passes each
    /// edge but its 67,108,864 pixels exceed 16,000,000, while 4000×4000 is exactly 16,000,000 and
    /// passes.
    /// </summary>
    public static WorkerMarkdownValidatedImage Validate(byte[] encodedBytes, string? declaredMediaType)
    {
        if (encodedBytes.Length == 0)
        {
            throw InvalidFormat("画像データが空です。");
        }
        if (encodedBytes.Length > MaximumEncodedBytes)
        {
            throw TooLarge();
        }

        WorkerMarkdownValidatedImage image;
        if (TryReadPng(encodedBytes, out var pngWidth, out var pngHeight))
        {
            image = new WorkerMarkdownValidatedImage(WorkerMarkdownImageFormat.Png, pngWidth, pngHeight);
        }
        else if (TryReadJpeg(encodedBytes, out var jpegWidth, out var jpegHeight))
        {
            image = new WorkerMarkdownValidatedImage(WorkerMarkdownImageFormat.Jpeg, jpegWidth, jpegHeight);
        }
        else
        {
            throw InvalidFormat("PNG/JPEGとして認識できない画像です。");
        }

        if (!string.IsNullOrWhiteSpace(declaredMediaType))
        {
            var expected = image.Format == WorkerMarkdownImageFormat.Png ? "image/png" : "image/jpeg";
            if (!string.Equals(declaredMediaType, expected, StringComparison.OrdinalIgnoreCase))
            {
                throw InvalidFormat("Content-Typeと画像形式が一致しません。");
            }
        }
        // Both readers can return zero, for example a JPEG frame declaring height 0, so a positive
        // size is enforced here.
        if (image.Width <= 0 || image.Height <= 0)
        {
            throw InvalidFormat("画像の寸法が不正です。");
        }
        if (image.Width > MaximumDimension || image.Height > MaximumDimension)
        {
            throw new WorkerMarkdownImageLoadException(new WorkerMarkdownImageFailure(
                WorkerMarkdownImageFailureKind.TooManyPixels,
                $"画像の各辺は{MaximumDimension}px以下にしてください。",
                false));
        }
        if ((long)image.Width * image.Height > MaximumPixels)
        {
            throw new WorkerMarkdownImageLoadException(new WorkerMarkdownImageFailure(
                WorkerMarkdownImageFailureKind.TooManyPixels,
                "画像の総画素数は16MP以下にしてください。",
                false));
        }

        return image;
    }

    public static WorkerMarkdownImageLoadException TooLarge()
        => new(new WorkerMarkdownImageFailure(WorkerMarkdownImageFailureKind.TooLarge, "画像の容量は8 MiB以下にしてください。", false));

    private static WorkerMarkdownImageLoadException InvalidFormat(string detail)
        => new(new WorkerMarkdownImageFailure(WorkerMarkdownImageFailureKind.InvalidFormat, detail, false));

    private static bool TryReadPng(ReadOnlySpan<byte> bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        // Needs 24 bytes: the eight-byte signature, a four-byte chunk length, the chunk type at
        // offset 12, which must be IHDR, then the big-endian width at 16 and height at 20.
        if (bytes.Length < 24 || !bytes[..8].SequenceEqual(PngSignature))
        {
            return false;
        }
        if (!bytes.Slice(12, 4).SequenceEqual("IHDR"u8))
        {
            return false;
        }

        var decodedWidth = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(16, 4));
        var decodedHeight = BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(20, 4));
        // Values above int.MaxValue make the bytes count as not PNG, so Validate tries JPEG next
        // and then reports an unrecognized format.
        if (decodedWidth > int.MaxValue || decodedHeight > int.MaxValue)
        {
            return false;
        }

        width = (int)decodedWidth;
        height = (int)decodedHeight;
        return true;
    }

    private static bool TryReadJpeg(ReadOnlySpan<byte> bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (bytes.Length < 4 || bytes[0] != 0xFF || bytes[1] != 0xD8)
        {
            return false;
        }

        // Scanning starts after the two-byte start marker. Bytes before the next 0xFF are skipped
        // and repeated 0xFF fill bytes are consumed, so offset lands on a marker code.
        var offset = 2;
        while (offset < bytes.Length)
        {
            while (offset < bytes.Length && bytes[offset] != 0xFF)
            {
                offset++;
            }
            while (offset < bytes.Length && bytes[offset] == 0xFF)
            {
                offset++;
            }
            if (offset >= bytes.Length)
            {
                return false;
            }

            var marker = bytes[offset++];
            // These markers have no length field, so scanning continues right after them.
            if (marker is 0x01 or 0xD8 or >= 0xD0 and <= 0xD9)
            {
                continue;
            }
            if (marker is 0xD9 or 0xDA)
            {
                return false;
            }
            if (offset + 2 > bytes.Length)
            {
                return false;
            }

            // The big-endian length counts its own two bytes, so it must be at least 2, and the
            // whole segment must fit in the buffer; otherwise the data is not treated as JPEG.
            var segmentLength = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(offset, 2));
            if (segmentLength < 2 || offset + segmentLength > bytes.Length)
            {
                return false;
            }
            if (IsStartOfFrame(marker))
            {
                // offset sits on the length field, so precision is at +2, height at +3 and width
                // at +5. FF C0 00 11 08 01 E0 02 80 gives height 480 and width 640.
                if (segmentLength < 7)
                {
                    return false;
                }
                height = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(offset + 3, 2));
                width = BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(offset + 5, 2));
                return true;
            }

            offset += segmentLength;
        }

        return false;
    }

    /// <summary>
    /// Covers start-of-frame codes C0 to CF except C4, C8 and CC, which are not frame headers.
    /// </summary>
    private static bool IsStartOfFrame(byte marker)
        => marker is 0xC0 or 0xC1 or 0xC2 or 0xC3 or 0xC5 or 0xC6 or 0xC7 or 0xC9 or 0xCA or 0xCB or 0xCD or 0xCE or 0xCF;
}
