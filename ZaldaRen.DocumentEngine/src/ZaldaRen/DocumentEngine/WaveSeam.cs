using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Decides what is part of the file a wave is still building, as distinct from what is finished.
/// </summary>
/// <remarks>
/// The trailing document is simply what the wave has produced so far, and the pages after it may
/// go on to belong to it rather than to something new. Delivering it anyway would end a file that
/// is still open.
/// </remarks>
internal static class WaveSeam
{
    /// <summary>
    /// Splits <paramref name="addition"/> at the one boundary that is not a boundary in the source,
    /// keeping the part the wave should hold back and reporting how far the part that is being
    /// delivered extends into <paramref name="files"/>.
    /// </summary>
    /// <param name="addition">What the wave's latest round closed.</param>
    /// <param name="files">
    /// The source files the wave is journalling, in order.
    /// </param>
    /// <returns>
    /// The portion to deliver, and <c>consumed</c>: the length of the prefix of <paramref
    /// name="files"/> that the returned portion closes. Zero means everything was held back and
    /// there is nothing to deliver yet.
    /// </returns>
    internal static (ProcessResult Delivered, int Consumed) HoldTrailingDocument(
        ProcessResult addition,
        IReadOnlyList<string> files)
    {
        ArgumentNullException.ThrowIfNull(addition);
        ArgumentNullException.ThrowIfNull(files);

        // The sources this wave covers, by path, so a page's position among them is one lookup.
        var fileIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < files.Count; index++)
        {
            // TryAdd keeps the first position when two entries normalize to the same path, so a
            // repeated source resolves to its earliest index.
            fileIndex.TryAdd(Normalize(files[index]), index);
        }

        var documents = addition.Documents;

        // Index 0 is the document that continues the file already open, and by construction it
        // starts at page 0 - a fresh file opens only on a boundary, and a boundary closes the one
        // it began. Neither it nor anything before it is the trailing document.
        var held = 0;
        var consumed = 0;

        // Walking from the end means the first document that qualifies is the latest cut, so the
        // held-back part is as short as possible.
        for (var index = documents.Count - 1; index > 0; index--)
        {
            var first = documents[index].Pages.OrderBy(static page => page.Number).FirstOrDefault();
            // A document with no pages, or whose first page names no known source, offers no cut
            // of its own; the search moves on to an earlier document.
            if (first is null || Index(first) is not { } start)
            {
                continue;
            }

            // A document that opens at the top of a source can be cut off from everything before
            // it, provided all of that lies in earlier sources.
            if (first.SourcePageNumber <= 1)
            {
                // Every page of every document before this one, mapped to its source index, or
                // null where the source is unknown.
                var precursors = documents
                    .Take(index)
                    .SelectMany(static document => document.Pages)
                    .Select(Index)
                    .ToList();

                // A document before this one with no resolvable source cannot be ruled out as the
                // page's predecessor, so delivering the longer prefix would be a guess.
                if (precursors.Count == 0)
                {
                    break;
                }
                if (precursors.Any(static value => value is null))
                {
                    break;
                }

                // The latest source any earlier page came from; only if it lies strictly before
                // this document's source do the two sides share no source.
                var furthest = precursors.Max(static value => value!.Value);
                if (furthest < start)
                {
                    held = index;
                    // Sources up to and including the furthest precursor are closed; for example,
                    // precursors reaching index 2 give consumed 3.
                    consumed = furthest + 1;
                    break;
                }
            }
        }

        // Every document starts where the previous one ended, so once the cut is found, everything
        // after it is part of whatever the wave has still to write.
        if (held == 0)
        {
            // Nothing can be delivered, so the counts and boundary pages are emptied too; a null
            // blank count stays null so "not tracked" is kept distinct from zero.
            return (
                addition with
                {
                    Documents = [],
                    BlankPagesRemoved = addition.BlankPagesRemoved is null ? null : 0,
                    RemovedBoundaryPages = []
                },
                0);
        }

        var kept = documents.Take(held).ToList();
        // Blank boundary pages from held-back sources leave the delivered count, since they will
        // be counted again when those sources are delivered.
        var droppedBlanks = (addition.RemovedBoundaryPages ?? [])
            .Count(page => Index(page) is { } at && at >= consumed && page.Blank);

        return (
            addition with
            {
                Documents = kept,
                BlankPagesRemoved = addition.BlankPagesRemoved is { } blanks ? Math.Max(0, blanks - droppedBlanks) : null,

                // Boundary pages from the held-back sources go with them.
                RemovedBoundaryPages = addition.RemovedBoundaryPages?.Where(page => Index(page) is not { } at || at < consumed).ToArray()
            },
            consumed);

        // Null for a blank path or one outside this wave's files; callers treat that as
        // unresolvable, not as index 0.
        int? Index(PageResult page)
            => string.IsNullOrWhiteSpace(page.SourcePath)
                || !fileIndex.TryGetValue(Normalize(page.SourcePath), out var index)
                ? null
                : index;
    }

    /// <summary>
    /// Source paths do not always reach the engine in the same form, so the same file can come
    /// back in forms that string comparison would call different files.
    /// </summary>
    private static string Normalize(string path)
    {
        try
        {
            // GetFullPath throws on malformed paths; the raw string is then used, so such a path
            // matches only itself.
            return Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }
}
