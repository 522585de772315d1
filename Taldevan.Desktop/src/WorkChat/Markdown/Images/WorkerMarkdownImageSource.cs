/*
 * Failure kinds, supported formats (PNG and JPEG) and local or remote source kinds for markdown
 * images.
 */
namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal enum WorkerMarkdownImageFailureKind
{
    Rejected,
    NotFound,
    InvalidFormat,
    TooLarge,
    TooManyPixels,
    Timeout,
    Temporary,
    HttpError
}

internal enum WorkerMarkdownImageFormat
{
    Png,
    Jpeg
}

internal enum WorkerMarkdownImageSourceKind
{
    Local,
    Remote
}
