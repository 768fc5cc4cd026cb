namespace ZaldaRen.DocumentEngine;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Re-reading is waste. Several callers read the same unchanged document and produce the
/// same answer: the layout reader is asked the same questions about the same pages, the
/// table proposal is built again from the same rendered pages, and the same page image is
/// scanned for its words again. Those reads are slow.
/// <para>
/// Each memo returns, within the same process and for the same answers, exactly what a
/// fresh read returns. A key that might not name the same content is not a cache key, so
/// every key here is a content hash and every memo stores the immutable answer, never the
/// object that produced it. Set ZALDAREN_FASTER_READING_MEMO=0 to turn the memos off.
/// </para>
/// </summary>
internal static class FasterReadingMemo
{
    internal const string Switch = "ZALDAREN_FASTER_READING_MEMO";

    // A memo that never released would pin a whole run's answers in a long-lived host, so
    // past this many entries the memo is emptied rather than grown.
    private const int Capacity = 20000;

    /// <summary>
    /// Only the value 0, ignoring surrounding spaces, turns the memos off; an unset or any other
    /// value leaves them on, and it is read on each call.
    /// </summary>
    internal static bool Enabled
        => !string.Equals(Environment.GetEnvironmentVariable(Switch)?.Trim(), "0", StringComparison.Ordinal);

    /// <summary>
    /// The three counts are read one after another, so under concurrent writes the sum is a
    /// snapshot, not an exact total.
    /// </summary>
    internal static int Entries => Layout.Count + Tables.Count + Ocr.Count;

    internal static int LayoutHits => Volatile.Read(ref _layoutHits);
    internal static int TableHits => Volatile.Read(ref _tableHits);
    internal static int OcrHits => Volatile.Read(ref _ocrHits);
    private static int _layoutHits;
    private static int _tableHits;
    private static int _ocrHits;

    // The answer the reader gives for a page and a question. Spans are stored by the page's
    // position in the request rather than by its number, so a hit maps them back onto the
    // page numbers of the request that asks.
    private sealed record LayoutAnswer(LayoutQaResult Meta, IReadOnlyList<(int Page, int FirstWord, int LastWord, double Probability)> Spans);

    private static readonly ConcurrentDictionary<string, LayoutAnswer> Layout = new(StringComparer.Ordinal);

    // The layout reader, once per unchanged batch of questions. The same pages with the
    // same questions always give the same spans. Each question's answer is stored on its
    // own, keyed by what that question's reading is read from -- the pages' words and the
    // question itself -- so a batch asked again finds the questions it already answered.
    internal static Func<LayoutQaRequest, CancellationToken, Task<LayoutQaResult>> Layouts(
        Func<LayoutQaRequest, CancellationToken, Task<LayoutQaResult>> read)
        => async (request, token) =>
        {
            var document = LayoutDocumentKey(request);
            var keys = request.Fields
                .Select(field => $"{document}\u0001{field.Name}\u0001{field.Question}")
                .ToArray();
            var numbers = request.Pages.Select(page => page.Number).ToArray();

            var answers = keys.Select(key => Layout.TryGetValue(key, out var answer) ? answer : null).ToArray();
            // A batch with no questions never counts as a hit, and one unanswered question sends
            // the whole batch to the reader again.
            if (answers.Length > 0 && answers.All(answer => answer is not null))
            {
                Interlocked.Increment(ref _layoutHits);
                var settled = answers[0]!.Meta;
                var answered = new Dictionary<string, List<LayoutQaSpan>>(StringComparer.Ordinal);
                // Each stored answer carries its own question's spans; the shared metadata is
                // read off the first one.
                for (var i = 0; i < request.Fields.Count; i++)
                {
                    // Spans whose stored position lies past this request's page count are dropped
                    // rather than mapped onto a page the request does not have.
                    answered[request.Fields[i].Name] = answers[i]!.Spans
                        .Where(span => span.Page < numbers.Length)
                        .Select(span => new LayoutQaSpan(numbers[span.Page], span.FirstWord, span.LastWord, span.Probability))
                        .ToList();
                }
                // Only the timings are reset; the rest of the metadata is the stored answer's.
                return settled with { LoadMilliseconds = 0, ExtractionMilliseconds = 0, Answers = answered };
            }

            var fresh = await read(request, token).ConfigureAwait(false);
            Trim(Layout);
            // When a page number repeats in the request, its first position wins, so a stored span
            // always maps back to one position.
            var position = numbers.Select((number, index) => (number, index)).GroupBy(item => item.number).ToDictionary(group => group.Key, group => group.First().index);
            for (var i = 0; i < request.Fields.Count; i++)
            {
                if (!fresh.Answers.TryGetValue(request.Fields[i].Name, out var spans)) continue;
                // A question whose spans name a page outside this request is not stored, since its
                // spans could not be kept as positions; the other questions of the batch still
                // are.
                if (spans.Any(span => !position.ContainsKey(span.Page))) continue;
                Layout[keys[i]] = new LayoutAnswer(
                    fresh with { Answers = new Dictionary<string, List<LayoutQaSpan>>() },
                    spans.Select(span => (position[span.Page], span.FirstWord, span.LastWord, span.Probability)).ToList());
            }
            return fresh;
        };

    // The table proposal is keyed by the rendered pages, their words and the designed
    // columns.
    internal static Func<IReadOnlyList<PageResult>, CancellationToken, Task<FastTableProposal>> TableReads(
        Func<IReadOnlyList<PageResult>, CancellationToken, Task<FastTableProposal>> read,
        FastTableMapper.DesignedColumns designed)
        => async (pages, token) =>
        {
            var key = TableKey(pages, designed);
            var numbers = pages.Select(page => page.Number).ToArray();
            if (key is not null && Tables.TryGetValue(key, out var cached))
            {
                Interlocked.Increment(ref _tableHits);
                // Positions that fall outside this request become -1 rather than throwing, so a
                // hit always returns a proposal.
                return Renumber(cached, index => index >= 0 && index < numbers.Length ? numbers[index] : -1);
            }

            var fresh = await read(pages, token).ConfigureAwait(false);
            if (key is null) return fresh;

            // A proposal that names a page outside this request is not stored: its numbers
            // could not be mapped onto positions in the request.
            var position = numbers.Select((number, index) => (number, index)).GroupBy(item => item.number).ToDictionary(group => group.Key, group => group.First().index);
            // The check covers every place a proposal names a page: its source pages, each table,
            // each cell and each region.
            if (!PageNumbersOf(fresh).All(position.ContainsKey))
            {
                return fresh;
            }

            Trim(Tables);
            // Stored by position, so the same pages asked under other numbers map back onto the
            // numbers of the request that asks.
            Tables[key] = Renumber(fresh, number => position[number]);
            return fresh;
        };

    private static IEnumerable<int> PageNumbersOf(FastTableProposal proposal)
        => proposal.SourcePageNumbers
            .Concat(proposal.Tables.Select(table => table.PageNumber))
            .Concat(proposal.Tables.SelectMany(table => table.Cells).Select(cell => cell.PageNumber))
            .Concat((proposal.Regions ?? Array.Empty<FastTableRegion>()).Select(region => region.PageNumber));

    private static FastTableProposal Renumber(FastTableProposal proposal, Func<int, int> map)
        => proposal with
        {
            SourcePageNumbers = proposal.SourcePageNumbers.Select(map).ToList(),
            Tables = proposal.Tables.Select(table => table with
            {
                PageNumber = map(table.PageNumber),
                Cells = table.Cells.Select(cell => cell with { PageNumber = map(cell.PageNumber) }).ToList()
            }).ToList(),
            Regions = proposal.Regions?.Select(region => region with { PageNumber = map(region.PageNumber) }).ToList()
        };

    // Table proposals, keyed by the rendered pages' bytes, their words and the designed
    // columns, with page numbers stored as positions in the request.
    private static readonly ConcurrentDictionary<string, FastTableProposal> Tables = new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, object?> Ocr = new(StringComparer.Ordinal);

    internal static async Task<T?> OcrAsync<T>(bool on, string kind, string imagePath, OcrBox region,
        Func<Task<T?>> read) where T : class
    {
        // Turned off, or with an image that cannot be hashed, the scan is read fresh and nothing
        // is stored.
        var image = on ? ImageHash(imagePath) : null;
        if (image is null) return await read().ConfigureAwait(false);

        // The scan's words are read off unchanged unless the rendered image changed.
        var key = $"{kind}\u0001{image}\u0001{region.X},{region.Y},{region.Width},{region.Height}";
        // An entry stored as null, or under another answer type for the same key, does not match
        // and is read again; a null answer is stored and overwritten on the next read.
        if (Ocr.TryGetValue(key, out var hit) && hit is T seen)
        {
            Interlocked.Increment(ref _ocrHits);
            return seen;
        }

        var fresh = await read().ConfigureAwait(false);
        Trim(Ocr);
        Ocr[key] = fresh;
        return fresh;
    }

    // The hash of an image file, keyed by its path, size and write time, so an unchanged
    // file is read once.
    private static readonly ConcurrentDictionary<string, string> ImageHashes = new(StringComparer.OrdinalIgnoreCase);

    private static string? ImageHash(string path)
    {
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists) return null;
            // The path, size and write time stand in for the content, so the file is hashed again
            // only when one of them changes; the table is compared without case, so two paths
            // differing only in case share one hash.
            var identity = $"{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}";
            if (ImageHashes.TryGetValue(identity, out var known)) return known;
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file.FullName)));
            // Cleared whole at the same cap as the memos, so the hash table cannot grow without
            // bound either.
            if (ImageHashes.Count >= Capacity) ImageHashes.Clear();
            ImageHashes[identity] = hash;
            return hash;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    // The layout reader's document key: the model, and every page's words with their boxes.
    private static string? LayoutDocumentKey(LayoutQaRequest request)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A request without a model keys under a fixed name, kept apart from every model's hash.
        Append(hash, request.Model?.Sha256 ?? "base");
        foreach (var page in request.Pages)
        {
            // Each page opens with a marker, so words moved from one page to the next give another
            // key.
            Append(hash, "\u0002" + "page");
            foreach (var word in page.Words)
                Append(hash, word.Text + "\u0001" + string.Join(",", word.Box));
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static string? TableKey(IReadOnlyList<PageResult> pages, FastTableMapper.DesignedColumns? designed)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Append(hash, designed is null ? "none" : string.Join("|", designed.Names));
        try
        {
            foreach (var page in pages)
            {
                // Any page without a rendered image makes the whole request unkeyed, so its
                // proposal is neither looked up nor stored.
                if (string.IsNullOrWhiteSpace(page.PreviewPath) || !File.Exists(page.PreviewPath)) return null;
                // The orientation and pixel size enter the key, so the same bytes rendered at
                // another size or turn give another key.
                Append(hash, "\u0002" + "page" + page.OrientationDegrees + "," + page.PixelWidth + "," + page.PixelHeight);
                hash.AppendData(File.ReadAllBytes(page.PreviewPath));
                foreach (var word in page.Words)
                    Append(hash, word.Text + "\u0001" + word.Box.X + "," + word.Box.Y + "," + word.Box.Width + "," + word.Box.Height);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static void Append(IncrementalHash hash, string text)
    {
        hash.AppendData(Encoding.UTF8.GetBytes(text));
        // A zero byte after every piece keeps neighbouring pieces from running together: "ab" then
        // "c" hashes apart from "a" then "bc".
        hash.AppendData([0]);
    }

    private static void Trim<T>(ConcurrentDictionary<string, T> memo)
    {
        // The memo is emptied whole rather than pruned; a clear racing with other writers may drop
        // entries just added, which only costs a later re-read.
        if (memo.Count >= Capacity) memo.Clear();
    }
}
