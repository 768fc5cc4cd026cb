namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Reprocessing reads the durable page images stored when the pages were
/// last read, instead of decoding the source again. A source's images are
/// taken only when every page has a stored reading with an existing image,
/// the pages are numbered 1..N in order, every reading names the same
/// whole-source hash, and every document the source fed is still sealed.
/// </summary>
internal static class StoredPageImages
{
    internal const string Switch = "ZALDAREN_REPROCESS_STORED_IMAGES";

    /// <summary>
    /// Reuse is on unless the variable is exactly "0" after trimming; an unset, empty or any other
    /// value leaves it on.
    /// </summary>
    internal static bool On { get => Environment.GetEnvironmentVariable(Switch)?.Trim() != "0"; }

    /// <summary>The reasons a page re-reads its source, named once.</summary>
    internal const string NoStoredReading = "no stored reading";
    internal const string PageNumbering = "page numbering";
    internal const string MissingImage = "missing image";
    internal const string SourceHashMissing = "source hash missing";
    internal const string SourceHashDiffers = "source hash differs";
    internal const string SealNotProved = "seal not proved";
    internal const string CopyFailed = "copy failed";

    /// <summary>
    /// The decline counts: live and atomic, one Interlocked increment per
    /// reason.
    /// </summary>
    internal static readonly string[] RefusalReasons =
    [
        NoStoredReading, PageNumbering, MissingImage,
        SourceHashMissing, SourceHashDiffers, SealNotProved, CopyFailed
    ];

    internal sealed class Refusals
    {
        /// <summary>
        /// One slot per entry of RefusalReasons, in the same order, so a reason's index is its
        /// slot.
        /// </summary>
        private readonly int[] _counts = new int[RefusalReasons.Length];

        internal void Add(string reason)
        {
            // An unknown reason finds no slot and is dropped without counting or throwing.
            var slot = Array.IndexOf(RefusalReasons, reason);
            if (slot >= 0) Interlocked.Increment(ref _counts[slot]);
        }

        internal int Count(string reason)
        {
            var slot = Array.IndexOf(RefusalReasons, reason);
            return slot < 0 ? 0 : Volatile.Read(ref _counts[slot]);
        }

        /// <summary>
        /// Each reason is read separately, so the total taken during concurrent increments is not a
        /// single snapshot.
        /// </summary>
        internal int Total => RefusalReasons.Sum(Count);

        public override string ToString() =>
            string.Join(", ", RefusalReasons.Select(reason => $"{reason} {Count(reason)}"));
    }

    /// <summary>
    /// Attaches the stored page images of every source which passes the
    /// checks, or the reason it was refused. Inert without the switch.
    /// </summary>
    /// <param name="sealsHold">Whether the document with the given id is
    /// still sealed.</param>
    internal static IReadOnlyList<ReviewedReprocessSource> Attach(
        IReadOnlyList<ReviewedReprocessSource> sources,
        ProcessResult previous,
        Func<string, bool> sealsHold)
    {
        // The source list is returned unchanged, null included, so callers need no separate path
        // when the switch is off.
        if (sources is null || !On) return sources;

        // Maps each source occurrence to the distinct ids of the documents its pages went into, so
        // the seal check covers every document a source fed.
        var documentsByOccurrence = previous.Documents
            .SelectMany(document => document.Pages.Select(page => (page.SourceOccurrenceId, document.Id)))
            .Where(pair => !string.IsNullOrWhiteSpace(pair.SourceOccurrenceId))
            .GroupBy(pair => pair.SourceOccurrenceId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(pair => pair.Id).Distinct(StringComparer.Ordinal).ToArray(), StringComparer.Ordinal);

        return [.. sources.Select(source =>
        {
            var (images, refusalReason) = Images(source, documentsByOccurrence, sealsHold);

            // A refused source states its reason on the output surface.
            return images is null
                ? source with { StoredImagesRefused = refusalReason }
                : source with { StoredImages = images };
        })];
    }

    private static (StoredSourceImages Images, string RefusalReason) Images(
        ReviewedReprocessSource source,
        IReadOnlyDictionary<string, string[]> documentsByOccurrence,
        Func<string, bool> sealsHold)
    {
        var readingValue = source.StoredReadings;
        // A zero or negative count is treated the same as no readings at all.
        if (readingValue is null || readingValue.Count <= 0)
            return (null, NoStoredReading);

        // A source with no frames has no pages to number.
        if (source.Frames.Count == 0)
            return (null, PageNumbering);

        // The frames, in page order, must be the contiguous 1..N stand of a
        // first read.
        var frames = source.Frames.OrderBy(frame => frame.SourcePageNumber).ToList();
        {
            // After sorting, page k must be numbered k + 1; a gap, duplicate or page numbered 0
            // fails here, as does any page not in the Active state.
            for (var k = 0; k < frames.Count; k++)
            {
                var frame = frames[k];
                if (frame.SourcePageNumber != k + 1 || frame.State is not ReviewedReprocessFrameState.Active)
                    return (null, PageNumbering);
            }
        }

        var sourceHash = (string)null;
        var copies = new List<(string Path, double Angle)>(frames.Count);
        for (var ordinal = 1; ordinal <= frames.Count; ordinal++)
        {
            // Readings are looked up by ordinal 1..N, so a missing page number refuses the whole
            // source rather than reusing part of it.
            if (!readingValue.TryGetValue(ordinal, out var reading))
                return (null, NoStoredReading);
            if (string.IsNullOrWhiteSpace(reading.PreviewPath) || !File.Exists(reading.PreviewPath))
                return (null, MissingImage);

            // Every page must carry the same whole-source hash.
            var pageSourceHash = reading.TeachingSourceHash;
            // Only a 64-character hash counts; a null, empty or shorter value is reported as
            // missing.
            if (pageSourceHash is not { Length: 64 })
                return (null, SourceHashMissing);
            // The first page's hash becomes the reference; the check that follows also runs on
            // that page and passes.
            sourceHash ??= pageSourceHash;
            if (!string.Equals(sourceHash, pageSourceHash, StringComparison.OrdinalIgnoreCase))
                return (null, SourceHashDiffers);
            // Paths are made absolute here so the later copy does not depend on the current
            // directory.
            copies.Add((Path.GetFullPath(reading.PreviewPath), reading.DeskewDegrees));
        }

        // Every document this source fed must still be sealed.
        if (documentsByOccurrence.TryGetValue(source.SourceOccurrenceId, out var documents) &&
            !documents.All(sealsHold))
            return (null, SealNotProved);

        // With at least one frame the loop has set the hash, so it is never null here.
        return (new StoredSourceImages(sourceHash, copies), null);
    }

    /// <summary>
    /// Whether the source file's whole-source hash still matches the hash the
    /// stored images were taken under.
    /// </summary>
    internal static async Task<bool> SourceUnchangedAsync(TeachingSourceHashes hashes, string file,
        StoredSourceImages images, CancellationToken token)
    {
        var hash = await hashes.ReadAsync(file, token);
        // A null hash, for instance an unreadable file, counts as changed.
        return hash is not null && hash.Equals(images.SourceHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies the stored images into the reprocessing run's own folder, or
    /// returns null when a copy fails.
    /// </summary>
    internal static IReadOnlyList<(string Path, double Angle)> CopyInto(StoredSourceImages images, string sourceRoot)
    {
        var writtenPages = new List<(string Path, double Angle)>(images.Pages.Count);
        try
        {
            for (var index = 0; index < images.Pages.Count; index++)
            {
                var (path, angle) = images.Pages[index];
                // Names follow page order with four-digit numbers, e.g. index 0 and ".png" give
                // "stored-0001.png".
                var target = Path.Combine(sourceRoot, $"stored-{index + 1:0000}{Path.GetExtension(path)}");
                // The copy goes to the unfinished path first, and a length mismatch throws before
                // the write completes.
                WholeFile.Write(target, unfinished =>
                {
                    File.Copy(path, unfinished);
                    if (new FileInfo(unfinished).Length != new FileInfo(path).Length)
                        throw new IOException("The stored page image was not copied whole.");
                }, false);
                writtenPages.Add((target, angle));
            }
            return writtenPages;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A failed copy falls back to decoding the source.
            return null;
        }
    }
}
