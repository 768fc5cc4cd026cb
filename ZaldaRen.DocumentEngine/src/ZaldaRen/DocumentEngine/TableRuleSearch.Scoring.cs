namespace ZaldaRen.DocumentEngine;

/// <summary>Scoring, answering and the search's bounds.</summary>
internal static partial class TableRuleSearch
{
    /// <summary>The most rules a set carries.</summary>
    internal const int MaximumRules = 4;

    /// <summary>Rules kept in the pool between rounds, before the per-invoice keepers.</summary>
    private const int PoolSize = 40;

    /// <summary>Rules kept after the first, three-page replay stage.</summary>
    private const int StageOneKeep = 400;

    /// <summary>Rules kept after each later stage.</summary>
    private const int StageTwoKeep = 80;

    /// <summary>A leading item code: letters, digits and joiners holding at least one digit.</summary>
    private const string GeneralCode = @"[A-Z0-9]*\d[A-Z0-9./-]*\s+";

    /// <summary>
    /// One document's rows against its truth. Declined when nothing was read; otherwise the table
    /// is right only when every truth row is read, in order, with nothing more, and wrong else.
    /// Rows and cells are counted pair by pair in reading order.
    /// </summary>
    internal static TableScore Judge(IReadOnlyList<LineItemRow>? lines, IReadOnlyList<LineItemRow> truth)
    {
        if (lines is null || lines.Count == 0)
        {
            return TableScore.Zero with { Declined = 1 };
        }
        int rowsRight = 0, cellsRight = 0, cellsWrong = 0, cellsTotal = 0;
        foreach (var (have, want) in lines.Zip(truth))
        {
            var wrongBefore = cellsWrong;
            foreach (var same in new bool?[]
            {
                string.IsNullOrWhiteSpace(have.Description) ? null : AnswerComparison.CloseDescription(have.Description, want.Description ?? ""),
                SameNumber(have.Quantity, want.Quantity),
                SameNumber(have.UnitPrice, want.UnitPrice),
                SameNumber(have.Amount, want.Amount),
            })
            {
                // A cell the rule left empty is neither right nor wrong.
                if (same is not { } placed) continue;
                cellsTotal++;
                if (placed) cellsRight++;
                else cellsWrong++;
            }
            // A truth number the rule did not read leaves the row short.
            if (cellsWrong == wrongBefore && Missing(have.Quantity, want.Quantity) + Missing(have.UnitPrice, want.UnitPrice) + Missing(have.Amount, want.Amount) == 0
                && !string.IsNullOrWhiteSpace(have.Description))
                rowsRight++;
        }
        var right = lines.Count == truth.Count && rowsRight == truth.Count;
        return new TableScore(right ? 1 : 0, right ? 0 : 1, 0, rowsRight, lines.Count, cellsRight, cellsWrong, cellsTotal);

        // Values within half a cent are the same; null when the rule placed nothing.
        static bool? SameNumber(decimal? have, decimal? want) =>
            have is null ? null : want is not null && Math.Abs(have.Value - want.Value) < 0.005m;

        static int Missing(decimal? have, decimal? want) => have is null && want is not null ? 1 : 0;
    }

    /// <summary>
    /// What a rule set reads on one document: the first rule whose table is usable answers, unless
    /// an alternate that also answers reads another table ("disagree"). With no usable rule the
    /// route is "check" when some rule read a table its checks refused, else "no-rule".
    /// </summary>
    internal static (IReadOnlyList<LineItemRow>? Lines, TableRule? Rule, string Route) Answer(TableRuleSet set, Runner runner,
        string documentId, IReadOnlyList<TablePage> pages, string layout)
    {
        var refused = false;
        foreach (var rule in set.Rules)
        {
            var result = runner.Run(rule, documentId, pages, layout);
            if (!result.Usable)
            {
                refused |= result.Answered;
                continue;
            }
            foreach (var alternate in set.Alternates)
            {
                var other = runner.Run(alternate, documentId, pages, layout);
                if (other.Usable && !AnswerComparison.SameTable(other.Rows, result.Rows))
                {
                    return (null, null, "disagree");
                }
            }
            return (result.Rows, rule, "rule");
        }
        return (null, null, refused ? "check" : "no-rule");
    }

    /// <summary>One rule's score over the examples, read on its own.</summary>
    private static TableScore ScoreRule(TableRule rule, Runner runner, IReadOnlyList<TableExample> examples) =>
        examples.Aggregate(TableScore.Zero, (total, example) =>
        {
            var result = runner.Run(rule, example.DocumentId, example.Pages, example.Layout);
            return total + Judge(result.Usable ? result.Rows : null, example.Truth);
        });

    /// <summary>A rule set's score over the examples, as <see cref="Answer"/> reads them.</summary>
    private static TableScore ScoreSet(TableRuleSet set, Runner runner, IReadOnlyList<TableExample> examples) =>
        examples.Aggregate(TableScore.Zero, (total, example) =>
            total + Judge(Answer(set, runner, example.DocumentId, example.Pages, example.Layout).Lines, example.Truth));

    /// <summary>The unconfirmed documents a rule reads with every check passing.</summary>
    private static int CheckScore(TableRule rule, Runner runner, IReadOnlyList<TableUnconfirmed> unconfirmed) =>
        unconfirmed.Count(document => runner.Run(rule, document.DocumentId, document.Pages, document.Layout).Usable);

    /// <summary>First-step mutations of a pool rule.</summary>
    private static IEnumerable<TableRule> Mutate(TableRule rule, SearchContext context, IReadOnlyList<TableExample> examples) =>
        rule.Neighbors(context, examples, int.MaxValue, Random.Shared);

    /// <summary>
    /// How the model's own reading of an example is wrong, as an error class, or null when it
    /// already reads the truth: such an example says nothing about a rule. Without a model
    /// reading the example is ranked as unread.
    /// </summary>
    private static string? Wrong(TableExample example)
    {
        var model = example.ModelRows;
        if (model is null) return "unread";
        if (model.Count < example.Truth.Count) return "missing-rows";
        if (model.Count > example.Truth.Count) return "extra-rows";
        var score = Judge(model, example.Truth);
        return score.Right > 0 ? null : score.CellsWrong > 0 ? "wrong-cells" : "missing-cells";
    }

    /// <summary>A truth table in a line: its row count and its first rows.</summary>
    private static string Describe(IReadOnlyList<LineItemRow> truth) =>
        $"{truth.Count} rows: " + string.Join("; ", truth.Take(3).Select(row => $"{row.Description}|{row.Quantity}|{row.UnitPrice}|{row.Amount}"));

    internal sealed partial class SearchContext
    {
        /// <summary>True when the example's truth rows were located, so rules can be drawn from it.</summary>
        internal bool Aggregates(TableExample example) => Maps.ContainsKey(example.DocumentId);

        /// <summary>What replaying rules on the example costs: its bands; an unlocated example costs most.</summary>
        internal int Cost(TableExample example) =>
            Maps.ContainsKey(example.DocumentId) ? example.Pages.Sum(page => page.Bands.Count) : int.MaxValue;

        /// <summary>The example's located rows, located now when it was not searched on.</summary>
        internal SeedMap? MapFor(TableExample example) =>
            Maps.TryGetValue(example.DocumentId, out var map) ? map : SeedMap.Locate(example, Roles);
    }
}
