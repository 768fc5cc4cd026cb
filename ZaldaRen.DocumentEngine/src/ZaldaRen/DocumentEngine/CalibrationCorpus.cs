using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The pages the calibration search measures against, and the exact
/// answers every trial must reproduce.
///
/// The corpus is built from sample scans found on this machine, so each
/// machine scores trials against pages that replay on that machine.
/// </summary>
internal sealed class CalibrationCorpus
{
    /// <summary>
    /// Upper bound on pages per calibration; a directory with fewer than four scans is not used at
    /// all.
    /// </summary>
    internal const int PageCount = 16;

    internal IReadOnlyList<PageResult> Pages { get; }

    private CalibrationCorpus(IReadOnlyList<PageResult> pages) => Pages = pages;

    internal static string Root => Path.Combine(
        ParallelismProfileStore.Directory, "parallelism", "corpus");

    /// <summary>
    /// The sample scans used for calibration: up to <see cref="PageCount"/>
    /// scans, in file-name order, from the first candidate directory that
    /// holds at least four. Directories with fewer are skipped.
    /// </summary>
    internal static IReadOnlyList<string> SampleScans()
    {
        var relative = Path.Combine("accounts_payable_small_set", "scans");
        // Candidates are tried in this order; the first with four or more matching scans wins,
        // even if a later one holds more.
        foreach (var candidate in new[]
        {
            Path.Combine(ZaldaRenPaths.DataRoot, "samples", relative),
            Path.Combine(ZaldaRenPaths.RuntimePackRoot, "sample-documents", relative),
            Path.Combine(AppContext.BaseDirectory, "..", "sample-documents", relative),
            Path.Combine(AppContext.BaseDirectory, "sample-documents", relative),
        })
        {
            if (!Directory.Exists(candidate)) continue;
            // Extension match is case-insensitive and names sort ordinally ignoring case, so every
            // machine with the same files takes the same pages.
            var scans = Directory.EnumerateFiles(candidate)
                .Where(f => Path.GetExtension(f).ToLowerInvariant()
                    is ".tif" or ".tiff" or ".png" or ".jpg" or ".pdf")
                .Order(StringComparer.OrdinalIgnoreCase)
                .Take(PageCount)
                .ToList();
            if (scans.Count >= 4) return scans;
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// Rasterises the first page of each sample scan to a PNG in its own
    /// directory, unless it is already there, and returns whichever exist,
    /// in sample order.
    /// </summary>
    internal static IReadOnlyList<string> Previews()
    {
        var previews = new List<string>();
        foreach (var (scan, index) in SampleScans().Select((s, i) => (s, i)))
        {
            // Directory is named by the scan's position in sample order, so reordered or replaced
            // samples reuse another scan's cached preview.
            var scanDirectory = Path.Combine(Root, $"sample-{index:00}");
            var png = Path.Combine(scanDirectory, "page-0001.png");
            if (!File.Exists(png))
            {
                Directory.CreateDirectory(scanDirectory);
                // Only the first yielded page is needed; breaking stops further pages being
                // rasterised.
                foreach (var _ in DocumentPipeline.Rasterize(scan, scanDirectory)) break;
            }
            // Rasterising may not leave the PNG, so such scans are dropped and previews can be
            // shorter than the samples.
            if (File.Exists(png)) previews.Add(png);
        }
        return previews;
    }

    /// <summary>
    /// Wraps already-produced OCR output, one read per preview, into pages
    /// with no barcodes that the trial compositor can merge and extraction
    /// can score.
    /// </summary>
    internal static CalibrationCorpus FromOcr(
        IReadOnlyList<string> previews, IReadOnlyList<OcrPageResult> reads) =>
        new(previews.Select((preview, index) => DocumentPipeline.ComposePage(
            1,
            preview,
            System.Threading.Tasks.Task.FromResult(reads[index]),
            new DocumentPipeline.TimedBarcodes(
                Array.Empty<BarcodeResult>(), 0.0))).ToList());

    /// <summary>
    /// The exactness reference for one page: every word's text, box and line
    /// index, one word per line, in reading order. A shape that reorders words
    /// or moves a box by a pixel answers differently.
    /// </summary>
    internal static string Answer(OcrPageResult read) => string.Join("\n", read.Words
        .Select(w => $"{w.Text}|{w.Box.X},{w.Box.Y},{w.Box.Width},{w.Box.Height}|{w.LineIndex}"));
}
