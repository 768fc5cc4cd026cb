/*
 * Compares two boundary configurations, a champion and a challenger, by replaying labeled page
 * streams and recording, for each labeled gap between pages, the expected split and whether each
 * configuration splits there. The measure methods all funnel into MeasureCore. MeasureCore
 * validates the streams with RequireComparable and rewrites every page so that only source-file
 * starts are marked. It then cuts the stream into acquisitions and groups each acquisition under
 * both configurations. In cascade mode each acquisition is first decoded by BoundaryCascade,
 * optionally with image fingerprints merged in, and any gaps the decoder left uncertain are
 * reported as unmeasured rather than scored.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ZaldaRen.DocumentEngine;

/// <summary>Replays boundary configurations against labeled page streams.</summary>
internal static class BoundaryConfigurationReplay
{
    /// <summary>
    /// True when the separation mode with its barcode prefix fixes the boundaries by itself; such
    /// settings bypass the cascade both here and in AcquisitionStarts.
    /// </summary>
    private static bool ExplicitSeparation(BoundaryReplayConfiguration setting)
        => SeparationMode.DecidesBoundaries(setting.SeparationMode, setting.BarcodePrefix);

    /// <summary>Pages whose image must support an exact acquisition-boundary comparison.</summary>
    internal static IReadOnlySet<int> RequiredImagePages(
        BoundaryReplayStream stream,
        IEnumerable<BoundaryReplayConfiguration> settings)
    {
        HashSet<int> required = [];
        // Every non-explicit setting is decoded against every acquisition separately, and the set
        // removes duplicate pages across settings.
        foreach (BoundaryReplayConfiguration setting in settings.Where(setting => !ExplicitSeparation(setting)))
        foreach (PageResult[] acquisition in Acquisitions(stream.Pages))
        {
            // The decoder works on 1-based positions within one acquisition, so stream pages 7, 8,
            // 9 become 1, 2, 3 and a requested position 2 maps back to acquisition[1].Number,
            // which is 8.
            PageResult[] renumbered = acquisition.Select((page, index) => page with { Number = index + 1 }).ToArray();
            BoundaryCascade.PageFingerprint[] fingerprints = renumbered.Select(BoundaryCascade.FingerprintFromText).ToArray();
            BoundaryCascade.CascadeResult decoded = BoundaryCascade.Decode(
                renumbered,
                fingerprints,
                taughtContinuations: setting.Continuations);
            foreach (int gap in BoundaryCascadeEvidence.RequestedPositions(renumbered.Length, decoded.UncertainGaps))
                required.Add(acquisition[gap - 1].Number);
        }

        // Positions come from the text-only decode, because image evidence is what this set asks
        // for.
        return required;
    }

    internal static PageResult[][] Acquisitions(IReadOnlyList<PageResult> pages)
    {
        // Index 0 always starts an acquisition, and null reasons count as no marker; pages.Count
        // is appended as an end sentinel. With 5 pages and the marker on index 3, starts is [0, 3,
        // 5], which zips to (0, 3) and (3, 5): acquisitions of 3 and 2 pages. An empty list yields
        // [0] and no acquisitions.
        int[] starts = Enumerable.Range(0, pages.Count)
            .Where(index => index == 0 || pages[index].BoundaryReasons?.Contains("New acquisition") == true)
            .Append(pages.Count)
            .ToArray();
        return starts.Zip(starts.Skip(1), (start, end) => pages.Skip(start).Take(end - start).ToArray()).ToArray();
    }

    /// <summary>
    /// Flattens acquisitions in order, dropping blank pages and then break-sheet pages.
    /// </summary>
    internal static IEnumerable<PageResult> VisiblePages(IEnumerable<PageResult[]> acquisitions)
        => acquisitions.SelectMany(part => part.Where(page => !page.Blank)).Where(page => !BreakSheetPages.IsSheet(page));

    /// <summary>
    /// Full-scope comparison without the cascade.
    /// </summary>
    internal static BoundaryConfigurationMeasurement Measure(
        BoundaryReplayConfiguration champion,
        BoundaryReplayConfiguration challenger,
        IReadOnlyList<BoundaryReplayStream> streams,
        CancellationToken token = default)
        => MeasureCore(champion, challenger, streams, scope: null, cascade: false, token);

    /// <summary>
    /// Same as Measure but decodes through the cascade.
    /// </summary>
    internal static BoundaryConfigurationMeasurement MeasureCascade(
        BoundaryReplayConfiguration champion,
        BoundaryReplayConfiguration challenger,
        IReadOnlyList<BoundaryReplayStream> streams,
        CancellationToken token = default)
        => MeasureCore(champion, challenger, streams, scope: null, cascade: true, token);

    internal static IReadOnlyList<(int PageNumber, bool BeforeStart, bool AfterStart)> CompareStarts(
        BoundaryReplayConfiguration champion,
        BoundaryReplayConfiguration challenger,
        BoundaryReplayStream stream,
        bool cascade,
        CancellationToken token = default)
    {
        // Marks every page except the first as a confirmed gap, so that every eligible gap yields
        // an answer instead of counting as unconfirmed; the false expectation is never used for
        // scoring here.
        BoundaryReplayStream unconfirmed = stream with
        {
            ConfirmedStarts = stream.Pages.Skip(1).ToDictionary(page => page.Number, _ => false)
        };
        List<(int PageNumber, bool BeforeStart, bool AfterStart)> results = [];
        // With scoring off, the champion's answer is always its own grouping, never the expected
        // value.
        results.AddRange(MeasureCore(champion, challenger, [unconfirmed], null, cascade, token, false).Answers.Select(
            answer => (answer.PageNumber, answer.BeforeStart, answer.AfterStart)));
        return results;
    }

    /// <summary>
    /// Measures only the closed list of ambiguous gaps that the labeler supplied.
    /// Unconfirmed gaps stay outside both champion and challenger during optimization.
    /// </summary>
    internal static BoundaryConfigurationMeasurement MeasureScoped(
        BoundaryReplayConfiguration champion,
        BoundaryReplayConfiguration challenger,
        IReadOnlyList<BoundaryReplayStream> streams,
        IReadOnlyDictionary<string, IReadOnlySet<int>> scope,
        CancellationToken token = default,
        bool useCascade = false)
    {
        token.ThrowIfCancellationRequested();
        // Copies each set into a new hash set with ordinal keys, so later changes to the caller's
        // sets do not affect the measurement.
        Dictionary<string, IReadOnlySet<int>> frozen = scope.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlySet<int>)pair.Value.ToHashSet(),
            StringComparer.Ordinal);
        // The scope needs exactly one non-empty entry per stream id; for example, two streams with
        // a scope naming three ids fails the count check.
        if (frozen.Count != streams.Count || streams.Any(stream => !frozen.ContainsKey(stream.Id))
            || frozen.Values.Any(numbers => numbers.Count == 0))
        {
            throw new InvalidDataException(
                "Boundary scope must explicitly name gaps for every replayed stream.");
        }

        return MeasureCore(champion, challenger, streams, frozen, useCascade, token);
    }

    /// <summary>
    /// Counts eligible gaps that have no label: visible pages in cascade mode, otherwise
    /// non-break-sheet pages, skipping the first, since a stream's first page always begins it.
    /// </summary>
    internal static int UnconfirmedGapCount(IReadOnlyList<BoundaryReplayStream> streams, bool cascade)
    {
        RequireComparable(streams, scope: null);
        int count = 0;
        foreach (BoundaryReplayStream stream in streams)
        {
            IEnumerable<PageResult> pages = cascade
                ? VisiblePages(Acquisitions(stream.Pages))
                : stream.Pages.Where(page => !BreakSheetPages.IsSheet(page));
            count += pages.Select(page => page.Number).Skip(1).Count(
                number => !stream.ConfirmedStarts.ContainsKey(number));
        }

        return count;
    }

    /// <summary>
    /// Throws InvalidDataException unless stream ids are non-blank and unique, at most one image
    /// reader identity appears, and all page references are consistent.
    /// </summary>
    private static void RequireComparable(
        IReadOnlyList<BoundaryReplayStream> streams,
        IReadOnlyDictionary<string, IReadOnlySet<int>>? scope)
    {
        if (streams.Any(stream => string.IsNullOrWhiteSpace(stream.Id))
            || streams.Select(stream => stream.Id).Distinct(StringComparer.Ordinal).Count() != streams.Count)
        {
            throw new InvalidDataException("Boundary comparisons require unique stream identities.");
        }

        // Take(2) stops as soon as a second distinct identity is seen.
        if (streams.Where(stream => stream.ImageEvidence is not null)
                .Select(stream => stream.ImageEvidence!.ReaderIdentity)
                .Distinct(StringComparer.Ordinal)
                .Take(2).Count() > 1)
        {
            throw new InvalidDataException("Boundary image comparisons require one reader identity.");
        }

        foreach (BoundaryReplayStream stream in streams)
        {
            int[] numbers = stream.Pages.Select(page => page.Number).ToArray();
            // Image evidence must name its reader and hold only non-empty fingerprints for pages
            // that exist in the stream.
            if (stream.ImageEvidence is { } imageEvidence && (string.IsNullOrWhiteSpace(imageEvidence.ReaderIdentity)
                || imageEvidence.Pages.Any(pair =>
                    !numbers.Contains(pair.Key) || pair.Value is null || pair.Value == BoundaryCascade.PageFingerprint.Empty)))
            {
                throw new InvalidDataException(
                    "Boundary image evidence must name successful readings of retained pages and their reader.");
            }

            // Page numbers must be positive, strictly ascending and at least two; [1, 3, 2] fails.
            // Confirmed starts and scope entries may not name the first page, because that page is
            // never a gap.
            if (numbers.Length < 2 || numbers.Any(number => number <= 0)
                || !numbers.SequenceEqual(numbers.Order()) || numbers.Distinct().Count() != numbers.Length
                || stream.SourceStarts.Any(number => !numbers.Contains(number))
                || stream.ConfirmedStarts.Keys.Any(number => !numbers.Skip(1).Contains(number))
                || scope is not null && scope[stream.Id].Any(number => !numbers.Skip(1).Contains(number)))
            {
                throw new InvalidDataException("Boundary evidence must refer to ordered complete stream pages.");
            }
        }
    }

    /// <summary>
    /// Answers cover only gaps that are eligible, in scope and labeled; the others are tallied as
    /// removed or unconfirmed. unmeasuredSemantic gathers gaps that either configuration left
    /// ambiguous, and challengerUnmeasured gathers only the challenger's.
    /// </summary>
    private static BoundaryConfigurationMeasurement MeasureCore(
        BoundaryReplayConfiguration champion,
        BoundaryReplayConfiguration challenger,
        IReadOnlyList<BoundaryReplayStream> streams,
        IReadOnlyDictionary<string, IReadOnlySet<int>>? scope,
        bool cascade,
        CancellationToken token,
        bool scoring = true)
    {
        token.ThrowIfCancellationRequested();
        RequireComparable(streams, scope);
        List<BoundaryConfigurationAnswer> answers = [];
        int unconfirmed = 0;
        int removedScope = 0;
        int removedBlank = 0;
        bool usedImages = false;
        HashSet<(string StreamId, int PageNumber)> unmeasuredSemantic = [];
        HashSet<(string StreamId, int PageNumber)> challengerUnmeasured = [];
        foreach (BoundaryReplayStream stream in streams)
        {
            token.ThrowIfCancellationRequested();
            int[] numbers = stream.Pages.Select(page => page.Number).ToArray();
            // Evidence is frozen once per stream, and the same snapshot is shared by both
            // configurations.
            BoundaryImageEvidence? images = stream.ImageEvidence?.Freeze();
            // Set only when the cascade runs and at least one stream carries images; it picks the
            // method label at the end.
            usedImages |= cascade && images is not null;
            // External evidence can name only source-file starts. Preserve
            // acquisition starts rather than letting a bad label
            // erase record boundaries before the comparison.
            PageResult[] pages = stream.Pages.Select(page => page with
            {
                StartsNewDocument = stream.SourceStarts.Contains(page.Number),
                BoundaryConfidence = stream.SourceStarts.Contains(page.Number) ? 1 : 0,
                BoundaryReasons = stream.SourceStarts.Contains(page.Number)
                    ? ["Source file begins here"] : []
            }).ToArray();
            // Acquisitions are cut from the original pages, because the rewrite above replaces
            // BoundaryReasons and would erase the "New acquisition" markers. This map then
            // substitutes the rewritten page for each original.
            Dictionary<int, int> positions = pages.Select((page, index) => (page.Number, Index: index))
                .ToDictionary(pair => pair.Number, pair => pair.Index);
            PageResult[][] acquisitions = Acquisitions(stream.Pages).Select(
                part => part.Select(page => pages[positions[page.Number]]).ToArray()).ToArray();
            // days holds the eligible gap page numbers; the first eligible page is skipped because
            // it always starts the stream.
            HashSet<int> days = (cascade
                ? VisiblePages(acquisitions)
                : pages.Where(page => !BreakSheetPages.IsSheet(page))).Select(page => page.Number).Skip(1).ToHashSet();

            // Grouping is deterministic, so the rejected-gap sets are computed once
            // per configuration and consulted per gap below.
            var (championBoundaries, championUnmeasured) = Boundaries(champion);
            // Checks for cancellation between the two configuration runs, each of which may decode
            // every acquisition.
            token.ThrowIfCancellationRequested();
            var (challengerBoundaries, challengerUnresolved) = Boundaries(challenger);
            // Either side's ambiguity makes the gap count as unmeasured in the overall total.
            foreach (int number in championUnmeasured.Union(challengerUnresolved))
                unmeasuredSemantic.Add((stream.Id, number));
            foreach (int number in challengerUnresolved)
                challengerUnmeasured.Add((stream.Id, number));
            // Blank pages are dropped from cascade grouping, so they are counted here as removed
            // context.
            if (cascade) removedBlank += acquisitions.Sum(part => part.Count(page => page.Blank));
            // Iterates real file starts; first page is the known beginning of the file.
            // Each position reconciles the configured scope (labeler narrow, runtime
            // full when null) with the stream's confirmed starts.
            for (int page = 1; page < numbers.Length; page++)
            {
                // Index 0 is skipped, so gap is never the stream's first page, and page keeps the
                // stream index passed to the answer.
                int gap = numbers[page];
                // Ineligible pages such as break sheets, or blanks under the cascade, are skipped
                // without being counted.
                if (!days.Contains(gap))
                    continue;
                if (scope is not null && !scope[stream.Id].Contains(gap))
                {
                    removedScope++;
                    continue;
                }
                // A gap with no label is counted but produces no answer.
                if (!stream.ConfirmedStarts.TryGetValue(gap, out bool expectedSplit))
                {
                    unconfirmed++;
                    continue;
                }
                // When scoring, a gap the champion left ambiguous but the challenger resolved
                // credits the champion with the expected value. For example, gap 12 with expected
                // true counts as a champion split even if 12 is missing from championBoundaries.
                bool championSplit = scoring && championUnmeasured.Contains(gap) && !challengerUnresolved.Contains(gap)
                    ? expectedSplit
                    : championBoundaries.Contains(gap);
                answers.Add(new BoundaryConfigurationAnswer(
                    stream.Id,
                    gap,
                    expectedSplit,
                    championSplit,
                    challengerBoundaries.Contains(gap),
                    page));
            }

            (HashSet<int> Starts, HashSet<int> Unmeasured) Boundaries(BoundaryReplayConfiguration setting)
            {
                // unmeasured is filled as a side effect while ToHashSet enumerates the lazy
                // SelectMany, so it is complete once the tuple is built. Skip(1) drops only the
                // stream's very first start; the starts of later acquisitions remain gaps.
                HashSet<int> unmeasured = [];
                return (
                    acquisitions.SelectMany(acquisition => AcquisitionStarts(acquisition, unmeasured)).Skip(1).ToHashSet(),
                    unmeasured);

                IEnumerable<int> AcquisitionStarts(PageResult[] acquisition, HashSet<int> unmeasured)
                {
                    bool explicit_ = ExplicitSeparation(setting);
                    List<int> rejectedGaps = [];
                    IReadOnlyList<int> recordStarts;
                    if (cascade && !explicit_)
                    {
                        // Renumbers pages 1-based within the acquisition, to match the decoder's
                        // positions.
                        PageResult[] candidate = acquisition
                            .Select((page, index) => page with { Number = index + 1 })
                            .ToArray();
                        BoundaryCascade.PageFingerprint[] fingerprints = candidate.Select(BoundaryCascade.FingerprintFromText).ToArray();
                        BoundaryCascade.CascadeResult decoded = BoundaryCascade.Decode(
                            candidate,
                            fingerprints,
                            taughtContinuations: setting.Continuations);
                        IReadOnlyList<int> gaps = decoded.UncertainGaps;
                        IReadOnlySet<int> requested = BoundaryCascadeEvidence.RequestedPositions(candidate.Length, gaps);
                        // Merges an image fingerprint into each requested position that has a
                        // reading, looked up by stream page number.
                        foreach (int gap in requested)
                            // Evidence keys are stream page numbers. Keyed lookup
                            // keeps merged, reordered and partial coverage aligned with
                            // the candidate geometry instead of trusting positional order.
                            if (images?.Pages.TryGetValue(acquisition[gap - 1].Number, out BoundaryCascade.PageFingerprint ev)
                                ?? false)
                                fingerprints[gap - 1] = BoundaryCascadeEvidence.Merge(fingerprints[gap - 1], ev);
                        // Gap g lies between positions g-1 and g, so for an acquisition of pages
                        // 20 to 24, gap 3 checks pages 21 and 22 and records 22. A gap stays
                        // rejected unless both neighbours have image readings.
                        foreach (int gap in gaps)
                            if (images is null
                                || !images.Pages.ContainsKey(acquisition[gap - 2].Number)
                                || !images.Pages.ContainsKey(acquisition[gap - 1].Number))
                                rejectedGaps.Add(acquisition[gap - 1].Number);
                        // Re-decodes only when merged evidence may have changed the fingerprints;
                        // otherwise the text decode stands.
                        if (images is not null && requested.Count > 0)
                            decoded = BoundaryCascade.Decode(
                                candidate, fingerprints, taughtContinuations: setting.Continuations);
                        // Maps the decoder's start positions back to stream page numbers.
                        HashSet<int> markedStarts = decoded.Starts.Select(position => acquisition[position - 1].Number).ToHashSet();
                        recordStarts = MarkedStarts(markedStarts);
                        // Rejected gaps define competing candidates: all split, all merged,
                        // and each gap flipped alone. Measure the boundaries that differ
                        // (symmetric difference), not only the gap position: a label that
                        // disagrees on either side of an unchanged gap is a live ambiguity,
                        // not a solved answer.
                        if (rejectedGaps.Count > 0)
                        {
                            // With k rejected gaps there are k + 2 candidates: all split, all
                            // merged, and each gap flipped alone.
                            List<HashSet<int>> candidates =
                            [
                                [..markedStarts, ..rejectedGaps],
                                [..markedStarts.Except(rejectedGaps)],
                            ];
                            foreach (int gap in rejectedGaps)
                            {
                                HashSet<int> flipped = markedStarts.Contains(gap)
                                    ? [..markedStarts.Where(start => start != gap)]
                                    : [..markedStarts, gap];
                                candidates.Add(flipped);
                            }
                            // Each candidate's group starts are compared with the integrated
                            // result. For example, a baseline of {20, 23} against a candidate
                            // yielding {20, 22, 23} adds 22 to unmeasured.
                            HashSet<int> competingIntegrated = recordStarts.ToHashSet();
                            foreach (HashSet<int> competing in candidates)
                            {
                                token.ThrowIfCancellationRequested();
                                HashSet<int> changed = MarkedStarts(competing).ToHashSet();
                                changed.SymmetricExceptWith(competingIntegrated);
                                unmeasured.UnionWith(changed);
                            }
                        }
                    }
                    else
                    {
                        // Explicit or non-cascade settings group the pages as rewritten, where
                        // only source-file starts are marked.
                        recordStarts = MarkedStarts(null);
                    }

                    return recordStarts;

                    // Marked pages are forced to start a document with confidence of at least
                    // 0.95. The pages are then grouped, and break-sheet groups are stripped so
                    // that sheets never count as starts. The first page number of each remaining
                    // group is returned, in order.
                    IReadOnlyList<int> MarkedStarts(IReadOnlySet<int>? marked)
                    {
                        PageResult[] markedPages = marked is null
                            ? acquisition
                            : acquisition.Select(page => marked.Contains(page.Number)
                                ? page with
                                {
                                    StartsNewDocument = true,
                                    BoundaryConfidence = Math.Max(page.BoundaryConfidence, 0.95)
                                }
                                : page).ToArray();
                        if (cascade)
                            markedPages = markedPages.Where(page => !page.Blank).ToArray();
                        // An acquisition that is entirely blank under the cascade contributes no
                        // starts.
                        if (markedPages.Length == 0)
                            return Array.Empty<int>();
                        var groups = DocumentBoundaryDetector.Group(
                            markedPages,
                            mode: setting.SeparationMode,
                            barcodePrefix: setting.BarcodePrefix,
                            openings: setting.Openings,
                            continuations: setting.Continuations,
                            tuning: setting.Tuning,
                            hasExactPageHashes: true);
                        var stripped = BreakSheetPages.Strip(groups, out _, !SeparationMode.IsFilePerDocument(setting.SeparationMode));

                        var ordered = new List<int>();
                        ordered.AddRange(stripped.Select(group => group.Pages[0].Number));
                        return ordered;
                    }
                }
            }
        }
        // Final cancellation check before the result is built.
        token.ThrowIfCancellationRequested();
        // The unmeasured total counts stream-and-gap pairs, including gaps that produced no
        // answer. UnmeasuredSemanticAnswers counts only answers: against the challenger's set when
        // scoring, otherwise against the union.
        return new BoundaryConfigurationMeasurement(
            answers.AsReadOnly(),
            unconfirmed,
            removedScope,
            unmeasuredSemantic.Count,
            cascade
                ? (usedImages ? "image-cascade" : "text-cascade")
                : "deterministic-grouping")
        {
            RemovedBlankContextPages = removedBlank,
            UnmeasuredSemanticAnswers = answers.Count(answer =>
                (scoring ? challengerUnmeasured : unmeasuredSemantic).Contains((answer.StreamId, answer.PageNumber))),
        };
    }
}
