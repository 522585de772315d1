using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Taldevan.Desktop.Features.Marketplace.Services;

/// <summary>
/// Keeps downloaded release files encrypted at rest with AES-GCM under a random per-install key that
/// lives in a user-only file beside them. Each file is a header and a run of sealed chunks; every
/// chunk is bound to the file's relative path, its index and whether it is the last, so a changed,
/// reordered, truncated or moved file fails to open instead of being read.
/// </summary>
internal sealed class MarketplaceEncryptedAssetStore
{
    private const int KeySize = 32;
    private const int ChunkSize = 64 * 1024;
    private const int NoncePrefixSize = 8;
    private static readonly byte[] Magic = "MKA1"u8.ToArray();

    private readonly string _keyPath;
    private readonly string _assetRoot;
    private readonly object _keyGate = new();
    private byte[]? _key;

    public MarketplaceEncryptedAssetStore()
        : this(DaldalixDesktopProduct.ResolveLocalAppDataPath("Marketplace"))
    {
    }

    public MarketplaceEncryptedAssetStore(string rootPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootPath);
        var root = Path.GetFullPath(rootPath);
        _keyPath = Path.Combine(root, "asset-store.key");
        _assetRoot = Path.Combine(root, "releases");
    }

    public bool Exists(string relativePath) => File.Exists(ResolvePath(relativePath));

    /// <summary>
    /// Names of the folders directly under a relative folder; a missing folder has none.
    /// </summary>
    public IReadOnlyList<string> ListDirectories(string relativePath)
    {
        var path = ResolvePath(relativePath);
        return Directory.Exists(path)
            ? Directory.GetDirectories(path).Select(Path.GetFileName).OfType<string>().ToArray()
            : [];
    }

    /// <summary>
    /// Encrypts the source into the file at the relative path, replacing any file there only once
    /// the new one is complete. More than maxBytes from the source fails the write. The result
    /// gives the plain size and SHA-256, for the caller to check against what it expected.
    /// </summary>
    public async Task<MarketplaceEncryptedAssetWriteResult> WriteAsync(
        string relativePath,
        Stream source,
        long maxBytes,
        IProgress<long>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        var path = ResolvePath(relativePath);
        var key = GetOrCreateKey();
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        var noncePrefix = RandomNumberGenerator.GetBytes(NoncePrefixSize);
        var plain = new byte[ChunkSize];
        var sealedChunk = new byte[ChunkSize];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var lengthBytes = new byte[sizeof(int)];
        long total = 0;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var aes = new AesGcm(key, tag.Length);
        try
        {
            await using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await output.WriteAsync(Magic, cancellationToken).ConfigureAwait(false);
                await output.WriteAsync(noncePrefix, cancellationToken).ConfigureAwait(false);
                uint index = 0;
                while (true)
                {
                    var read = await source.ReadAtLeastAsync(plain, ChunkSize, throwOnEndOfStream: false, cancellationToken)
                        .ConfigureAwait(false);
                    total += read;
                    if (total > maxBytes)
                    {
                        throw new InvalidDataException("The asset is larger than expected.");
                    }

                    hash.AppendData(plain, 0, read);
                    // The source's end is marked by a last chunk of its own, which may be empty.
                    var isFinal = read < ChunkSize;
                    aes.Encrypt(
                        BuildNonce(noncePrefix, index),
                        plain.AsSpan(0, read),
                        sealedChunk.AsSpan(0, read),
                        tag,
                        BuildAssociatedData(relativePath, index, isFinal));
                    BinaryPrimitives.WriteInt32BigEndian(lengthBytes, read);
                    await output.WriteAsync(lengthBytes, cancellationToken).ConfigureAwait(false);
                    await output.WriteAsync(sealedChunk.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    await output.WriteAsync(tag, cancellationToken).ConfigureAwait(false);
                    progress?.Report(total);
                    if (isFinal)
                    {
                        break;
                    }

                    index = checked(index + 1);
                }
            }

            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }

        return new MarketplaceEncryptedAssetWriteResult(total, Convert.ToHexStringLower(hash.GetHashAndReset()));
    }

    /// <summary>
    /// Decrypts the whole file before handing back any byte, so a damaged or altered file throws a
    /// CryptographicException (or InvalidDataException for a broken layout) and never yields part
    /// of its content.
    /// </summary>
    public async Task<Stream> OpenReadAsync(string relativePath, CancellationToken cancellationToken)
    {
        var path = ResolvePath(relativePath);
        var key = GetOrCreateKey();
        var plain = new MemoryStream();
        var header = new byte[Magic.Length + NoncePrefixSize];
        var lengthBytes = new byte[sizeof(int)];
        var tag = new byte[AesGcm.TagByteSizes.MaxSize];
        var sealedChunk = new byte[ChunkSize];
        var chunk = new byte[ChunkSize];
        using var aes = new AesGcm(key, tag.Length);
        await using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            await input.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
            if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            {
                throw new InvalidDataException("The asset file has an unknown layout.");
            }

            var noncePrefix = header.AsSpan(Magic.Length).ToArray();
            uint index = 0;
            while (true)
            {
                // A file cut short ends inside a chunk or before the last one, and fails here.
                await input.ReadExactlyAsync(lengthBytes, cancellationToken).ConfigureAwait(false);
                var length = BinaryPrimitives.ReadInt32BigEndian(lengthBytes);
                if (length is < 0 or > ChunkSize)
                {
                    throw new InvalidDataException("The asset file has a broken chunk.");
                }

                await input.ReadExactlyAsync(sealedChunk.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
                await input.ReadExactlyAsync(tag, cancellationToken).ConfigureAwait(false);
                var isFinal = length < ChunkSize;
                aes.Decrypt(
                    BuildNonce(noncePrefix, index),
                    sealedChunk.AsSpan(0, length),
                    tag,
                    chunk.AsSpan(0, length),
                    BuildAssociatedData(relativePath, index, isFinal));
                plain.Write(chunk, 0, length);
                if (isFinal)
                {
                    break;
                }

                index = checked(index + 1);
            }

            if (input.Position != input.Length)
            {
                throw new InvalidDataException("The asset file has data after its last chunk.");
            }
        }

        plain.Position = 0;
        return plain;
    }

    public void DeleteDirectory(string relativePath)
    {
        var path = ResolvePath(relativePath);
        if (Directory.Exists(path))
        {
            Directory.Delete(path, recursive: true);
        }
    }

    /// <summary>
    /// Relative paths use '/' and must stay under the asset folder.
    /// </summary>
    private string ResolvePath(string relativePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);
        var path = Path.GetFullPath(Path.Combine(_assetRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(_assetRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new ArgumentException("The path leaves the asset folder.", nameof(relativePath));
        }

        return path;
    }

    /// <summary>
    /// The key is made once per install and kept readable by the user only. If two stores race to
    /// make it, the one that loses reads the winner's key.
    /// </summary>
    private byte[] GetOrCreateKey()
    {
        lock (_keyGate)
        {
            if (_key is not null)
            {
                return _key;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_keyPath)!);
            if (!File.Exists(_keyPath))
            {
                var created = RandomNumberGenerator.GetBytes(KeySize);
                try
                {
                    using var stream = new FileStream(_keyPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    if (!OperatingSystem.IsWindows())
                    {
                        File.SetUnixFileMode(_keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    }

                    stream.Write(created);
                    _key = created;
                    return _key;
                }
                catch (IOException) when (File.Exists(_keyPath))
                {
                }
            }

            var key = File.ReadAllBytes(_keyPath);
            if (key.Length != KeySize)
            {
                throw new InvalidDataException("The asset store key is damaged.");
            }

            _key = key;
            return _key;
        }
    }

    private static byte[] BuildNonce(ReadOnlySpan<byte> prefix, uint index)
    {
        var nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
        prefix.CopyTo(nonce);
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(NoncePrefixSize), index);
        return nonce;
    }

    private static byte[] BuildAssociatedData(string relativePath, uint index, bool isFinal)
    {
        var pathBytes = Encoding.UTF8.GetBytes(relativePath.Replace('\\', '/'));
        var data = new byte[pathBytes.Length + sizeof(uint) + 1];
        pathBytes.CopyTo(data, 0);
        BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(pathBytes.Length), index);
        data[^1] = isFinal ? (byte)1 : (byte)0;
        return data;
    }
}
