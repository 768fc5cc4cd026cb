using System.Security.Cryptography;

namespace ZaldaRen.DocumentEngine;

internal static class ScalarRecipeSourceControls
{
    /// <summary>
    /// Runs the recipe once and then applies three controls: absent source, substituted characters
    /// and a competing copy. Executions counts every recipe run, including the first one.
    /// </summary>
    internal static ScalarRecipeSourceProof Check(ScalarReadingRecipe recipe, PageResult page)
    {
        var read = ScalarRecipeExecutor.Execute(recipe, page);
        var executions = 1;
        var checks = new List<ScalarRecipeSourceControl>();
        var spans = read.IsAbsence ? read.AbsenceSpans : read.Spans;
        // An unanswered read, or one with no spans, returns a proof with no checks, since there is
        // no source to perturb.
        if (!read.Answered || spans.Count == 0) return Done();

        (int Line, int Offset)[] positions = spans
            .SelectMany(s => Enumerable.Range(s.Start, s.Length).Select(offset => (s.LineIndex, offset)))
            .Distinct()
            .ToArray();
        // This is a set copy of the positions, so the blanking edit below can look up each
        // character cheaply.
        var selected = positions.ToHashSet();

        // Deleting the source must withdraw the relevant claim rather than leaving
        // a value based on the removed surface. This is a negative proof against
        // source-independent selectors, not a substitute for calibration.
        var absent = ScalarRecipeExecutor.Execute(recipe,
            Edit(page, (line, offset, c) => selected.Contains((line, offset)) ? ' ' : c));
        executions++;
        checks.Add(new ScalarRecipeSourceControl(
                "absent-source",
                !absent.Answered,
                absent.Answered
                    ? $"Removing the selected value still produced an answer: {absent.Value}"
                    : "Removing the selected value declined."));

        // Replacing selected characters with unrelated same-shape alphanumeric
        // text must not leave the old answer unchanged.
        var changed = false;
        var substitutionsAccepted = 0;
        var substitutionClaim = false;
        // Only ASCII letters and digits are changed. Positions are taken from the end, and at most
        // 64 of them are tried, which bounds the number of recipe runs.
        foreach (var position in positions.Where(p => char.IsAsciiLetterOrDigit(page.Lines[p.Line].Text[p.Offset])).Reverse().Take(64))
        {
            var old = page.Lines[position.Line].Text[position.Offset];
            // Use a complete successor alphabet rather than a fixed one-codepoint
            // shift. A fixed offset (for example 'Q' -> 'R') can accidentally
            // preserve ordering over a finite category such as month-name days
            // (`26 -> 27`), producing a false dependency even though every character
            // really changed.
            var next = old is >= '0' and <= '9'
                ? (char)('0' + (old - '0' + 1) % 10)
                : old is >= 'A' and <= 'Z'
                    ? (char)('A' + (old - 'A' + 1) % 26)
                    : (char)('a' + (old - 'a' + 1) % 26);
            var trial = ScalarRecipeExecutor.Execute(recipe, Edit(page, (line, offset, c) =>
                line == position.Line && offset == position.Offset ? next : c));
            executions++;

            // A substituted answer-bearing marker produces a different absence
            // claim over the same negative span. It is not the same thing as
            // leaving the marker unchanged: complete matched absence is exactly
            // the epistemic conversion being evaluated.
            if (read.IsAbsence)
            {
                // For an absence read this control passes only if at least one substitution was
                // tried and no trial produced an answer.
                substitutionsAccepted++;
                if (trial.Answered) substitutionClaim = true;
                continue;
            }
            // A change counts only when the new value came through the same branch and the same
            // spans and context spans. The first such change ends the loop.
            if (trial.Answered && trial.Branch == read.Branch &&
                trial.Value != read.Value &&
                trial.Spans.SequenceEqual(read.Spans) &&
                trial.ContextSpans.SequenceEqual(read.ContextSpans))
            { changed = true; break; }
        }
        if (read.IsAbsence)
            checks.Add(new ScalarRecipeSourceControl(
                "substituted-marker",
                substitutionsAccepted > 0 && !substitutionClaim,
                substitutionsAccepted > 0 && !substitutionClaim
                    ? "Changed marker characters withdrew the absence claim."
                    : "The absence claim did not depend on the printed marker."));
        else checks.Add(new ScalarRecipeSourceControl(
                "substituted-value", changed,
                changed
                    ? "Changed source characters changed the answer through the same selector."
                    : "No bounded source-character change propagated through the same selector."));

        // A competing same-kind source must not silently redirect the recipe.
        // The synthetic region is deliberately outside the original source.
        OcrLine[] sources = spans.Concat(read.ContextSpans).Select(s => s.LineIndex).Distinct()
            .Select(i => page.Lines[i]).ToArray();
        OcrPoint[] polygons = sources.SelectMany(l => l.Polygon).ToArray();
        var competingChanged = false;
        var usable = 0;
        if (polygons.Length > 0 && page.PixelWidth > 0 && page.PixelHeight > 0)
        {
            var minX = polygons.Min(p => p.X); var minY = polygons.Min(p => p.Y);
            var maxX = polygons.Max(p => p.X); var maxY = polygons.Max(p => p.Y);
            foreach (var (dx, dy) in new[] { (page.PixelWidth / 2, 0), (-page.PixelWidth / 2, 0), (0, page.PixelHeight / 2), (0, -page.PixelHeight / 2) })
            {
                // The shifted copy must fit inside the page. For example, with a width of 1000, a
                // box spanning x 100..300 shifted by +500 lands at 600..800 and fits, while a
                // shift of -500 falls below 0 and is skipped.
                if (minX + dx < 0 || maxX + dx > page.PixelWidth || minY + dy < 0 || maxY + dy > page.PixelHeight) continue;
                // A shift that overlaps the original bounding box is skipped, so the copy stays
                // disjoint from the source.
                if (maxX + dx >= minX && minX + dx <= maxX && maxY + dy >= minY && minY + dy <= maxY) continue;
                usable++;
                // The copies are appended after the existing lines, so the original line indices,
                // and the spans that refer to them, still match.
                var competitor = page with
                {
                    Lines = page.Lines.Concat(sources.Select(l => l with
                    {
                        Polygon = l.Polygon.Select(p => new OcrPoint(p.X + dx, p.Y + dy)).ToArray()
                    })).ToArray()
                };
                var other = ScalarRecipeExecutor.Execute(recipe, competitor);
                executions++;
                // Any answered result that differs in value, branch, disposition or spans counts
                // as a redirect. A declined result passes.
                if (other.Answered && (other.Value != read.Value || other.Branch != read.Branch ||
                    other.Disposition != read.Disposition ||
                    !other.Spans.SequenceEqual(read.Spans) ||
                    !other.AbsenceSpans.SequenceEqual(read.AbsenceSpans)))
                { competingChanged = true; break; }
            }
        }
        checks.Add(new ScalarRecipeSourceControl(
            "competing-source", usable > 0 && !competingChanged,
            usable == 0 ? "No disjoint competing-source region could be constructed."
               : competingChanged ? "A competing source redirected the selected answer."
               : "Competing sources preserved the selected answer or declined ambiguously."));
        return Done();

        // Each character is mapped one-for-one, so line lengths and span offsets are preserved.
        static PageResult Edit(PageResult original, Func<int, int, char, char> edit) => original with
        {
            Lines = original.Lines.Select((line, index) => line with
            {
                Text = new string(line.Text.Select((c, offset) => edit(index, offset, c)).ToArray())
            }).ToArray()
        };

        // This reads executions and checks at the moment it is called, so the early return reports
        // one execution and no checks.
        ScalarRecipeSourceProof Done() => new(
            ScalarRecipeTrial.Hash(recipe), ScalarRecipeExecutor.Evidence(page).Snapshot, read.Branch, checks)
        { Executions = executions, Disposition = read.Disposition };
    }
}
