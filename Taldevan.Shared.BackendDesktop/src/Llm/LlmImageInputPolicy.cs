/*
 * Limits image inputs to five PNG or JPEG images and to 10 MiB of encoded payload in total. It
 * also builds canonical base64 data URI prefixes and predicts or measures a data URI's UTF-8 byte
 * size.
 */
using System.Collections.ObjectModel;
using System.Text;

namespace Taldevan.Shared.BackendDesktop.Llm;

public static class LlmImageInputPolicy
{
    public const int MaxImageCount = 5;
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes.
    /// </summary>
    public const long MaxTotalEncodedPayloadBytes = 10L * 1024L * 1024L;
    public const string PngMediaType = "image/png";
    public const string JpegMediaType = "image/jpeg";

    private static readonly ReadOnlyCollection<string> MediaTypes = Array.AsReadOnly([PngMediaType, JpegMediaType]);

    public static IReadOnlyList<string> SupportedMediaTypes => MediaTypes;

    /// <summary>
    /// The case-insensitive match accepts "IMAGE/PNG" as well as "image/png"; a null argument is
    /// rejected.
    /// </summary>
    public static bool IsSupportedMediaType(string mediaType) =>
        string.Equals(mediaType, PngMediaType, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(mediaType, JpegMediaType, StringComparison.OrdinalIgnoreCase);

    public static string GetCanonicalDataUriPrefix(string mediaType)
    {
        if (!IsSupportedMediaType(mediaType))
        {
            throw new ArgumentException("Only image/png and image/jpeg are supported.", nameof(mediaType));
        }

        // Any accepted casing is replaced by the lowercase constant, so "Image/JPEG" yields
        // "data:image/jpeg;base64,".
        var canonicalMediaType = string.Equals(mediaType, PngMediaType, StringComparison.OrdinalIgnoreCase)
            ? PngMediaType
            : JpegMediaType;
        return "data:" + canonicalMediaType + ";base64,";
    }

    public static long GetCanonicalDataUriUtf8ByteCount(string mediaType, long rawByteCount)
    {
        if (rawByteCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rawByteCount));
        }

        var prefixBytes = Encoding.UTF8.GetByteCount(GetCanonicalDataUriPrefix(mediaType));
        // Each started 3-byte group becomes 4 base64 characters. For 10 raw bytes that is (3 + 1)
        // × 4 = 16 characters, and with the 22-byte PNG prefix the total is 38. Oversized counts
        // throw OverflowException.
        var base64Characters = checked(((rawByteCount / 3L) + (rawByteCount % 3L == 0L ? 0L : 1L)) * 4L);
        return checked(prefixBytes + base64Characters);
    }

    /// <summary>
    /// Measures an existing URI string as it is, instead of predicting its size from a raw byte
    /// count.
    /// </summary>
    public static long GetDataUriUtf8ByteCount(string dataUri)
    {
        ArgumentNullException.ThrowIfNull(dataUri);
        return Encoding.UTF8.GetByteCount(dataUri);
    }
}
