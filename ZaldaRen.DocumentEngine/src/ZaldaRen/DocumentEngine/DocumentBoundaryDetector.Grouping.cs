using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Splits an ordered page stream into documents. A page starts a document when it opens a new
/// source file, carries a separator sheet or the job's document-start barcode, is already marked
/// as a start (a hard start), is judged a start by the reader, or matches a learned opening.
/// Learned lessons hold pages together: where the job's openings are closed (documents start only
/// on openings), a page that matches no opening continues the document; a taught continuation
/// keeps its page with the one before it. Also the page terms the boundary learners share.
/// </summary>
internal static partial class DocumentBoundaryDetector
{
    /// <summary>Lines at the top of a page that hold its opening.</summary>
    private const int OpeningLines = 8;

    /// <summary>Lines at the top of a page that hold its header wording.</summary>
    private const int HeaderLines = 20;

    /// <summary>A separator sheet's barcode carries this marker (as <see cref="BreakSheetPages"/> reads it).</summary>
    private const string SeparatorMarker = "DOCSTART";

    internal const string NewAcquisitionReason = "New acquisition";

    /// <summary>Groups pages by the reader's per-page boundary decisions and the pages' own marks.</summary>
    internal static IReadOnlyList<PageGroup> Group(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<SemanticBoundaryDecision>? decisions) =>
        Group(pages, decisions, mode: null);

    /// <summary>
    /// Groups pages under a separation mode ("automatic", "automatic-barcode", "existing-barcode"
    /// with its barcode prefix, "zaldaren-separator", "file-per-document") with the job's learned
    /// openings and continuations. With <paramref name="hasExactPageHashes"/>, pages are known
    /// originals, so a page that repeats the previous page exactly (a rescanned sheet) continues it.
    /// </summary>
    internal static IReadOnlyList<PageGroup> Group(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<SemanticBoundaryDecision>? decisions = null,
        string? mode = null,
        string? barcodePrefix = null,
        IReadOnlyList<BoundaryOpeningProfile>? openings = null,
        IReadOnlyList<BoundaryContinuationProfile>? continuations = null,
        BoundaryTuning? tuning = null,
        bool hasExactPageHashes = false)
    {
        ArgumentNullException.ThrowIfNull(pages);
        var groups = new List<PageGroup>();
        if (pages.Count == 0)
        {
            return groups;
        }
        tuning ??= BoundaryTuning.InForce;
        string separation = (mode ?? "automatic").Trim().ToLowerInvariant();
        var byPage = new Dictionary<int, SemanticBoundaryDecision>();
        foreach (var decision in decisions ?? [])
        {
            byPage.TryAdd(decision.PageNumber, decision);
        }
        bool closed = ClosedOpeningsInForce(openings, tuning);
        var current = new List<PageResult>();
        double confidence = 1;
        IReadOnlyList<string> reasons = [];

        for (int index = 0; index < pages.Count; index++)
        {
            var page = pages[index];
            var (starts, startConfidence, why) = index == 0
                ? (true, Math.Max(page.BoundaryConfidence, 1d), page.BoundaryReasons is { Count: > 0 } own ? own : ["First page"])
                : Decide(pages, index, separation, barcodePrefix, byPage, openings, continuations, tuning, closed, hasExactPageHashes);
            if (starts && current.Count > 0)
            {
                groups.Add(new PageGroup(current.ToArray(), confidence, reasons));
                current.Clear();
            }
            if (starts)
            {
                confidence = startConfidence;
                reasons = why;
                current.Add(page with { StartsNewDocument = true, BoundaryConfidence = startConfidence, BoundaryReasons = why });
            }
            else
            {
                current.Add(page.StartsNewDocument ? page with { StartsNewDocument = false } : page);
            }
        }
        groups.Add(new PageGroup(current.ToArray(), confidence, reasons));
        return groups;
    }

    private static (bool Starts, double Confidence, IReadOnlyList<string> Reasons) Decide(
        IReadOnlyList<PageResult> pages,
        int index,
        string mode,
        string? barcodePrefix,
        IReadOnlyDictionary<int, SemanticBoundaryDecision> decisions,
        IReadOnlyList<BoundaryOpeningProfile>? openings,
        IReadOnlyList<BoundaryContinuationProfile>? continuations,
        BoundaryTuning tuning,
        bool closed,
        bool hasExactPageHashes)
    {
        var page = pages[index];
        var previous = pages[index - 1];
        // A new source file always starts a document.
        if (StartsSourceFile(previous, page))
        {
            return (true, 1, [NewAcquisitionReason]);
        }
        if (mode == "file-per-document")
        {
            return (false, 0, []);
        }
        // A separator sheet starts where it stands; stripping the sheet moves the start onto the
        // page after it.
        if (page.Barcodes.Any(barcode => IsReservedSeparator(barcode.Value)))
        {
            return (true, 1, ["Separator sheet"]);
        }
        if (mode == "zaldaren-separator")
        {
            return (false, 0, []);
        }
        if (mode == "existing-barcode")
        {
            bool marked = !string.IsNullOrWhiteSpace(barcodePrefix)
                && page.Barcodes.Any(barcode => (barcode.Value ?? "").Trim().StartsWith(barcodePrefix.Trim(), StringComparison.OrdinalIgnoreCase));
            return marked ? (true, 1, ["Configured document-start barcode"]) : (false, 0, []);
        }
        if (page.Blank)
        {
            return (false, 0, []);
        }
        if (hasExactPageHashes && page.Text.Length > 0 && string.Equals(page.Text, previous.Text, StringComparison.Ordinal))
        {
            return (false, 0, []);
        }
        bool opens = openings is { Count: > 0 } && MatchesOpening(page.Text, openings, tuning);
        if (closed)
        {
            // Documents start only on openings: nothing else may start one, and an opening always does.
            return opens ? (true, Math.Max(page.BoundaryConfidence, 0.9), ["Matches a learned opening"]) : (false, 0, []);
        }
        if (page.StartsNewDocument)
        {
            return (true, page.BoundaryConfidence, page.BoundaryReasons ?? []);
        }
        if (TaughtContinuation(pages, index, continuations, tuning.LearnedProfileSimilarity) is not null)
        {
            return (false, 0, []);
        }
        if (opens)
        {
            return (true, Math.Max(page.BoundaryConfidence, 0.9), ["Matches a learned opening"]);
        }
        if (decisions.TryGetValue(page.Number, out var decision) && decision.StartsNewDocument)
        {
            return (true, Math.Max(page.BoundaryConfidence, 0.75), string.IsNullOrWhiteSpace(decision.Reason) ? ["Reader judged a new document"] : [decision.Reason]);
        }
        return (false, 0, []);
    }

    /// <summary>Whether a page opens a different source file than the page before it: another
    /// path or occurrence, or page numbering that starts again. Without paths it cannot tell.</summary>
    internal static bool StartsSourceFile(PageResult previous, PageResult page)
    {
        if (string.IsNullOrWhiteSpace(previous.SourcePath) || string.IsNullOrWhiteSpace(page.SourcePath))
        {
            return false;
        }
        if (!string.Equals(previous.SourcePath, page.SourcePath, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (previous.SourceOccurrenceId is { Length: > 0 } before && page.SourceOccurrenceId is { Length: > 0 } now
            && !string.Equals(before, now, StringComparison.Ordinal))
        {
            return true;
        }
        return page.SourcePageNumber > 0 && previous.SourcePageNumber > 0 && page.SourcePageNumber <= previous.SourcePageNumber;
    }

    /// <summary>Whether a barcode value is a separator sheet's, which names no field.</summary>
    internal static bool IsReservedSeparator(string? value) =>
        value is not null && value.Trim().StartsWith(SeparatorMarker, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the job's openings are closed: some learned opening says documents start only on openings.</summary>
    internal static bool ClosedOpeningsInForce(IReadOnlyList<BoundaryOpeningProfile>? openings, BoundaryTuning? tuning) =>
        openings is not null
        && (tuning ?? BoundaryTuning.InForce).LearnedProfileSimilarity > 0
        && openings.Any(profile => profile.StartsOnlyOnOpenings && profile.OpeningTerms.Count > 0);

    /// <summary>Whether closed openings keep these pages one document: no page after the first matches an opening.</summary>
    internal static bool ClosedOpeningsKeepWhole(
        IReadOnlyList<BoundaryOpeningProfile>? openings, IReadOnlyList<PageResult> pages, BoundaryTuning? tuning)
    {
        if (!ClosedOpeningsInForce(openings, tuning) || pages.Count == 0)
        {
            return false;
        }
        var closedOpenings = openings!.Where(profile => profile.StartsOnlyOnOpenings).ToArray();
        return !pages.Skip(1).Any(page => MatchesOpening(page.Text, closedOpenings, tuning));
    }

    /// <summary>Whether a page's header wording matches one of the openings at the tuning's learned-profile similarity.</summary>
    internal static bool MatchesOpening(string? text, IReadOnlyList<BoundaryOpeningProfile>? openings, BoundaryTuning? tuning)
    {
        if (openings is not { Count: > 0 } || string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        var terms = HeaderTermsForLearning(text).ToHashSet(StringComparer.Ordinal);
        double similarity = (tuning ?? BoundaryTuning.InForce).LearnedProfileSimilarity;
        return openings.Any(profile =>
            BoundaryContinuationLessons.Similarity(profile.OpeningTerms.ToHashSet(StringComparer.Ordinal), terms) >= similarity);
    }

    /// <summary>
    /// The taught continuation that holds the page at <paramref name="index"/> with the page before
    /// it: its page wording matches at <paramref name="similarity"/>, a paired lesson's preceding
    /// page matches too, and a shared-identifier lesson needs the two pages to share a labelled
    /// identifier. The best-supported match, or null.
    /// </summary>
    internal static BoundaryContinuationProfile? TaughtContinuation(
        IReadOnlyList<PageResult> pages,
        int index,
        IReadOnlyList<BoundaryContinuationProfile>? continuations,
        double similarity)
    {
        if (continuations is not { Count: > 0 } || index <= 0 || index >= pages.Count)
        {
            return null;
        }
        var page = pages[index];
        var terms = HeaderTermsForLearning(page.Text).ToHashSet(StringComparer.Ordinal);
        var before = HeaderSignatureBefore(pages, index);
        return continuations
            .Where(profile =>
            {
                if (BoundaryContinuationLessons.Similarity(profile.PageTerms().ToHashSet(StringComparer.Ordinal), terms) < similarity)
                {
                    return false;
                }
                if (profile.Preceding() is { } pair
                    && BoundaryContinuationLessons.Similarity(pair.PrecededByTerms.ToHashSet(StringComparer.Ordinal), before) < similarity)
                {
                    return false;
                }
                return profile.SharedIdentifier is null || BoundaryCascade.SharesLabelledIdentifier(page, PageBefore(pages, index));
            })
            .OrderByDescending(profile => profile.SupportCount)
            .ThenBy(profile => profile.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>The page before the one at <paramref name="index"/>, or null for the first.</summary>
    internal static PageResult? PageBefore(IReadOnlyList<PageResult> pages, int index) =>
        index > 0 && index <= pages.Count ? pages[index - 1] : null;

    /// <summary>The header wording of the page before the one at <paramref name="index"/>; empty for the first page.</summary>
    internal static IReadOnlySet<string> HeaderSignatureBefore(IReadOnlyList<PageResult> pages, int index) =>
        PageBefore(pages, index) is { } before
            ? HeaderTermsForLearning(before.Text).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The header terms of the page before <paramref name="rightPageNumber"/>, from the terms
    /// known per page number; empty when that page's terms are not known.</summary>
    internal static IReadOnlySet<string> PageBeforeTerms(int rightPageNumber, Func<int, IReadOnlySet<string>?> termsOf) =>
        rightPageNumber > 1 && termsOf(rightPageNumber - 1) is { } terms
            ? terms
            : new HashSet<string>(StringComparer.Ordinal);

    /// <summary>Whether the document's first page, or the page after it, was not read, so its start is in question.</summary>
    internal static bool IsBesideUnreadPage(IReadOnlyList<PageResult> pages) =>
        pages.Count > 0 && pages.Take(2).Any(page => page.NotReadReason is not null);

    /// <summary>The distinct words of a page's header (its top lines), for learning and matching boundaries.</summary>
    internal static IReadOnlyList<string> HeaderTermsForLearning(string? text) => TermsOf(text, HeaderLines);

    /// <summary>The distinct words of a page's opening (its first lines), for learning openings.</summary>
    internal static IReadOnlyList<string> OpeningTermsForLearning(string? text) => TermsOf(text, OpeningLines);

    /// <summary>Lower-cased words of three or more letters from the first non-blank lines; numbers,
    /// which change from document to document, are left out. Ordinal order.</summary>
    private static IReadOnlyList<string> TermsOf(string? text, int lines)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }
        return text.Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .Take(lines)
            .SelectMany(line => Word().Matches(line).Select(match => match.Value.ToLowerInvariant()))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
    }

    [GeneratedRegex(@"\p{L}{3,}")]
    private static partial Regex Word();
}
