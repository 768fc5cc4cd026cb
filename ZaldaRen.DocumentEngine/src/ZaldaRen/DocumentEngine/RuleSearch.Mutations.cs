/*
 * Builds candidate variants of scored reading rules and keeps only those whose recipe passes
 * validation. For each non-historical rule, Mutate sorts the examples into wrong and right by
 * verdict. It then derives layout-restricted copies, edits to the operations of the first source,
 * region nudges, shorter or relabelled anchors, and repairs driven by the error classified for
 * each wrong example. Each variant is copied from its parent with `with`, so only the first source
 * of the first branch changes and the description grows by one clause. SelectedCuts feeds cut
 * candidates, Valid filters the results, and Whole separately checks that an adopted rule set is
 * complete.
 */
namespace ZaldaRen.DocumentEngine;

internal static partial class RuleSearch
{
    /// <summary>
    /// Variations of each current rule, aimed at the examples it still reads wrong. Only valid recipes are kept.
    /// </summary>
    private static List<Candidate> Mutate(IReadOnlyList<Scored> rules, IReadOnlyList<SearchExample> examples, string kind)
    {
        var candidates = new List<Candidate>();
        var count = examples.Count;

        // Examples without a layout map to "unrecognised", and that placeholder is filtered out
        // below, so no variant is ever restricted to or excluded from it.
        string LayoutOf(int index) => examples[index].Layout ?? "unrecognised";

        foreach (var rule in rules)
        {
            if (rule.Candidate.Historical) continue;
            var parent = rule.Candidate;
            // Every variant edits only this source, the first source of the first branch; both
            // lists must be non-empty or the indexing throws.
            var source = parent.Recipe.Branches[0].Sources[0];

            // Keeps the remaining sources and branches in order and chains the description, e.g.
            // "base rule; one step fewer; closing punctuation trimmed" after two generations.
            Candidate Replaced(ScalarRecipeSource replacement, string description) =>
                parent with
                {
                    Recipe = parent.Recipe with
                    {
                        Branches =
                        [
                            parent.Recipe.Branches[0] with { Sources = [replacement, .. parent.Recipe.Branches[0].Sources.Skip(1)] },
                            .. parent.Recipe.Branches.Skip(1),
                        ],
                    },
                    Description = $"{parent.Description}; {description}",
                };

            Candidate Mutated(IReadOnlyList<ScalarRecipeOperation> operations, string description) =>
                Replaced(source with { Operations = operations }, description);

            // Verdicts and Values are indexed in step with examples; Seed verdicts count as right.
            var wrong = Enumerable.Range(0, count).Where(i => rule.Verdicts[i] == Verdict.Wrong).ToList();
            var right = Enumerable.Range(0, count).Where(i => rule.Verdicts[i] is Verdict.Right or Verdict.Seed).ToList();

            if (wrong.Count > 0)
            {
                // Passing keeps only the layouts that never occur among the wrong examples: right
                // on A and B, wrong on B and C, gives passing [A] and failing [B, C].
                var failing = wrong.Select(LayoutOf).Where(shape => shape != "unrecognised").Distinct().ToList();
                var passing = right.Select(LayoutOf).Where(shape => shape != "unrecognised").Except(failing).Distinct().ToList();
                if (passing.Count > 0)
                    candidates.Add(parent with { Layouts = passing, Description = $"{parent.Description}; only on {passing.Count} layout(s)" });
                if (failing.Count > 0)
                {
                    // Merges the failing layouts into any existing exclusions instead of replacing
                    // them.
                    candidates.Add(parent with
                    {
                        NotLayouts = [.. (parent.NotLayouts ?? Array.Empty<string>()).Concat(failing).Distinct()],
                        Description = $"{parent.Description}; not on {failing.Count} layout(s)",
                    });
                }
            }

            // Null values are dropped, and each right value contributes only its first pattern; if
            // all of them share one shape while some examples are still wrong, the capture is
            // replaced with that shape plus a trim.
            var shapes = right.Select(i => rule.Values[i]).OfType<string>().Select(value => Patterns(value, kind).First()).Distinct().ToList();
            if (shapes.Count == 1 && wrong.Count > 0)
                candidates.Add(Mutated([.. source.Operations.Where(op => op.Kind != "capture"), new("capture", shapes[0]), new("trim")], $"only values shaped {Brief(shapes[0])}"));

            // Both removal variants need at least two operations, so a single-step source is never
            // left empty.
            if (source.Operations.Count > 1)
                candidates.Add(Mutated([.. source.Operations.Take(source.Operations.Count - 1)], "one step fewer"));
            if (source.Operations.Count > 1)
                candidates.Add(Mutated([.. source.Operations.Skip(1)], "first step removed"));
            // Trims are appended after the existing steps, so they act on what the current
            // operations already produce.
            candidates.Add(Mutated([.. source.Operations, new("trim-right", ".,;:")], "closing punctuation trimmed"));
            candidates.Add(Mutated([.. source.Operations, new("trim-left", "#:$ ")], "leading marks trimmed"));
            candidates.Add(Mutated([.. source.Operations, new("trim-left", LeadingSeparators), new("trim-right", TrailingSeparators)], "separators trimmed"));

            // Loosens every capture step to either a catch-all or the kind's pattern, and only
            // when the source already has a capture.
            foreach (var loose in new[] { @"(?<value>.+)", KindPattern(kind) })
            {
                if (source.Operations.Any(op => op.Kind == "capture"))
                    candidates.Add(Mutated([.. source.Operations.Select(op => op.Kind == "capture" ? op with { Text = loose } : op)], $"shaped {Brief(loose)}"));
            }

            // Uses at most two right examples and at most eight cuts each, keeping only cuts that
            // contain an after, before or between step.
            foreach (var index in right.Take(2))
            {
                foreach (var (operations, description) in SelectedCuts(source, examples[index], kind, parent.Page)
                             .Where(cut => cut.Operations.Any(op => op.Kind is "after" or "before" or "between")).Take(8))
                    candidates.Add(Mutated(operations, description));
            }

            if (source.Selection is "block" or "rows")
            {
                // Twenty nudges at most: five steps times four edges, where a positive step grows
                // the box outward on each edge, e.g. 0.02 moves Right 0.50 to 0.52 and Left 0.10
                // to 0.08.
                foreach (var step in new[] { -0.02, -0.006, 0.006, 0.02, 0.05 })
                {
                    var region = source.Region;
                    var edges = new (ScalarRecipeBox Box, string Edge)[]
                    {
                        (region with { Right = region.Right + step }, "right"),
                        (region with { Bottom = region.Bottom + step }, "bottom"),
                        (region with { Left = region.Left - step }, "left"),
                        (region with { Top = region.Top - step }, "top"),
                    };
                    foreach (var (moved, edge) in edges)
                    {
                        var clamped = new ScalarRecipeBox(Clamp(moved.Left), Clamp(moved.Top), Clamp(moved.Right), Clamp(moved.Bottom));
                        // Boxes that clamp to zero or negative size are skipped, and without an
                        // anchor the box must also stay within 0 to 1.
                        if (clamped.Left >= clamped.Right || clamped.Top >= clamped.Bottom) continue;
                        if (source.Anchor == null && (clamped.Left < 0 || clamped.Top < 0 || clamped.Right > 1 || clamped.Bottom > 1)) continue;
                        // The format yields labels such as "left edge moved -0.006".
                        candidates.Add(Replaced(source with { Region = clamped }, $"{edge} edge moved {step:+0.000;-0.000}"));
                    }
                }
            }

            var anchor = source.Anchor;
            if (anchor != null)
            {
                // A multi-word anchor yields three shorter ones: "Total Amount Due" gives "Amount
                // Due", "Due" and "Total Amount".
                var words = anchor.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 1)
                {
                    candidates.Add(Replaced(source with { Anchor = string.Join(' ', words[1..]) }, $"anchored on \"{string.Join(' ', words[1..])}\""));
                    candidates.Add(Replaced(source with { Anchor = words[^1] }, $"anchored on \"{words[^1]}\""));
                    candidates.Add(Replaced(source with { Anchor = string.Join(' ', words[..^1]) }, $"anchored on \"{string.Join(' ', words[..^1])}\""));
                }
                // On the first right example, takes the first line containing the anchor, ignoring
                // case, cuts it at the anchor's end and asks Labels for up to four other labels.
                foreach (var index in right.Take(1))
                {
                    var found = examples[index].PageFor(parent.Page).Lines
                        .FirstOrDefault(text => text.Text.Contains(anchor, StringComparison.OrdinalIgnoreCase));
                    if (found is null) continue;
                    var at = found.Text.IndexOf(anchor, StringComparison.OrdinalIgnoreCase);
                    foreach (var label in Labels(found.Text.Substring(0, at + anchor.Length).Trim(), found.Text).Where(label => label != anchor).Take(4))
                        candidates.Add(Replaced(source with { Anchor = label }, $"anchored on \"{label}\""));
                }
            }

            // Counts how many wrong examples suggest each repair, keyed by seen text, meant text
            // and whether it must sit beside a digit; the six most frequent become replace steps.
            var misreads = new Dictionary<(string, string, bool), int>();
            // Only the first ParentsPerStep wrong examples are analysed, which bounds the work per
            // rule.
            foreach (var index in wrong.Take(ParentsPerStep))
            {
                var read = rule.Values[index] ?? "";
                var example = examples[index];
                var answer = example.Answer.Trim();
                var (error, readLine, answerLine) = ClassifyError(read, example, kind, parent.Page);

                // A lost sign is handled by dropping any reformat step and appending a trim plus a
                // magnitude reformat.
                if (DropsPrintedSign(read, answer, kind))
                    candidates.Add(Mutated([.. source.Operations.Where(op => op.Kind != "reformat"), new("trim"), new("reformat", "magnitude")], "without its printed sign"));

                switch (error)
                {
                    case "truncated":
                    {
                        // Truncation widens the capture to the whole rest of the text.
                        candidates.Add(Mutated([.. source.Operations.Where(op => op.Kind != "capture"), new("capture", "(?<value>.+)"), new("trim")], "the whole rest of the text"));
                        if (source.Selection is "block" or "rows")
                        {
                            // The region also grows by 0.1 to the right and 0.02 downward, capped
                            // at 1 without an anchor or 0.999 with one: Right 0.95 unanchored
                            // becomes min(1.05, 1) = 1.
                            var limit = source.Anchor == null ? 1d : 0.999;
                            candidates.Add(Replaced(source with
                            {
                                Region = source.Region with
                                {
                                    Right = Clamp(Math.Min(source.Region.Right + 0.1, limit)),
                                    Bottom = Clamp(Math.Min(source.Region.Bottom + 0.02, limit)),
                                },
                            }, "reaching further"));
                        }
                        break;
                    }
                    case "extra characters":
                    {
                        // Adds one cut-down variant per pattern of the answer, then cuts around
                        // where the answer appears inside the read text.
                        foreach (var pattern in Patterns(answer, kind))
                            candidates.Add(Mutated([.. source.Operations, new("capture", pattern), new("trim")], $"cut to {Brief(pattern)}"));
                        var at = read.IndexOf(answer, StringComparison.OrdinalIgnoreCase);
                        foreach (var (operations, description) in Candidates(read, at, read.Substring(at, answer.Length), kind, answer).Take(ParentsPerStep))
                            candidates.Add(Mutated([.. source.Operations, .. operations], description));
                        break;
                    }
                    case "wrong line":
                    {
                        // Needs both line indices and a block or rows selection; other cases add
                        // nothing.
                        if (source.Selection is "block" or "rows" && readLine is { } from && answerLine is { } to)
                        {
                            var page = example.PageFor(parent.Page);
                            if (from < page.Lines.Count && to < page.Lines.Count &&
                                Box(page.Lines[from], page) is { } was && Box(page.Lines[to], page) is { } now)
                            {
                                // Moves both vertical edges by the gap between the read line and
                                // the answer line, rounded to four places: tops 0.30 and 0.33 give
                                // a shift of +0.03, "moved down a line".
                                var shift = Math.Round(now.Top - was.Top, 4);
                                var shifted = source.Region with { Top = Clamp(source.Region.Top + shift), Bottom = Clamp(source.Region.Bottom + shift) };
                                candidates.Add(Replaced(source with { Region = shifted }, $"moved {(shift > 0 ? "down" : "up")} a line"));
                            }
                        }
                        break;
                    }
                    case "adjacent value grabbed":
                    {
                        // Narrows the capture to the answer's first shape, then adds up to
                        // CheapStage cuts taken from this example's selected text.
                        var pattern = Patterns(answer, kind).First();
                        candidates.Add(Mutated([.. source.Operations.Where(op => op.Kind != "capture"), new("capture", pattern), new("trim")], $"only values shaped {Brief(pattern)}"));
                        foreach (var (operations, description) in SelectedCuts(source, example, kind, parent.Page).Take(CheapStage))
                            candidates.Add(Mutated(operations, description));
                        break;
                    }
                }

                foreach (var misread in Repairs(read, answer, kind))
                    misreads[misread] = misreads.GetValueOrDefault(misread) + 1;
            }

            foreach (var ((seen, meant, beside), _) in misreads.OrderByDescending(item => item.Value).Take(6))
                candidates.Add(Mutated([.. source.Operations, new("replace", seen, meant, beside ? 1 : 0)], $"\"{seen}\" read as \"{meant}\""));

            // Digitlike is true for the numeric and date kinds, or when digits make up at least
            // half the letters and digits of the joined, trimmed right answers; "A12B" passes with
            // 2 × 2 ≥ 4.
            if (wrong.Count > 0 && Digitlike(kind, right.Select(i => examples[i].Answer)))
            {
                // Each confusable pair becomes a replace step with the beside-digit flag set to 1.
                foreach (var (loose, exact) in Confusables)
                    candidates.Add(Mutated([.. source.Operations, new("replace", loose, exact, 1)], $"\"{loose}\" beside a digit read as \"{exact}\""));
            }
        }

        // Invalid recipes are dropped here, while duplicate candidates are kept.
        return candidates.Where(candidate => Valid(candidate.Recipe)).ToList();
    }

    /// <summary>The cuts around where the answer sits in the text the source selects, if it is there.</summary>
    private static IEnumerable<(IReadOnlyList<ScalarRecipeOperation> Operations, string Description)> SelectedCuts(ScalarRecipeSource source, SearchExample example, string kind, string which)
    {
        // Yields nothing when the source selects no text or the answer cannot be located in it;
        // being an iterator, it runs only as far as callers enumerate.
        var text = Selected(source, example.PageFor(which));
        if (text == null) yield break;
        var span = Locate(text, example.Answer, kind);
        if (span is null) yield break;
        var (start, length) = span.Value;
        foreach (var cut in Candidates(text, start, text.Substring(start, length), kind, example.Answer))
            yield return cut;
    }

    /// <summary>
    /// An empty Rules list also counts as whole.
    /// </summary>
    internal static bool Whole(AdoptedFieldRules set) =>
        set is { Rules: not null, Kind: not null } && set.Rules.All(rule => rule is { Recipe: not null });

    private static bool Valid(ScalarReadingRecipe recipe)
    {
        // Only InvalidDataException means invalid; any other exception from Validate propagates.
        try { ScalarRecipeExecutor.Validate(recipe); return true; }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>A confusable character next to a digit is a misread, not a different letter.</summary>
    private static bool Digitlike(string kind, IEnumerable<string> answers) =>
        kind is "currency" or "number" or "decimal" or "integer" or "date" ||
            string.Concat(answers.Select(answer => answer.Trim())) is var text && text.Length > 0 &&
                text.Count(char.IsDigit) * 2 >= text.Count(char.IsLetterOrDigit);
}
