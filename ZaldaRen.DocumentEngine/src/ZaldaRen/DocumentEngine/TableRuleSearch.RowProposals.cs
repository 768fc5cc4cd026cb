/*
 * Proposes changed table rules for one example by comparing the rows a rule read against the
 * example's answer rows, and yields each change with a label for the mismatch it targets. The row
 * count picks the branch. Too many rows gives skip, end and merge proposals and stops. Too few
 * gives loosening proposals and stops. Equal counts pair rows by index, checking the description
 * first and then the three numbers. The search context supplies the per-document seed, notes and
 * replacements that some proposals copy in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal static partial class TableRuleSearch
{
    /// <summary>
    /// Rule changes worth trying for the ways the rows read from one example
    /// differ from its answer sheet, each tagged with the fault it addresses.
    /// </summary>
    private static IEnumerable<(string Fear, TableRule Rule)> RowProposals(TableRule rule, TableExample example, IReadOnlyList<LineItemRow> rows, SearchContext context)
    {
        var truth = example.Truth;
        // The seed is null when no map exists for this document, and only the extra-rows branch
        // reads it.
        context.Maps.TryGetValue(example.DocumentId, out var seed);

        if (rows.Count > truth.Count)
        {
            // Only the first two rows whose description matches some answer row are used for text
            // proposals.
            var good = rows.Where(row => truth.Any(wanted => AnswerComparison.CloseDescription(row.Description, wanted.Description))).ToList();
            foreach (var row in good.Take(2))
            {
                // If a key splits into "a b c", this yields skip text "a", skip text "a b" and end
                // text "a", in that order; a row whose key has no tokens adds nothing.
                var tokens = TableRuleText.Key(row.Description).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0) continue;
                var first = rule with { SkipTexts = [.. rule.SkipTexts, tokens[0]] };
                yield return ("extra-rows", first);
                if (tokens.Length > 1)
                {
                    var second = rule with { SkipTexts = [.. rule.SkipTexts, $"{tokens[0]} {tokens[1]}"] };
                    yield return ("extra-rows", second);
                }
                var third = rule with { EndTexts = [.. rule.EndTexts, tokens[0]] };
                yield return ("extra-rows", third);
            }
            // Each end band contributes up to four anchor variants, and each variant gets its own
            // proposal.
            if (seed is not null)
                foreach (var band in seed.EndBands)
                    foreach (var text in AnchorVariants(band).Take(4))
                        yield return ("extra-rows", rule with { EndTexts = [.. rule.EndTexts.Where(end => !end.Contains(text, StringComparison.Ordinal)), text] });
            // This is the last extra-rows proposal and is yielded whether or not any text
            // proposals were made.
            yield return ("extra-rows", rule with { MergeWraps = true, RowMode = "key" });
            yield break;
        }

        if (rows.Count < truth.Count)
        {
            // The row-count checks above cover unequal counts, so the loop below can index truth
            // by the same index as rows.
            yield return ("missing-rows", rule with { ContinueFromTop = !rule.ContinueFromTop });
            yield return ("missing-rows", rule with { MergeWraps = false });
            foreach (var text in rule.EndTexts)
                yield return ("missing-rows", rule with { EndTexts = rule.EndTexts.Where(end => !end.Contains(text, StringComparison.Ordinal)).ToArray() });
            yield return ("missing-rows", rule with { RepairLookAlikes = true });
            switch (rule.ColumnMode)
            {
                // Only modes that keep explicit column bounds get widened columns.
                case "ranges" or "header":
                    // Widens each column by 0.0012 on both sides.
                    yield return ("missing-rows", rule with { Columns = rule.Columns.Select(column => column with { Left = column.Left - 0.0012, Right = column.Right + 0.0012 }).ToArray() });
                    break;
            }
            yield break;
        }

        for (var index = 0; index < rows.Count; index++)
        {
            var have = rows[index];
            var wanted = truth[index];
            var haveKey = TableRuleText.Key(have.Description);
            var wantKey = TableRuleText.Key(wanted.Description);
            if (!AnswerComparison.CloseDescription(have.Description, wanted.Description))
            {
                // The wanted key contains the read key and is longer, so the description was cut
                // short.
                if (wantKey.Length > haveKey.Length && wantKey.Contains(haveKey, StringComparison.Ordinal))
                {
                    yield return ("truncated", rule with { MergeWraps = true });
                    // Wrap mode flips from "nearest" to "above"; any other value becomes
                    // "nearest".
                    yield return ("truncated", rule with { MergeWraps = true, WrapMode = rule.WrapMode == "nearest" ? "above" : "nearest" });
                    if (rule.DropLeadingWords > 0)
                        yield return ("truncated", rule with { DropLeadingWords = rule.DropLeadingWords - 1 });
                    if (rule.StripPrefix is not null)
                        yield return ("truncated", rule with { StripPrefix = null });
                    foreach (var column in rule.Columns.Where(column => column.ColumnType == "right-aligned"))
                        yield return ("truncated", rule with { Columns = rule.Columns.Select(item => item == column ? item with { ColumnType = "none" } : item).ToArray() });
                }
                else if (haveKey.Length > wantKey.Length && haveKey.Contains(wantKey, StringComparison.Ordinal))
                {
                    // The extra text is at the end, so a suffix pattern is built from it.
                    if (haveKey.StartsWith(wantKey, StringComparison.Ordinal))
                    {
                        // The tail is cut at the raw wanted length, not the key length. For "Bolt
                        // M8 x2" against "Bolt M8", the tail "x2" becomes "[A-Za-z]+\d+".
                        var suffix = Regex.Replace(Regex.Replace(Regex.Escape(have.Description[Math.Min(have.Description.Length, wanted.Description.Length)..].Trim()), "[A-Za-z]+", "[A-Za-z]+"), @"\d+", @"\d+");
                        yield return ("extra-characters", rule with { StripSuffix = @"\s*" + suffix });
                        // Notes are offered only when the rule has none and the context has some.
                        if (rule.Notes.Count == 0 && context.Notes.Count > 0)
                            yield return ("extra-characters", rule with { Notes = context.Notes });
                        yield return ("extra-characters", rule with { MergeWraps = false });
                    }
                    else
                    {
                        // The extra text is at the start or in the middle, so leading words, a
                        // prefix or left-aligned columns are targeted.
                        yield return ("extra-characters", rule with { DropLeadingWords = rule.DropLeadingWords + 1 });
                        yield return ("extra-characters", rule with { StripPrefix = GeneralCode });
                        foreach (var column in rule.Columns.Where(column => column.ColumnType == "left-aligned"))
                            yield return ("extra-characters", rule with { Columns = rule.Columns.Select(item => item == column ? item with { ColumnType = "none" } : item).ToArray() });
                    }
                }
                else if (index + 1 < truth.Count && AnswerComparison.CloseDescription(have.Description, truth[index + 1].Description) ||
                    index > 0 && AnswerComparison.CloseDescription(have.Description, truth[index - 1].Description))
                    yield return ("wrong-line", rule with { MergeWraps = !rule.MergeWraps });
                else if (context.Replacements.Count > 0 && rule.Replace.Count == 0)
                    yield return ("look-alike", rule with { Replace = context.Replacements });
            }
            (string role, decimal? actual, decimal? wantedValue)[] parts =
            [
                ("quantity", have.Quantity, wanted.Quantity),
                ("unitPrice", have.UnitPrice, wanted.UnitPrice),
                ("amount", have.Amount, wanted.Amount),
            ];
            // A number passes when both are null, both are equal or they differ by less than
            // 0.005: 12.004 against 12.00 passes, but 12.01 fails.
            foreach (var (role, actual, wantValue) in parts)
            {
                if (actual == wantValue || (actual is not null && wantValue is not null && Math.Abs(actual.Value - wantValue.Value) < 0.005m))
                    continue;
                // The value read is one the answer sheet holds in another
                // column of this row, so the columns themselves are read wrong.
                decimal?[] other = [wanted.Quantity, wanted.UnitPrice, wanted.Amount];
                // A null read value never matches here, so it falls through to look-alike repair.
                if (actual is not null && other.Any(value => value == actual))
                {
                    // Switches between "numbers" and "gaps" mode and clears the columns so they
                    // are found again.
                    yield return ("adjacent-value", rule with
                    {
                        ColumnMode = rule.ColumnMode == "numbers" ? "gaps" : "numbers",
                        Columns = [],
                        Gap = 0.02,
                        DescriptionSegment = -1,
                    });
                    // Bounded modes also shift only this role's column 0.02 left or right.
                    if (rule.ColumnMode is "ranges" or "header")
                        foreach (var shift in new[] { -0.02, 0.02 })
                            yield return ("adjacent-value", rule with { Columns = rule.Columns.Select(column => column.Role == role ? column with { Left = column.Left + shift, Right = column.Right + shift } : column).ToArray() });
                }
                else
                    yield return ("look-alike", rule with { RepairLookAlikes = true });
            }
        }
    }
}
