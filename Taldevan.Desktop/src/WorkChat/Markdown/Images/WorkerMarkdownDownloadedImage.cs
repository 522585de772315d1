/*
 * Pairs an image's encoded bytes with a media type string.
 */
using System.Buffers;

namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal sealed record WorkerMarkdownDownloadedImage(
    byte[] EncodedBytes, string DeclaredMediaType);
