/*
 * Presents one image attachment to the view: it exposes the attachment's identity fields, a
 * preview bitmap it disposes, and a size label computed once when it is constructed.
 */
using Avalonia.Media.Imaging;
using Taldevan.Desktop.Features.CodexAgent.Models;

namespace Taldevan.Desktop.Features.CodexAgent.ViewModels;

public sealed class ChatImageAttachmentView : IDisposable
{
    public ChatImageAttachmentView(AgentImageAttachment attachment, Bitmap imageSource)
    {
        Attachment = attachment;
        ImageSource = imageSource;
        SizeText = FormatBytes(attachment.ByteCount);
    }

    public AgentImageAttachment Attachment { get; }

    public string Id => Attachment.Id;

    public string FileName => Attachment.FileName;

    public string MediaType => Attachment.MediaType;

    public string SizeText { get; }

    public Bitmap ImageSource { get; }

    public void Dispose()
    {
        ImageSource?.Dispose();
    }

    /// <summary>
    /// Uses 1024-based units and drops trailing zero decimals; for example 1536 bytes gives "1.5
    /// KB" and 3,145,728 bytes gives "3 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} B";

        if (bytes < 1024 * 1024)
            return $"{bytes / 1024.0:0.#} KB";

        return $"{bytes / 1024.0 / 1024.0:0.##} MB";
    }
}
