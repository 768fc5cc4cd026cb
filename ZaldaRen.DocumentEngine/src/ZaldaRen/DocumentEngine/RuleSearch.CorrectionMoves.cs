/*
 * Builds candidate recipes for reading one scalar value off a page, working from an example
 * answer. Move finds the answer on the first placed, non-blank line that contains it. It first
 * yields candidates that capture the value by shape inside horizontal bands of the page. It then
 * yields candidates that read a region placed relative to one of the nearest other lines and cut
 * the value out of that region's text. NormalisedCuts pairs each way of isolating the printed
 * value with each tail that rewrites it into the answer. Every candidate in Move is yielded
 * lazily, and only when Valid accepts its recipe.
 */
using System.Text.RegularExpressions;
using ZaldaRen.SemanticReader;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Finds a correction by searching for one, instead of by being handed one.
/// </summary>
internal static partial class RuleSearch
{
    /// <summary>
    /// Every way of cutting the printed value out of the selected text, each followed by every tail that
    /// turns the printed value into the answer.
    /// </summary>
    static IEnumerable<(IReadOnlyList<ScalarRecipeOperation> Operations, string Note)> NormalisedCuts(
        string selected, int start, string printed, string answer, IReadOnlySet<string> shapes)
    {
        // Nothing is produced when Shared rejects the answer for these shapes, or when Spaced
        // gives the same result for the printed value and the answer.
        if (!Shared(answer, shapes, out var lead, out var trail) || Spaced(printed) == Spaced(answer))
            yield break;
        var tails = Tails(printed, answer, lead, trail).ToList();
        if (tails.Count == 0)
            yield break;

        var end = start + printed.Length;
        var extents = new List<(ScalarRecipeOperation[] Operations, string Note)>();
        // The whole selected text is offered only when some tail carries operations and the answer
        // does not already appear verbatim in the selection.
        if (tails.Any(tail => tail.Item1.Length > 0 && !selected.Contains(answer, StringComparison.Ordinal)))
            extents.Add(([], "the whole text"));
        // Spread may give no pattern, and one longer than MaximumPattern is dropped.
        var spread = Spread(trail);
        if (spread is not null && spread.Length <= MaximumPattern)
            extents.Add(([new ScalarRecipeOperation("capture", spread, null, 0, 0)], "its spaced characters"));
        // The note is one-based and inclusive: a start of 4 with a six-character printed value
        // gives "characters 5-10".
        extents.Add(([new ScalarRecipeOperation("slice", null, null, start, printed.Length)], $"characters {start + 1}-{end}"));

        var before = selected[..start].TrimEnd();
        var after = selected[end..].TrimStart();
        // Delimiters come from the whitespace-trimmed text on each side of the value. One is kept
        // only when its first and last occurrence in the selection coincide, so any delimiter that
        // repeats is dropped.
        var lefts = Delimiters(before, true)
            .Where(left => selected.IndexOf(left, StringComparison.Ordinal) == selected.LastIndexOf(left, StringComparison.Ordinal))
            .ToList();
        var rights = Delimiters(after, false)
            .Where(right => selected.IndexOf(right, StringComparison.Ordinal) == selected.LastIndexOf(right, StringComparison.Ordinal))
            .ToList();
        foreach (var left in lefts)
        {
            extents.Add(([new ScalarRecipeOperation("after", left, null, 0, 0)], "after \"" + left + "\""));
            // A between pair is formed only when the right delimiter's last occurrence begins at
            // or after the end of the left delimiter's first occurrence.
            foreach (var right in rights.Where(right =>
                         selected.IndexOf(left, StringComparison.Ordinal) + left.Length <= selected.LastIndexOf(right, StringComparison.Ordinal)))
                extents.Add(([new ScalarRecipeOperation("between", left, right, 0, 0)], $"between \"{left}\" and \"{right}\""));
        }
        foreach (var right in rights)
            extents.Add(([new ScalarRecipeOperation("before", right, null, 0, 0)], "before \"" + right + "\""));

        // Extents come out in a fixed order: whole text, spaced capture, slice, after and between,
        // then before. Each is joined with every tail, so the operation lists and the notes are
        // concatenated.
        foreach (var (extent, reason) in extents)
            foreach (var (tail, note) in tails)
                yield return ([.. extent, .. tail], reason + ", " + note);
    }

    /// <summary>
    /// Candidates that read the value by its shape within a band of the page, and then ones that read it
    /// at its offset from one of the nearest other lines.
    /// </summary>
    internal static IEnumerable<Candidate> Move(SearchExample example, string kind, AnswerForm form)
    {
        var page = example.Page;
        if (page.PixelWidth <= 0 || page.PixelHeight <= 0 || example.Answer.Trim().Length == 0)
            yield break;

        var lines = page.Lines
            .Select((line, index) => (Index: index, Line: line, Box: Box(line, page)!))
            // A line without a polygon has no place on the page.
            .Where(l => l.Box is not null && l.Line.Text.Trim().Length > 0)
            .ToList();
        // The first line that contains the answer, ignoring case, supplies the value. The printed
        // text keeps that line's own casing, which the later ordinal searches depend on.
        var (value, found) = lines
            .Select(l => (Line: l, Found: l.Line.Text.IndexOf(example.Answer, StringComparison.OrdinalIgnoreCase) is var at and >= 0
                ? (at, example.Answer.Length)
                : ((int Start, int Length)?)null))
            .FirstOrDefault(l => l.Found is not null);
        if (found is not { } span)
            yield break;
        var (valueIndex, valueLine, valueBox) = value;
        var printed = valueLine.Text.Substring(span.Item1, span.Item2);

        // Example: a value box spanning 0.30-0.40 fits the half (0, 0.5) and the quarter (0.25,
        // 0.5) but no third, so the bands are the whole page, then those two.
        var bands = new[] { 2, 3, 4 }
            .SelectMany(parts => Enumerable.Range(0, parts).Select(i => ((double)i / parts, (double)(i + 1) / parts)))
            .Where(band => band.Item1 <= valueBox.Top && valueBox.Bottom <= band.Item2)
            .Prepend((0d, 1d))
            .Distinct()
            .ToList();
        var patterns = Patterns(printed, kind).Take(2).ToList();
        if (form?.Values is { Count: > 0 } values)
        {
            // Longer values come first, so a value that is a prefix of a longer one cannot win the
            // alternation before the longer one is tried.
            var alternatives = string.Join("|", values.OrderByDescending(v => v.Length).Select(Regex.Escape));
            if (alternatives.Length + ParentsPerStep <= MaximumPattern)
                patterns.Add("(?<value>" + alternatives + ")");
        }

        foreach (var (top, bottom) in bands)
            foreach (var pattern in patterns)
            {
                var candidate = new Candidate(
                    Recipe(new ScalarRecipeSource("value", "block", new ScalarRecipeBox(0, top, 1, bottom), null, null,
                        [new ScalarRecipeOperation("capture", pattern, null, 0, 0), new ScalarRecipeOperation("trim", null, null, 0, 0)])),
                    $"the only value shaped {Brief(pattern)} in rows {top:0.00}-{bottom:0.00} of the page", null);
                if (Valid(candidate.Recipe))
                    yield return candidate;
            }

        // Up to four anchors are kept, nearest first by the summed top and left distance, and any
        // line whose text contains the printed value is skipped.
        var anchors = lines
            .Where(l => l.Index != valueIndex)
            .Select(l => (l.Box, Text: l.Line.Text.Trim()))
            .Where(a => a.Text.Length > 0 && !a.Text.Contains(printed, StringComparison.Ordinal))
            .OrderBy(a => Math.Abs(a.Box.Top - valueBox.Top) + Math.Abs(a.Box.Left - valueBox.Left))
            .Take(4)
            .ToList();
        foreach (var (anchorBox, anchor) in anchors)
            foreach (var margin in new[] { 0.01, 0.004 })
            {
                // The region is measured from the anchor's top-left corner. It is padded by the
                // margin on the left, by half the margin above and below, and by three margins on
                // the right, with absolute edges held between 0.001 and 0.999. Example: value left
                // 0.5, anchor left 0.2 and margin 0.01 give a left of 0.29.
                var region = new ScalarRecipeBox(
                    Clamp(Math.Max(valueBox.Left - anchorBox.Left - margin, 0.001 - anchorBox.Left)),
                    Clamp(Math.Max(valueBox.Top - anchorBox.Top - margin / 2, 0.001 - anchorBox.Top)),
                    Clamp(Math.Min(valueBox.Right - anchorBox.Left + margin * 3, 0.999 - anchorBox.Left)),
                    Clamp(Math.Min(valueBox.Bottom - anchorBox.Top + margin / 2, 0.999 - anchorBox.Top)));
                if (region.Left >= region.Right || region.Top >= region.Bottom)
                    continue;

                var source = new ScalarRecipeSource("value", "block", region, anchor, Everything, []);
                var selected = Selected(source, page);
                if (selected is null)
                    continue;
                // The cut is located by an exact ordinal match, so a region whose text lacks the
                // printed value yields no candidates.
                var start = selected.IndexOf(printed, StringComparison.Ordinal);
                if (start < 0)
                    continue;

                // Only the first eight cuts are tried for each anchor and margin, so the order in
                // which Candidates yields extents decides which ones survive.
                foreach (var (operations, note) in Candidates(selected, start, printed, kind, example.Answer).Take(8))
                {
                    var candidate = new Candidate(Recipe(source with { Operations = operations }),
                        "the value at its offset from \"" + anchor + "\", " + note, null);
                    if (Valid(candidate.Recipe))
                        yield return candidate;
                }
            }
    }
}
