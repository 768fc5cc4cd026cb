/*
 * Finds where one document ends and the next begins in a stream of OCR-read pages.
 * HardStartsWithReasons walks the pages once and marks starts that printed evidence forces: a
 * "page 1" marker, a completed page count, a changed identifier, an unshared bare identifier or a
 * strong heading. Continuation markings and taught continuations can veto the softer kinds.
 * FingerprintFromText reduces a page to a title, issuer, document number, page marker and
 * opening-block key, and ScoreGaps turns each neighbouring pair of fingerprints into weighted
 * break and continue evidence. Decode chains these, pins taught continuations, and lets
 * DynamicProgrammingDecode pick the cheapest split; MarkStarts and ShowTaughtOverrides copy the
 * outcome onto pages and groups.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal static partial class BoundaryCascade
{
    /// <summary>
    /// Cost that makes a choice practically unavailable in the decode, such as keeping a hard break
    /// inside a document or splitting at a hard continue, while keeping every total a finite number
    /// that can still be compared.
    /// </summary>
    private const double HugeCost = 1_000_000_000;
    /// <summary>
    /// Pages whose trimmed text is shorter than this count as blank. Opening-block keys shorter
    /// than this are dropped, so a short opening such as a page number cannot make two pages look
    /// alike.
    /// </summary>
    private const int BlankTextLength = 12;
    /// <summary>
    /// Number of lines at the head of a page treated as its opening window for titles, issuers,
    /// continuation markings and table headings.
    /// </summary>
    private const int HeadingWindowLines = 5;
    /// <summary>
    /// A taught continuation acts only when at least this many confirmed or corrected pages back
    /// it. Both the hard-start walk and HoldTaughtContinuations apply this bar.
    /// </summary>
    internal const int TaughtOverrideSupport = 3;
    /// <summary>
    /// Passed as the similarity argument to DocumentBoundaryDetector.TaughtContinuation whenever
    /// this class looks up a taught continuation.
    /// </summary>
    private const double TaughtOverrideSimilarity = 0.6;

    /// <summary>
    /// Used by Decode when the caller supplies no weights; the values repeat the parameter defaults
    /// of DecodeWeights.
    /// </summary>
    internal static readonly DecodeWeights FrozenWeights = new(
        PageSequence: 2.0,
        DocumentNumberSame: 1.0,
        DocumentNumberChanged: 1.5,
        Issuer: 0.6,
        LooksLikeFirstPage: 2.0,
        DocumentType: 0.4,
        LengthPrior: 0.05,
        MaxDocumentNumberEditDistance: 1);

    /// <summary>
    /// Default band for uncertain gaps. With both bounds at zero, a gap is reported as uncertain
    /// only when its break and continue evidence are exactly equal, for example 2.0 against 2.0.
    /// </summary>
    internal static readonly (double Lower, double Upper) FrozenBand = (0, 0);

    /// <summary>
    /// Runs the whole cascade, and the order matters. Hard starts are found first so ScoreGaps can
    /// mark those gaps as hard breaks. Taught holds are applied to the scored gaps before decoding,
    /// so the decode sees their hard continues, and the uncertain list is read from the same held
    /// gaps.
    /// </summary>
    public static CascadeResult Decode(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<PageFingerprint> fingerprints,
        DecodeWeights? weights = null,
        (double Lower, double Upper)? band = null,
        IReadOnlyList<BoundaryContinuationProfile>? taughtContinuations = null)
    {
        if (pages.Count == 0)
        {
            // An empty stream yields empty lists and no taught-override list at all, rather than
            // an empty one.
            return new([], [], [], []);
        }

        if (fingerprints.Count != pages.Count)
        {
            throw new ArgumentException(
                $"The boundary cascade needs one fingerprint per page; got {fingerprints.Count} for {pages.Count} pages.",
                nameof(fingerprints));
        }

        var decodeWeights = weights ?? FrozenWeights;
        var uncertaintyBand = band ?? FrozenBand;

        // Filled first by the hard-start walk and then by HoldTaughtContinuations. The second step
        // skips pages already recorded, so each page appears at most once whichever step caught
        // it.
        var taughtOverrides = new List<(int PageNumber, string Why)>();
        var hardStarts = HardStartsWithReasons(pages, taughtContinuations, taughtOverrides)
            .Select(start => start.PageNumber)
            .ToArray();
        // Gap page numbers are stream positions (the second page's gap is 2), and hard starts are
        // matched against them by page Number. Form-constant numbers and identifier churn are
        // measured over every fingerprint before any gap is scored.
        var gaps = ScoreGaps(fingerprints, hardStarts, decodeWeights, StreamContext.From(fingerprints));
        gaps = HoldTaughtContinuations(pages, gaps, taughtContinuations, taughtOverrides);
        var starts = DynamicProgrammingDecode(pages.Count, gaps, decodeWeights);
        // Hard breaks are left out because their outcome is fixed. Hard-continue gaps whose net
        // score falls inside the band are still listed.
        var uncertain = gaps
            .Where(gap => !gap.HardBreak && gap.NetScore >= uncertaintyBand.Lower && gap.NetScore <= uncertaintyBand.Upper)
            .Select(gap => gap.PageNumber)
            .ToArray();
        return new(starts, hardStarts, gaps, uncertain, taughtOverrides);
    }

    // A gap whose page matches a continuation the user taught often enough is held together in
    // the decode. Where the gap's own evidence leaned towards a break, the page is recorded as a
    // taught override so the decision can be shown.
    internal static IReadOnlyList<GapScore> HoldTaughtContinuations(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<GapScore> gaps,
        IReadOnlyList<BoundaryContinuationProfile>? taughtContinuations,
        List<(int PageNumber, string Why)>? taughtOverrides)
    {
        // Without taught profiles the same gap list is returned, not a copy.
        if (taughtContinuations is null || taughtContinuations.Count <= 0)
        {
            return gaps;
        }

        var result = new List<GapScore>(gaps.Count);
        foreach (var gap in gaps)
        {
            // Pages are looked up by position: the gap for page number n reads pages[n - 1]. A gap
            // past the end of the page list is passed through untouched.
            var page = gap.PageNumber - 1 < pages.Count ? pages[gap.PageNumber - 1] : null;
            BoundaryContinuationProfile? taught;
            // A gap is left as it is when printed evidence already decided it (hard break or hard
            // continue), when its page is blank, or when no taught profile with enough support
            // matches. The property pattern also treats a null lookup as no match.
            if (gap.HardBreak || gap.HardContinue || page is null || IsBlank(page) ||
                (taught = DocumentBoundaryDetector.TaughtContinuation(
                    pages,
                    gap.PageNumber - 1,
                    taughtContinuations,
                    TaughtOverrideSimilarity)) is not { SupportCount: >= TaughtOverrideSupport })
            {
                result.Add(gap);
                continue;
            }

            var why = $"Kept with the document before it: {TaughtWhy(taught)}";
            // HardContinue makes splitting here cost HugeCost in the decode, so the page stays
            // with the document before it. The reason is appended so the gap list and MarkStarts
            // can show it.
            result.Add(gap with
            {
                HardContinue = true,
                Reasons = [.. gap.Reasons, why],
            });
            // Only where the gap's evidence named a different document does this page count as an override.
            if (gap.BreakEvidence > gap.ContinueEvidence &&
                taughtOverrides is not null &&
                taughtOverrides.All(item => item.PageNumber != page.Number))
            {
                // Reached only for a page not yet in the list, so a page the hard-start walk
                // already recorded keeps its single entry.
                taughtOverrides.Add((page.Number, why));
            }
        }

        return result;
    }

    /// <summary>
    /// Returns a copy of the pages in which every decoded start is flagged, its boundary confidence
    /// raised to at least 0.95, and its reasons filled in if it had none. Pages that are not starts
    /// come back unchanged, so this only ever adds flags.
    /// </summary>
    internal static PageResult[] MarkStarts(IReadOnlyList<PageResult> pages, CascadeResult result)
    {
        var starts = new HashSet<int>(result.Starts);

        // Gives a reason to a start page that carries none. The page numbered 1 gets a fixed text,
        // other pages take their gap's reasons joined by "; ", and a page whose gap has no reasons
        // falls back to a generic label.
        string DefaultReason(int pageNumber)
        {
            if (pageNumber == 1)
            {
                return "First page in batch";
            }

            var gap = result.Gaps.FirstOrDefault(candidate => candidate.PageNumber == pageNumber);
            return gap?.Reasons is { Count: > 0 } reasons
                ? string.Join("; ", reasons)
                : "Document separation analysis";
        }

        return [.. pages.Select(page =>
        {
            if (!starts.Contains(page.Number))
            {
                return page;
            }

            return page with
            {
                StartsNewDocument = true,
                BoundaryConfidence = Math.Max(page.BoundaryConfidence, 0.95),
                BoundaryReasons = page.BoundaryReasons is { Count: > 0 }
                    ? page.BoundaryReasons
                    : [DefaultReason(page.Number)],
            };
        })];
    }

    // Shown on the page the taught evidence kept with the document before it.
    internal static IReadOnlyList<PageGroup> ShowTaughtOverrides(
        IReadOnlyList<PageGroup> groups,
        IReadOnlyList<(int PageNumber, string Why)>? overrides)
    {
        if (overrides is null || overrides.Count <= 0)
        {
            return groups;
        }

        // Duplicate entries for one page collapse to the first reason recorded.
        var byPage = overrides.GroupBy(item => item.PageNumber).ToDictionary(group => group.Key, group => group.First().Why);
        // Pages that start a document are skipped, so the reason appears only where the page was
        // kept with the one before. Groups with no such page are returned as the same instance.
        return [.. groups.Select(group => !group.Pages.Any(page => !page.StartsNewDocument && byPage.ContainsKey(page.Number))
            ? group
            : group with
            {
                Pages = [.. group.Pages.Select(page => !page.StartsNewDocument && byPage.TryGetValue(page.Number, out var why)
                    ? page with { BoundaryReasons = [.. page.BoundaryReasons ?? [], why] }
                    : page)],
            })];
    }

    /// <summary>
    /// A page can be skipped only when it is a start and the page after it is one too. Page 1
    /// always counts as a start, and the last page is always needed. For 4 pages with hard starts 3
    /// and 4, the starts are {1, 3, 4} and the result is {1, 2, 4}.
    /// </summary>
    public static IReadOnlySet<int> PagesNeedingFingerprint(int pageCount, IReadOnlyList<int> hardStarts)
    {
        var starts = new HashSet<int>(hardStarts) { 1 };
        var needed = new HashSet<int>();
        for (var page = 1; page <= pageCount; page++)
        {
            var nextIsStart = page + 1 <= pageCount && starts.Contains(page + 1);
            if (!starts.Contains(page) || !nextIsStart)
            {
                needed.Add(page);
            }
        }

        return needed;
    }

    /// <summary>
    /// Hard starts without taught profiles, so teaching never vetoes soft evidence here and no
    /// overrides are collected.
    /// </summary>
    public static IReadOnlyList<int> HardStarts(IReadOnlyList<PageResult> pages) =>
        [.. HardStartsWithReasons(pages).Select(start => start.PageNumber)];

    internal static IReadOnlyList<string> HeaderTermsForLearningPublic(string text) => DocumentBoundaryDetector.HeaderTermsForLearning(text);

    /// <summary>
    /// The clauses about the preceding page and the shared number are added only when the profile
    /// carries them.
    /// </summary>
    private static string TaughtWhy(BoundaryContinuationProfile taught) =>
        $"you confirmed or corrected {taught.SupportCount} pages of this shape as part of the document before them" +
        (taught.Preceding() is null ? "" : ", each after a page like the one before this one") +
        (taught.SharedIdentifier is null ? "" : " and printing the same number");

    /// <summary>
    /// Walks the pages once and compares each page with a running state. The state holds the open
    /// document's labelled values by label (case ignored), its bare identifiers, the previous
    /// page's printed marker and its opening-block key. A break resets the identifiers to the new
    /// page's own; a continuation merges them in. Hard printed facts (prints page 1, previous count
    /// complete) cannot be vetoed. Soft ones (changed label, disjoint bare identifiers, strong
    /// heading) can.
    /// </summary>
    internal static IReadOnlyList<(int PageNumber, string Reason)> HardStartsWithReasons(
        IReadOnlyList<PageResult> pages,
        IReadOnlyList<BoundaryContinuationProfile>? taughtContinuations = null,
        List<(int PageNumber, string Why)>? taughtOverrides = null)
    {
        if (pages.Count == 0)
        {
            return [];
        }

        // The first page is always a start, whatever it prints.
        var starts = new List<(int PageNumber, string Reason)> { (pages[0].Number, "first page of the stream") };
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var bare = new HashSet<string>(StringComparer.Ordinal);
        PageSequenceMarker? previousMarker = null;
        string? previousOpeningBlockKey = null;
        // A blank first page seeds nothing. The next readable page is then compared against empty
        // identifier state and cannot trip the identifier tests.
        if (!IsBlank(pages[0]))
        {
            foreach (var (label, value) in FloorLabelledIdentifiers(pages[0]))
            {
                labels[label] = value;
            }

            bare.UnionWith(BareIdentifiers(pages[0].Text));
            previousMarker = ReadPageSequence(pages[0].Text);
            previousOpeningBlockKey = OpeningBlockKeyOf(OpeningLinesOf(pages[0]));
        }

        for (var index = 1; index < pages.Count; index++)
        {
            var page = pages[index];
            // Only the marker and opening key are cleared; labels and bare identifiers carry
            // across blank pages to the next readable one.
            if (IsBlank(page))
            {
                // A scan gap is not a document boundary.
                previousMarker = null;
                previousOpeningBlockKey = null;
                continue;
            }

            var marker = ReadPageSequence(page.Text);
            var identifiers = FloorLabelledIdentifiers(page);
            var bareIdentifiers = BareIdentifiers(page.Text);
            var break_ = false;
            var parts = new List<string>();

            // A printed "page 1" is hard evidence; the continuation-marking and taught vetoes
            // below clear only soft evidence.
            if (marker is { Number: 1 })
            {
                break_ = true;
                parts.Add("prints page 1");
            }

            // The previous page printed its last number, as in "3 of 3". This can still be
            // cancelled further down if the current page carries the count on.
            if (previousMarker is not null && previousMarker.Number == previousMarker.Total)
            {
                break_ = true;
                parts.Add($"previous page completed its printed count ({previousMarker.Number} of {previousMarker.Total})");
            }

            // An opening block that repeats the previous page's is the same layout printed again,
            // not a second document.
            var openingBlockKey = OpeningBlockKeyOf(OpeningLinesOf(page));
            // A null key (a short opening) never equals the previous key, so it cannot veto the
            // heading.
            var strongHeading = HasStrongOpeningHeading(page) &&
                (openingBlockKey is null || openingBlockKey != previousOpeningBlockKey);

            // Finds a label already seen in this document whose value now differs beyond
            // SameIdentifierValue's tolerance; with none, the default entry has a null Key. With
            // "invoice" known as 10482, a page printing "Invoice No. 10519" trips it.
            var labelChanged = identifiers.FirstOrDefault(entry =>
                labels.TryGetValue(entry.Key, out var known) && !SameIdentifierValue(known, entry.Value));
            // Both sets must be non-empty, so a page without bare identifiers, or a document with
            // none yet, never trips this. Table-headed pages and repeated opening blocks are
            // excluded too.
            var noSharedBareIdentifier = bareIdentifiers.Count > 0
                && bare.Count > 0
                && !bareIdentifiers.Overlaps(bare)
                && !OpensWithTableColumns(page)
                && (openingBlockKey is null || openingBlockKey != previousOpeningBlockKey);
            var changes = new List<string>();
            if (labelChanged.Key is not null)
            {
                changes.Add($"labelled identifier changed ({labelChanged.Key}: {labels[labelChanged.Key]} -> {labelChanged.Value})");
            }

            if (noSharedBareIdentifier)
            {
                changes.Add("bare identifiers share nothing with the open document");
            }

            if (strongHeading)
            {
                changes.Add("strong opening heading");
            }
            else if (HasStrongOpeningHeading(page))
            {
                changes.Add("(heading vetoed: opening block repeats the previous page)");
            }

            var soft = labelChanged.Key is not null || noSharedBareIdentifier || strongHeading;
            if (soft && OpeningWindowPrintsContinuation(page))
            {
                // Soft evidence yields to a continuation marking printed in the opening window.
                soft = false;
                changes.Clear();
                changes.Add("(soft prints vetoed: the opening window prints a continuation marking)");
            }

            // The printed count carries on from the previous page.
            var continuesTheRun = previousMarker is not null && marker is not null &&
                marker.Total == previousMarker.Total && marker.Number == previousMarker.Number + 1 && marker.Number != 1;
            string? keptWhy = null;
            // A matching taught profile with enough support vetoes all soft evidence. keptWhy
            // records an override only when the printed count does not already carry the page on,
            // since in that case the page would stay with its document anyway.
            if (soft)
            {
                var taught = DocumentBoundaryDetector.TaughtContinuation(
                    pages,
                    index,
                    taughtContinuations,
                    TaughtOverrideSimilarity);
                if (taught is not null && taught.SupportCount >= TaughtOverrideSupport)
                {
                    soft = false;
                    changes.Clear();
                    changes.Add($"(soft prints vetoed: {TaughtWhy(taught)})");
                    if (!continuesTheRun)
                    {
                        keptWhy = $"Kept with the document before it: {TaughtWhy(taught)}";
                    }
                }
            }

            break_ |= soft;
            parts.AddRange(changes);
            // Carrying the count on beats every other break. If the previous page printed "3 of 3"
            // and this one "4 of 3", the completed-count break is cleared. A printed "page 1"
            // never meets this case, because the continuing page must not be page 1.
            if (break_ && continuesTheRun)
            {
                break_ = false;
            }

            if (break_)
            {
                starts.Add((page.Number, parts.Count > 0 ? string.Join(" | ", parts) : "printed evidence"));
                // The new document's state starts from this page alone, so identifiers of the
                // closed document no longer count.
                labels = new Dictionary<string, string>(identifiers, StringComparer.OrdinalIgnoreCase);
                bare = new HashSet<string>(bareIdentifiers, StringComparer.Ordinal);
            }
            else
            {
                // An identifier found with no change yet must still reach the next page's
                // comparison; otherwise the changed-number case sees a to and never a from.
                foreach (var (label, value) in identifiers)
                {
                    // TryAdd keeps the first value seen for a label, so a later page is judged
                    // against that first reading.
                    labels.TryAdd(label, value);
                }

                bare.UnionWith(bareIdentifiers);
                if (keptWhy is not null)
                {
                    // Reached only for pages kept with their document after a taught veto, since a
                    // hard break sends the page down the other branch.
                    taughtOverrides?.Add((page.Number, keptWhy));
                }
            }

            // A blank page has already cleared these, so the page after it is compared with no
            // previous marker or opening block.
            previousMarker = marker;
            previousOpeningBlockKey = openingBlockKey;
        }

        return starts;
    }

    /// <summary>
    /// Builds a page's evidence for gap scoring. Blank pages and pages whose text does not read as
    /// language get the empty fingerprint, which carries no evidence. The document number comes
    /// from the inline labelled values when there are any; otherwise it is a bare identifier,
    /// unless the page opens with table columns. Either way it is dropped unless credible.
    /// </summary>
    internal static PageFingerprint FingerprintFromText(PageResult page)
    {
        if (IsBlank(page) || !ReadsAsLanguage(page.Text))
        {
            return PageFingerprint.Empty;
        }

        var marker = ReadPageSequence(page.Text);
        var identifiers = LabelledIdentifiers(page.Text);
        var diagnostic = identifiers.Count > 0
            ? identifiers.Values.First()
            : !OpensWithTableColumns(page) ? BareIdentifiers(page.Text).FirstOrDefault() : null;

        var openingLines = OpeningLinesOf(page);
        // "Continued", "(cont'd)" or "page N" with N of 2 or more anywhere in the opening window
        // marks a continuation.
        var continuation = ContinuationRegex().IsMatch(string.Join("\n", openingLines));
        return new(
            TitleLineOf(openingLines) ?? "",
            IssuerLineOf(openingLines),
            CredibleIdentifier(diagnostic),
            marker,
            // A counted continuation page opens on its body, not a letterhead title.
            !continuation && LooksLikeOpeningPage(page, openingLines),
            continuation,
            OpeningBlockKeyOf(openingLines));
    }

    /// <summary>
    /// Takes the first five lines and then drops empty ones, so blank lines inside the window
    /// shrink it rather than pulling in later lines. OCR lines are used when present; otherwise the
    /// text is split on newlines.
    /// </summary>
    private static List<string> OpeningLinesOf(PageResult page) =>
    [
        .. (page.Lines.Count > 0 ? page.Lines.Take(HeadingWindowLines).Select(line => line.Text)
            : page.Text.Split('\n').Take(HeadingWindowLines))
        .Select(line => line.Trim())
        .Where(line => line.Length > 0),
    ];

    /// <summary>
    /// Normalises the first three opening lines: lower-cased, each non-alphanumeric character
    /// turned into a space, and words joined by single spaces. "Statement" over "Account 4471"
    /// gives "statement account 4471". A key under twelve characters is dropped.
    /// </summary>
    private static string? OpeningBlockKeyOf(IReadOnlyList<string> openingLines)
    {
        if (openingLines.Count == 0)
        {
            return null;
        }

        var words = string.Join(" ", openingLines.Take(3)
            .Select(line => new string(line.ToLowerInvariant().Select(symbol => char.IsLetterOrDigit(symbol) ? symbol : ' ').ToArray()))
            .SelectMany(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        return words.Length < BlankTextLength ? null : words;
    }

    /// <summary>
    /// Keeps only values of at least five characters with at least three digits and no slash.
    /// "INV-0042" passes; "A-12" and any value containing "/" are rejected.
    /// </summary>
    private static string? CredibleIdentifier(string? value) =>
        value is null || value.Length < 5 || value.Count(char.IsDigit) < 3 || value.Contains('/') ? null : value;

    // At least eight tokens, at least five of them words of three letters or more, and those
    // words at least a quarter of the tokens.
    internal static bool ReadsAsLanguage(string text)
    {
        // Tokens are split on any whitespace. A word is a token of three or more characters with
        // at most one non-letter, so "Dear," counts. The quarter test uses integer division: with
        // 20 tokens five words suffice (10 >= 10), and with 40 tokens ten are needed.
        var tokens = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length < 8)
        {
            return false;
        }

        var words = tokens.Count(token => token.Length >= 3 && token.Count(char.IsLetter) >= token.Length - 1);
        return words >= 5 && words * 2 >= tokens.Length / 2;
    }

    /// <summary>
    /// Looks in the first three opening lines for one that reads like an organisation name. Totals
    /// labels and payment instructions are skipped, and pages opening on table columns get no
    /// issuer.
    /// </summary>
    private static string? IssuerLineOf(IReadOnlyList<string> openingLines)
    {
        if (OpensWithTableColumns(openingLines))
        {
            return null;
        }

        foreach (var line in openingLines.Take(3))
        {
            if (FinancialSummaryLabelRegex().IsMatch(line.Trim()) || PaymentReferenceInstructionRegex().IsMatch(line.Trim()))
            {
                continue;
            }

            // A line of at most three digits, such as a page number, ends the search with no
            // issuer rather than being skipped.
            if (line is { Length: <= 3 } && line.All(char.IsDigit))
            {
                return null;
            }

            // A candidate must be 6 to 70 characters long, hold at least two words and be at least
            // 60% letters.
            if (line.Length is < 6 or > 70 || line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length < 2)
            {
                continue;
            }

            var letters = line.Count(char.IsLetter);
            if (letters < line.Length * 0.6)
            {
                continue;
            }

            // It then qualifies when at least 70% of its letters are uppercase or it contains an
            // organisation word or an ampersand.
            if (line.Count(char.IsUpper) >= letters * 0.7 || OrganizationWordRegex().IsMatch(line))
            {
                return line;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches organisation words as whole words, or an ampersand anywhere in the line.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(?:inc|llc|ltd|corp|company|insurance|casualty|indemnity|mutual|group|department|agency|associates)\b|&")]
    private static partial Regex OrganizationWordRegex();

    /// <summary>
    /// Matches a line that is only a totals label, with an optional trailing colon.
    /// </summary>
    [GeneratedRegex(
        @"(?i)^(?:sub\s*total|grand\s+total|total(?:\s+due)?|amount\s+due|balance\s+due)\s*:?$")]
    private static partial Regex FinancialSummaryLabelRegex();

    /// <summary>
    /// The document-type guess is the first opening line that names a document type; pages without
    /// one get an empty string from FingerprintFromText.
    /// </summary>
    private static string? TitleLineOf(IReadOnlyList<string> openingLines) =>
        openingLines.FirstOrDefault(IsOpeningTitleLine);

    /// <summary>
    /// "Include your claim number with payment" names a document type but is excluded as a payment
    /// instruction.
    /// </summary>
    private static bool IsOpeningTitleLine(string line) =>
        line.Trim().Length <= 70 &&
        HeadingRegex().IsMatch(line) &&
        !PaymentReferenceInstructionRegex().IsMatch(line.Trim());

    // A lead-in to a payment ("Include your invoice number with payment"), not the company naming itself.
    [GeneratedRegex(@"(?i)^(?:please\s+)?(?:include|quote|reference|mention)\b.*\b(?:payment|remittance|paying)\b")]
    private static partial Regex PaymentReferenceInstructionRegex();

    /// <summary>
    /// A strong heading wins outright. Otherwise the first opening line decides. Totals labels,
    /// payment instructions, table heads and any continuation marking in the window rule the page
    /// out. What remains must be at most 70 characters with at least four letters, 60% of them
    /// uppercase: "PROPERTY SURVEY" qualifies, "Thank you for your order" does not.
    /// </summary>
    private static bool LooksLikeOpeningPage(PageResult page, IReadOnlyList<string> openingLines)
    {
        if (HasStrongOpeningHeading(page))
        {
            return true;
        }

        if (openingLines.Count == 0)
        {
            return false;
        }

        if (FinancialSummaryLabelRegex().IsMatch(openingLines[0].Trim()) ||
            PaymentReferenceInstructionRegex().IsMatch(openingLines[0].Trim()) ||
            OpensWithTableColumns(openingLines))
        {
            return false;
        }

        var openingText = string.Join("\n", openingLines);
        if (ContinuationRegex().IsMatch(openingText))
        {
            return false;
        }

        // A bare opening line reads as a title when it is mostly uppercase letters.
        var first = openingLines[0];
        var letters = first.Count(char.IsLetter);
        if (letters < 4 || first.Length > 70)
        {
            return false;
        }

        return first.Count(char.IsUpper) >= letters * 0.6;
    }

    /// <summary>
    /// True when the page's printed lines begin at a table, which opens with its column
    /// headings (<c>Item Description Qty U/M ...</c>).
    /// </summary>
    internal static bool OpensWithTableColumns(PageResult page) => OpensWithTableColumns(OpeningLinesOf(page));

    private static bool OpensWithTableColumns(IReadOnlyList<string> lines)
    {
        // A column word must fill the whole trimmed line. Separate lines "Item", "Description" and
        // "Qty" qualify; a single line "Item Description Qty" does not.
        static bool Column(string line) => TableColumnHeadingRegex().IsMatch(line.Trim());

        // Three column words near the head of the page, not on all of it: the heading row.
        return lines.Count >= 3 && Column(lines[0]) &&
               lines.Take(5).Count(Column) >= 3;
    }

    [GeneratedRegex(
        @"(?i)^(?:item|description|qty(?:\s+u/m)?|quantity|ordered|shipped|backordered|unit\s+price|amount|u/m|rate|price)$")]
    private static partial Regex TableColumnHeadingRegex();

    /// <summary>
    /// Fewer than twelve characters after trimming counts as blank, which also covers a page
    /// holding only a stray number.
    /// </summary>
    private static bool IsBlank(PageResult page) => page.Text.Trim().Length < BlankTextLength;

    /// <summary>
    /// Two values match when they are equal ignoring case, or when the shorter one has at least
    /// eight characters and the longer one starts with it. "PO-4471-0815" and "PO-4471-0" match
    /// (nine characters); "A1234" and "A12345" do not.
    /// </summary>
    internal static bool SameIdentifierValue(string known, string candidate)
    {
        if (known.Equals(candidate, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var shorter = known.Length <= candidate.Length ? known : candidate;
        var longer = known.Length <= candidate.Length ? candidate : known;
        return shorter.Length >= 8 && longer.StartsWith(shorter, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the text prints a page marker that ReadPageSequence accepts.
    /// </summary>
    internal static bool PrintsAPageMarker(PageResult page) => ReadPageSequence(page.Text) is not null;

    /// <summary>
    /// Reads only the first match. "Page 2 of 5" and "Page 2/5" both give (2, 5). A marker is
    /// rejected when either number is zero, or when the page number exceeds the total by more than
    /// three, so "page 7 of 3" gives none.
    /// </summary>
    private static PageSequenceMarker? ReadPageSequence(string text)
    {
        var match = PageSequenceRegex().Match(text);
        if (!match.Success ||
            !int.TryParse(match.Groups["page"].Value, out var page) ||
            !int.TryParse(match.Groups["total"].Value, out var total))
        {
            return null;
        }

        return PageSequenceMarker.From(page, total);
    }

    /// <summary>
    /// True when any digit-bearing value on this page equals, or is a clipped read of, a
    /// digit-bearing value on the page before, whatever their labels. It is false when there is no
    /// previous page or when either side has no such value.
    /// </summary>
    internal static bool SharesLabelledIdentifier(PageResult page, PageResult? before)
    {
        if (before is null)
        {
            return false;
        }

        var theirs = FloorLabelledIdentifiers(before).Values.Where(value => value.Any(char.IsDigit)).ToArray();
        if (theirs.Length == 0)
        {
            return false;
        }

        var mine = FloorLabelledIdentifiers(page).Values.Where(value => value.Any(char.IsDigit)).ToArray();
        return mine.Length != 0 && mine.Any(value => theirs.Any(other => SameIdentifierValue(other, value)));
    }

    /// <summary>
    /// Whitespace is flattened first, so a label and its value split across lines still match. Each
    /// label is lower-cased and stripped of edge dots and spaces, catalog labels are dropped, and
    /// the first value for a label wins. "Invoice No. 10482" yields "invoice" -&gt; "10482".
    /// </summary>
    private static Dictionary<string, string> LabelledIdentifiers(string text)
    {
        var flat = Flatten(text);
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in LabelledIdentifierRegex().Matches(flat))
        {
            var label = Flatten(match.Groups["label"].Value).Trim('.', ' ').ToLowerInvariant();
            if (label.Length != 0 && !NamesThePrintedForm(label))
            {
                found.TryAdd(label, match.Groups["value"].Value);
            }
        }

        return found;
    }

    // A label ending in a catalog word ("Catalog Number", "Cat. No.") names a printed form, not a document.
    private static bool NamesThePrintedForm(string label)
    {
        var last = label.Split(' ', StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } parts ? parts[^1] : "";
        return last.TrimEnd('.') is "cat" or "catalog";
    }

    /// <summary>
    /// Adds identifiers printed under their label rather than beside it. Inline values from the
    /// text come first and keep priority, because later finds only fill labels still missing. A
    /// value under an opening title line may be up to three lines below it in any column. A value
    /// under a bare label line must be within four lines and share the label's column.
    /// </summary>
    private static Dictionary<string, string> FloorLabelledIdentifiers(PageResult page)
    {
        var labels = LabelledIdentifiers(page.Text);
        var placed = page.Lines.Count > 0
            ? page.Lines.Select(line => (Text: line.Text.Trim(), line.Polygon)).Where(line => line.Text.Length > 0).ToList()
            : page.Text.Split('\n').Select(line => (Text: line.Trim(), Polygon: (IReadOnlyList<OcrPoint>)[])).Where(line => line.Text.Length > 0).ToList();
        var lines = placed.Select(line => line.Text).ToList();
        // Empty lines are dropped before taking five here, so the title index found in this window
        // points straight into the placed list.
        var opening = lines.Take(HeadingWindowLines).ToList();

        // A title line carries the identifier printed just under it.
        var title = opening.FindIndex(IsOpeningTitleLine);
        if (title >= 0 && BareIdentifierBelow(title, 3, false, placed) is { } adjacent)
        {
            labels.TryAdd("under the title", adjacent);
        }

        for (var index = 0; index < lines.Count; index++)
        {
            var match = LabelLineRegex().Match(lines[index]);
            if (!match.Success)
            {
                continue;
            }

            if (BareIdentifierBelow(index, 4, true, placed) is { } below)
            {
                var label = Flatten(match.Groups["label"].Value).Trim('.', ' ').ToLowerInvariant();
                if (label.Length > 0)
                {
                    labels.TryAdd(label, below);
                }
            }
        }

        return labels;
    }

    // The first identifier-shaped line within reach below the given line, stopping at the next label line.
    private static string? BareIdentifierBelow(
        int index,
        int reach,
        bool sameColumn,
        List<(string Text, IReadOnlyList<OcrPoint> Polygon)> placed)
    {
        for (var next = index + 1; next < placed.Count && next <= index + reach; next++)
        {
            if (LabelLineRegex().IsMatch(placed[next].Text))
            {
                return null;
            }

            if (!sameColumn || SharesColumn(placed[index].Polygon, placed[next].Polygon))
            {
                // Only the first token is tested, after trimming trailing dashes, commas and
                // semicolons. It must be 4 to 25 letters, digits, hyphens or slashes, with at
                // least one letter and three digits. "A10482" passes, but a purely numeric "10482"
                // does not.
                var candidate = placed[next].Text.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries)[0]
                    .TrimEnd('-', '—', '–', ',', ';');
                if (IdentifierLineRegex().IsMatch(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Two lines share a column when their horizontal extents overlap; edges that only touch do not
    /// count.
    /// </summary>
    private static bool SharesColumn(IReadOnlyList<OcrPoint> label, IReadOnlyList<OcrPoint> value) =>
        // No polygon data: no column to disagree about.
        label.Count == 0 || value.Count == 0 ||
        (label.Min(point => point.X) < value.Max(point => point.X) &&
         value.Min(point => point.X) < label.Max(point => point.X));

    /// <summary>
    /// Matches a line that is only a label: up to three words ending in "no", "number", "num", "#"
    /// or "id", with optional trailing punctuation and nothing after. "Invoice Number:" matches;
    /// "Invoice Number: 10482" does not.
    /// </summary>
    [GeneratedRegex(@"(?i)^(?<label>(?:[A-Za-z/][A-Za-z./]*\s+){0,3}[A-Za-z][A-Za-z.]*?)\s*(?<![A-Za-z])(?:no\.?|number|num\.?|#|id)\s*[:#.]?$")]
    private static partial Regex LabelLineRegex();

    [GeneratedRegex(@"^(?=[A-Za-z0-9\-/]*[A-Za-z])(?=(?:[^0-9]*[0-9]){3})[A-Za-z0-9][A-Za-z0-9\-/]{3,24}$")]
    private static partial Regex IdentifierLineRegex();

    /// <summary>
    /// Matches an uppercase prefix of two to six letters, an optional hyphen and three to eight
    /// digits. Each match is keyed as prefix-hyphen-digits, so "INV12345" and "INV-12345" compare
    /// equal, and any trailing hyphenated suffix is dropped. Prefixes made only of X, as in
    /// "XXX-1234", are skipped, and lower-case prefixes never match.
    /// </summary>
    private static HashSet<string> BareIdentifiers(string text)
    {
        var flat = Flatten(text);
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match match in BareIdentifierRegex().Matches(flat))
        {
            var prefix = match.Groups["id"].Value;
            if (!prefix.All(character => character == 'X'))
            {
                found.Add(prefix + "-" + match.Groups["digits"].Value);
            }
        }

        return found;
    }

    /// <summary>
    /// Reads the raw first five lines, blanks included, unlike OpeningLinesOf.
    /// </summary>
    private static bool OpeningWindowPrintsContinuation(PageResult page)
    {
        var lines = page.Lines.Count > 0
            ? page.Lines.Take(HeadingWindowLines).Select(line => line.Text)
            : page.Text.Split('\n').Take(HeadingWindowLines);
        return ContinuationRegex().IsMatch(string.Join("\n", lines));
    }

    /// <summary>
    /// A title line in the opening window counts only when the window prints no continuation
    /// marking.
    /// </summary>
    private static bool HasStrongOpeningHeading(PageResult page)
    {
        var lines = page.Lines.Count > 0
            ? page.Lines.Take(HeadingWindowLines).Select(line => line.Text)
            : page.Text.Split('\n').Take(HeadingWindowLines);
        var openingText = string.Join("\n", lines);
        return lines.Any(IsOpeningTitleLine) && !ContinuationRegex().IsMatch(openingText);
    }

    /// <summary>
    /// Collapses every run of whitespace, newlines included, into one space.
    /// </summary>
    private static string Flatten(string value) => string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Scores one gap per neighbouring pair, numbered by the later page's position, so n
    /// fingerprints give n - 1 gaps numbered from 2. Page 1 is removed from the hard set because it
    /// has no gap. Without a context, no number is a form constant and churn is zero.
    /// </summary>
    internal static IReadOnlyList<GapScore> ScoreGaps(
        IReadOnlyList<PageFingerprint> fingerprints,
        IReadOnlyList<int> hardStarts,
        DecodeWeights weights,
        StreamContext? context = null)
    {
        var streamContext = context ?? StreamContext.Empty;
        var hard = new HashSet<int>(hardStarts);
        hard.Remove(1);
        var gaps = new List<GapScore>(Math.Max(0, fingerprints.Count - 1));
        for (var index = 1; index < fingerprints.Count; index++)
        {
            gaps.Add(ScoreGap(fingerprints[index - 1], fingerprints[index], index + 1, hard.Contains(index + 1), weights, streamContext));
        }

        return gaps;
    }

    /// <summary>
    /// Adds weighted evidence for and against a break between two fingerprints and records a reason
    /// for each step. Printed page counts can pin a gap as a hard continue. Numbers, issuers,
    /// opening-page looks, continuation markings and title similarity only add votes.
    /// </summary>
    private static GapScore ScoreGap(
        PageFingerprint previous,
        PageFingerprint current,
        int pageNumber,
        bool hardBreak,
        DecodeWeights weights,
        StreamContext context)
    {
        var breakEvidence = 0d;
        var continueEvidence = 0d;
        var hardContinue = false;
        var reasons = new List<string>();

        var previousMarker = previous.PageSequence;
        var currentMarker = current.PageSequence;
        var countContinues = previousMarker is not null && currentMarker is not null &&
            currentMarker.Total == previousMarker.Total && currentMarker.Number == previousMarker.Number + 1;

        // A hard start that also prints continuation evidence loses its hardness but keeps a break
        // vote of the page-sequence weight. With default weights, a hard start printing "2 of 4"
        // after "1 of 4" gets break 2 here, then continue 2 and a hard continue from the count
        // below, so the decode keeps it with the page before.
        if (hardBreak && (current.PrintsContinuationMarking || countContinues))
        {
            hardBreak = false;
            breakEvidence += weights.PageSequence;
            reasons.Add("Printed start evidence demoted to a vote: the page also prints continuation evidence");
        }
        else if (hardBreak)
        {
            reasons.Add("Printed evidence marks this page as a document start");
        }

        // Only one marker case applies, checked in order: page 1, a continuing count, a completed
        // previous count, then any page printing a place of 2 or more.
        if (currentMarker is { Number: 1 })
        {
            breakEvidence += weights.PageSequence;
            reasons.Add("Page prints \"page 1\"");
        }
        else if (countContinues)
        {
            continueEvidence += weights.PageSequence;
            // A continuing count pins the gap unless the page is still a hard break.
            hardContinue = !hardBreak;
            reasons.Add("Printed page count continues");
        }
        else if (previousMarker is not null && previousMarker.Number == previousMarker.Total)
        {
            breakEvidence += weights.PageSequence;
            reasons.Add("Previous page completed its printed page count");
        }
        else if (currentMarker is not null && currentMarker.Number >= 2)
        {
            continueEvidence += weights.PageSequence;
            hardContinue = !hardBreak;
            reasons.Add("Page prints its own place in a count");
        }

        // Numbers are compared after removing whitespace and upper-casing. An unchanged number
        // that recurs as a form constant abstains. Otherwise, equal numbers, digits within the
        // allowed edit distance and clipped reads each add the same-number weight. A change adds
        // the changed weight unless at least three quarters of the stream's readable pairs change
        // numbers.
        var previousNumber = NormalizeDocumentNumber(previous.PrimaryDocumentNumber);
        var currentNumber = NormalizeDocumentNumber(current.PrimaryDocumentNumber);
        if (previousNumber is not null && currentNumber is not null &&
            previousNumber.Equals(currentNumber, StringComparison.Ordinal) &&
            context.FormConstantIdentifiers.Contains(currentNumber))
        {
            reasons.Add("Document number " + currentNumber + " recurs through the stream; a form constant, not an identity");
        }
        else if (previousNumber is not null && currentNumber is not null)
        {
            if (previousNumber.Equals(currentNumber, StringComparison.Ordinal))
            {
                continueEvidence += weights.DocumentNumberSame;
                reasons.Add("Same document number " + currentNumber);
            }
            else if (DocumentNumbersFuzzyMatch(previousNumber, currentNumber, weights.MaxDocumentNumberEditDistance))
            {
                continueEvidence += weights.DocumentNumberSame;
                reasons.Add("Document number " + currentNumber + " is within one character of " + previousNumber);
            }
            else if (SameIdentifierValue(previousNumber, currentNumber))
            {
                continueEvidence += weights.DocumentNumberSame;
                reasons.Add("Document number " + currentNumber + " is a clipped read of " + previousNumber);
            }
            else if (context.IdentifierChurn >= 0.75)
            {
                reasons.Add($"Identifier change is this stream's texture ({context.IdentifierChurn:0.00} of gaps, bar 0.75); it abstains");
            }
            else
            {
                breakEvidence += weights.DocumentNumberChanged;
                reasons.Add("Document number changed from " + previousNumber + " to " + currentNumber);
            }
        }

        // Issuer overlap splits the issuer weight. With overlap 0.5 and weight 0.6, break and
        // continue each get 0.3; a missing issuer on either page adds nothing.
        if (IssuerTokenOverlap(previous.Issuer, current.Issuer) is { } overlap)
        {
            breakEvidence += weights.Issuer * (1 - overlap);
            continueEvidence += weights.Issuer * overlap;
            reasons.Add($"Issuer overlap {overlap:0.00}");
        }

        // Looking like an opening page is a break vote unless the opening block repeats the
        // previous page's key.
        if (current.LooksLikeFirstPage)
        {
            if (current.OpeningBlockKey is { } openingBlockKey && openingBlockKey == previous.OpeningBlockKey)
            {
                reasons.Add("Opening block repeats the previous page's; wallpaper, not a start");
            }
            else
            {
                breakEvidence += weights.LooksLikeFirstPage;
                reasons.Add("Page reads as the opening page of a document");
            }
        }

        // Carries the same weight as an opening-page look; FingerprintFromText never sets both on
        // one page.
        if (current.PrintsContinuationMarking)
        {
            continueEvidence += weights.LooksLikeFirstPage;
            reasons.Add("Page prints a continuation marking");
        }

        // Title similarity from 0 to 1 splits the type weight the same way; an empty title on
        // either side adds nothing.
        if (DocumentTypeSimilarity(previous.DocumentTypeGuess, current.DocumentTypeGuess) is { } similarity)
        {
            breakEvidence += weights.DocumentType * (1 - similarity);
            continueEvidence += weights.DocumentType * similarity;
            reasons.Add($"Document-type similarity {similarity:0.00}");
        }

        // With no evidence at all, as between two empty fingerprints, the gap gets the issuer
        // weight as continue evidence, so unreadable pages stay joined.
        if (!hardBreak && breakEvidence == 0 && continueEvidence == 0)
        {
            continueEvidence = weights.Issuer;
            reasons.Add("No evidence either way; an unreadable gap stays whole");
        }

        return new(pageNumber, breakEvidence, continueEvidence, hardBreak, reasons, hardContinue);
    }

    // Splits the stream into runs of pages at the lowest total cost: ignoring a gap's break
    // evidence costs that evidence, splitting at a gap costs its continue evidence, and every
    // document pays a prior that grows with the square of its length.
    internal static IReadOnlyList<int> DynamicProgrammingDecode(int pageCount, IReadOnlyList<GapScore> gaps, DecodeWeights weights)
    {
        if (pageCount <= 0)
        {
            return [];
        }

        if (pageCount == 1)
        {
            return [1];
        }

        if (gaps.Count != pageCount - 1)
        {
            throw new ArgumentException(
                $"The decode needs one gap score for every page after the first; got {gaps.Count} for {pageCount} pages.",
                nameof(gaps));
        }

        // stayCost[p] is the cost of keeping page p with the page before; splitCost[p] is the cost
        // of starting a document at p. The hard-break test comes first, so a hard break splits for
        // free, while a hard continue makes splitting cost HugeCost.
        var stayCost = new double[pageCount + 1];
        var splitCost = new double[pageCount + 1];
        foreach (var gap in gaps)
        {
            stayCost[gap.PageNumber] = gap.HardBreak ? HugeCost : gap.BreakEvidence;
            splitCost[gap.PageNumber] = gap.HardBreak ? 0 : gap.HardContinue ? HugeCost : gap.ContinueEvidence;
        }

        // stayPrefix[p] sums the stay costs of pages 2 through p, so the stay cost of any run is
        // the difference of two entries.
        var stayPrefix = new double[pageCount + 1];
        for (var page = 2; page <= pageCount; page++)
        {
            stayPrefix[page] = stayPrefix[page - 1] + stayCost[page];
        }

        var best = new double[pageCount + 1];
        var back = new int[pageCount + 1];
        Array.Fill(best, double.PositiveInfinity);
        best[0] = 0;
        // best[end] is the cheapest split of pages 1 through end, and back[end] is the page before
        // the last document in that split. The double loop is quadratic in the page count.
        for (var end = 1; end <= pageCount; end++)
        {
            for (var before = 0; before < end; before++)
            {
                if (double.IsPositiveInfinity(best[before]))
                {
                    continue;
                }

                // A document of pages before+1 through end costs its opening split (none for the
                // first document) plus the stays of the pages after its first. The length prior is
                // 0.05 × (length − 1)², which is 0 for one page and 0.8 for five.
                var segment = before == 0
                    ? stayPrefix[end]
                    : splitCost[before + 1] + (stayPrefix[end] - stayPrefix[before + 1]);
                var length = end - before;
                var cost = best[before] + segment + weights.LengthPrior * (length - 1) * (length - 1);
                // Take three pages where gap 2 has break 0 and continue 2.6, and gap 3 has break
                // 3.5 and continue 0.6. One document costs 0 + 3.5 + 0.2 = 3.7, while splitting at
                // 3 costs 0.05 + 0.6 = 0.65, so the starts are 1 and 3. The strict comparison
                // keeps the smallest before on ties.
                if (cost < best[end])
                {
                    best[end] = cost;
                    back[end] = before;
                }
            }
        }

        // Follows back pointers from the last page, adding back + 1 as each document's first page,
        // then sorts. Page 1 is always among the starts.
        var starts = new List<int>();
        for (var page = pageCount; page > 0; page = back[page])
        {
            starts.Add(back[page] + 1);
        }

        starts.Sort();
        return starts;
    }

    /// <summary>
    /// Drops all whitespace and upper-cases, so "inv 0042" becomes "INV0042"; blank input gives
    /// null.
    /// </summary>
    internal static string? NormalizeDocumentNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = WhitespaceRegex().Replace(value.Trim(), "").ToUpperInvariant();
        return normalized.Length != 0 ? normalized : null;
    }

    /// <summary>
    /// Lower-cases and turns each run of characters outside a–z and 0–9 into one space, so accented
    /// letters become spaces as well.
    /// </summary>
    internal static string? NormalizeIssuer(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = NonAlphanumericRegex().Replace(value.ToLowerInvariant(), " ").Trim();
        return normalized.Length != 0 ? normalized : null;
    }

    /// <summary>
    /// Jaccard overlap of the two issuers' word sets. "north mutual" against "north mutual group"
    /// shares 2 of 3 words, giving 0.67. Null when either issuer has no words, which leaves the gap
    /// without an issuer vote.
    /// </summary>
    internal static double? IssuerTokenOverlap(string? left, string? right)
    {
        var leftTokens = Tokens(NormalizeIssuer(left));
        var rightTokens = Tokens(NormalizeIssuer(right));
        if (leftTokens.Count == 0 || rightTokens.Count == 0)
        {
            return null;
        }

        var shared = leftTokens.Count(rightTokens.Contains);
        var union = leftTokens.Count + rightTokens.Count - shared;
        return union == 0 ? 0 : (double)shared / union;
    }

    private static HashSet<string> Tokens(string? value) =>
        value is null
            ? []
            : [.. value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)];

    /// <summary>
    /// Compares only ASCII digits and ignores letters. "INV10482" and "INV10483" are one
    /// substitution apart and match under the default limit of 1, and "A123" and "B123" match
    /// outright. A value without digits never matches.
    /// </summary>
    internal static bool DocumentNumbersFuzzyMatch(string left, string right, int maxEditDistance)
    {
        var leftDigits = DigitsOnly(left);
        var rightDigits = DigitsOnly(right);
        if (leftDigits.Length == 0 || rightDigits.Length == 0)
        {
            return false;
        }

        if (leftDigits.Equals(rightDigits, StringComparison.Ordinal))
        {
            return true;
        }

        return LevenshteinDistance(leftDigits, rightDigits) <= maxEditDistance;
    }

    private static string DigitsOnly(string? value) =>
        value is null ? "" : new string(value.Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// Edit distance computed with two rolling rows. After the final swap the finished row is held
    /// in previous, so the result is read from it.
    /// </summary>
    internal static int LevenshteinDistance(string left, string right)
    {
        if (left.Length == 0)
        {
            return right.Length;
        }

        if (right.Length == 0)
        {
            return left.Length;
        }

        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];
        for (var column = 0; column <= right.Length; column++)
        {
            previous[column] = column;
        }

        for (var row = 1; row <= left.Length; row++)
        {
            current[0] = row;
            for (var column = 1; column <= right.Length; column++)
            {
                var substitution = previous[column - 1] + (left[row - 1] != right[column - 1] ? 1 : 0);
                current[column] = Math.Min(Math.Min(current[column - 1] + 1, previous[column] + 1), substitution);
            }

            (previous, current) = (current, previous);
        }

        return previous[right.Length];
    }

    /// <summary>
    /// Null when either title is blank; otherwise the lower-cased token-set ratio scaled to 0..1.
    /// </summary>
    internal static double? DocumentTypeSimilarity(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return null;
        }

        return TokenSetRatio(left.ToLowerInvariant(), right.ToLowerInvariant()) / 100;
    }

    /// <summary>
    /// Builds the sorted shared words and each side's sorted leftovers, then takes the best indel
    /// ratio among the shared-only, shared-plus-left and shared-plus-right strings. A title whose
    /// words are a subset of the other's scores 100: "invoice" against "invoice page" compares
    /// "invoice" with "invoice". With no shared words, only the two full sorted strings are
    /// compared.
    /// </summary>
    internal static double TokenSetRatio(string left, string right)
    {
        var leftTokens = Tokens(left);
        var rightTokens = Tokens(right);
        var shared = leftTokens.Where(rightTokens.Contains).OrderBy(token => token, StringComparer.Ordinal).ToList();
        var onlyLeft = leftTokens.Where(token => !rightTokens.Contains(token)).OrderBy(token => token, StringComparer.Ordinal).ToList();
        var onlyRight = rightTokens.Where(token => !leftTokens.Contains(token)).OrderBy(token => token, StringComparer.Ordinal).ToList();

        var sharedText = string.Join(" ", shared);
        var leftText = JoinTokens(sharedText, onlyLeft);
        var rightText = JoinTokens(sharedText, onlyRight);
        if (shared.Count == 0)
        {
            return IndelRatio(leftText, rightText);
        }

        return Math.Max(IndelRatio(sharedText, leftText), Math.Max(IndelRatio(sharedText, rightText), IndelRatio(leftText, rightText)));
    }

    /// <summary>
    /// Appends each tail token after the head, separated by single spaces, so an empty head adds no
    /// leading space.
    /// </summary>
    internal static string JoinTokens(string head, List<string> tail)
    {
        var builder = new StringBuilder(head);
        foreach (var token in tail)
        {
            if (builder.Length > 0)
            {
                builder.Append(' ');
            }

            builder.Append(token);
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Computes 200 × LCS length ÷ combined length, and returns 100 for two empty strings. "abc"
    /// against "abd" shares "ab", giving 200 × 2 ÷ 6 ≈ 66.7.
    /// </summary>
    private static double IndelRatio(string left, string right)
    {
        if (left.Length == 0 && right.Length == 0)
        {
            return 100;
        }

        var total = left.Length + right.Length;
        return total != 0 ? 200d * LongestCommonSubsequenceLength(left, right) / total : 0;
    }

    /// <summary>
    /// Uses two rolling rows. The reused row is cleared after each swap so its column 0, which the
    /// first cell of every row reads, stays zero.
    /// </summary>
    private static int LongestCommonSubsequenceLength(string left, string right)
    {
        if (left.Length == 0 || right.Length == 0)
        {
            return 0;
        }

        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];
        for (var row = 1; row <= left.Length; row++)
        {
            for (var column = 1; column <= right.Length; column++)
            {
                current[column] = left[row - 1] == right[column - 1]
                    ? previous[column - 1] + 1
                    : Math.Max(previous[column], current[column - 1]);
            }

            (previous, current) = (current, previous);
            Array.Clear(current);
        }

        return previous[right.Length];
    }

    /// <summary>
    /// Matches "page" with an optional "no." or "number", then a page number and a total of up to
    /// four digits each, separated by "of" or "/". Accented forms of the letters and combining
    /// marks are accepted.
    /// </summary>
    [GeneratedRegex(@"(?i)\bp[aàáâãäåāăą]\p{M}*[gġğĝģǧ]\p{M}*e\s*(?:no\.?|number)?\s*(?<page>\d{1,4})\s*(?:of|/)\s*(?<total>\d{1,4})\b")]
    private static partial Regex PageSequenceRegex();

    /// <summary>
    /// Matches an inline label of up to three words ending in "no", "number", "num", "#", "id" or
    /// "code". The value that follows is 3 to 25 characters, starts with a letter or digit and
    /// contains a digit.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(?<label>(?:[A-Za-z][A-Za-z.]*\s+){0,2}[A-Za-z][A-Za-z.]*?)\s*(?<![A-Za-z])(?:no\.?|number|num\.?|#|id|code)\s*[:#-]?\s*(?<value>(?=[A-Za-z0-9][A-Za-z0-9.\-/]*\d)[A-Za-z0-9][A-Za-z0-9.\-/]{2,24})\b")]
    private static partial Regex LabelledIdentifierRegex();

    [GeneratedRegex(@"\b(?<id>[A-Z]{2,6})-?(?<digits>\d{3,8})(?:-\d{1,6})?\b")]
    private static partial Regex BareIdentifierRegex();

    /// <summary>
    /// Document-type words and phrases, matched whole and ignoring case, that make a line a title.
    /// </summary>
    [GeneratedRegex(@"(?i)\b(?:invoice|credit\ memo|purchase\ order|expense\ report|remittance\ advice|estimate|claim|declarations|proof\ of\ loss|notice\ of\ loss|dec\ page|insurance\ application|certificate\ of\ liability\ insurance|property\ loss\ notice|laboratory\ report|patient\ registration|explanation\ of\ benefits|prior\ authorization|superbill|lab\ result|ub\-04|cms\-1450|cms\-1500|complaint|engagement\ letter|demand\ letter|non\-disclosure\ agreement|nda|contract|offer\ letter|performance\ review|resume|curriculum\ vitae|timesheet|benefits\ enrollment|employment\ eligibility\ verification|employee's\ withholding\ certificate|appraisal\ report|loan\ estimate|closing\ disclosure|bank\ statement|pay\ stub|earnings\ statement|uniform\ residential\ loan\ application|verification\ of\ employment|statement)\b")]
    private static partial Regex HeadingRegex();

    /// <summary>
    /// Matches "continued", "continuation", "page" followed by a number of 2 or more, or a
    /// parenthesised "cont" or "cont'd"; "page 1" does not match.
    /// </summary>
    [GeneratedRegex(@"(?i)(?:\b(?:continued|continuation|page\s+(?:[2-9]|[1-9]\d+)(?:\s+of\b)?)\b|\(\s*cont(?:'?d)?\.?\s*\))")]
    private static partial Regex ContinuationRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"[^a-z0-9]+")]
    private static partial Regex NonAlphanumericRegex();

    /// <summary>
    /// Defaults equal FrozenWeights. LengthPrior scales the decode's per-document length penalty,
    /// and MaxDocumentNumberEditDistance limits the digit edit distance still read as the same
    /// number.
    /// </summary>
    internal sealed record DecodeWeights(
        double PageSequence = 2,
        double DocumentNumberSame = 1,
        double DocumentNumberChanged = 1.5,
        double Issuer = 0.6,
        double LooksLikeFirstPage = 2,
        double DocumentType = 0.4,
        double LengthPrior = 0.05,
        int MaxDocumentNumberEditDistance = 1);

    internal sealed record PageFingerprint(
        string DocumentTypeGuess,
        string? Issuer,
        string? PrimaryDocumentNumber,
        PageSequenceMarker? PageSequence,
        bool LooksLikeFirstPage,
        bool PrintsContinuationMarking = false,
        string? OpeningBlockKey = null)
    {
        /// <summary>
        /// Evidence-free fingerprint for blank or unreadable pages. Two of these in a row fall
        /// through to the no-evidence default in ScoreGap.
        /// </summary>
        public static PageFingerprint Empty { get; } = new("", null, null, null, false, false, null);
    }

    internal sealed record PageSequenceMarker(int Number, int Total)
    {
        /// <summary>
        /// Rejects zero or negative numbers and a page number more than three past the total, so "5
        /// of 3" is kept but "7 of 3" is not.
        /// </summary>
        internal static PageSequenceMarker? From(int number, int total) =>
            number > 0 && total > 0 && number <= total + 3 ? new PageSequenceMarker(number, total) : null;
    }

    internal sealed record GapScore(
        int PageNumber,
        double BreakEvidence,
        double ContinueEvidence,
        bool HardBreak,
        IReadOnlyList<string> Reasons,
        bool HardContinue = false)
    {
        /// <summary>
        /// Positive when the gap leans towards a break, negative when it leans towards continuing.
        /// </summary>
        public double NetScore => BreakEvidence - ContinueEvidence;
    }

    /// <summary>
    /// Starts come from the decode; HardStarts come from printed evidence alone, first page
    /// included.
    /// </summary>
    internal sealed record CascadeResult(
        IReadOnlyList<int> Starts,
        IReadOnlyList<int> HardStarts,
        IReadOnlyList<GapScore> Gaps,
        IReadOnlyList<int> UncertainGaps,
        IReadOnlyList<(int PageNumber, string Why)>? TaughtOverrides = null);

    internal sealed record StreamContext(IReadOnlySet<string> FormConstantIdentifiers, double IdentifierChurn = 0)
    {
        /// <summary>
        /// No form constants and zero churn, so every document-number comparison votes.
        /// </summary>
        public static StreamContext Empty { get; } = new(new HashSet<string>(StringComparer.Ordinal), 0);

        // A document number seen on at least eight pages in at least four separate runs is a
        // form constant; churn is the share of readable neighbouring pairs whose numbers differ,
        // measured once there are at least ten such pairs.
        public static StreamContext From(IReadOnlyList<PageFingerprint> fingerprints)
        {
            var seen = new Dictionary<string, (int Count, int Runs)>(StringComparer.Ordinal);
            string? previous = null;
            foreach (var fingerprint in fingerprints)
            {
                var number = NormalizeDocumentNumber(fingerprint.PrimaryDocumentNumber);
                if (number is null)
                {
                    continue;
                }

                var existing = seen.TryGetValue(number, out var known) ? known : (Count: 0, Runs: 0);
                // A new run begins whenever the number differs from the last number read. Pages
                // without a number are skipped without ending the run, so A, none, A counts as one
                // run.
                seen[number] = (existing.Count + 1, existing.Runs + (number != previous ? 1 : 0));
                previous = number;
            }

            var constants = seen
                .Where(pair => pair.Value.Count >= 8 && pair.Value.Runs >= 4)
                .Select(pair => pair.Key)
                .ToHashSet(StringComparer.Ordinal);

            var compared = 0;
            var changed = 0;
            for (var index = 1; index < fingerprints.Count; index++)
            {
                var left = NormalizeDocumentNumber(fingerprints[index - 1].PrimaryDocumentNumber);
                var right = NormalizeDocumentNumber(fingerprints[index].PrimaryDocumentNumber);
                // Unlike the run count, a page without a number stops pairing here: neither pair
                // it belongs to is compared.
                if (left is null || right is null)
                {
                    continue;
                }

                compared++;
                if (!left.Equals(right, StringComparison.Ordinal))
                {
                    changed++;
                }
            }

            // With 12 compared pairs of which 9 differ, churn is 0.75, which meets ScoreGap's bar
            // and makes number changes abstain. Below ten compared pairs, churn stays zero.
            var churn = compared >= 10 ? (double)changed / compared : 0;
            return new(constants, churn);
        }
    }
}
