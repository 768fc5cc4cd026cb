/*
 * Generates candidate table-extraction rules for one seed example from the located rows in its
 * document's row map. Candidate lists are built first for each rule dimension: start anchors, end
 * anchors, column layouts, row modes and description steps, plus layouts. A local Build then turns
 * one choice from each dimension into a TableRule, also taking the key role and values shared from
 * the search context. Rules come lazily: first a fixed grid over the leading choices, then random
 * draws, with both phases sharing one counter against the caller's limit. Because Propose is an
 * iterator, none of this work runs until the caller enumerates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

internal static partial class TableRuleSearch
{
    /// <summary>
    /// Fresh rules drawn from one seed example's located rows: first a grid over the leading
    /// starts, ends, row modes, column layouts and description steps, then random draws over the
    /// whole space. At most <paramref name="limit"/> rules come back, half of them at most from
    /// the grid.
    /// </summary>
    private static IEnumerable<TableRule> Propose(TableExample example, SearchContext context, Random random, int limit)
    {
        // A document with no row map yields no rules, and because this is an iterator, this check
        // and everything below run only once the caller starts enumerating.
        if (!context.Maps.TryGetValue(example.DocumentId, out var map))
        {
            yield break;
        }
        IReadOnlyList<string> roles = context.Roles;
        var numericRoles = roles.Where((string role) => role != "description").ToList();
        // The first located row seeds the fallback start position and the gap-based column split,
        // so map.Rows must hold at least one row.
        var first = map.Rows[0];
        // The key role is "amount" when every row has an amount; otherwise it is the numeric role
        // placed in the most rows, with ties going to the earlier role in context.Roles because
        // OrderByDescending is stable.
        var keyRole = map.Rows.All((LocatedRow row) => row.Numbers.ContainsKey("amount")) ? "amount" : numericRoles.OrderByDescending(RowsWith).First();
        // Each start is (text, exact match, Y position, position-only).
        var starts = new List<(string, bool, double, bool)>();
        foreach (TableBand startBand in map.StartBands)
        {
            int length = startBand.Key.Trim().Length;
            // A band's whole trimmed key becomes an exact start only when it has 1 to 80
            // characters, while its anchor variants are added as inexact starts either way.
            if (length > 0 && length <= 80)
            {
                starts.Add((startBand.Key.Trim(), true, 0.0, false));
            }
            foreach (string item in AnchorVariants(startBand))
            {
                starts.Add((item, false, 0.0, false));
            }
        }
        // Pairing each start with its index makes the descending sort by how many documents use the anchor keep the
        // original order among equal keys.
        starts = starts.Select((start, index) => (start, index)).OrderByDescending(item => context.StartFrequency.GetValueOrDefault(item.start.Item1)).ThenBy(item => item.index).Select(item => item.start).ToList();
        // The position-only start sits 0.004 above the first row's band top, floored at 0: a top
        // of 0.25 gives 0.246, and a top of 0.002 gives 0.0.
        starts.Add(("", false, Math.Max(0.0, first.Band.Top - 0.004), true));
        // Each end is (words, Y position, position-only).
        var ends = new List<(IReadOnlyList<string>, double, bool)>();
        List<List<string>> endVariants = map.Ends.Select(end => AnchorVariants(end.Item2).ToList()).ToList();
        // Level i takes the i-th variant of every end anchor, clamped to that anchor's last
        // variant and skipping anchors with none; with variants [a, b] and [c], level 0 gives [a,
        // c] and levels 1 to 5 each give [b, c].
        for (int i = 0; i < 6; i++)
        {
            List<string> endWords = (from variants in endVariants
                select (variants.Count == 0) ? ((string)null) : variants[Math.Min(i, variants.Count - 1)] into text
                where text != null
                select text).Distinct().ToList();
            if (endWords.Count > 0)
            {
                ends.Add((endWords, 1.0, false));
            }
        }
        // End band keys contribute only words of three or more letters, so tokens holding digits
        // or punctuation never become end words.
        List<string> endBandWords = map.EndBands.SelectMany((TableBand band) => band.Key.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(word => word.Length >= 3 && word.All(char.IsLetter))).Distinct().ToList();
        if (endBandWords.Count > 0)
        {
            // Band words go first, so they are among the four ends the grid tries.
            ends.Insert(0, (endBandWords, 1.0, false));
        }
        if (context.CommonEndWords.Count > 0)
        {
            // The three leading common end words go second, or first when no other end exists yet.
            ends.Insert(Math.Min(1, ends.Count), ((IReadOnlyList<string>)context.CommonEndWords.Take(3).ToArray(), 1.0, false));
        }
        // The position-only end is 0.006 below the lowest row on the first page, capped at 1.0.
        // Max throws if no row matches.
        ends.Add((Array.Empty<string>(), Math.Min(1.0, map.Rows.Where((LocatedRow row) => row.Page == map.FirstPage).Max((LocatedRow row) => row.Band.Bottom) + 0.006), true));
        // When the position end is the only one and the map found no end anchors, a text-less end
        // at 1.0 is put first, so the grid also tries running to the page bottom.
        if (ends.Count == 1 && map.Ends.Count == 0)
        {
            ends.Insert(0, (Array.Empty<string>(), 1.0, false));
        }
        // Each column layout is (mode, columns, number roles, word gap, description segment,
        // header-relative).
        var columns = new List<(string, IReadOnlyList<TableRuleColumn>, IReadOnlyList<string>, double, int, bool)>();
        // Only numeric roles seen in at least one row get columns, most-used first.
        List<string> columnRoles = numericRoles.Where((string role) => map.Rows.Any(row => row.Numbers.ContainsKey(role))).OrderByDescending(RowsWith).ToList();
        var descriptionWords = map.Rows.SelectMany((LocatedRow row) => row.DescriptionWords).ToList();
        double[] gaps = new double[3] { 0.004, 0.015, 0.04 };
        // Each margin widens every column on both sides, giving three "ranges" layouts of growing
        // tolerance.
        foreach (double gap in gaps)
        {
            List<TableRuleColumn> ranges = new List<TableRuleColumn>();
            foreach (string role in columnRoles)
            {
                List<TableWord> words = map.Rows.Where((LocatedRow row) => row.Numbers.ContainsKey(role)).Select((LocatedRow row) => row.Numbers[role]).ToList();
                // A role's column spans from its leftmost number's left edge to its rightmost
                // number's right edge, widened by the margin.
                ranges.Add(new TableRuleColumn(role, words.Min((TableWord w) => w.Left) - gap, words.Max((TableWord w) => w.Right) + gap, null));
            }
            if (descriptionWords.Count > 0)
            {
                double descriptionRight = descriptionWords.Max((TableWord w) => w.Right) + gap;
                // The description column stops 0.002 short of the nearest numeric column starting
                // right of the leftmost description word, or at its own widened right edge if that
                // is closer: description words spanning 0.10 to 0.45 with margin 0.004 and an
                // amount column from 0.40 give min(0.454, 0.398) = 0.398.
                double nextNumberLeft = ranges.Where((TableRuleColumn c) => c.Role != "description" && c.Left > descriptionWords.Min((TableWord w) => w.Left)).Select((TableRuleColumn c) => c.Left).DefaultIfEmpty(1.0)
                    .Min();
                ranges.Add(new TableRuleColumn("description", descriptionWords.Min((TableWord w) => w.Left) - gap, Math.Min(descriptionRight, nextNumberLeft - 0.002), null));
            }
            columns.Add(("ranges", ranges, columnRoles, 0.0, 0, false));
            // The bounded copy stretches only the description column rightward to 0.004 before the
            // next numeric column to its right, or to 0.98 when there is none; numeric columns are
            // left unchanged.
            List<TableRuleColumn> bounded = ranges.Select(delegate(TableRuleColumn column)
            {
                if (!(column.Role != "description"))
                {
                    return column with
                    {
                        Right = ranges.Where((TableRuleColumn c) => c.Role != "description" && c.Left > column.Left).Select((TableRuleColumn c) => c.Left - 0.004).DefaultIfEmpty(0.98)
                            .Min()
                    };
                }
                return column;
            }).ToList();
            // Only the tightest margin adds the bounded variant.
            if (gap == 0.004)
            {
                columns.Add(("ranges", bounded, columnRoles, 0.0, 0, false));
            }
            // Header-relative layouts anchor to the labels of the first start band; a map with no
            // start band gets none of them.
            TableBand tableBand = map.StartBands.FirstOrDefault();
            if (tableBand != null)
            {
                List<(string Label, double Left, double Right)> labels = Labels(tableBand);
                List<TableRuleColumn> relative = new List<TableRuleColumn>();
                foreach (TableRuleColumn column in ranges)
                {
                    // The description column matches the label whose left edge is nearest its own,
                    // and numeric columns match the label whose centre is nearest their centre; in
                    // both cases the stored edges become offsets from the matched label's left
                    // edge.
                    double center = (column.Left + column.Right) / 2.0;
                    (string Label, double Left, double Right) label = (column.Role == "description") ? labels.OrderBy(l => Math.Abs(l.Left - column.Left)).FirstOrDefault() : labels.OrderBy(l => Math.Abs((l.Left + l.Right) / 2.0 - center)).FirstOrDefault();
                    // With no labels, FirstOrDefault returns a tuple with a null label, and the
                    // partial relative layout is cleared so it is not added.
                    if (label.Label == null)
                    {
                        relative.Clear();
                        break;
                    }
                    relative.Add(column with
                    {
                        Left = column.Left - label.Left,
                        Right = column.Right - label.Left,
                        HeaderLabel = label.Label
                    });
                }
                if (relative.Count == ranges.Count)
                {
                    columns.Add(("header", relative, columnRoles, 0.0, 0, true));
                }
                // For the tightest margin only, a second header layout stretches the description
                // column to 0.004 before the next numeric column, or to 0.98, stored as an offset
                // from its label's left edge.
                if (gap == 0.004 && relative.Count == ranges.Count && relative.Any((TableRuleColumn c) => c.Role == "description") && labels.Any(l => l.Label == relative.First((TableRuleColumn c) => c.Role == "description").HeaderLabel))
                {
                    TableRuleColumn descriptionLabel = relative.First((TableRuleColumn c) => c.Role == "description");
                    double nextLeft = ranges.Where((TableRuleColumn c) => c.Role != "description" && c.Left > ranges.First((TableRuleColumn d) => d.Role == "description").Left).Select((TableRuleColumn c) => c.Left - 0.004).DefaultIfEmpty(0.98)
                        .Min();
                    double labelLeft = labels.First(l => l.Label == descriptionLabel.HeaderLabel).Left;
                    columns.Add(("header", relative.Select((TableRuleColumn c) => (c.Role == "description") ? (c with
                    {
                        Right = nextLeft - labelLeft
                    }) : c).ToList(), columnRoles, 0.0, 0, true));
                }
            }
        }
        // The "numbers" layout carries no column spans, only the number roles.
        columns.Add(("numbers", Array.Empty<TableRuleColumn>(), columnRoles, 0.0, 0, false));
        gaps = new double[3] { 0.012, 0.02, 0.035 };
        foreach (double wordGap in gaps)
        {
            // Each word gap splits the first row's words into runs, and a new run starts when a
            // word's left edge lies more than the gap to the right of the previous run's last
            // word.
            List<List<TableWord>> groups = new List<List<TableWord>>();
            foreach (TableWord word in first.Band.Words)
            {
                if (groups.Count == 0 || word.Left - groups[^1][^1].Right > wordGap)
                {
                    groups.Add(new List<TableWord> { word });
                }
                else
                {
                    groups[^1].Add(word);
                }
            }
            // Runs that hold any of the first row's number words are counted apart from the rest.
            int overlapping = groups.Count((List<TableWord> group) => group.Any(word => first.Numbers.Values.Contains(word)));
            int remaining = groups.Count - overlapping;
            int descriptionIndex = (first.DescriptionWords.Count == 0) ? (-1) : groups.FindIndex((List<TableWord> group) => group.Contains(first.DescriptionWords[0]));
            // Two "gaps" layouts are added only when the first description word falls among the
            // first "remaining" runs, one indexing that run from the left and one from the end:
            // with 5 runs, 2 of them numeric and the description in run 1, the segments are 1 and
            // 1 - 3 = -2.
            if (descriptionIndex >= 0 && descriptionIndex < remaining)
            {
                columns.Add(("gaps", Array.Empty<TableRuleColumn>(), columnRoles, wordGap, descriptionIndex, false));
                columns.Add(("gaps", Array.Empty<TableRuleColumn>(), columnRoles, wordGap, descriptionIndex - remaining, false));
            }
        }
        // Each row mode is (row mode, merge wraps, wrap mode).
        var rowModes = new (string, bool, string)[5]
        {
            ("key", true, "below"),
            ("key", false, "below"),
            ("key", true, "nearest"),
            ("key", true, "above"),
            ("line", false, "below")
        };
        // This is the most frequent prefix-word count across rows; on ties the count seen first
        // wins, since GroupBy keeps first-appearance order and the sort is stable.
        int commonPrefixCount = map.Rows.Select((LocatedRow row) => row.PrefixWords.Count).GroupBy((int n) => n).OrderByDescending((IGrouping<int, int> g) => g.Count())
            .First().Key;
        List<LocatedRow> prefixedRows = map.Rows.Where((LocatedRow row) => row.PrefixWords.Count > 0).ToList();
        // Each description step is (leading words to drop, prefix pattern to strip), and the first
        // step changes nothing.
        var descriptionSteps = new List<(int, string)>
        {
            (0, (string)null)
        };
        if (commonPrefixCount > 0)
        {
            descriptionSteps.Add((commonPrefixCount, (string)null));
        }
        if (prefixedRows.Count > 0)
        {
            descriptionSteps.Add((0, GeneralCode));
            List<string> codePatterns = prefixedRows.Select((LocatedRow row) => CodePattern(row.PrefixWords)).Distinct().Take(8)
                .ToList();
            // Up to eight distinct code patterns from prefixed rows are joined into one
            // non-capturing alternation, such as (?:A|B) from patterns A and B.
            descriptionSteps.Add((0, "(?:" + string.Join("|", codePatterns) + ")"));
        }
        string layout = example.Layout;
        // A null layout is always one of the choices; the example's own layout is added only when
        // it is known and not "unrecognised".
        var layouts = (layout != null && layout != "unrecognised") ? new string[2] { null, layout } : new string[1];
        // This is the product of all dimension sizes, with the two factors of 2 for the two
        // switches; it is used only to require a non-empty space before sampling.
        var total = starts.Count * ends.Count * columns.Count * rowModes.Length * descriptionSteps.Count * 2 * 2 * layouts.Length;

        // How many rows place a number for the role.
        int RowsWith(string role) => map.Rows.Count(row => row.Numbers.ContainsKey(role));

        // One rule from one choice in each dimension. A header-relative column layout needs a
        // printed start band to anchor to, so it yields nothing with the position-only start.
        IEnumerable<TableRule> Build(int start, int end, int column, int rowMode, int step, bool continueFromTop, bool replace, string layout)
        {
            var (startText, startExact, startY, positionOnly) = starts[start];
            var (endTexts, endY, _) = ends[end];
            var (columnMode, ranges, numberRoles, gap, segment, relative) = columns[column];
            var (rows, mergeWraps, wrapMode) = rowModes[rowMode];
            var (drop, prefix) = descriptionSteps[step];
            if (relative && positionOnly)
            {
                yield break;
            }
            yield return new TableRule
            {
                Layout = layout,
                StartText = startText,
                StartExact = startExact,
                StartY = startY,
                EndTexts = endTexts,
                EndY = endY,
                ContinueFromTop = continueFromTop,
                RowMode = rows,
                KeyRole = keyRole,
                MergeWraps = mergeWraps,
                WrapMode = wrapMode,
                ColumnMode = columnMode,
                Columns = ranges,
                NumberRoles = numberRoles,
                Roles = context.Roles,
                Gap = gap,
                DescriptionSegment = segment,
                DropLeadingWords = drop,
                StripPrefix = prefix,
                Replace = replace ? context.Replacements : [],
                Shapes = context.Shapes,
                Signed = context.Signed,
                WordDescriptions = context.WordDescriptions,
                CodeStarts = context.CodeStarts,
            };
        }

        // The grid phase tries only the first five starts and the first four ends. The fallback
        // start is appended last, so it only reaches the grid when there are fewer than five
        // anchored starts. Only row modes 0 to 3 are walked in the grid; the "line" mode is
        // reached only by sampling. Grid rules always pass true for the first switch, apply
        // replacements whenever any exist, and use no layout.
        IEnumerable<TableRule> Grid() =>
            from s in Enumerable.Range(0, Math.Min(5, starts.Count))
            from e in Enumerable.Range(0, Math.Min(4, ends.Count))
            from r in new[] { 0, 1, 2, 3 }
            from c in Enumerable.Range(0, columns.Count)
            from d in Enumerable.Range(0, descriptionSteps.Count)
            from rule in Build(s, e, c, r, d, true, context.Replacements.Count > 0, null)
            select rule;

        // One counter covers both phases, so sampling only fills whatever room the grid left.
        var yielded = 0;
        foreach (var rule in Grid())
        {
            // Grid output is capped at limit / 2. The post-increment counts the check that stops
            // the grid.
            if (yielded++ >= limit / 2)
            {
                // With limit 10, the sixth grid rule trips the check and leaves the counter at 6,
                // so sampling can add at most 4 more, for 9 rules in total.
                break;
            }
            yield return rule;
        }
        // Sampling stops once limit rules have been yielded in total, or after limit * 3 draws,
        // including draws that yield nothing. Each dimension is drawn independently.
        // Replacements are used on about half the draws, and only when some exist.
        var draws = 0;
        while (yielded < limit && draws++ < limit * 3 && total > 0)
        {
            // Draws can reach choices the grid never uses, such as continueFromTop false, the
            // "line" row mode, starts and ends past the grid's cut-off, and the example's own
            // layout.
            foreach (var rule in Build(random.Next(starts.Count), random.Next(ends.Count), random.Next(columns.Count), random.Next(rowModes.Length),
                random.Next(descriptionSteps.Count), random.Next(2) == 0, context.Replacements.Count > 0 && random.Next(2) == 0, layouts[random.Next(layouts.Length)]))
            {
                yielded++;
                yield return rule;
            }
        }
    }
}
