/*
 * Learns from one sender's tables which columns hold quantity, unit price, amount and description,
 * then reads line items from new grids with that map. Learn tries every ordered triple of numeric
 * columns in each grid and counts the rows where quantity times unit price equals the amount. It
 * pools these counts per column assignment across documents and keeps the assignment that agrees
 * best. Apply and learning share Number for cell parsing and the same tolerance test, so a row is
 * judged the same way in both. A small record caps a count that grows linearly.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

public static partial class SenderRules
{
    internal const int DocumentsNeeded = 3;
    internal const double AgreementFloor = .80;
    /// <summary>
    /// An absolute per-row allowance: quantity 3 at 0.333 gives 0.999, which still matches an
    /// amount of 1.00.
    /// </summary>
    private static readonly decimal Tolerance = .02m;

    public static SenderColumnMap? Learn(string sender, string documentType, IReadOnlyList<TableGrid> grids)
        => Learn(sender, documentType, [.. grids.Select((grid, index) => (index.ToString(CultureInfo.InvariantCulture), grid))]);

    internal static SenderColumnMap? Learn(
        string sender,
        string documentType,
        IReadOnlyList<(string Document, TableGrid Grid)> tables)
    {
        if (tables.Select(table => table.Document).Distinct(StringComparer.Ordinal).Count() < DocumentsNeeded)
            return null;
        // Only the first grid is read after voting, as the sample for layout and leftover
        // headings.
        var grids = tables.Select(table => table.Grid).ToList();
        var votes = new Dictionary<(int quantity, int unitPrice, int amount, int description), (int hits, int checks, HashSet<string> documents, int score)>();
        foreach (var (document, grid) in tables)
        {
            var numeric = Enumerable.Range(0, grid.Columns.Count).Where(index => grid.Columns[index].Shape is "number" or "money").ToList();
            var prose = Enumerable.Range(0, grid.Columns.Count).Where(index => grid.Columns[index].Shape is "text" or "code" or "mixed").ToList();
            // A grid needs at least three numeric columns to fill the three numeric roles, and at
            // least one prose column for the description.
            if (numeric.Count < 3 || prose.Count == 0)
                continue;
            foreach (var quantity in numeric)
                foreach (var unitPrice in numeric.Where(index => index != quantity))
                    foreach (var amount in numeric.Where(index => index != quantity && index != unitPrice))
                    {
                        // Swapping quantity and unit price gives the same product, so both orders
                        // get equal hits and checks. Only Plausibility can separate them.
                        var (hits, checks) = Check(grid, quantity, unitPrice, amount);
                        if (checks == 0 || hits == 0) continue;
                        // The widest prose column by its Right minus Left span becomes the
                        // description, whatever the triple is.
                        var description = prose.OrderByDescending(index => grid.Columns[index].Right - grid.Columns[index].Left).First();
                        var key = (quantity, unitPrice, amount, description);
                        (int hits, int checks, HashSet<string> documents, int score) current = votes.TryGetValue(key, out var value) ? value : (0, 0, new HashSet<string>(StringComparer.Ordinal), 0);
                        // The HashSet is shared with the stored tuple, so one assignment seen
                        // twice in the same document still counts that document once.
                        current.documents.Add(document);
                        votes[key] = (current.hits + hits, current.checks + checks, current.documents, current.score + Plausibility(grid, quantity, unitPrice));
                    }
        }

        if (votes.Count == 0) return null;
        // When no assignment reaches three documents, FirstOrDefault yields a default pair with
        // zero checks, and the next line returns null.
        var best = votes.Where(vote => vote.Value.documents.Count >= DocumentsNeeded)
            .OrderByDescending(vote => (double)vote.Value.hits / Math.Max(1, vote.Value.checks)).ThenByDescending(vote => vote.Value.hits).ThenByDescending(vote => vote.Value.score)
            .FirstOrDefault();
        if (best.Value.checks == 0 || (double)best.Value.hits / best.Value.checks < AgreementFloor) return null;
        var sample = grids[0];
        var mapped = new[] { best.Key.quantity, best.Key.unitPrice, best.Key.amount, best.Key.description };
        // Column indices from the winning key are applied to the first grid, so the grids are
        // expected to share column positions. Each unmapped column is labelled by its heading, or
        // for example "column 5 (text)" when it has none.
        var later = Enumerable.Range(0, sample.Columns.Count).Where(index => !mapped.Contains(index)).Select(index => sample.Columns[index].Heading ?? $"column {index + 1} ({sample.Columns[index].Shape})").ToList();
        return new(sender, documentType, sample.Layout, best.Key.quantity, best.Key.unitPrice, best.Key.amount, best.Key.description,
            best.Value.documents.Count, best.Value.hits, best.Value.checks, later);
    }

    // Conservative tie-breaking only. It can prefer "qty"/"hours" over a highly
    // agreeing recurring algebra, but it cannot make a numeric run meet the
    // three-document / 80-percent-agreement threshold. Agreement remains decisive.
    [GeneratedRegex("\\b(qty|quantity|qnty|hours|hrs)\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QuantityHeading();

    [GeneratedRegex("\\b(price|rate|cost|each)\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UnitPriceHeading();

    /// <summary>
    /// Gives 0 to 3 points: one for a quantity-like heading, one for a price-like heading, and one
    /// when the quantity column holds whole numbers more often than the unit price column.
    /// </summary>
    private static int Plausibility(TableGrid grid, int quantity, int unitPrice)
    {
        var score = 0;
        var quantityHeading = grid.Columns[quantity].Heading;
        var unitHeading = grid.Columns[unitPrice].Heading;
        if (quantityHeading is not null && QuantityHeading().IsMatch(quantityHeading)) score++;
        if (unitHeading is not null && UnitPriceHeading().IsMatch(unitHeading)) score++;
        if (WholeShare(grid, quantity) > WholeShare(grid, unitPrice)) score++;
        return score;
    }

    private static double WholeShare(TableGrid grid, int column)
    {
        var values = grid.Rows.Select(row => Number(row, column)).OfType<decimal>().ToList();
        // Values 2, 3 and 1.5 give 2/3. A column with no parsable cells gives 0.
        return values.Count == 0 ? 0 : (double)values.Count(value => value == decimal.Truncate(value)) / values.Count;
    }

    private static (int hits, int checks) Check(TableGrid grid, int quantity, int unitPrice, int amount)
    {
        var hits = 0;
        var checks = 0;
        foreach (var row in grid.Rows)
        {
            // A row counts as a check only when all three cells parse.
            if (Number(row, quantity) is not { } qty || Number(row, unitPrice) is not { } price || Number(row, amount) is not { } money)
                continue;
            checks++;
            // The second test lets a credit line match, for example quantity 2, price 12.50 and
            // amount "(25.00)", which parses as -25.
            if (Math.Abs(qty * price - money) <= Tolerance || Math.Abs(qty * price + money) <= Tolerance)
                hits++;
        }
        return (hits, checks);
    }

    private static decimal? Number(IReadOnlyList<string> row, int index)
    {
        if (index < 0 || index >= row.Count) return null;
        var text = row[index].Trim();
        if (text.Length == 0) return null;
        // Accounting parentheses mark a negative value: "(1,234.50)" becomes -1234.50 once the
        // parentheses, commas and any leading $, €, £ or ¥ are removed.
        var negative = text.StartsWith('(') && text.EndsWith(')');
        if (negative) text = text[1..^1];
        text = text.Trim().TrimStart('$', '€', '£', '¥').Replace(",", string.Empty).Trim();
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? negative ? -value : value : null;
    }

    // A learned map is only semantic data. Every emitted cell is still the
    // table cell this same physical reader measured; nothing else substitutes
    // for quantity, unit price, or money.
    public static IReadOnlyList<LineItemRow> Apply(TableGrid grid, SenderColumnMap map)
    {
        var items = new List<LineItemRow>();
        foreach (var row in grid.Rows)
        {
            var quantity = Number(row, map.Quantity);
            var unitPrice = Number(row, map.UnitPrice);
            var amount = Number(row, map.Amount);
            // Rows with no parsable quantity, price or amount are skipped, as are rows with no
            // description and no quantity.
            if (quantity is null && unitPrice is null && amount is null) continue;
            var description = map.Description >= 0 && map.Description < row.Count ? row[map.Description] : string.Empty;
            if (description.Length == 0 && quantity is null) continue;
            // Line numbers run 1, 2, 3 over the kept rows only. The flag is true only when all
            // three values parse and agree within the tolerance.
            items.Add(new(items.Count + 1, description, quantity, unitPrice, amount, 1,
                quantity is { } qty && unitPrice is { } price && amount is { } money &&
                    (Math.Abs(qty * price - money) <= Tolerance || Math.Abs(qty * price + money) <= Tolerance),
                grid.PageNumber, []));
        }
        return items;
    }
}

internal sealed record SetupScaledBudget(int Base, int Each, int Most)
{
    /// <summary>
    /// With Base 10, Each 2 and Most 30, five items give 20 and fifteen give 30. A negative count
    /// is treated as zero, so the result is Base.
    /// </summary>
    internal int For(int items) => Math.Min(Most, Base + Each * Math.Max(0, items));
}
