/*
 * Derives a SHA-256 fingerprint of which original files, and which frames within them, a set of
 * pages came from. DescribeAsync hashes the full bytes of each distinct file once, optionally
 * reusing a caller's cache. It pairs each file digest with the page's frame number in page order,
 * and Hash turns those pairs into a document fingerprint plus one fingerprint per page.
 * FromRetainedHashes rebuilds the same document fingerprint from hex file digests kept on the
 * pages, without opening any file.
 */
using System.Security.Cryptography;
using System.Linq;
using System.Buffers.Binary;

namespace ZaldaRen.DocumentEngine;

/// <summary>Cryptographic source provenance shared by stricter acceptance and barcode learning.</summary>
internal static class BarcodeSourceIdentity
{
    /// <summary>
    /// Hashes each original byte source and selected frame exactly once.
    /// </summary>
    public static async Task<string> ComputeAsync(
        IReadOnlyList<PageResult> pages,
        CancellationToken cancellationToken = default)
        => (await DescribeAsync(pages, cancellationToken).ConfigureAwait(false)).Document;

    internal static async Task<Description> DescribeAsync(
        IReadOnlyList<PageResult> pages,
        CancellationToken cancellationToken = default,
        // Absolute path → (length, last-write ticks, SHA-256). Callers own the
        // cache lifetime; the hash is rebuilt whenever the length or last-write time changes.
        IDictionary<string, (long Length, DateTime LastWriteUtc, byte[] Sha256)>? hashCache = null)
    {
        // Page order is kept, so the same pages in another order give a different fingerprint.
        var sources = pages
            .Select(page => (page.SourcePath, page.SourcePageNumber))
            .ToArray();
        if (sources.Length == 0 || sources.Any(source =>
            string.IsNullOrWhiteSpace(source.SourcePath) ||
            !Path.IsPathFullyQualified(source.SourcePath) ||
            source.SourcePageNumber <= 0))
        {
            throw new InvalidDataException(
                "Barcode learning requires original file and frame provenance for every page.");
        }

        var frames = new List<(byte[] Sha256, int PageNumber)>();
        // Within one call, a file digest is reused per full path, ignoring case. For example,
        // frames 1 and 2 of scan.pdf read the file once and yield (H, 1) and (H, 2).
        var hashes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = Path.GetFullPath(source.SourcePath);
            if (!hashes.TryGetValue(path, out var hash))
            {
                // A FileInfo is built only when a cache is supplied; its length and last-write
                // time decide whether the cached digest still applies.
                var fileInfo = hashCache == null ? null : new FileInfo(path);
                if (fileInfo != null
                    && hashCache.TryGetValue(path, out var cached)
                    && cached.Length == fileInfo.Length
                    && cached.LastWriteUtc == fileInfo.LastWriteTimeUtc)
                {
                    hash = cached.Sha256;
                }
                else
                {
                    var stream = new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        bufferSize: 64 * 1024,
                        FileOptions.Asynchronous | FileOptions.SequentialScan);
                    await using (stream.ConfigureAwait(false))
                    {
                        // Every empty file hashes to the same digest, so it cannot tell originals
                        // apart.
                        if (stream.Length == 0)
                            throw new InvalidDataException(
                                "An empty original cannot identify learning evidence.");
                        hash = await SHA256.HashDataAsync(stream, cancellationToken)
                            .ConfigureAwait(false);
                        // The cached length is taken from the open stream, and the timestamp is
                        // the one read from FileInfo before opening.
                        if (fileInfo != null)
                            hashCache[path] = (stream.Length, fileInfo.LastWriteTimeUtc, hash);
                    }
                }
                hashes.Add(path, hash);
            }
            frames.Add((hash, source.SourcePageNumber));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Each per-page entry is Hash over a single frame. It therefore equals what
        // FromRetainedHashes gives for that page alone when the page's retained hash is the file
        // digest.
        return new Description(
            Hash(frames),
            frames.Select(frame => Hash([frame])).ToArray());
    }

    internal static string? FromRetainedHashes(IReadOnlyList<PageResult> pages)
    {
        if (pages.Count == 0) return null;
        var frames = new List<(byte[] Sha256, int PageNumber)>();
        foreach (var page in pages)
        {
            var digest = page.TeachingSourceHash;
            // Sixty-four hex characters are the 32 bytes of a SHA-256 digest. Any page without
            // one, or with a non-positive frame, makes the whole result null rather than a partial
            // fingerprint.
            if (page.SourcePageNumber <= 0 || digest is not { Length: 64 }) return null;
            // Non-hex characters make FromHexString throw FormatException, which also becomes
            // null.
            try { frames.Add((Convert.FromHexString(digest), page.SourcePageNumber)); }
            catch (FormatException) { return null; }
        }
        return Hash(frames);
    }

    private static string Hash(IReadOnlyList<(byte[] Sha256, int PageNumber)> frames)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The input is a fixed prefix, then the frame count, then each frame's 32-byte file digest
        // followed by its little-endian page number. Two frames therefore add 4 + 2 × 36 bytes
        // after the prefix.
        hash.AppendData("ZaldaRen.BarcodeSource.v1"u8);
        // One 4-byte buffer is reused for the count and for every page number.
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, frames.Count);
        hash.AppendData(length);
        foreach (var frame in frames)
        {
            hash.AppendData(frame.Sha256);
            BinaryPrimitives.WriteInt32LittleEndian(length, frame.PageNumber);
            hash.AppendData(length);
        }

        // The result is the 32-byte digest as 64 uppercase hex characters.
        return Convert.ToHexString(hash.GetHashAndReset());
    }
    internal sealed record Description(string Document, IReadOnlyList<string> Pages);
}
