/*
 * Generates candidate variations of a table-parsing rule for a search, each one a small edit of
 * the given rule, yielded lazily so the caller can stop enumerating at any point. Candidates draw
 * on the rule's own fields, on shared hints held in the search context, and on layouts seen in the
 * examples.
 */
namespace ZaldaRen.DocumentEngine;

internal static partial class TableRuleSearch
{
    extension(TableRule rule)
    {
        /// <summary>Yields diverse first-step mutations of a pragmatic rule.</summary>
        private IEnumerable<TableRule> Neighbors(
            SearchContext context,
            IReadOnlyList<TableExample> examples, int limit, Random random)
        {
            // Trimming one word from either end of the start text gives a shorter, non-exact
            // anchor; for example, "Item Code Name" yields "Item Code" and "Code Name".
            string[] endWords = rule.StartText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (endWords.Length > 1)
            {
                yield return rule with { StartText = string.Join(' ', endWords[..^1]), StartExact = false };
                yield return rule with { StartText = string.Join(' ', endWords[1..]), StartExact = false };
            }
            // An end text is removed only while more than one exists, so this step never leaves a
            // rule without an end marker; the filter drops every copy equal to the removed text.
            foreach (string text in rule.EndTexts)
                if (rule.EndTexts.Count > 1) yield return rule with { EndTexts = rule.EndTexts.Where(candidate => candidate != text).ToArray() };
            // Adds up to four of the context's common end words, skipping any the rule already
            // has.
            foreach (string word in context.CommonEndWords.Take(4))
                if (!rule.EndTexts.Contains(word)) yield return rule with { EndTexts = [.. rule.EndTexts, word] };
            yield return rule with { MergeWraps = !rule.MergeWraps };
            // Each wrap mode other than the current one is tried with merging forced on, because
            // otherwise the mode would not matter.
            foreach (string wrapMode in new[] { "below", "above", "nearest" })
                if (wrapMode != rule.WrapMode) yield return rule with { MergeWraps = true, WrapMode = wrapMode };
            if (rule.StartText.Length > 0)
            {
                yield return rule with { StartExact = !rule.StartExact };
            }
            yield return rule with { ContinueFromTop = !rule.ContinueFromTop };
            yield return rule with { RowMode = rule.RowMode == "key" ? "line" : "key" };
            yield return rule with { RepairLookAlikes = !rule.RepairLookAlikes };
            // Clears the notes if there are any; otherwise it adopts the context notes and also
            // enables wrap merging.
            yield return rule with { Notes = rule.Notes.Count > 0 ? [] : context.Notes, MergeWraps = true };
            if (rule.Signed != context.Signed) yield return rule with { Signed = context.Signed };
            if (rule.WordDescriptions != context.WordDescriptions)
                yield return rule with { WordDescriptions = context.WordDescriptions };
            if (rule.CodeStarts is null || !rule.CodeStarts.SequenceEqual(context.CodeStarts))
                yield return rule with { CodeStarts = context.CodeStarts };
            yield return rule with { Replace = rule.Replace.Count > 0 ? [] : context.Replacements };
            // The decrement keeps DropLeadingWords at zero or above, while the increment has no
            // upper bound.
            if (rule.DropLeadingWords > 0) yield return rule with { DropLeadingWords = rule.DropLeadingWords - 1 };
            yield return rule with { DropLeadingWords = rule.DropLeadingWords + 1 };
            yield return rule with { StripPrefix = rule.StripPrefix is null ? GeneralCode : null };
            // With a layout set, the only candidate clears it; without one, up to three distinct
            // non-empty layouts from the examples are tried.
            if (rule.Layout is not null) yield return rule with { Layout = null };
            else
                foreach (string layout in examples.Select(example => example.Layout).Where(layout => layout.Length > 0).Distinct().Take(3))
                    yield return rule with { Layout = layout };
            if (rule.ColumnMode == "gaps")
            {
                // The gap is nudged by 0.006 either way but floored at 0.004; for example, 0.008 -
                // 0.006 = 0.002 becomes 0.004.
                foreach (double delta in new[] { -0.006, 0.006 })
                    yield return rule with { Gap = Math.Max(0.004, rule.Gap + delta) };
                yield return rule with { DescriptionSegment = rule.DescriptionSegment + 1 };
                yield return rule with { DescriptionSegment = rule.DescriptionSegment - 1 };
            }
            if (rule.ColumnMode is "ranges" or "header")
            {
                // Each column gets six edge shifts, and the array is copied each time so that
                // candidates do not share a column array.
                for (int side = 0; side < rule.Columns.Count; side++)
                    foreach ((double leftDelta, double rightDelta) in new[] { (-0.01, 0d), (0d, 0.01), (0.01, 0d), (0d, -0.01), (-0.03, 0.03), (0d, 0.05) })
                    {
                        var columns = rule.Columns.ToArray();
                        columns[side] = columns[side] with { Left = columns[side].Left + leftDelta, Right = columns[side].Right + rightDelta };
                        yield return rule with { Columns = columns };
                    }
                yield return rule with { ColumnMode = "numbers", Columns = [] };
            }
            else
            {
                // Any mode other than "numbers" switches to "gaps", and "numbers" itself switches
                // to "gaps" as well, with Gap set to 0.02 and DescriptionSegment set to -1.
                yield return rule with { ColumnMode = rule.ColumnMode == "numbers" ? "gaps" : "numbers", Gap = 0.02, DescriptionSegment = -1 };
            }
            if (rule.SkipTexts.Count > 0) yield return rule with { SkipTexts = rule.SkipTexts.Skip(1).ToArray() };
            // Only when a layout is set does the text anchor give way to a fixed vertical start of
            // 0.35.
            if (rule.StartText.Length > 0 && rule.Layout is not null) yield return rule with { StartText = "", StartY = .35 };
        }
    }
}
