namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

/// <summary>
/// Reads a local image that the resolver placed inside the workspace. The resolver judges the path
/// text only, so a link is followed here and its target must lie in the workspace too.
/// </summary>
internal static class WorkerMarkdownLocalImageReader
{
    public static async Task<byte[]> ReadAsync(
        string path,
        string workspaceRoot,
        CancellationToken cancellationToken)
    {
        var file = new FileInfo(path);
        // Exists follows links, so a link whose target is gone counts as missing too.
        if (!file.Exists)
        {
            throw new WorkerMarkdownImageLoadException(new WorkerMarkdownImageFailure(
                WorkerMarkdownImageFailureKind.NotFound,
                "画像ファイルが見つかりません。"));
        }

        var target = file.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? file.FullName;
        if (!WorkerMarkdownImageSourceResolver.IsWithin(workspaceRoot, target))
        {
            throw new WorkerMarkdownImageLoadException(new WorkerMarkdownImageFailure(
                WorkerMarkdownImageFailureKind.Rejected,
                "Workspace外の画像は表示できません。"));
        }

        await using var stream = new FileStream(
            target, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 81920, useAsync: true);
        if (stream.Length > WorkerMarkdownImageValidator.MaximumEncodedBytes)
        {
            throw WorkerMarkdownImageValidator.TooLarge();
        }

        var bytes = new byte[stream.Length];
        await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
        return bytes;
    }
}
