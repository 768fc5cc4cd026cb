
/*
 * Learns and tests one fixed-column rule that reads item rows from pipe-separated spatial text
 * between a header line and a footer anchor. When it cannot find a single clear rule, it stops and
 * reports an outcome string instead of guessing. Rules are proposed from the first training
 * document's first truth row and kept only if they reproduce every training truth exactly. Each
 * kept rule is then scored against the champion's output on the search set. When exactly one rule
 * passes, the validation ids are reserved through the caller's callback before validation is
 * measured. RunAsync fetches and counts champion reads itself, while Run expects them already
 * stored on each Example.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Offline, abstaining test of one dedicated item table between a learned header and footer.
/// </summary>
internal static class DedicatedTableExperiment
{
    internal const string ProposalVersion = "columns-quantity-unit-v3";
    /// <summary>
    /// MinimumDocuments equals the sum of the three set minimums, 3 + 4 + 4.
    /// </summary>
    internal const int TrainingMinimum = 3, SearchMinimum = 4, ValidationMinimum = 4, MinimumDocuments = 11;

    /// <summary>The read invoked once per document, counted by this adapter.</summary>
    internal sealed record ReadRequest(string DocumentId, string SpatialText);

    /// <summary>The champion's current exact output for one document.</summary>
    internal sealed record ReadAnswer(IReadOnlyList<LayoutTableMapper.MappedRow>? Rows, bool UsedFastPath, int ReaderInvocations);

    /// <summary>Adaptive sequential search and final holdout owned by this static artifact.</summary>
    internal static async Task<Result> RunAsync(
        IReadOnlyList<Example> training,
        IReadOnlyList<Example> search,
        IReadOnlyList<Example> validation,
        Func<ReadRequest, CancellationToken, Task<ReadAnswer>> readChampion,
        Func<Rule, IReadOnlyList<string>, bool> reserveFinal,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Evidence is checked before any champion read, so a refused input costs no reader
        // invocations.
        var evidence = EvidenceProblem(training, search, validation);
        if (evidence is not null) return new(evidence, null, [], []);
        var candidates = TrainingCandidates(training, cancellationToken, out var refusal);
        if (refusal is not null) return new(refusal, null, [], []);
        // Shared with Attach, which adds each read's invocation count under checked arithmetic, so
        // an overflow throws instead of wrapping.
        var calls = 0;
        // Reads the champion once per example, in order, and returns copies carrying its rows and
        // fast-path flag.
        async Task<Example[]> Attach(IReadOnlyList<Example> population)
        {
            var answers = new List<Example>();
            foreach (var example in population)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var answer = await readChampion(new(example.DocumentId, example.SpatialText), cancellationToken);
                // A fast-path answer must report zero invocations and no answer may report a
                // negative count; otherwise the whole run throws.
                if (answer.ReaderInvocations < 0 || answer.UsedFastPath && answer.ReaderInvocations != 0)
                    throw new InvalidOperationException("The champion read returned inconsistent route accounting.");
                calls = checked(calls + answer.ReaderInvocations);
                answers.Add(example with { Champion = answer.Rows, ChampionUsedFastPath = answer.UsedFastPath });
            }
            return [.. answers];
        }
        var searchWithChampions = await Attach(search);
        var selected = Select(candidates, searchWithChampions, cancellationToken);
        // With no single selected rule the validation set is never read, so calls covers only the
        // search reads.
        if (selected.Candidate is null) return selected with { ReaderInvocations = calls };
        cancellationToken.ThrowIfCancellationRequested();
        // Reservation comes before any validation read, so when the callback refuses, validation
        // documents cost no champion invocations and are not scored.
        if (!reserveFinal(selected.Candidate, [.. validation.Select(x => x.DocumentId)]))
            return selected with { Outcome = "validation-already-reserved", ReaderInvocations = calls };
        var validationWithChampions = await Attach(validation);
        var heldOut = Measure(selected.Candidate, validationWithChampions, cancellationToken);
        return selected with { Outcome = Passes(heldOut) ? "validated" : "validation-held", Validation = heldOut, ReaderInvocations = calls };
    }

    /// <summary>
    /// Synchronous variant that uses the Champion rows and fast-path flags already stored on each
    /// example and leaves ReaderInvocations at zero.
    /// </summary>
    internal static Result Run(IReadOnlyList<Example> training, IReadOnlyList<Example> search, IReadOnlyList<Example> validation, Func<Rule, IReadOnlyList<string>, bool> reserveFinal, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var invalid = EvidenceProblem(training, search, validation);
        if (invalid is not null)
            return new(invalid, null, [], []);
        var selected = Select(training, search, cancellationToken);
        if (selected.Candidate is null) return selected;
        cancellationToken.ThrowIfCancellationRequested();
        if (!reserveFinal(selected.Candidate, [.. validation.Select(x => x.DocumentId)]))
            return selected with { Outcome = "validation-already-reserved" };
        var heldOut = Measure(selected.Candidate, validation, cancellationToken);
        return selected with { Outcome = Passes(heldOut) ? "validated" : "validation-held", Validation = heldOut };
    }

    /// <summary>
    /// Returns invalid-evidence when a set is below its minimum, an id is blank, a truth has fewer
    /// than two rows, or an id repeats anywhere across the three sets under ordinal comparison.
    /// Otherwise it returns source-too-large for text over one million characters or 1024 lines,
    /// and null when the input is acceptable.
    /// </summary>
    internal static string? EvidenceProblem(IReadOnlyList<Example> training, IReadOnlyList<Example> search, IReadOnlyList<Example> validation)
    {
        var data = training.Concat(search).Concat(validation).ToArray();
        if (training.Count < TrainingMinimum || search.Count < SearchMinimum || validation.Count < ValidationMinimum || data.Any(x => string.IsNullOrWhiteSpace(x.DocumentId) || x.Truth.Count < 2) || data.Select(x => x.DocumentId).Distinct(StringComparer.Ordinal).Count() != data.Length)
            return "invalid-evidence";
        return data.Any(x => x.SpatialText.Length > 1000000 || Lines(x.SpatialText).Length > 1024)
            ? "source-too-large" : null;
    }

    private static Result Select(IReadOnlyList<Example> training, IReadOnlyList<Example> search, CancellationToken cancellationToken)
    {
        var candidates = TrainingCandidates(training, cancellationToken, out var refusal);
        return refusal is null ? Select(candidates, search, cancellationToken) : new(refusal, null, [], []);
    }

    private static Rule[] TrainingCandidates(IReadOnlyList<Example> training, CancellationToken cancellationToken, out string? refusal)
    {
        refusal = null;
        Rule[] proposed;
        try
        {
            // Taking 129 distinct rules is enough to show that more than 128 exist without
            // enumerating the rest of the stream; Distinct relies on the record's value equality.
            proposed = [.. Propose(training, cancellationToken).Distinct().Take(129)];
        }
        catch (SearchLimitException)
        {
            // Propose throws SearchLimitException after 8192 footer trials, and that is reported
            // as the same refusal as too many rules.
            refusal = "search-too-broad";
            return [];
        }
        if (proposed.Length > 128) { refusal = "search-too-broad"; return []; }
        // Only rules whose extraction equals the truth on every training example survive; an empty
        // result refuses with search-held.
        var candidates = proposed.Where(rule => training.All(x => { cancellationToken.ThrowIfCancellationRequested(); return Exact(Extract(rule, x.SpatialText), x.Truth); })).ToArray();
        if (candidates.Length == 0) refusal = "search-held";
        return candidates;
    }

    private sealed class SearchLimitException : Exception;

    /// <summary>
    /// Every candidate is measured on the whole search set and recorded in Attempts. One passing
    /// rule is selected, none gives search-held, and two or more give ambiguous-rule with no rule
    /// returned.
    /// </summary>
    private static Result Select(IReadOnlyList<Rule> candidates, IReadOnlyList<Example> search, CancellationToken cancellationToken)
    {
        var attempts = candidates.Select(rule => new Trial(rule, Measure(rule, search, cancellationToken))).ToArray();
        var accepted = attempts.Where(x => Passes(x.Scores)).ToArray();
        return accepted.Length == 1
            ? new("selected", accepted[0].Candidate, accepted[0].Scores, []) { Attempts = attempts }
            : new(accepted.Length == 0 ? "search-held" : "ambiguous-rule", null, [], []) { Attempts = attempts };
    }

    /// <summary>
    /// Requires at least four scored documents, the champion exactly right on at least two, the
    /// rule right on all, and at least one document where the champion was not right via its fast
    /// path. Four documents the champion gets right, all through the fast path, fail; if one was
    /// right on the slow path or wrong, they can pass.
    /// </summary>
    private static bool Passes(IReadOnlyList<Measurement> scores) =>
        scores.Count >= SearchMinimum && scores.Count(x => x.ChampionRight) >= 2
        && scores.All(x => x.CandidateRight) && scores.Any(x => !x.ChampionFastRight);

    /// <summary>
    /// Champion correctness comes from the rows already attached to each example. CandidateClaimed
    /// only records whether the rule produced rows at all, whether right or wrong.
    /// </summary>
    private static Measurement[] Measure(Rule rule, IReadOnlyList<Example> examples, CancellationToken cancellationToken) =>
        examples.Select(x =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var candidate = Extract(rule, x.SpatialText);
            var right = Exact(x.Champion, x.Truth);
            return new Measurement(x.DocumentId, right, right && x.ChampionUsedFastPath, Exact(candidate, x.Truth), candidate is not null);
        }).ToArray();

    /// <summary>
    /// Compares row by row in order: descriptions after whitespace collapsing and ignoring case,
    /// and numbers by nullable decimal equality, so two null quantities match. A null result or an
    /// empty truth is never exact.
    /// </summary>
    internal static bool Exact(IReadOnlyList<LayoutTableMapper.MappedRow>? got, IReadOnlyList<LayoutTableMapper.MappedRow> truth) =>
        got is not null && truth.Count > 0 && got.Count == truth.Count && got.Zip(truth).All(pair =>
            Normalize(pair.First.Description).Equals(Normalize(pair.Second.Description), StringComparison.OrdinalIgnoreCase)
            && pair.First.Quantity == pair.Second.Quantity && pair.First.UnitPrice == pair.Second.UnitPrice && pair.First.Amount == pair.Second.Amount);

    /// <summary>
    /// Returns null rather than a partial table whenever any row cannot be read. The rule itself is
    /// rejected if its width is outside 4 to 32, its four column indices repeat or fall outside the
    /// width, or its header or footer is blank.
    /// </summary>
    internal static IReadOnlyList<LayoutTableMapper.MappedRow>? Extract(Rule rule, string spatialText)
    {
        var columns = new[] { rule.Description, rule.Quantity, rule.UnitPrice, rule.Amount };
        if (rule.Width < 4 || rule.Width > 32 || columns.Distinct().Count() != columns.Length
            || columns.Any(x => x < 0 || x >= rule.Width) || string.IsNullOrWhiteSpace(rule.Header) || string.IsNullOrWhiteSpace(rule.Footer)) return null;
        var lines = Lines(spatialText);
        // The header must match exactly one line after whitespace collapsing, so a repeated header
        // makes the document unreadable by this rule.
        var headerRows = Enumerable.Range(0, lines.Length).Where(i => Normalize(lines[i]).Equals(rule.Header, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (headerRows.Length != 1) return null;
        var start = headerRows[0] + 1;
        // The footer is the first line after the header whose anchor matches. FindIndex gives -1
        // when none does, which the next check rejects.
        var end = Array.FindIndex(lines, start, line => LayoutTableMapper.AnchorOf(line).Equals(rule.Footer, StringComparison.OrdinalIgnoreCase));
        if (end <= start) return null;
        var rows = new List<LayoutTableMapper.MappedRow>();
        var ignored = (rule.IgnoredTextLines ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var i = start; i < end; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var cells = Cells(lines[i]);
            // Learned note lines are skipped only after the first item row, so a note before any
            // row reaches the width check and fails.
            if (rows.Count > 0 && IsTextNote(cells) && ignored.Contains(Normalize(cells[0]))) continue;
            cells = RestoreQuantityUnit(rule, cells);
            if (cells.Length != rule.Width || string.IsNullOrWhiteSpace(cells[rule.Description])) return null;
            var quantity = LayoutTableMapper.AsAmount(cells[rule.Quantity]);
            var price = LayoutTableMapper.AsAmount(cells[rule.UnitPrice]);
            var amount = LayoutTableMapper.AsAmount(cells[rule.Amount]);
            if (quantity is null || price is null || amount is null) return null;
            try
            {
                // Quantity times unit price must fall within 0.011 of the amount. For example, 3 ×
                // 1.99 = 5.97 accepts an amount of 5.98 but rejects 5.99. A product too large for
                // decimal throws OverflowException, which is treated as an unreadable row.
                if (Math.Abs(quantity.Value * price.Value - amount.Value) > 0.011m) return null;
            }
            catch (OverflowException)
            {
                return null;
            }
            rows.Add(new(Normalize(cells[rule.Description]), quantity, price, amount));
        }
        // A table with fewer than two item rows is refused, matching the two-row minimum on truth.
        return rows.Count >= 2 ? rows : null;
    }

    /// <summary>
    /// Every proposal comes from the first training example and its first truth row. Each line from
    /// the second onward with 4 to 32 cells is tried as the first item row, with the line above as
    /// header. Every set of distinct cells matching that row's description, quantity, price and
    /// amount is tried. Each later line at least two below, with an anchor of three or more
    /// characters, is tried as footer.
    /// </summary>
    private static IEnumerable<Rule> Propose(IReadOnlyList<Example> training, CancellationToken cancellationToken)
    {
        var example = training[0];
        var lines = Lines(example.SpatialText);
        var first = example.Truth[0];
        var attempts = 0;
        // Without all three numbers on the first truth row no cells can be located, so nothing is
        // proposed.
        if (first.Quantity is null || first.UnitPrice is null || first.Amount is null) yield break;
        for (var start = 1; start < lines.Length - 1; start++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var cells = Cells(lines[start]);
            if (cells.Length is < 4 or > 32) continue;
            var descriptions = Enumerable.Range(0, cells.Length).Where(i => Normalize(cells[i]).Equals(Normalize(first.Description), StringComparison.OrdinalIgnoreCase));
            var quantities = Indices(cells, first.Quantity.Value);
            var prices = Indices(cells, first.UnitPrice.Value);
            var amounts = Indices(cells, first.Amount.Value);
            foreach (var d in descriptions) foreach (var q in quantities) foreach (var p in prices) foreach (var a in amounts)
            {
                    if (new[] { d, q, p, a }.Distinct().Count() != 4) continue;
                    for (var end = start + 2; end < lines.Length; end++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The counter spans all the loops, so the 8193rd footer trial aborts the
                        // whole proposal.
                        if (++attempts > 8192) throw new SearchLimitException();
                        var footer = LayoutTableMapper.AnchorOf(lines[end]);
                        if (footer.Length < 3) continue;
                        var exact = new Rule(Normalize(lines[start - 1]), footer, cells.Length, d, q, p, a);
                        // A rule that fails training as built is retried first with the training
                        // notes ignored, then with quantity units split out. The unit step starts
                        // from the noted rule when notes were found.
                        if (!MatchesTraining(exact, training, cancellationToken))
                        {
                            var sanitized = LearnLiteralNotes(exact, training, cancellationToken) ?? exact;
                            if (MatchesTraining(sanitized, training, cancellationToken)) { yield return sanitized; continue; }
                            var withUnits = LearnQuantityUnit(sanitized, training, cancellationToken);
                            if (withUnits is not null && MatchesTraining(withUnits, training, cancellationToken)) yield return withUnits;
                        }
                        else yield return exact;
                    }
            }
        }
    }

    /// <summary>
    /// A note is a line that forms a single cell of 1 to 256 characters, contains a letter and does
    /// not read as an amount.
    /// </summary>
    private static bool IsTextNote(string[] cells) =>
        cells.Length == 1 && cells[0].Length is > 0 and <= 256
        && cells[0].Any(char.IsLetter) && LayoutTableMapper.AsAmount(cells[0]) is null;

    /// <summary>
    /// True when the cell just right of the quantity exists and is not one of the other three
    /// mapped columns, so it can hold a separate unit.
    /// </summary>
    private static bool HasUnitColumn(Rule rule) =>
        rule.Quantity >= 0 && rule.Quantity + 1 < rule.Width && rule.Quantity + 1 != rule.Description
        && rule.Quantity + 1 != rule.UnitPrice && rule.Quantity + 1 != rule.Amount;

    /// <summary>Restores a quantitative unit only from a learned suffix that exactly follows the amount.</summary>
    private static string[] RestoreQuantityUnit(Rule rule, string[] cells)
    {
        // Acts only on rows one cell short of the width, the shape left when quantity and unit
        // share a cell. With width 5 and Quantity 1, [Widget, 3 kg, 2.00, 6.00] becomes [Widget,
        // 3, kg, 2.00, 6.00] when kg is a learned suffix.
        if (rule.QuantityUnitSuffixes is null || !HasUnitColumn(rule) || cells.Length != rule.Width - 1) return cells;
        var merged = Normalize(cells[rule.Quantity]);
        var split = merged.LastIndexOf(' ');
        if (split <= 0 || LayoutTableMapper.AsAmount(merged[..split]) is null) return cells;
        var unit = merged[(split + 1)..];
        if (!rule.QuantityUnitSuffixes.Split('\n').Contains(unit, StringComparer.OrdinalIgnoreCase)) return cells;
        return [.. cells.Take(rule.Quantity), merged[..split], unit, .. cells.Skip(rule.Quantity + 1)];
    }

    /// <summary>
    /// Collects letter-only cells of up to 16 characters that sit right of a readable quantity,
    /// from full-width rows between the header and footer of each training document. More than 16
    /// distinct units, a document without the header or footer, or no units at all gives null.
    /// </summary>
    private static Rule? LearnQuantityUnit(Rule rule, IReadOnlyList<Example> training, CancellationToken token)
    {
        if (!HasUnitColumn(rule)) return null;
        var suffixes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var example in training)
        {
            token.ThrowIfCancellationRequested();
            var lines = Lines(example.SpatialText);
            // Unlike Extract, this takes the first header match rather than requiring a unique
            // one.
            var start = Array.FindIndex(lines, l => Normalize(l).Equals(rule.Header, StringComparison.OrdinalIgnoreCase));
            if (start < 0) return null;
            var end = Array.FindIndex(lines, start + 1, l => LayoutTableMapper.AnchorOf(l).Equals(rule.Footer, StringComparison.OrdinalIgnoreCase));
            if (end < 0) return null;
            for (var i = start + 1; i < end; i++)
            {
                var cells = Cells(lines[i]);
                if (cells.Length == rule.Width && LayoutTableMapper.AsAmount(cells[rule.Quantity]) is not null
                    && cells[rule.Quantity + 1] is { Length: > 0 and <= 16 } unit && unit.All(char.IsLetter)) suffixes.Add(unit);
                if (suffixes.Count > 16) return null;
            }
        }
        // SortedSet ordering makes the joined list, and so the rule's value equality, independent
        // of document order.
        return suffixes.Count == 0 ? null : rule with { QuantityUnitSuffixes = string.Join('\n', suffixes) };
    }

    private static bool MatchesTraining(Rule rule, IReadOnlyList<Example> training, CancellationToken token) =>
        training.All(x => { token.ThrowIfCancellationRequested(); return Exact(Extract(rule, x.SpatialText), x.Truth); });

    /// <summary>
    /// Gathers every note line between header and footer across training, normalized and
    /// deduplicated ignoring case. More than 64 distinct notes, a missing header or footer, or no
    /// notes gives null, and the caller then keeps the rule unchanged.
    /// </summary>
    private static Rule? LearnLiteralNotes(Rule rule, IReadOnlyList<Example> training, CancellationToken token)
    {
        var notes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var example in training)
        {
            token.ThrowIfCancellationRequested();
            var lines = Lines(example.SpatialText);
            var start = Array.FindIndex(lines, l => Normalize(l).Equals(rule.Header, StringComparison.OrdinalIgnoreCase));
            if (start < 0) return null;
            var end = Array.FindIndex(lines, start + 1, l => LayoutTableMapper.AnchorOf(l).Equals(rule.Footer, StringComparison.OrdinalIgnoreCase));
            if (end < 0) return null;
            for (var i = start + 1; i < end; i++) { var cells = Cells(lines[i]); if (IsTextNote(cells)) notes.Add(Normalize(cells[0])); if (notes.Count > 64) return null; }
        }
        return notes.Count == 0 ? null : rule with { IgnoredTextLines = string.Join('\n', notes) };
    }

    /// <summary>
    /// Finds every cell whose parsed amount equals the value; cells that do not parse compare as
    /// null and never match.
    /// </summary>
    private static int[] Indices(string[] cells, decimal value) => Enumerable.Range(0, cells.Length).Where(i => LayoutTableMapper.AsAmount(cells[i]) == value).ToArray();
    /// <summary>
    /// Carriage returns are dropped so CRLF and LF text split into the same lines.
    /// </summary>
    private static string[] Lines(string text) => text.Replace("\r", "").Split('\n');
    /// <summary>
    /// A line without pipes becomes one cell, which is how note lines are recognised.
    /// </summary>
    private static string[] Cells(string text) => text.Split('|', StringSplitOptions.TrimEntries);
    /// <summary>
    /// Splitting on null separators breaks on any whitespace, so runs of spaces or tabs collapse to
    /// one space and the ends are trimmed.
    /// </summary>
    private static string Normalize(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Column fields are zero-based indices into a row of exactly Width cells. The two optional
    /// strings hold newline-joined learned lists and stay null when nothing was learned.
    /// </summary>
    internal sealed record Rule(
        string Header,
        string Footer,
        int Width,
        int Description,
        int Quantity,
        int UnitPrice,
        int Amount,
        string? IgnoredTextLines = null,
        string? QuantityUnitSuffixes = null);

    /// <summary>
    /// Champion stays null until attached, and Exact then counts the champion wrong.
    /// </summary>
    internal sealed record Example(string DocumentId, string SpatialText, IReadOnlyList<LayoutTableMapper.MappedRow> Truth, IReadOnlyList<LayoutTableMapper.MappedRow>? Champion, bool ChampionUsedFastPath = false);
    internal sealed record Measurement(string DocumentId, bool ChampionRight, bool ChampionFastRight, bool CandidateRight, bool CandidateClaimed);
    internal sealed record Trial(Rule Candidate, IReadOnlyList<Measurement> Scores);
    internal sealed record Result(string Outcome, Rule? Candidate, IReadOnlyList<Measurement> Search, IReadOnlyList<Measurement> Validation)
    {
        /// <summary>
        /// Recomputes the pass rules on both score lists instead of relying on the outcome string
        /// alone.
        /// </summary>
        public bool Passed => Outcome == "validated" && Candidate is not null && Passes(Search) && Passes(Validation);
        public int ReaderInvocations { get; init; }
        /// <summary>Every finite search candidate, including ambiguous or held accepted candidates.</summary>
        public IReadOnlyList<Trial>? Attempts { get; init; }
    }
}
