namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Maps a table onto line items: a table reader's cell grid, the printed columns of a page, or
/// the words inside a marked area. Columns are placed by their headings (description, quantity,
/// unit price, amount); the designed columns of the document type, when it names them, are
/// headings too. Every value comes from the page's own words.
/// </summary>
internal static class FastTableMapper
{
    /// <summary>The mapper's identity in reading keys; it changes whenever the mapping does.</summary>
    internal const string ReaderIdentity = "fast-table-mapper-v1";

    internal const string NoRowsIssue = "No line-item rows were mapped from explicit table headings. Review the document.";

    /// <summary>The rows mapped, and what a reviewer should know about them.</summary>
    internal sealed record Mapping(IReadOnlyList<SemanticLineItem> Rows, IReadOnlyList<string> Issues);

    /// <summary>
    /// The columns a document type's line items were designed with, as the line-items field's
    /// description carries them.
    /// </summary>
    internal sealed record DesignedColumns(IReadOnlyList<string> Names)
    {
        private const string Prefix = "Table columns: ";

        /// <summary>True when a column holds a price or an amount.</summary>
        internal bool NamesMoney => Names.Any(name => RoleOf(name) is "unitPrice" or "amount");

        /// <summary>The line-items description naming the columns.</summary>
        internal static string Describe(IReadOnlyList<string> columns) =>
            Prefix + string.Join(" | ", columns.Select(column => column.Trim()));

        /// <summary>The type's designed columns, or null when its line items name none.</summary>
        internal static DesignedColumns? For(DocumentTypeSchema? schema)
        {
            var description = schema?.Fields
                .FirstOrDefault(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))?.Description;
            if (description is null || !description.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            var names = description[Prefix.Length..].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return names.Length >= 2 ? new DesignedColumns(names) : null;
        }
    }

    /// <summary>
    /// The role a heading names: "description", "quantity", "unitPrice", "amount", or null.
    /// Price words are tested before amount words, so "Unit Price" is a price and "Total" an amount.
    /// </summary>
    internal static string? RoleOf(string? heading)
    {
        var text = " " + string.Join(' ', System.Text.RegularExpressions.Regex.Split((heading ?? "").ToLowerInvariant(), @"[^\p{L}\p{N}]+")
            .Where(word => word.Length > 0)) + " ";
        if (text.Trim().Length == 0) return null;
        // Whole words only, so "Discount" is not a count nor "Context" an extension.
        bool any(params string[] words) => words.Any(word => text.Contains(" " + word + " ", StringComparison.Ordinal));
        if (any("qty", "quantity", "quant", "units", "hours", "hrs", "count", "no of")) return "quantity";
        if (any("unit price", "price", "rate", "unit cost", "each", "per unit")) return "unitPrice";
        if (any("amount", "total", "extended", "ext", "line total", "value", "cost", "sum")) return "amount";
        if (any("description", "item", "product", "service", "details", "particulars", "article", "name")) return "description";
        return null;
    }

    /// <summary>The line items of a table reader's proposal. An invalid proposal throws InvalidDataException.</summary>
    internal static Mapping Read(FastTableProposal proposal, IReadOnlyList<PageResult> pages, DesignedColumns? designed)
    {
        proposal.Validate(pages);
        var rows = new List<SemanticLineItem>();
        foreach (var table in proposal.Tables.OrderBy(table => pages.Select(page => page.Number).ToList().IndexOf(table.PageNumber)).ThenBy(table => table.TableNumber))
        {
            var width = table.Cells.Count == 0 ? 0 : table.Cells.Max(cell => cell.ColumnEnd);
            var headings = new string[width];
            foreach (var cell in table.Cells.Where(cell => cell.ColumnHeader))
                for (var column = cell.ColumnStart; column < cell.ColumnEnd; column++)
                    headings[column] = ((headings[column] ?? "") + " " + cell.Text).Trim();
            var body = table.Cells.Where(cell => !cell.ColumnHeader)
                .GroupBy(cell => cell.RowStart).OrderBy(group => group.Key)
                .Select(group =>
                {
                    var cells = new string?[width];
                    foreach (var cell in group.OrderBy(cell => cell.ColumnStart))
                        cells[cell.ColumnStart] = ((cells[cell.ColumnStart] ?? "") + " " + cell.Text).Trim();
                    return (IReadOnlyList<string?>)cells;
                }).ToList();
            rows.AddRange(Rows(headings, body, designed, "fast-table:" + proposal.Model));
        }
        return Mapped(rows);
    }

    /// <summary>The line items of every page's printed table, read from the words' columns.</summary>
    internal static Mapping ReadPrintedRows(IReadOnlyList<PageResult> pages, DesignedColumns? designed)
    {
        var rows = new List<SemanticLineItem>();
        foreach (var page in pages)
        {
            if (TableStructure.Read(page) is not { } grid) continue;
            rows.AddRange(Rows(grid.Columns.Select(column => column.Heading).ToArray(), grid.Rows, designed, "printed-columns"));
        }
        return Mapped(rows);
    }

    /// <summary>
    /// The line items inside a marked area of one page: its printed table when the area holds
    /// one, else each line of the area as a row, its numbers read from the right.
    /// </summary>
    internal static Mapping ReadRegion(PageResult page, OcrBox box, DesignedColumns? designed)
    {
        var inside = page with
        {
            Words = page.Words.Where(word =>
                word.Box.X + word.Box.Width / 2.0 >= box.X && word.Box.X + word.Box.Width / 2.0 <= box.X + box.Width &&
                word.Box.Y + word.Box.Height / 2.0 >= box.Y && word.Box.Y + word.Box.Height / 2.0 <= box.Y + box.Height).ToList(),
        };
        var printed = ReadPrintedRows([inside], designed);
        if (printed.Rows.Count > 0) return printed;
        var rows = new List<SemanticLineItem>();
        foreach (var line in inside.Words.GroupBy(word => word.LineIndex).OrderBy(group => group.Min(word => word.Box.Y)))
        {
            var words = line.OrderBy(word => word.Box.X).Select(word => word.Text).ToList();
            var numbers = new List<decimal>();
            while (words.Count > 0 && numbers.Count < 3 && LayoutTableMapper.AsAmount(words[^1]) is { } number)
            {
                numbers.Insert(0, number);
                words.RemoveAt(words.Count - 1);
            }
            var description = string.Join(" ", words).Trim();
            if (numbers.Count == 0 || description.Length == 0 || IsTotalLine(description)) continue;
            decimal? at(int fromRight) => numbers.Count >= fromRight ? numbers[^fromRight] : null;
            rows.Add(new SemanticLineItem(description, at(3), at(2), at(1), 0.5, string.Join(" ", line.OrderBy(word => word.Box.X).Select(word => word.Text)), "marked-area"));
        }
        return Mapped(rows);
    }

    /// <summary>
    /// The printed-column mapping of the pages; when it finds none, the rows of a thorough
    /// reading whose amounts the pages print.
    /// </summary>
    internal static Mapping Map(IReadOnlyList<PageResult> pages, DocumentTypeSchema schema, SemanticExtraction? hint = null)
    {
        var printed = ReadPrintedRows(pages, DesignedColumns.For(schema));
        if (printed.Rows.Count > 0 || hint is null) return printed;
        var amounts = pages.SelectMany(page => page.Words).Select(word => LayoutTableMapper.AsAmount(word.Text)).OfType<decimal>().ToHashSet();
        return Mapped(hint.LineItems.Where(row => row.Amount is { } amount && amounts.Contains(amount) && !string.IsNullOrWhiteSpace(row.Description)).ToList());
    }

    /// <summary>
    /// Fills the one missing figure of a row whose other two are read (quantity × unit price =
    /// amount, to the cent). Rows whose index is in <paramref name="keep"/> stay as read. With a
    /// printed total and exactly one row missing its amount, that amount is what the total leaves.
    /// </summary>
    internal static IReadOnlyList<SemanticLineItem> CompleteTableArithmetic(IReadOnlyList<SemanticLineItem> rows,
        IReadOnlyCollection<int>? keep = null, decimal? printedTotal = null)
    {
        var completed = rows.Select((row, index) =>
        {
            if (keep?.Contains(index) == true) return row;
            return row switch
            {
                { Quantity: { } q, UnitPrice: { } p, Amount: null } => row with { Amount = decimal.Round(q * p, 2) },
                { Quantity: { } q, UnitPrice: null, Amount: { } a } when q != 0 => row with { UnitPrice = decimal.Round(a / q, 4) },
                { Quantity: null, UnitPrice: { } p, Amount: { } a } when p != 0 && decimal.Round(a / p, 4) is var n && n == decimal.Round(n) => row with { Quantity = n },
                _ => row,
            };
        }).ToList();
        var missing = completed.Select((row, index) => (row, index)).Where(item => item.row.Amount is null && keep?.Contains(item.index) != true).ToList();
        if (printedTotal is { } total && missing.Count == 1)
        {
            var rest = total - completed.Sum(row => row.Amount ?? 0);
            if (rest > 0) completed[missing[0].index] = missing[0].row with { Amount = rest };
        }
        return completed;
    }

    static Mapping Mapped(IReadOnlyList<SemanticLineItem> rows) =>
        new(rows, rows.Count == 0 ? [NoRowsIssue] : []);

    /// <summary>
    /// Rows of one table: columns take their role from their heading, or from the designed
    /// column at the same position; the widest unnamed text column is the description. A body row
    /// with no number, or that reads as a total, is not a line item.
    /// </summary>
    static IEnumerable<SemanticLineItem> Rows(IReadOnlyList<string?> headings, IReadOnlyList<IReadOnlyList<string?>> body,
        DesignedColumns? designed, string source)
    {
        var roles = headings.Select((heading, index) => RoleOf(heading)
            ?? (designed is not null && designed.Names.Count == headings.Count ? RoleOf(designed.Names[index]) : null)).ToArray();
        if (!roles.Contains("amount") && !roles.Contains("unitPrice")) yield break;
        var description = Array.IndexOf(roles, "description");
        if (description < 0)
        {
            // The column whose cells are most often words stands for the description.
            description = Enumerable.Range(0, roles.Length).Where(index => roles[index] is null)
                .OrderByDescending(index => body.Count(row => index < row.Count && row[index] is { } text && text.Any(char.IsLetter)))
                .DefaultIfEmpty(-1).First();
        }
        foreach (var row in body)
        {
            string? cell(int index) => index >= 0 && index < row.Count ? row[index] : null;
            decimal? number(string role) => Array.IndexOf(roles, role) is var at and >= 0 ? LayoutTableMapper.AsAmount(cell(at)) : null;
            var text = (cell(description) ?? "").Trim();
            var (quantity, price, amount) = (number("quantity"), number("unitPrice"), number("amount"));
            if (quantity is null && price is null && amount is null) continue;
            if (text.Length == 0 || IsTotalLine(text)) continue;
            yield return new SemanticLineItem(text, quantity, price, amount, 0.8,
                string.Join(" ", row.Where(value => !string.IsNullOrWhiteSpace(value))), source);
        }
    }

    static bool IsTotalLine(string text) =>
        System.Text.RegularExpressions.Regex.IsMatch(text, @"^\s*(sub\s*-?\s*total|total|tax|vat|gst|balance|amount due|shipping)\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
