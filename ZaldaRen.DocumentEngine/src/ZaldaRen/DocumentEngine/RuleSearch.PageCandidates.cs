/*
 * Builds candidate recipes that could read one example answer from one OCR page. Each line whose
 * text holds the answer, found exactly or after normalising, yields sources: the text after a
 * label on that line, regions measured from nearby label lines, and fixed page blocks when the
 * example's layout is recognised. Any source whose selection contains the answer is cut into
 * operations and wrapped as a candidate stamped with the page name. Readings found only by
 * normalising go into the caller's `normalising` list instead of being yielded. Only when no line
 * matches exactly does it try runs of consecutive lines.
 */
namespace ZaldaRen.DocumentEngine;

internal static partial class RuleSearch
{
    /// <summary>
    /// Yields candidates lazily, line by line down the page.
    /// </summary>
    private static IEnumerable<Candidate> Candidates(PageResult page, string which, SearchExample example, string kind, List<Candidate>? normalising = null, IReadOnlySet<string>? shapes = null)
    {
        // A page without a pixel size, or an answer that is blank once trimmed, produces nothing.
        if (page.PixelWidth <= 0 || page.PixelHeight <= 0 || example.Answer.Trim().Length == 0) yield break;
        // The original line index is kept with each line so a line can be left out of its own
        // label search; lines whose box comes back null are dropped.
        List<(int Index, OcrLine Line, ScalarRecipeBox Box)> scored = page.Lines.Select((line, index) => (index, line, Box: Box(line, page))).Where(item => item.Box is not null).ToList();

        bool exact = false;
        foreach ((int Index, OcrLine Line, ScalarRecipeBox Box) item in scored)
        {
            (int index, OcrLine line, ScalarRecipeBox valueBox) = item;
            (int Start, int Length)? answerSpan = Locate(line.Text, example.Answer, kind), annotatedAnswerSpan = answerSpan ?? (normalising is null ? null : LocateNormalised(line.Text, example.Answer, shapes!));
            if (annotatedAnswerSpan is null) continue;
            bool normalised = answerSpan is null;
            // Set when any line matches without normalising, and it stops the multi-line search
            // after the loop.
            if (answerSpan is not null) exact = true;
            // This is the page's own spelling of the answer, which can differ from
            // `example.Answer` when the match came through normalising.
            var answer = line.Text.Substring(annotatedAnswerSpan.Value.Start, annotatedAnswerSpan.Value.Length);

            var sources = new List<(ScalarRecipeSource Source, string Description, string? Layout)>();

            // For example, "Invoice No.: 1234" with the answer "1234" gives "Invoice No.:", and
            // stripping trailing ':', '#' and '.' leaves "Invoice No".
            string What = line.Text[..annotatedAnswerSpan.Value.Start].Trim().TrimEnd(':', '#', '.').Trim();
            var prefixLength = What.Length;
            // The prefix only becomes anchor-tail sources when it is 2 to 40 characters long and
            // contains at least one letter.
            if (prefixLength >= 2 && prefixLength <= 40 && System.Text.RegularExpressions.Regex.IsMatch(What, @"\p{L}")) foreach (var anchor in Labels(What, line.Text)) sources.Add((new ScalarRecipeSource(Id: "value", Selection: "anchor-tail", Region: new ScalarRecipeBox(-1, -1, 1, 1), Anchor: anchor, AnchorRegion: Everything, Operations: []), "the value after \"" + anchor + "\"", null));

            // Read from beside or below a nearby label line, at widening margins, clamped to the page.
            foreach ((int Index, OcrLine Line, ScalarRecipeBox Box) near in scored.Where(other => other.Index != index && LabelOf(other.Line.Text) is not null && Near(other.Box, valueBox)).Take(6))
            {
                var label = near.Line;
                var head = near.Box;
                var text = LabelOf(label.Text);
                var length = text.Length;
                // Label text outside 2 to 40 characters is not used as an anchor.
                if (length is < 2 or > 40) continue;
                foreach (var margin in new[] { 0.08, 0.04, 0.015, 0.004 })
                {
                    foreach (var overlap in new[] { 0.05, 0.15, 0.3 })
                    {
                        // The region is expressed relative to the label's top-left corner: the
                        // value box's offset from the label, widened by the margin on the left and
                        // by half the margin above and below. The right edge grows by the larger
                        // of three margins or the overlap, so margin 0.08 with overlap 0.05 adds
                        // 0.24. The 0.001 and 0.999 bounds stop the region from running past the
                        // page edges.
                        var rows = new ScalarRecipeBox(Clamp(Math.Max(valueBox.Left - head.Left - margin, 0.001 - head.Left)), Clamp(Math.Max(valueBox.Top - head.Top - margin / 2, 0.001 - head.Top)), Clamp(Math.Min(valueBox.Right - head.Left + Math.Max(margin * 3, overlap), 0.999 - head.Left)), Clamp(Math.Min(valueBox.Bottom - head.Top + margin / 2, 0.999 - head.Top)));
                        if (rows.Left >= rows.Right || rows.Top >= rows.Bottom) continue;
                        // The value counts as "below" when its top is at or under the label's
                        // bottom, less 0.002.
                        sources.Add((new ScalarRecipeSource(Id: "value", Selection: "rows", Region: rows, Anchor: text, AnchorRegion: Everything, Operations: []), $"the value {(valueBox.Top > head.Bottom - 2e-3 ? "below" : "beside")} \"{text}\"", null));
                    }
                }
            }

            string Layout = example.Layout;
            // Block sources carry the example's layout and are made only when that layout is
            // recognised.
            if (Layout is not null and not "unrecognised") foreach (var thin in new[] { 0.03, 0.012, 0.004 })
            {
                foreach (var overlap in new[] { 0.05, 0.15 })
                {
                    var block = new ScalarRecipeBox(Clamp(valueBox.Left - thin), Clamp(valueBox.Top - thin / 2), Clamp(valueBox.Right + Math.Max(thin * 3, overlap)), Clamp(valueBox.Bottom + thin / 2));
                    // Blocks that reach outside the unit page or have no area are skipped.
                    if (block.Left < 0 || block.Top < 0 || block.Right > 1 || block.Bottom > 1 || block.Left >= block.Right || block.Top >= block.Bottom) continue;
                    sources.Add((new ScalarRecipeSource(Id: "value", Selection: "block", Region: block, Anchor: null, AnchorRegion: null, Operations: []), "the value at this place on the page", Layout));
                }
            }

            foreach (var (source, description, layout) in sources)
            {
                // Copies the source with the given cut operations and stamps the candidate with
                // the page name.
                Candidate FromCut(IReadOnlyList<ScalarRecipeOperation> operations, string per) => FromSource(source with { Operations = operations }, per, new Candidate(default, description, layout)) with { Page = which };

                var selection = Selected(source, page);
                if (selection is null) continue;
                // An ordinal search for the page's spelling; a source whose selection lacks it is
                // not offered.
                var where = selection.IndexOf(answer, StringComparison.Ordinal);
                if (where < 0) continue;

                // Normalised cuts are collected whenever a `normalising` list exists, whether the
                // line matched exactly or not.
                if (normalising is not null) foreach (var (operations, perN) in NormalisedCuts(selection, where, answer, example.Answer, shapes!))
                    normalising.Add(FromCut(operations, perN));

                foreach (var (operations, per) in Candidates(selection, where, answer, kind, example.Answer))
                {
                    // A reading found only after normalising the line goes to the normalised candidates instead of being offered.
                    if (normalised)
                    {
                        normalising!.Add(FromCut(operations, per));
                        continue;
                    }
                    yield return FromCut(operations, per);
                }
            }
        }

        // Any exact single-line match makes the multi-line fallback unnecessary.
        if (exact) yield break;

        // Lines are sorted by box position, top then left, so "consecutive" means in this order
        // rather than in OCR order.
        var ordered = scored.OrderBy(item => item.Box.Top).ThenBy(item => item.Box.Left).ToList();

        // Where no single line holds the answer: runs of two to four consecutive lines, top to bottom,
        // that together read as the answer.
        for (var index = 0; index < ordered.Count; index++)
        for (var span = 2; span <= 4 && index + span <= ordered.Count; span++)
        {
            var run = ordered.Skip(index).Take(span).ToList();
            // The run's trimmed lines are joined with single spaces before they are compared with
            // the answer.
            if (!AnswerComparison.SameAnswer(string.Join(" ", run.Select(item => item.Line.Text.Trim())), example.Answer, kind)) continue;
            // The area is the bounding box of the whole run.
            var area = new ScalarRecipeBox(Left: run.Min(item => item.Box.Left), Top: run.Min(item => item.Box.Top), Right: run.Max(item => item.Box.Right), Bottom: run.Max(item => item.Box.Bottom));
            var layout = example.Layout;
            if (layout is not null and not "unrecognised") foreach (var thin in new[] { 0.01, 0.004 })
            {
                var block = new ScalarRecipeBox(Clamp(area.Left - thin), Clamp(area.Top - thin / 2), Clamp(area.Right + thin * 3), Clamp(area.Bottom + thin / 2));
                if (block.Left < 0 || block.Top < 0 || block.Right > 1 || block.Bottom > 1) continue;
                yield return new Candidate(Recipe(new ScalarRecipeSource(Id: "value", Selection: "block", Region: block, Anchor: null, AnchorRegion: null, Operations: [new ScalarRecipeOperation("trim")])), "the lines at this place on the page", layout) { Page = which };
            }

            // Up to four label lines outside the run are tried, with no nearness check.
            foreach (var (_, labelLine, labelBox) in scored.Where(item => !run.Contains(item) && LabelOf(item.Line.Text) is not null).Take(4))
            {
                var name = LabelOf(labelLine.Text);
                foreach (var thin in new[] { 0.01, 0.004 })
                {
                    // Built the same way as the single-line rows region, but with narrower margins
                    // and no overlap term.
                    var rows = new ScalarRecipeBox(Clamp(Math.Max(area.Left - labelBox.Left - thin, 0.001 - labelBox.Left)), Clamp(Math.Max(area.Top - labelBox.Top - thin / 2, 0.001 - labelBox.Top)), Clamp(Math.Min(area.Right - labelBox.Left + thin * 3, 0.999 - labelBox.Left)), Clamp(Math.Min(area.Bottom - labelBox.Top + thin / 2, 0.999 - labelBox.Top)));
                    if (rows.Left >= rows.Right || rows.Top >= rows.Bottom) continue;
                    yield return new Candidate(Recipe(new ScalarRecipeSource(Id: "value", Selection: "rows", Region: rows, Anchor: name, AnchorRegion: Everything, Operations: [new ScalarRecipeOperation("trim")])), "the lines below \"" + name + "\"") { Page = which };
                }
            }
        }
    }

    /// <summary>
    /// The reasons a training run reports for stopping.
    /// </summary>
    internal static class TrainingStop
    {
        /// <summary>
        /// Each constant is the string a training run reports as its reason for stopping.
        /// </summary>
        internal const string Converged = "converged";
        internal const string Plateau = "plateau";
        internal const string Candidates = "budget-candidates";
        internal const string Time = "budget-time";
        internal const string Yielded = "yielded";
        internal const string TooFew = "too-few-answers";
    }

    internal enum Verdict
    {
        Right,
        Wrong,
        Declined,
        Seed,
    }
}
