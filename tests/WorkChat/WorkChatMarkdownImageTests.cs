using System.Net;
using Taldevan.Desktop.Features.WorkChat.Markdown;
using Taldevan.Desktop.Features.WorkChat.Markdown.Images;

namespace Taldevan.Tests.WorkChat;

public sealed class WorkChatMarkdownImageTests : IDisposable
{
    /// <summary>
    /// The workspace and the outside files share this root, so one "../" leaves the workspace.
    /// Dispose removes both.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("workchat-md-").FullName;
    private readonly string _workspace;

    public WorkChatMarkdownImageTests()
    {
        _workspace = Directory.CreateDirectory(Path.Combine(_root, "workspace")).FullName;
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Lays out the fixed header bytes and the IHDR type, then width and height big-endian at
    /// offsets 16 and 20. The rest stays zero, which is enough for header parsing only.
    /// </summary>
    private static byte[] Png(int width, int height)
    {
        var bytes = new byte[33];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 }.CopyTo(bytes, 0);
        "IHDR"u8.CopyTo(bytes.AsSpan(12));
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(16), width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(20), height);
        return bytes;
    }

    private static IWorkerMarkdownImageLoader NewLoader() => new WorkerMarkdownImageLoader(
        new WorkerMarkdownImageSourceResolver(),
        new WorkerMarkdownRemoteImageDownloader(),
        new WorkerMarkdownImageMemoryCache());

    [Fact]
    public async Task Loader_ReadsAWorkspaceImageAndRefusesPathsThatLeaveIt()
    {
        Directory.CreateDirectory(Path.Combine(_workspace, "img"));
        File.WriteAllBytes(Path.Combine(_workspace, "img", "a.png"), Png(40, 30));
        File.WriteAllBytes(Path.Combine(_root, "outside.png"), Png(1, 1));
        // This link sits inside the workspace but points outside it. It must be refused like
        // "../", so the check has to follow the link, not just the path text.
        File.CreateSymbolicLink(Path.Combine(_workspace, "link.png"), Path.Combine(_root, "outside.png"));
        var loader = NewLoader();

        var image = await loader.LoadAsync("img/a.png", _workspace, CancellationToken.None);
        Assert.Equal((WorkerMarkdownImageFormat.Png, 40, 30), (image.ImageInfo.Format, image.ImageInfo.Width, image.ImageInfo.Height));

        var lexical = await Assert.ThrowsAsync<WorkerMarkdownImageLoadException>(
            () => loader.LoadAsync("../outside.png", _workspace, CancellationToken.None));
        Assert.Equal(WorkerMarkdownImageFailureKind.Rejected, lexical.Failure.Kind);
        var linked = await Assert.ThrowsAsync<WorkerMarkdownImageLoadException>(
            () => loader.LoadAsync("link.png", _workspace, CancellationToken.None));
        Assert.Equal(WorkerMarkdownImageFailureKind.Rejected, linked.Failure.Kind);
        var missing = await Assert.ThrowsAsync<WorkerMarkdownImageLoadException>(
            () => loader.LoadAsync("img/none.png", _workspace, CancellationToken.None));
        Assert.Equal(WorkerMarkdownImageFailureKind.NotFound, missing.Failure.Kind);
    }

    [Fact]
    public void Validator_TakesTheFormatFromTheBytesAndChecksTheDeclaredType()
    {
        // The declared type matches regardless of case. The format itself comes from the bytes.
        Assert.Equal(WorkerMarkdownImageFormat.Png, WorkerMarkdownImageValidator.Validate(Png(2, 2), "IMAGE/PNG").Format);
        Assert.Equal(
            WorkerMarkdownImageFailureKind.InvalidFormat,
            Assert.Throws<WorkerMarkdownImageLoadException>(() => WorkerMarkdownImageValidator.Validate(Png(2, 2), "image/jpeg")).Failure.Kind);
        Assert.Equal(
            WorkerMarkdownImageFailureKind.InvalidFormat,
            Assert.Throws<WorkerMarkdownImageLoadException>(() => WorkerMarkdownImageValidator.Validate("GIF89a-not-an-image"u8.ToArray(), null)).Failure.Kind);
        Assert.Equal(
            WorkerMarkdownImageFailureKind.TooLarge,
            Assert.Throws<WorkerMarkdownImageLoadException>(() => WorkerMarkdownImageValidator.Validate(new byte[WorkerMarkdownImageValidator.MaximumEncodedBytes + 1], null)).Failure.Kind);
    }

    [Fact]
    public void Resolver_SendsOnlyHttpsToTheNetworkAndNeedsAWorkspaceForLocalFiles()
    {
        var resolver = new WorkerMarkdownImageSourceResolver();

        Assert.Equal(WorkerMarkdownImageSourceKind.Remote, resolver.Resolve("https://example.com/a.png", null).Source?.Kind);
        // Plain http is refused even when a workspace is given.
        Assert.False(resolver.Resolve("http://example.com/a.png", _workspace).IsSuccess);
        Assert.False(resolver.Resolve("a.png", null).IsSuccess);
        // Dot segments are folded, so ./x/../a.png lands at the workspace root.
        Assert.Equal(Path.Combine(_workspace, "a.png"), resolver.Resolve("./x/../a.png", _workspace).Source?.LocalPath);
    }

    [Theory]
    [InlineData("8.8.8.8", true)]
    [InlineData("10.1.2.3", false)]
    [InlineData("100.64.0.1", false)]
    [InlineData("::ffff:192.168.0.1", false)]
    [InlineData("2606:4700::1111", true)]
    [InlineData("2001:db8::1", false)]
    [InlineData("fd00::1", false)]
    public void NetworkPolicy_AllowsOnlyPubliclyRoutedAddresses(string address, bool expected)
    {
        Assert.Equal(expected, WorkerMarkdownNetworkPolicy.IsPublicAddress(IPAddress.Parse(address)));
    }

    [Fact]
    public void DecodedImageBudget_EvictsOldestFirstAndIgnoresLeasesAlreadyEvicted()
    {
        // 60 + 30 fits in 100. Adding 40 makes 130, so the oldest (60) is evicted, leaving 70.
        var budget = new WorkerMarkdownDecodedImageBudget(100);
        var evicted = new List<string>();
        var first = budget.Register(60, () => evicted.Add("first"));
        budget.Register(30, () => evicted.Add("second"));
        budget.Register(40, () => evicted.Add("third"));

        Assert.Equal(["first"], evicted);
        Assert.Equal(70, budget.CurrentBytes);
        // Disposing a lease that was already evicted must not subtract its 60 bytes again.
        first.Dispose();
        Assert.Equal(70, budget.CurrentBytes);
        // A single entry larger than the whole budget is refused outright.
        Assert.Throws<ArgumentOutOfRangeException>(() => budget.Register(101, () => { }));
    }

    [Fact]
    public void LinkPolicy_OpensOnlyHttpAndHttpsLinksWithAHost()
    {
        Assert.True(WorkerMarkdownLinkPolicy.TryGetOpenableUri("https://example.com/x", out _));
        Assert.False(WorkerMarkdownLinkPolicy.TryGetOpenableUri("javascript:alert(1)", out _));
        Assert.False(WorkerMarkdownLinkPolicy.TryGetOpenableUri("file:///etc/passwd", out _));
    }
}
