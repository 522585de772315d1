/*
 * Turns an image reference from worker Markdown into either a checked remote HTTPS address or an
 * absolute local path inside the selected workspace, and reports each refusal as a Rejected
 * resolution with a user-facing message instead of throwing. Only https URIs take the remote
 * branch. Everything else goes through local resolution, which tests for network, device and
 * non-drive URI forms before and after percent-decoding, then anchors relative paths at the
 * normalized workspace. IsWithin makes the final containment decision.
 */
using System.Buffers.Binary;
namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal sealed record WorkerMarkdownImageSourceResolution(
    WorkerMarkdownResolvedImageSource? Source,
    WorkerMarkdownImageFailure? Failure)
{
    public bool IsSuccess => Source is not null;

    public static WorkerMarkdownImageSourceResolution Success(WorkerMarkdownResolvedImageSource source)
        => new(source, null);

    public static WorkerMarkdownImageSourceResolution Rejected(string detail)
        => new(null, new WorkerMarkdownImageFailure(WorkerMarkdownImageFailureKind.Rejected, detail, false));

    public static WorkerMarkdownImageSourceResolution NotFound(string detail)
        => new(null, new WorkerMarkdownImageFailure(WorkerMarkdownImageFailureKind.NotFound, detail, false));
}

internal sealed class WorkerMarkdownImageSourceResolver
{
    public WorkerMarkdownImageSourceResolution Resolve(string source, string? workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return WorkerMarkdownImageSourceResolution.Rejected("画像の参照先が空です。");
        }

        var trimmed = source.Trim();
        // Only an absolute URI whose scheme is https, compared case-insensitively, goes remote;
        // http, file and other schemes fall through to the local branch, where they are rejected.
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return ResolveRemote(uri);
        }

        return ResolveLocalLexically(trimmed, workspaceRoot);
    }

    private static WorkerMarkdownImageSourceResolution ResolveRemote(Uri uri)
    {
        if (!WorkerMarkdownRemoteUriPolicy.TryValidate(uri, out var validatedUri, out var detail))
        {
            return WorkerMarkdownImageSourceResolution.Rejected(detail);
        }

        // HttpRequestUrl keeps scheme, host, port, path and query but leaves out user info and
        // fragment, so references differing only in those produce the same remote: key.
        return WorkerMarkdownImageSourceResolution.Success(new WorkerMarkdownResolvedImageSource(
            WorkerMarkdownImageSourceKind.Remote,
            $"remote:{validatedUri.GetComponents(UriComponents.HttpRequestUrl, UriFormat.UriEscaped)}",
            null,
            null,
            validatedUri));
    }

    private static WorkerMarkdownImageSourceResolution ResolveLocalLexically(
        string source,
        string? workspaceRoot)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot))
        {
            return WorkerMarkdownImageSourceResolution.Rejected("ローカル画像を表示するWorkspaceが選択されていません。");
        }

        if (!TryNormalizeSafeLocalPath(workspaceRoot, out var normalizedWorkspace))
        {
            return WorkerMarkdownImageSourceResolution.Rejected("Workspaceのパスはローカルの完全修飾パスで指定してください。");
        }
        if (LooksLikeNetworkOrDevicePath(source))
        {
            return WorkerMarkdownImageSourceResolution.Rejected("ネットワークパスまたはデバイスパスは表示できません。");
        }
        if (LooksLikeUnsupportedUri(source))
        {
            return WorkerMarkdownImageSourceResolution.Rejected("この画像URI schemeは表示できません。");
        }

        string decoded;
        try
        {
            decoded = Uri.UnescapeDataString(source);
        }
        catch (UriFormatException)
        {
            return WorkerMarkdownImageSourceResolution.Rejected("画像パスのencodingが不正です。");
        }

        // Checked again after decoding because an escaped reference such as %5C%5Cserver%5Cshare
        // only becomes a \\server\share path once unescaped.
        if (LooksLikeNetworkOrDevicePath(decoded))
        {
            return WorkerMarkdownImageSourceResolution.Rejected("ネットワークパスまたはデバイスパスは表示できません。");
        }
        // A rooted but not fully qualified path, such as C:img.png or \img.png on Windows, depends
        // on a current drive or directory, so it is refused rather than guessed.
        if (Path.IsPathRooted(decoded) && !Path.IsPathFullyQualified(decoded))
        {
            return WorkerMarkdownImageSourceResolution.Rejected("drive相対パスは表示できません。");
        }

        try
        {
            // A relative path is combined with the workspace, and GetFullPath collapses '..'
            // segments, so ../x.png under C:\ws becomes C:\x.png and then fails IsWithin.
            var absolute = Path.IsPathFullyQualified(decoded)
                ? Path.GetFullPath(decoded)
                : Path.GetFullPath(decoded, normalizedWorkspace);
            if (!IsWithin(normalizedWorkspace, absolute))
            {
                return WorkerMarkdownImageSourceResolution.Rejected("Workspace外の画像は表示できません。");
            }

            return WorkerMarkdownImageSourceResolution.Success(new WorkerMarkdownResolvedImageSource(
                WorkerMarkdownImageSourceKind.Local,
                $"local:{absolute}",
                absolute,
                normalizedWorkspace,
                null));
        }
        catch (Exception exception) when (
            exception is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException)
        {
            return WorkerMarkdownImageSourceResolution.Rejected("画像パスを安全に解決できませんでした。");
        }
    }

    private static bool LooksLikeUnsupportedUri(string source)
    {
        if (Path.IsPathFullyQualified(source))
        {
            return false;
        }
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri))
        {
            return false;
        }

        return uri.Scheme.Length != 1 || !char.IsAsciiLetter(uri.Scheme[0]) || source.Length < 3 || source[1] != ':';
    }

    /// <summary>
    /// Slashes are folded to backslashes first, so //server/share and //?/ spellings hit the same
    /// prefix tests as their backslash forms.
    /// </summary>
    private static bool LooksLikeNetworkOrDevicePath(string path)
    {
        var backslashForm = path.Replace('/', '\\');
        return backslashForm.StartsWith(@"\\", StringComparison.Ordinal)
               || backslashForm.StartsWith(@"\??\", StringComparison.Ordinal)
               || backslashForm.StartsWith(@"\?\", StringComparison.Ordinal)
               || backslashForm.StartsWith(@"\.\", StringComparison.Ordinal);
    }

    /// <summary>
    /// Works from the relative path from root to candidate. With root C:\ws, C:\ws\img\a.png gives
    /// img\a.png (inside), C:\ws gives '.' (inside), C:\other gives ..\other (outside), and another
    /// drive gives a rooted path (outside). Only a leading '..' segment counts, so a folder named
    /// ..cache is accepted.
    /// </summary>
    internal static bool IsWithin(string root, string candidate)
    {
        var relative = Path.GetRelativePath(root, candidate);
        if (string.Equals(relative, ".", PathComparison))
        {
            return true;
        }

        return !Path.IsPathRooted(relative)
               && !string.Equals(relative, "..", PathComparison)
               && !relative.StartsWith($"..{Path.DirectorySeparatorChar}", PathComparison)
               && !relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", PathComparison);
    }

    /// <summary>
    /// The network and qualification checks are repeated on the GetFullPath result. Any refusal or
    /// listed exception leaves normalizedPath empty and returns false.
    /// </summary>
    private static bool TryNormalizeSafeLocalPath(string path, out string normalizedPath)
    {
        normalizedPath = string.Empty;
        if (string.IsNullOrWhiteSpace(path)
            || LooksLikeNetworkOrDevicePath(path)
            || !Path.IsPathFullyQualified(path))
        {
            return false;
        }

        try
        {
            normalizedPath = Path.GetFullPath(path);
            if (LooksLikeNetworkOrDevicePath(normalizedPath) || !Path.IsPathFullyQualified(normalizedPath))
            {
                normalizedPath = string.Empty;
                return false;
            }

            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException)
        {
            normalizedPath = string.Empty;
            return false;
        }
    }
    private static readonly StringComparison PathComparison = OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;
}
