namespace ZaldaRen.DocumentEngine;

/// <summary>
/// How one source file should be cut apart, applied on top of whatever the setup reasoning has already proposed.
/// </summary>
/// <remarks>
/// Setup only proposes boundaries. This overrides them, per source kind, from the job's own history: when a kind's confirmed files are a
/// single document, placed pages are kept together unless something in the file says a new document began right there.
/// </remarks>
public static class SourceSeparationPolicy
{
    /// <summary>An ordinary automatic policy: setup's placement stands, and pages setup detected as starts stay starts.</summary>
    public const string Hint = "hint";

    /// <summary>The source file is exactly one document: pages setup placed are never split by an automatic boundary.</summary>
    public const string Whole = "whole";

    /// <summary>The source file can contain several documents without an operator barcode.</summary>
    public const string Split = "split";

    /// <summary>
    /// Used with mostPagesMustStart: a kept file with enough starts inside is cut only when it has
    /// at least this many pages.
    /// </summary>
    internal const int ModelOnlyStackPages = 10;

    internal static bool IsPolicy(string? value) => value is Hint or Whole or Split;

    /// <summary>Whether an automatic prediction should leave this page where setup placed it instead of cutting the file here.</summary>
    /// <remarks>
    /// The runner records a confirmation for every review, including plain <c>Yes</c>, even in a kind setup cannot cut, so a confirmation
    /// is not by itself a separating split. Only an explicit separation answer changes what is trusted.
    /// </remarks>
    public static bool KeepsWhole(string? separation, string? kind, IReadOnlyDictionary<string, string>? policies)
    {
        if (kind is not null && policies is not null && policies.TryGetValue(kind, out var policy))
        {
            // A typed 'whole' or 'split' is authoritative either way.
            if (policy == Whole)
            {
                return true;
            }

            if (policy == Split)
            {
                return false;
            }
        }

        // With no typed policy for the kind, the page's own separation value decides.
        return SourceSeparation.Normalize(separation) == Whole;
    }

    /// <summary>The separation, kind and whether a source file opens at each page - the single piece of which both passes depend.</summary>
    /// <remarks>
    /// A source file opens where its name changes, so when a handed page carries its source path that is a definition and the processor's
    /// guess never enters into it. Without a path - a draft nobody has filed yet - the next page's own prediction is all there is.
    /// </remarks>
    internal static (string Separation, string? Kind, bool OpensFile)[] Resolve(IReadOnlyList<PageResult> pages)
    {
        var resolved = new (string Separation, string? Kind, bool OpensFile)[pages.Count];
        var separation = "unknown";
        string? kind = null;
        for (var index = 0; index < pages.Count; index++)
        {
            var page = pages[index];
            // OpensFile is judged against the separation in force before this page updates it.
            var opens = index == 0 || OpensFile(pages[index - 1], page, separation);
            // A page with its own separation sets the state for the rest of its file; a new file
            // without one resets it so values never carry across files.
            if (page.SourceSeparation is not null)
            {
                separation = SourceSeparation.Normalize(page.SourceSeparation);
                kind = SourceSeparation.NormalizeKind(page.SourceKind);
            }
            else if (opens)
            {
                separation = "unknown";
                kind = null;
            }

            resolved[index] = (separation, kind, opens);
        }

        return resolved;
    }

    private static bool OpensFile(PageResult previous, PageResult page, string previousSeparation) =>
        !string.IsNullOrWhiteSpace(previous.SourcePath) && !string.IsNullOrWhiteSpace(page.SourcePath)
            ? DocumentBoundaryDetector.StartsSourceFile(previous, page)
            : DocumentBoundaryDetector.StartsSourceFile(previous, page)
                || page.SourceSeparation is not null && (page.StartsNewDocument || SourceSeparation.Normalize(page.SourceSeparation) != previousSeparation);

    /// <summary>
    /// Whether every source file in the job is kept whole by the policy this classification is about to apply - the one situation in which
    /// the model's weaker whole-document evidence must not be asked for cuts at all.
    /// </summary>
    /// <remarks>
    /// Extraction and the production pass both consult this, and they must agree: warming one source while assuming the other would put the
    /// order back into its own hands. A confirmed barcode still separates because this does not override the rule pass.
    /// </remarks>
    internal static bool AllKeptWhole(IReadOnlyList<PageResult> pages, IReadOnlyDictionary<string, string>? policies) =>
        pages.Count > 0 && Resolve(pages).All(item => KeepsWhole(item.Separation, item.Kind, policies));

    /// <summary>A file under a kept-whole policy that the job nevertheless had to send to the model, whether the setting left it out or the model was unrunnable.</summary>
    internal static bool BoundaryModelLeftOut(bool allKeptWholeUnderAutomatic, bool jobAsksTheModel, int pageCount) =>
        allKeptWholeUnderAutomatic && jobAsksTheModel && pageCount > 1;

    /// <summary>Whether the model's whole-document verdict actually found something to split, as distinct from finding nothing.</summary>
    internal static bool SeesStartsInside(IReadOnlyList<PageGroup> groups) =>
        groups.Any(group => group.Pages.Skip(1).Any(page => page.DetectedStart == true));

    /// <summary>The files setup cut apart here that the job's own history says are single documents.</summary>
    /// <remarks>
    /// This is setup speaking, against its own stated reason - not the operator's answers, not a label, not anyone's judgement. A file
    /// counts when a policy settles it as one document and setup cut it where it cut anything else here: at a detected start, which is how
    /// setup separates every file it correctly keeps together.
    /// </remarks>
    internal static (int Files, int Pages) SeparatedInSetup(IReadOnlyList<PageGroup> groups, IReadOnlyDictionary<string, string>? policies)
    {
        // Group first pages are the starts setup detected; a set lookup counts them per file.
        var starts = groups.Select(group => group.Pages[0]).ToHashSet();
        var pages = groups.SelectMany(group => group.Pages).ToArray();
        var resolved = Resolve(pages);
        var files = 0;
        var count = 0;
        for (var start = 0; start < pages.Length;)
        {
            var next = start + 1;
            while (next < pages.Length && !resolved[next].OpensFile)
            {
                next++;
            }

            var detected = Enumerable.Range(start, next - start).Count(index => starts.Contains(pages[index]));
            // A file counts only when setup made more than one start in it, so one cut at the
            // file's own opening is not counted.
            if (detected > 1 && KeepsWhole(resolved[start].Separation, resolved[start].Kind, policies))
            {
                files++;
                // Every detected start in the file is counted, including the one at its opening.
                count += detected;
            }

            start = next;
        }

        return (files, count);
    }

    /// <summary>The same groups with every page marked as detected by the rules only.</summary>
    internal static IReadOnlyList<PageGroup> MarkRulesOnly(IReadOnlyList<PageGroup> groups) => groups.Select(group => group with
    {
        Pages = group.Pages.Select(page => page with { DetectedByRulesOnly = true }).ToArray()
    }).ToArray();

    private static bool Placed(PageResult page) => (page.BoundaryReasons ?? Array.Empty<string>()).Any(reason =>
        reason.StartsWith("Explicit document-start barcode", StringComparison.Ordinal)
        || reason.StartsWith("Configured document-start barcode", StringComparison.Ordinal));

    internal static IReadOnlyList<PageGroup> Apply(IReadOnlyList<PageGroup> groups, IReadOnlyDictionary<string, string>? policies,
        bool splitWholeFilesWithStartsInside = false, bool mostPagesMustStart = false)
    {
        var pages = groups.SelectMany(group => group.Pages).ToArray();
        // Without any page carrying a separation there is no history to apply, so setup's groups
        // are returned as they are.
        if (!pages.Any(page => page.SourceSeparation is not null))
        {
            return groups;
        }

        var resolved = Resolve(pages);
        var keep = resolved.Select(item => KeepsWhole(item.Separation, item.Kind, policies)).ToArray();
        // Nothing is kept whole, so the policy has nothing to change.
        if (!keep.Any(kept => kept))
        {
            return groups;
        }

        var detected = new bool[pages.Length];
        var index = 0;
        foreach (var group in groups)
        {
            for (var i = 0; i < group.Pages.Count; i++)
            {
                // Only the first page of each group setup formed counts as detected, whatever its
                // DetectedStart says.
                detected[index++] = i == 0;
            }
        }

        if (splitWholeFilesWithStartsInside)
        {
            for (int start = 0, next; start < pages.Length; start = next)
            {
                next = start + 1;
                while (next < pages.Length && !resolved[next].OpensFile)
                {
                    next++;
                }

                var kind = resolved[start].Kind;
                var whole = kind is not null && policies?.GetValueOrDefault(kind) == Whole;
                // Placed pages are left out, since a barcode start separates on its own and must
                // not count as model evidence for cutting the whole file.
                var inside = Enumerable.Range(start + 1, next - start - 1).Where(index => detected[index] && !Placed(pages[index])).ToArray();
                // A kind's pages are one document each where at least every second page starts one. Weaker model evidence - a page of an
                // inserted, lookalike document here and there - cannot establish that, so below it the whole file stays one document and
                // those starts are marked as rule-pass findings instead.
                var whollyBoundaries = (inside.Length + 1) * 2 >= next - start;
                // A typed 'whole' policy is never undone here; only a file kept whole by its own
                // separation value can be released into separate documents.
                if (keep[start] && !whole && inside.Length > 0)
                {
                    // With mostPagesMustStart, a kept file is cut only when at least every second
                    // page starts a document and it has at least ModelOnlyStackPages pages;
                    // without it, any unplaced start inside is enough.
                    if (!mostPagesMustStart || whollyBoundaries && next - start >= ModelOnlyStackPages)
                    {
                        for (var pageIndex = start; pageIndex < next; pageIndex++)
                        {
                            keep[pageIndex] = false;
                        }
                        continue;
                    }
                }

                // Starts below the threshold are erased rather than suppressed, so Annotate
                // reports nothing for them and they read as rule-pass pages.
                if (keep[start] && mostPagesMustStart && !whollyBoundaries)
                {
                    foreach (var position in inside)
                    {
                        detected[position] = false;
                        pages[position] = pages[position] with
                        {
                            StartsNewDocument = false,
                            BoundaryConfidence = 0,
                            BoundaryReasons = Array.Empty<string>(),
                            DetectedByRulesOnly = true
                        };
                    }
                }
            }
        }

        // Splitting may have released every kept file, leaving nothing to override, so setup's
        // groups go back unchanged.
        if (!keep.Any(kept => kept))
        {
            return groups;
        }

        var result = new List<PageGroup>();
        var current = new List<PageResult>();
        for (var i = 0; i < pages.Length; i++)
        {
            var page = pages[i];
            var starts = resolved[i].OpensFile;
            // Inside a kept file a page starts a group only at a new source file or a placed
            // barcode. Outside one, a detected start stands, and so does the first page after a
            // kept file, so the kept file never absorbs its neighbour.
            var continues = i > 0 && (keep[i]
                ? starts || detected[i] && Placed(page)
                : starts && keep[i - 1] || detected[i]);

            if (i == 0 || continues)
            {
                Flush();
                // A page starting a group that setup had not detected is promoted to a
                // full-confidence start; an existing "Source ..." reason is kept instead of being
                // replaced.
                if (!detected[i])
                {
                    var split = page with
                    {
                        StartsNewDocument = true,
                        BoundaryConfidence = 1d,
                        BoundaryReasons = (page.BoundaryReasons ?? Array.Empty<string>()).Any(reason => reason.StartsWith("Source ", StringComparison.Ordinal))
                            ? page.BoundaryReasons
                            : new[] { "Source file begins here" },
                        DetectedStart = false
                    };
                    current.Add(split);
                }
                else if (keep[i] && starts)
                {
                    // An explicit name change that setup placed inside the wrong document: the new source file is additional evidence of a
                    // document beginning, so the boundary setup decided stays put.
                    current.Add(page with { BoundaryConfidence = 1d });
                }
                else
                {
                    current.Add(page);
                }
            }
            else
            {
                // A detected start swallowed into a kept file keeps DetectedStart true and its old
                // confidence, which is all Annotate later reads to describe and weigh the
                // suppressed starts.
                current.Add(detected[i]
                    ? page with
                    {
                        StartsNewDocument = false,
                        BoundaryConfidence = 0,
                        BoundaryReasons = Array.Empty<string>(),
                        DetectedStart = true,
                        SuppressedStartConfidence = page.BoundaryConfidence
                    }
                    : page);
            }
        }

        Flush();
        return result;

        void Flush()
        {
            if (current.Count == 0)
            {
                return;
            }

            result.Add(Annotate(current, policies));
            current = new List<PageResult>();
        }
    }

    private static PageGroup Annotate(List<PageResult> pages, IReadOnlyDictionary<string, string>? policies)
    {
        // The first page is skipped, since it is the group's own start and not a suppressed one.
        var suppressed = pages.Skip(1).Where(page => page.DetectedStart == true).ToArray();
        var first = pages[0];
        if (suppressed.Length > 0)
        {
            var kind = SourceSeparation.NormalizeKind(first.SourceKind);
            var kept = kind is not null && policies?.GetValueOrDefault(kind) == Whole;
            var where = string.Join(", ", suppressed.Select(page => page.Number));
            // Only a typed 'whole' kind says the job's confirmed files are one document; otherwise
            // the note reports how many documents the file appears to hold.
            var reason = kept
                ? $"Kept whole: this job's confirmed {kind} files are one document each ({suppressed.Length} likely start{(suppressed.Length == 1 ? "" : "s")} inside, on page{(suppressed.Length == 1 ? "" : "s")} {where})"
                : $"This file looks like {suppressed.Length + 1} documents: likely start{(suppressed.Length == 1 ? "" : "s")} on page{(suppressed.Length == 1 ? "" : "s")} {where}";
            // The strongest suppressed start sets how doubtful the group is: at 0.8 the group's
            // confidence is capped at 0.2.
            var confidence = suppressed.Max(page => page.SuppressedStartConfidence);
            first = first with
            {
                BoundaryReasons = (first.BoundaryReasons ?? Array.Empty<string>()).Concat(new[] { reason }).ToArray(),
                BoundaryConfidence = kept ? first.BoundaryConfidence : Math.Min(first.BoundaryConfidence, Math.Round(1 - confidence, 4))
            };
        }

        return new PageGroup(
            new[] { first }.Concat(pages.Skip(1)).Select(page => page with { SuppressedStartConfidence = 0 }).ToArray(),
            first.BoundaryConfidence,
            first.BoundaryReasons ?? Array.Empty<string>());
    }
}

/// <summary>One choice measured against the same labelled slice that chose it, and against a slice held back until the end.</summary>
/// <param name="Right">Right places obtained at the chosen setting, against the labels as they stood in this job record.</param>
/// <param name="Wrong">Wrong non-verification places made at that setting.</param>
public sealed record SourceSeparationSliceScore(int Files, int Gaps, int Starts, int Continuations, int Right, int Wrong)
{
    /// <summary>The figure the policy search optimised: each right place once, each wrong boundary four times.</summary>
    public int Score => Right - 4 * Wrong;
}

/// <summary>
/// One policy choice, measured on both halves of the reviewed record. Read the <see cref="HeldBack"/> row before trusting the setting:
/// it is the only number here that has not taken part in choosing it.
/// </summary>
/// <param name="Policy">The typed setting.</param>
/// <param name="Search">Scored on the slice the optimiser searched.</param>
/// <param name="HeldBack">Scored on the slice held back until this choice was settled.</param>
/// <param name="Regressions">Filed files on which this setting makes strictly more wrong places than setup's own.</param>
/// <param name="Held">The answer given for a kind with no reviewed reports to measure, if any.</param>
public sealed record SourceSeparationCandidate(string Policy, SourceSeparationSliceScore Search, SourceSeparationSliceScore HeldBack, int Regressions, string Held, int ExcludedGaps = 0);
