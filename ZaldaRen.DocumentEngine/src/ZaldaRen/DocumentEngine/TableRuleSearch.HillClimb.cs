namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The open-rule search: hill-climbing over a family of scoped rules.
///
/// A table has no vocabulary, and there are too many arrangements of edit flags and scopes to
/// enumerate, so this searcher moves. It scores candidates against the training set, keeps any change
/// that helps, and drops members whose removal does not hurt. A rule set may carry several members,
/// up to <see cref="MaximumRules"/>.
/// </summary>
internal static partial class TableRuleSearch
{
    /// <summary>
    /// The search's budget and bounds: seconds, candidates per round, rounds, the random seed, an
    /// optional stop request, and whether the incumbent may be retired.
    /// </summary>
    internal sealed record Options(
        double BudgetSeconds = 20,
        int CandidatesPerRound = 4000,
        int MaximumRounds = 8,
        int Seed = 17,
        Func<bool>? Stop = null,
        bool RetiresIncumbent = true);

    internal sealed partial record Outcome(TableRuleSet Chosen, bool Adopt, TableSearchReport Report);

    /// <summary>The searched half of a declaration, as printed in steps and in the report.</summary>
    internal static string Describe(TableRule rule) =>
        $"{(rule.Layout is null ? "any layout" : "layout " + rule.Layout[..Math.Min(8, rule.Layout.Length)])}; " +
        $"start {(rule.StartText.Length > 0 ? $"\"{rule.StartText}\"" : $"y>{rule.StartY:F3}")}; " +
        $"end {(rule.EndTexts.Count > 0 ? string.Join("/", rule.EndTexts.Select(t => $"\"{t}\"")) : $"y>{rule.EndY:F3}")}" +
        $"{(rule.ContinueFromTop ? " +continue" : "")}; rows {rule.RowMode}{(rule.MergeWraps ? "+wraps" : "")} " +
        $"key {rule.KeyRole}; columns {rule.ColumnMode}" +
        $"{(rule.ColumnMode == "gaps" ? $"({rule.Gap:F3},{rule.DescriptionSegment})" : "")}" +
        // The drawn columns too, so every line shows which column an edit runs under.
        $"{(rule.Columns.Count > 0 ? "[" + string.Join(" ", rule.Columns.Select(c => $"{c.Role}:{c.HeaderLabel}{c.Left:F3}-{c.Right:F3}")) + "]" : "")}; " +
        $"drop {rule.DropLeadingWords}{(rule.StripPrefix is null ? "" : " strip-code")}{(rule.StripSuffix is null ? "" : " strip-suffix")}" +
        $"{(rule.RepairLookAlikes ? " repair" : "")}" +
        $"{(rule.Replace.Count > 0 ? $" replace{rule.Replace.Count}" : "")}" +
        $"{(rule.SkipTexts.Count > 0 ? " skip " + string.Join("/", rule.SkipTexts) : "")}" +
        $"{(rule.Notes.Count > 0 ? $" notes{rule.Notes.Count}" : "")}" +
        $"{(rule.Signed ? " signed" : "")}";

    /// <summary>
    /// The invoices held back from the search: a third of the distinct documents.
    ///
    /// They are chosen by content, never by what a rule gets right, and fixed before the search starts.
    /// The choice is by a hash, so two runs name the same files.
    /// </summary>
    internal static List<TableExample> HeldBack(IReadOnlyList<TableExample> examples)
    {
        // Salting with the example count keeps the partition stable for the same set, but adding
        // or removing any invoice reshuffles which third is held back.
        string salt = examples.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Every copy of an identical document shares its partition.
        return examples
            .GroupBy(example => example.ContentKey, StringComparer.Ordinal)
            .OrderBy(copies => Rank(copies.Key + ":" + salt), StringComparer.Ordinal)
            .Where((_, index) => index % 3 == 1)
            .SelectMany(copies => copies)
            .ToList();
    }

    /// <summary>
    /// Uppercase hex sorts ordinally in the same order as the hash bytes, so the ordering depends
    /// on neither culture nor any other input.
    /// </summary>
    private static string Rank(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

    /// <summary>Which of three buckets a text falls in, by its hash.</summary>
    private static int Bucket(string text) =>
        System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))[0] % 3;

    /// <summary>
    /// The first step's candidates: the cheapest of the first <paramref name="wrong"/> targets, then,
    /// up to three in all, one example from each of the largest groups of aggregate targets sharing
    /// an error.
    /// </summary>
    internal static List<TableExample> Seeds(IReadOnlyList<TableExample> targets, int wrong,
        IReadOnlySet<string> seededFrom, SearchContext context, int round)
    {
        // An aggregate target: wrong, aggregated, and not seeded from before.
        bool aggregateTarget(TableExample example) => Wrong(example) is not null && context.Aggregates(example) && !seededFrom.Contains(example.DocumentId);

        // When wrong is zero, this gives no cheapest seed and only aggregate groups contribute.
        var seeds = targets.Take(wrong).OrderBy(context.Cost).Take(1).ToList();
        foreach (var group in targets.Where(aggregateTarget).GroupBy(item => Wrong(item)!).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal))
        {
            // At most three seeds are taken in all, counting the cheapest one.
            if (seeds.Count >= 3) break;
            // Ties on cost rotate from round to round.
            seeds.Add(group.OrderBy(context.Cost).ThenBy(example => Bucket(example.DocumentId + ":" + round)).First());
        }
        return seeds;
    }

    private static List<(TableRule Rule, TableScore Score, int Order)> Diverse(List<(TableRule Rule, TableScore Score, int Order)> all,
        Runner runner, IReadOnlyList<TableExample> search)
    {
        // The best PoolSize by score; among equals the later-created comes first.
        var ranked = all.OrderByDescending(x => x.Score.Value)
            .ThenByDescending(x => x.Score.CellValue)
            .ThenByDescending(x => x.Order).ToList();
        // The pool starts with the top PoolSize rules and may grow past that size below.
        var pool = ranked.Take(PoolSize).ToList();
        var picked = pool.Select(x => x.Rule.Key).ToHashSet(StringComparer.Ordinal);
        foreach (var example in search)
        {
            // Plus, for every invoice, the best-ranked rule that gets at least one of its rows right,
            // so a family that alone reaches an invoice is not pruned.
            var best = ranked.FirstOrDefault(item =>
            {
                // Each invoice tries ranked rules in order until one gets a row right, so this can
                // run many rules per invoice.
                var result = runner.Run(item.Rule, example.DocumentId, example.Pages, example.Layout);
                return result.Usable && Judge(result.Rows, example.Truth).Right > 0;
            });
            // HashSet.Add returns false for a rule already picked, so the pool never holds a rule
            // twice.
            if (best.Rule is not null && picked.Add(best.Rule.Key)) pool.Add(best);
        }

        return pool;
    }

    private static TableRuleSet Greedy(TableRuleSet set, IEnumerable<TableRule> pool, Runner runner,
        IReadOnlyList<TableExample> search)
    {
        var rules = set.Rules.ToList();
        // The baseline is scored without alternates, the same way every trial below is scored.
        var score = ScoreSet(new TableRuleSet(rules, Array.Empty<TableRule>()), runner, search);
        foreach (var candidate in pool)
        {
            // A candidate that is already a member is never inserted twice.
            if (rules.Any(rule => rule.Key == candidate.Key)) continue;

            // Once the set is full, no further candidate is considered, even one that is not yet a
            // member.
            if (rules.Count >= MaximumRules) break;
            // Tried at the front and at the back of the set.
            foreach (var index in new[] { 0, rules.Count })
            {
                // Each trial works on a copy, so a refused insertion leaves the running set
                // untouched.
                var tried = rules.ToList();
                tried.Insert(index, candidate);
                var trial = ScoreSet(new TableRuleSet(tried, Array.Empty<TableRule>()), runner, search);
                // Kept when strictly better, or equal in value but with more cell value and no more
                // wrong lines; a plain tie is refused so decorative rules do not pile up.
                if (trial.Value > score.Value || (trial.Value == score.Value && trial.CellValue > score.CellValue && trial.Wrong <= score.Wrong))
                {
                    rules = tried;
                    score = trial;
                    // The front position is tried first and wins when both would pass. The back is
                    // tried only if the front fails.
                    break;
                }
            }
        }

        // A rule whose removal does not hurt is not part of the answer.
        for (var index = rules.Count - 1; index >= 0; index--)
        {
            // Walking from the back means a removal never shifts the indexes still to be tried.
            var tried = rules.Where((_, at) => at != index).ToList();
            var trial = ScoreSet(new TableRuleSet(tried, Array.Empty<TableRule>()), runner, search);
            // Unlike adding, an exact tie accepts the removal, so a member that adds nothing is
            // always shed.
            if (trial.Value >= score.Value && trial.CellValue >= score.CellValue)
            {
                rules = tried;
                score = trial;
            }
        }

        // Alternates start empty here and are filled by WithAlternates.
        return new TableRuleSet(rules, Array.Empty<TableRule>());
    }

    /// <summary>
    /// Alternates: the search's distinct discoveries which the set does not already contain, make no
    /// wrong lines, and give back the same table on every example the set already answers.
    /// </summary>
    private static TableRuleSet WithAlternates(TableRuleSet set, List<(TableRule Rule, TableScore Score, int Order)> pool,
        Runner runner, IReadOnlyList<TableExample> examples)
    {
        // An empty set answers nothing, so it is returned without alternates.
        if (set.Rules.Count == 0) return set;
        var members = set.Rules.Select(rule => rule.Key).ToHashSet(StringComparer.Ordinal);
        // These are the invoices the set already answers with at least one right row. An alternate
        // must reproduce each of them.
        var known = examples.Select(example => (example, answer: Answer(set, runner, example.DocumentId, example.Pages, example.Layout)))
            .Where(item => item.answer.Item1 is not null && Judge(item.answer.Item1, item.example.Truth).Right > 0)
            .ToList();
        // Other column mechanisms first, then by score; among equals the later-created first. At most two.
        var mechanisms = set.Rules.Select(rule => rule.ColumnMode).ToHashSet(StringComparer.Ordinal);
        // An alternate must score right on at least half as many invoices as the set answers. With
        // nothing known, this and the All below hold trivially.
        var alternates = pool.Where(item => !members.Contains(item.Rule.Key) && item.Score.Value > 0 && item.Score.Wrong == 0
                                     && item.Score.Right * 2 >= known.Count
                                     && known.All(k =>
                                     {
                                         var result = runner.Run(item.Rule, k.example.DocumentId, k.example.Pages, k.example.Layout);
                                         // A rule that yields nothing usable on an invoice does
                                         // not disagree with the set there, so it is not
                                         // disqualified.
                                         return !result.Usable || AnswerComparison.SameTable(result.Rows, k.answer.Item1);
                                     }))
            .OrderBy(item => mechanisms.Contains(item.Rule.ColumnMode) ? 1 : 0)
            .ThenByDescending(item => item.Score.Value).ThenByDescending(item => item.Order)
            .Select(item => item.Rule).Take(2).ToArray();
        return set with { Alternates = alternates };
    }

    // ------------------------------------------------------------------------------ //
    // Candidate generation
    // ------------------------------------------------------------------------------ //

    private static IEnumerable<string> AnchorVariants(TableBand band)
    {
        // A blank key yields no variants.
        var words = band.Key.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var variants = new List<string>();
        if (words.Length == 0) return variants;
        // The whole label first, when it is short enough to be one.
        if (band.Key.Trim().Length <= StageTwoKeep) variants.Add(band.Key.Trim());
        // A few leading-word prefixes: the prefix is the part that names the column across invoices.
        for (var length = 1; length <= Math.Min(3, words.Length); length++)
            variants.Add(string.Join(' ', words.Take(length)));
        // And the longest all-letter words anywhere in it, for headers that carry a second language.
        variants.AddRange(words.Where(w => w.Length >= 4 && w.All(char.IsLetter))
            .OrderByDescending(w => w.Length).Take(3));
        // A variant with no letters, such as a bare symbol or number, cannot name a column and is
        // dropped.
        return variants.Distinct(StringComparer.Ordinal).Where(v => v.Any(char.IsLetter));
    }

    private static string CodePattern(IReadOnlyList<TableWord> prefix)
    {
        var pattern = System.Text.RegularExpressions.Regex.Escape(string.Join(' ', prefix.Select(w => w.Text)));
        // Letters to classes, runs to one-or-more.
        pattern = System.Text.RegularExpressions.Regex.Replace(pattern, "[A-Z]", "A");
        // Letters and digits become single-character placeholders before any class text is
        // inserted, so the brackets and escapes added below are never rewritten. For example,
        // "INV-0042" becomes "AAA-9999", then "[A-Z]+-\d+\s*". Lowercase letters stay literal.
        pattern = System.Text.RegularExpressions.Regex.Replace(pattern, "\\d", "9");
        pattern = System.Text.RegularExpressions.Regex.Replace(pattern, "A+", "[A-Z]+");
        pattern = System.Text.RegularExpressions.Regex.Replace(pattern, "9+", "\\d+");
        // Regex.Escape turns each space into "\ ", so this makes any run of whitespace between
        // prefix words match.
        return pattern.Replace("\\ ", "\\s+") + "\\s*";
    }

    /// <summary>
    /// A header band's labels with their horizontal extent: words closer than 0.02 to the previous
    /// label's right edge join that label.
    /// </summary>
    private static List<(string Label, double Left, double Right)> Labels(TableBand header)
    {
        var labels = new List<(string Label, double Left, double Right)>();
        foreach (var word in header.Words)
        {
            var key = TableRuleText.Key(word.Text);
            // A word with no key is skipped without breaking the run, so the next word is still
            // measured against the last kept label.
            if (key.Length == 0) continue;
            // The gap is measured from the merged label's right edge, and an overlap (a negative
            // gap) also joins. This assumes the words arrive in left-to-right order.
            if (labels.Count > 0 && word.Left - labels[^1].Right < 0.02)
                labels[^1] = (labels[^1].Label + " " + key, labels[^1].Left, word.Right);
            else
                labels.Add((key, word.Left, word.Right));
        }
        return labels;
    }
}
