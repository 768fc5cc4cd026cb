namespace ZaldaRen.DocumentEngine;

/// <summary>
/// A page's stored OCR reading, reused when reprocessing instead of reading
/// the page again. Setting the switch to "0" turns reuse off.
/// </summary>
internal sealed class StoredPageReading
{
    internal const string Switch = "ZALDAREN_REPROCESS_STORED_READINGS";

    /// <summary>
    /// As with stored images, only "0" after trimming turns reuse off.
    /// </summary>
    internal static bool On { get => Environment.GetEnvironmentVariable(Switch)?.Trim() != "0"; }

    /// <summary>Readings actually reused and readings REFUSED by the identity
    /// check — live and atomic.</summary>
    internal int Reused => Volatile.Read(ref _reused);

    internal int Refused => Volatile.Read(ref _refused);
    /// <summary>
    /// Per-instance counters, changed only through Interlocked so concurrent Find calls stay exact.
    /// </summary>
    private int _reused;
    private int _refused;

    /// <summary>
    /// One map per occurrence, keyed by source page number. A page number
    /// held by more than one stored page is left out. Inert without the
    /// switch.
    /// </summary>
    internal static IReadOnlyList<ReviewedReprocessSource> Attach(
        IReadOnlyList<ReviewedReprocessSource> sources, ProcessResult previous)
    {
        if (sources is null || !On) return sources;
        // Pages with no occurrence id or a page number of 0 or less cannot be keyed and are
        // skipped.
        var byOccurrence = previous.Documents.SelectMany(document => document.Pages)
            .Where(page => !string.IsNullOrWhiteSpace(page.SourceOccurrenceId) && page.SourcePageNumber > 0)
            .GroupBy(page => page.SourceOccurrenceId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key,
                group => group.GroupBy(page => page.SourcePageNumber)
                    .Where(pages => pages.Count() == 1)
                    .ToDictionary(pages => pages.Key, pages => pages.First()),
                StringComparer.Ordinal);
        // An occurrence whose map ends up empty is left with no stored readings, so later checks
        // report no stored reading.
        return [.. sources.Select(source =>
            byOccurrence.TryGetValue(source.SourceOccurrenceId, out var readings) && readings.Count > 0
                ? source with { StoredReadings = readings }
                : source)];
    }

    /// <summary>
    /// Reuses one stored reading or declines:
    /// <list type="bullet">
    /// <item>no stored reading at (occurrence, page) — the page is read again;</item>
    /// <item>a reading stored under an OCR profile that cannot be reused —
    /// the page is read again;</item>
    /// <item>the stored reading was taken from a different image than this
    /// page's — the page is read again and the refusal is counted.</item>
    /// </list></summary>
    internal PageResult Find(ReviewedReprocessSource source, int sourcePageNumber,
        string pagePath, string ocrProfile)
    {
        if (source?.StoredReadings is null ||
            !source.StoredReadings.TryGetValue(sourcePageNumber, out var reading))
            return null;
        // A profile mismatch returns null without counting; only image mismatches add to the
        // refused count.
        if (!OcrReadingProfile.CanReuse(reading, ocrProfile)) return null;
        if (!SharedPageReading.SameImage(reading.PreviewPath, pagePath))
        {
            Interlocked.Increment(ref _refused);
            return null;
        }

        // Counted before the copy is built, so the counter includes every reading returned from
        // here.
        Interlocked.Increment(ref _reused);
        // The first read's boundary verdict is not carried into a
        // re-decoding run.
        return reading with
        {
            StartsNewDocument = false,
            BoundaryConfidence = 0,
            BoundaryReasons = null,
            SourceSeparation = null,
            SourceKind = null,
            DetectedStart = null,
            DetectedByRulesOnly = false,
            SuppressedStartConfidence = 0,
            // The receipts go with the verdict they describe.
            BoundaryImprovementReceipt = null,
            BoundaryLessonReceipts = null
        };
    }
}
