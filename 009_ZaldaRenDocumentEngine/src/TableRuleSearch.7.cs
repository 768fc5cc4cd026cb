using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

internal static partial class TableRuleSearch
{
    private sealed partial class fvg : IEnumerable<TableRule>, IEnumerable, IEnumerator<TableRule>, IEnumerator, IDisposable
    {
        /// <summary>
        /// Hand-written iterator state machine. bjnk is 0 before the first call, 1 when a grid rule
        /// is waiting to resume, 2 when a sampled rule is waiting to resume, and negative while
        /// running or finished, so any other value ends enumeration.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            try
            {
                switch (bjnk)
                {
                    case 0:
                        bjnk = -1;
                        // With no map for this document, the sequence is empty.
                        if (!BuildSearchSpace())
                        {
                            return false;
                        }
                        // The grid phase tries only the first five starts. The fallback start is
                        // appended last, so it only reaches the grid when there are fewer than
                        // five anchored starts.
                        bjnw = Enumerable.Range(0, Math.Min(5, bjnp.starts.Count)).GetEnumerator();
                        bjnk = -3;
                        if (NextGridRule(false))
                        {
                            return true;
                        }
                        // The attempt counter resets when the grid phase ends, so sampling always
                        // gets its own budget of limit * 3 attempts.
                        bjnv = 0;
                        return NextSampledRule(false);
                    case 1:
                        if (NextGridRule(true))
                        {
                            return true;
                        }
                        bjnv = 0;
                        return NextSampledRule(false);
                    case 2:
                        return NextSampledRule(true);
                    default:
                        return false;
                }
            }
            catch
            {
                ((IDisposable)this).Dispose();
                throw;
            }
        }

        private bool BuildSearchSpace()
        {
            bjnp = new fug();
            bjnp.context = context;
            if (!bjnp.context.Maps.TryGetValue(example.DocumentId, out bjnp.map))
            {
                return false;
            }
            IReadOnlyList<string> roles = bjnp.context.Roles;
            bjnp.numericRoles = roles.Where((string role) => role != "description").ToList();
            // Assumes the map has at least one row. An empty Rows list throws here.
            bjnp.first = bjnp.map.Rows[0];
            bjnp.keyRole = bjnp.map.Rows.All((LocatedRow row) => row.Numbers.ContainsKey("amount")) ? "amount" : bjnp.numericRoles.OrderByDescending(bjnp.bjkf).First();
            bjnp.starts = new List<(string, bool, double, bool)>();
            foreach (TableBand startBand in bjnp.map.StartBands)
            {
                int length = startBand.Key.Trim().Length;
                if (length > 0 && length <= 80)
                {
                    bjnp.starts.Add((startBand.Key.Trim(), true, 0.0, false));
                }
                foreach (string item in AnchorVariants(startBand))
                {
                    bjnp.starts.Add((item, false, 0.0, false));
                }
            }
            // Pairing each start with its index makes the descending sort by bjkg keep the
            // original order among equal keys.
            bjnp.starts = bjnp.starts.Select((start, index) => (start, index)).OrderByDescending(bjnp.bjkg).ThenBy(item => item.index).Select(item => item.start).ToList();
            // The position-only fallback sits 0.004 above the first row's top, clamped at 0. For
            // example, a Top of 0.002 gives 0.0.
            bjnp.starts.Add(("", false, Math.Max(0.0, bjnp.first.Band.Top - 0.004), true));
            bjnp.ends = new List<(IReadOnlyList<string>, double, bool)>();
            List<List<string>> endVariants = bjnp.map.Ends.Select(end => AnchorVariants(end.Item2).ToList()).ToList();
            // Builds six end candidates. Candidate i takes the i-th variant of every end, or that
            // end's last variant when it has fewer, and drops ends that have no variants.
            for (int i = 0; i < 6; i++)
            {
                List<string> endWords = (from variants in endVariants
                    select (variants.Count == 0) ? ((string)null) : variants[Math.Min(i, variants.Count - 1)] into text
                    where text != null
                    select text).Distinct().ToList();
                if (endWords.Count > 0)
                {
                    bjnp.ends.Add((endWords, 1.0, false));
                }
            }
            List<string> endBandWords = bjnp.map.EndBands.SelectMany(bjnp.bjkh).Distinct().ToList();
            if (endBandWords.Count > 0)
            {
                // Words from the end bands go to the front, so the grid, which uses only the first
                // four ends, always tries them.
                bjnp.ends.Insert(0, (endBandWords, 1.0, false));
            }
            if (bjnp.context.CommonEndWords.Count > 0)
            {
                // Inserted at index 1, or at 0 when the list is still empty, so it follows the
                // end-band words.
                bjnp.ends.Insert(Math.Min(1, bjnp.ends.Count), ((IReadOnlyList<string>)bjnp.context.CommonEndWords.Take(3).ToArray(), 1.0, false));
            }
            // The position-only end is 0.006 below the lowest row matching bjki, capped at 1.0.
            // Max throws if no row matches.
            bjnp.ends.Add((Array.Empty<string>(), Math.Min(1.0, bjnp.map.Rows.Where(bjnp.bjki).Max((LocatedRow row) => row.Band.Bottom) + 0.006), true));
            // When no anchored end exists, an unbounded end at 1.0 is placed ahead of the
            // position-only one.
            if (bjnp.ends.Count == 1 && bjnp.map.Ends.Count == 0)
            {
                bjnp.ends.Insert(0, (Array.Empty<string>(), 1.0, false));
            }
            bjnp.columns = new List<(string, IReadOnlyList<TableRuleColumn>, IReadOnlyList<string>, double, int, bool)>();
            List<string> columnRoles = bjnp.numericRoles.Where(bjnp.bjkj).OrderByDescending(bjnp.bjkk).ToList();
            bjnp.descriptionWords = bjnp.map.Rows.SelectMany((LocatedRow row) => row.DescriptionWords).ToList();
            double[] gaps = new double[3] { 0.004, 0.015, 0.04 };
            foreach (double gap in gaps)
            {
                List<TableRuleColumn> ranges = new List<TableRuleColumn>();
                foreach (string role in columnRoles)
                {
                    List<TableWord> words = bjnp.map.Rows.Where((LocatedRow row) => row.Numbers.ContainsKey(role)).Select((LocatedRow row) => row.Numbers[role]).ToList();
                    ranges.Add(new TableRuleColumn(role, words.Min((TableWord w) => w.Left) - gap, words.Max((TableWord w) => w.Right) + gap, null));
                }
                if (bjnp.descriptionWords.Count > 0)
                {
                    double descriptionRight = bjnp.descriptionWords.Max((TableWord w) => w.Right) + gap;
                    double nextNumberLeft = ranges.Where(bjnp.bjkl).Select((TableRuleColumn c) => c.Left).DefaultIfEmpty(1.0)
                        .Min();
                    // The description's right edge stops 0.002 short of the chosen numeric
                    // column's left edge. For example, a right edge of 0.45 next to a column at
                    // 0.40 gives 0.398.
                    ranges.Add(new TableRuleColumn("description", bjnp.descriptionWords.Min((TableWord w) => w.Left) - gap, Math.Min(descriptionRight, nextNumberLeft - 0.002), null));
                }
                bjnp.columns.Add(("ranges", ranges, columnRoles, 0.0, 0, false));
                // Variant where the description extends to 0.004 before the next numeric column to
                // its right, or to 0.98 if none. It is added only for the smallest gap.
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
                if (gap == 0.004)
                {
                    bjnp.columns.Add(("ranges", bounded, columnRoles, 0.0, 0, false));
                }
                TableBand tableBand = bjnp.map.StartBands.FirstOrDefault();
                if (tableBand != null)
                {
                    List<(string Label, double Left, double Right)> labels = Labels(tableBand);
                    List<TableRuleColumn> relative = new List<TableRuleColumn>();
                    foreach (TableRuleColumn column in ranges)
                    {
                        // The description is matched to the header label with the nearest left
                        // edge, and other columns by the nearest centre. Offsets are then made
                        // relative to that label's left edge.
                        double center = (column.Left + column.Right) / 2.0;
                        (string Label, double Left, double Right) label = (column.Role == "description") ? labels.OrderBy(l => Math.Abs(l.Left - column.Left)).FirstOrDefault() : labels.OrderBy(l => Math.Abs((l.Left + l.Right) / 2.0 - center)).FirstOrDefault();
                        // If any column finds no label, the whole header-relative layout is
                        // dropped.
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
                        bjnp.columns.Add(("header", relative, columnRoles, 0.0, 0, true));
                    }
                    if (gap == 0.004 && relative.Count == ranges.Count && relative.Any((TableRuleColumn c) => c.Role == "description") && labels.Any(l => l.Label == relative.First((TableRuleColumn c) => c.Role == "description").HeaderLabel))
                    {
                        TableRuleColumn descriptionLabel = relative.First((TableRuleColumn c) => c.Role == "description");
                        double nextLeft = ranges.Where((TableRuleColumn c) => c.Role != "description" && c.Left > ranges.First((TableRuleColumn d) => d.Role == "description").Left).Select((TableRuleColumn c) => c.Left - 0.004).DefaultIfEmpty(0.98)
                            .Min();
                        double labelLeft = labels.First(l => l.Label == descriptionLabel.HeaderLabel).Left;
                        bjnp.columns.Add(("header", relative.Select((TableRuleColumn c) => (c.Role == "description") ? (c with
                        {
                            Right = nextLeft - labelLeft
                        }) : c).ToList(), columnRoles, 0.0, 0, true));
                    }
                }
            }
            // Layout with no column ranges, carrying only the roles.
            bjnp.columns.Add(("numbers", Array.Empty<TableRuleColumn>(), columnRoles, 0.0, 0, false));
            gaps = new double[3] { 0.012, 0.02, 0.035 };
            foreach (double wordGap in gaps)
            {
                List<List<TableWord>> groups = new List<List<TableWord>>();
                foreach (TableWord word in bjnp.first.Band.Words)
                {
                    // Words within wordGap of the previous group's last word join that group. The
                    // first word always starts a group.
                    if (groups.Count == 0 || word.Left - groups[^1][^1].Right > wordGap)
                    {
                        groups.Add(new List<TableWord> { word });
                    }
                    else
                    {
                        groups[^1].Add(word);
                    }
                }
                int overlapping = groups.Count(bjnp.bjkm);
                int remaining = groups.Count - overlapping;
                int descriptionIndex = (bjnp.first.DescriptionWords.Count == 0) ? (-1) : groups.FindIndex(bjnp.bjko);
                // The description group is recorded both by its index from the start and by a
                // negative index counted back from the non-overlapping groups. For example, with 5
                // groups of which 1 overlaps, remaining is 4, so index 1 is also stored as -3.
                if (descriptionIndex >= 0 && descriptionIndex < remaining)
                {
                    bjnp.columns.Add(("gaps", Array.Empty<TableRuleColumn>(), columnRoles, wordGap, descriptionIndex, false));
                    bjnp.columns.Add(("gaps", Array.Empty<TableRuleColumn>(), columnRoles, wordGap, descriptionIndex - remaining, false));
                }
            }
            bjnp.rowModes = new (string, bool, string)[5]
            {
                ("key", true, "below"),
                ("key", false, "below"),
                ("key", true, "nearest"),
                ("key", true, "above"),
                ("line", false, "below")
            };
            // The most frequent prefix-word count. Ties go to the count seen first in row order.
            int commonPrefixCount = bjnp.map.Rows.Select((LocatedRow row) => row.PrefixWords.Count).GroupBy((int n) => n).OrderByDescending((IGrouping<int, int> g) => g.Count())
                .First().Key;
            List<LocatedRow> prefixedRows = bjnp.map.Rows.Where((LocatedRow row) => row.PrefixWords.Count > 0).ToList();
            bjnp.descriptionSteps = new List<(int, string)>
            {
                (0, (string)null)
            };
            if (commonPrefixCount > 0)
            {
                bjnp.descriptionSteps.Add((commonPrefixCount, (string)null));
            }
            if (prefixedRows.Count > 0)
            {
                bjnp.descriptionSteps.Add((0, GeneralCode));
                List<string> codePatterns = prefixedRows.Select((LocatedRow row) => CodePattern(row.PrefixWords)).Distinct().Take(8)
                    .ToList();
                // An alternation of at most eight distinct code patterns taken from prefixed rows.
                bjnp.descriptionSteps.Add((0, "(?:" + string.Join("|", codePatterns) + ")"));
            }
            string layout = example.Layout;
            // Always includes a null layout, and adds the recognised layout as a second choice.
            bjns = (layout != null && layout != "unrecognised") ? new string[2] { null, layout } : new string[1];
            // Size of the full combination space. The two factors of 2 are the two boolean
            // switches that sampling flips.
            bjnt = bjnp.starts.Count * bjnp.ends.Count * bjnp.columns.Count * bjnp.rowModes.Length * bjnp.descriptionSteps.Count * 2 * 2 * bjns.Length;
            bjnu = 0;
            return true;
        }

        private bool NextGridRule(bool resuming)
        {
            // When resuming is true, the loops re-enter at the innermost level without
            // re-initialising, so they continue from the saved enumerators.
            while (resuming || bjnw.MoveNext())
            {
                if (!resuming)
                {
                    bjnx = bjnw.Current;
                    bjny = Enumerable.Range(0, Math.Min(4, bjnp.ends.Count)).GetEnumerator();
                    bjnk = -4;
                }
                while (resuming || bjny.MoveNext())
                {
                    if (!resuming)
                    {
                        bjnz = bjny.Current;
                        // Only row modes 0 to 3 are walked in the grid. The "line" mode is reached
                        // only by sampling.
                        bjoa = new int[4] { 0, 1, 2, 3 };
                        bjob = 0;
                    }
                    while (resuming || bjob < bjoa.Length)
                    {
                        if (!resuming)
                        {
                            bjoc = bjoa[bjob];
                            bjod = Enumerable.Range(0, bjnp.columns.Count).GetEnumerator();
                            bjnk = -5;
                        }
                        while (resuming || bjod.MoveNext())
                        {
                            if (!resuming)
                            {
                                bjoe = bjod.Current;
                                bjof = Enumerable.Range(0, bjnp.descriptionSteps.Count).GetEnumerator();
                                bjnk = -6;
                            }
                            while (resuming || bjof.MoveNext())
                            {
                                if (!resuming)
                                {
                                    int stepIndex = bjof.Current;
                                    // Grid rules always pass true for the first switch, apply
                                    // replacements whenever any exist, and use no layout.
                                    bjog = bjnp.bjkp(bjnx, bjnz, bjoe, bjoc, stepIndex, true, bjnp.context.Replacements.Count > 0, null).GetEnumerator();
                                }
                                resuming = false;
                                bjnk = -7;
                                if (bjog.MoveNext())
                                {
                                    // Grid output is capped at limit / 2. The post-increment
                                    // counts the check that stops the grid, and all nested
                                    // enumerators are disposed before leaving.
                                    if (bjnu++ >= limit / 2)
                                    {
                                        bjol();
                                        bjok();
                                        bjoj();
                                        bjoi();
                                        bjoh();
                                        return false;
                                    }
                                    bjnl = bjog.Current;
                                    bjnk = 1;
                                    return true;
                                }
                                bjol();
                                bjog = null;
                            }
                            bjok();
                            bjof = null;
                        }
                        bjoj();
                        bjod = null;
                        bjob++;
                    }
                    bjoa = null;
                }
                bjoi();
                bjny = null;
            }
            bjoh();
            bjnw = null;
            return false;
        }

        private bool NextSampledRule(bool resuming)
        {
            // Sampling stops once limit rules have been yielded in total, or after limit * 3
            // draws, including draws that yield nothing.
            while (resuming || (bjnu < limit && bjnv++ < limit * 3 && bjnt > 0))
            {
                if (!resuming)
                {
                    // Each dimension is drawn independently. Replacements are used on about half
                    // the draws, and only when some exist.
                    bjog = bjnp.bjkp(random.Next(bjnp.starts.Count), random.Next(bjnp.ends.Count), random.Next(bjnp.columns.Count), random.Next(bjnp.rowModes.Length), random.Next(bjnp.descriptionSteps.Count), random.Next(2) == 0, bjnp.context.Replacements.Count > 0 && random.Next(2) == 0, bjns[random.Next(bjns.Length)]).GetEnumerator();
                }
                resuming = false;
                bjnk = -8;
                if (bjog.MoveNext())
                {
                    bjnu++;
                    bjnl = bjog.Current;
                    bjnk = 2;
                    return true;
                }
                bjom();
                bjog = null;
            }
            return false;
        }

        private void bjoh()
        {
            // Marks the iterator as finished before releasing the outer start enumerator.
            bjnk = -1;
            if (bjnw != null)
            {
                bjnw.Dispose();
            }
        }
    }
}
