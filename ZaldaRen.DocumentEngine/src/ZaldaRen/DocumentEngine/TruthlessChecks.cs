/*
 * Checks whether extracted field values agree with one another, with no reference answer to
 * compare against. Run picks subtotal, total, tax and freight fields by name, keeping a role only
 * when exactly one money field fits it. It then tests that the parts add up to the total and that
 * a due date is not before an invoice date. Each check yields a Result whose Passed is true, false
 * or null when it cannot decide. Printed page text can turn a mismatch into null, and since Run is
 * an iterator, value is called only as results are enumerated.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

// It reads back the numbers the model delivered and asks whether they
// cohere with one another.
internal static class TruthlessChecks
{
    /// <summary>
    /// A percent sign anywhere or a whole word such as "rate" marks the field as a rate, so "Tax
    /// Rate" and "VAT %" are rates while "Tax" is not.
    /// </summary>
    internal static bool IsRate(string name) =>
        name.Contains('%') ||
        NameWords(name).Any(word => word is "rate" or "rates" or "percent" or "percentage");

    internal static bool IsTaxNamed(string name) =>
        NameWords(name).Any(word => word is "tax" or "vat" or "gst" or "hst" or "pst" or "qst" or "taxes");

    /// <summary>
    /// Fields of these kinds are the only ones that can fill the subtotal, total, tax or freight
    /// roles.
    /// </summary>
    private static bool Money(string kind) => kind is "currency" or "number" or "decimal";

    internal static IEnumerable<Result> Run(
        IReadOnlyList<(string Name, string Kind)> fields,
        Func<string, string?> value,
        IReadOnlyList<PageResult>? pages = null)
    {
        var money = fields.Where(field => Money(field.Kind)).Select(field => field.Name).ToList();

        // Two or more matches count as no match, so an ambiguous role drops out instead of being
        // guessed.
        string? Role(Func<string, bool> role)
        {
            var matches = money.Where(role).ToList();
            return matches.Count == 1 ? matches[0] : null;
        }

        string? subtotal = Role(name => name.Contains("subtotal", StringComparison.OrdinalIgnoreCase));
        // "expenses" is excluded so a field like "Total Expenses" does not compete with the
        // invoice total.
        string? total = Role(name => name.Contains("total", StringComparison.OrdinalIgnoreCase)
            && !name.Contains("subtotal", StringComparison.OrdinalIgnoreCase)
            && !name.Contains("expenses", StringComparison.OrdinalIgnoreCase));
        var taxCandidates = money.Where(name => IsTaxNamed(name) && !IsRate(name) &&
            name != subtotal && name != total).ToList();
        string? tax = taxCandidates.Count == 1 ? taxCandidates[0] : null;
        // A tax amount that is ambiguous (several candidates), or present only as a rate, makes
        // the sum check undecidable.
        bool hasTax = taxCandidates.Count > 1
            || tax is null && fields.Any(field => IsTaxNamed(field.Name) && (IsRate(field.Name) || field.Kind == "percentage"));
        // Set when another field has a tax abbreviation run into a longer word, such as
        // "Salestax"; such a field may hold part of the total, so a mismatch becomes null.
        bool hasFreight = fields.Any(field =>
            (field.Kind == "percentage" || Money(field.Kind)) && field.Name != subtotal && field.Name != total &&
            field.Name != tax && NameWords(field.Name).Any(RunTogetherTax));
        string? freight = Role(name => name.Contains("freight", StringComparison.OrdinalIgnoreCase)
            || name.Contains("shipping", StringComparison.OrdinalIgnoreCase));

        // The check is decimal.
        decimal? Amount(string name)
        {
            var raw = value(name);
            if (raw is null)
            {
                return null;
            }
            // A blank value counts as zero, unlike a missing one, which yields null and halts the
            // sum check.
            if (raw.Trim().Length == 0)
            {
                return 0m;
            }
            var reading = FieldValueInterpreter.Interpret("currency", raw);
            return reading.Status == "valid" && decimal.TryParse(
                reading.CanonicalValue,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var amount)
                    ? amount
                    : null;
        }
        // The date is read exactly as a date is elsewhere.
        DateOnly? Date(string name)
        {
            var raw = value(name);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }
            var reading = FieldValueInterpreter.Interpret("date", raw);
            return reading.Status == "valid" && DateOnly.TryParse(reading.CanonicalValue, CultureInfo.InvariantCulture, out var when)
                ? when
                : null;
        }

        // With tax undecidable, the tax field is left out of the listed fields and Passed is null.
        if (subtotal is not null && total is not null && hasTax)
        {
            yield return new("subtotal + tax + freight = total",
                [.. new[] { subtotal, freight }.OfType<string>(), total], null);
        }
        else if (subtotal is not null && total is not null)
        {
            var parts = new[] { subtotal, tax, freight }.OfType<string>().ToList();
            var all = parts.Append(total).ToList();
            var amounts = parts.Select(Amount).ToList();
            var sum = Amount(total);

            // A zero subtotal or total yields null, not a pass or fail.
            if (!amounts.Any(item => item is null) && sum is not null && Amount(subtotal) != 0 && sum != 0)
            {
                // For subtotal 100.00, tax 8.00 and total 113.50 with no freight field, the gap is
                // 5.50.
                var gap = sum.Value - amounts.Sum(item => item!.Value);
                bool printed = Math.Abs(gap) <= 0.01m;
                // If the page prints 5.50 on or just below a line such as "Shipping", the gap is
                // an unextracted charge and the result is null rather than false.
                bool invented = freight is null &&
                    PrintsAmount(pages, Math.Abs(gap), ChargeLabel);
                bool indetermination = tax is null &&
                    PrintsAmount(pages, Math.Abs(gap), TaxLabel);
                // Within a cent passes. Any explanation for the gap gives null. Otherwise the
                // check fails.
                yield return new("subtotal + tax + freight = total", all,
                    printed ? true : hasFreight || invented || indetermination ? null : false);
            }
            else
            {
                yield return new("subtotal + tax + freight = total", all, null);
            }
        }

        var dates = fields.Where(field => field.Kind == "date").Select(field => field.Name).ToList();
        var dueDates = dates.Where(name => name.Contains("due", StringComparison.OrdinalIgnoreCase)).ToList();
        var invoiceDates = dates.Where(name => name.Contains("invoice date", StringComparison.OrdinalIgnoreCase)).ToList();
        // Needs exactly one due date and one invoice date; a date that does not parse gives null.
        if (dueDates.Count == 1 && invoiceDates.Count == 1)
        {
            var due = Date(dueDates[0]);
            var issued = Date(invoiceDates[0]);
            yield return new("due date on or after invoice date", [invoiceDates[0], dueDates[0]],
                due is { } dueDay && issued is { } issuedDay ? dueDay >= issuedDay : null);
        }
    }

    // Three decimals is past two, and one is not the shape either, so
    // `7.250` and `7.2` say nothing.
    private static bool PrintsAmount(IReadOnlyList<PageResult>? pages, decimal amount, Regex label)
    {
        // A zero gap never reaches a page scan that matters, since it has already passed.
        if (pages is null || amount <= 0)
        {
            return false;
        }
        foreach (var page in pages)
        {
            var lines = (page.Text ?? "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                foreach (Match match in PrintedMoney.Matches(lines[i]))
                {
                    // Commas are stripped before parsing, so "1,234.50" reads as 1234.50. The
                    // label may sit on the same line or the one above it.
                    if (decimal.TryParse(match.Value.Replace(",", ""), NumberStyles.Number,
                            CultureInfo.InvariantCulture, out var shown) &&
                        Math.Abs(shown - amount) <= 0.01m &&
                        (label.IsMatch(lines[i]) || (i > 0 && label.IsMatch(lines[i - 1]))))
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Matches amounts with exactly two decimals, either in comma thousands groups or as plain
    /// digits, not touching other digits.
    /// </summary>
    private static readonly Regex PrintedMoney = new(
        @"(?<![\d.,])\d{1,3}(?:,\d{3})*\.\d{2}(?![\d])|(?<![\d.,])\d+\.\d{2}(?![\d])",
        RegexOptions.CultureInvariant);
    private static readonly Regex ChargeLabel = new(
        @"\b(freight|shipping|handling|delivery|postage|s\s*&\s*h|fees?|surcharge|discount)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex TaxLabel = new(
        @"\b(tax(es)?|vat|gst|hst|pst|qst)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Splits on runs of non-letters and where a lowercase letter meets an uppercase one, so
    /// "SalesTax%" gives "Sales" and "Tax".
    /// </summary>
    private static readonly Regex NameWordBreak =
        new(@"[^\p{L}]+|(?<=\p{Ll})(?=\p{Lu})", RegexOptions.CultureInvariant);

    private static readonly string[] TaxNames = ["tax", "vat", "gst", "hst", "pst", "qst"];

    private static IEnumerable<string> NameWords(string name) => NameWordBreak
        .Split(name).Where(word => word.Length > 0).Select(word => word.ToLowerInvariant());

    /// <summary>
    /// "salestax" and "vatamount" match. "tax" alone, "taxes", and words like "taxable" or
    /// "taxpayer" do not.
    /// </summary>
    private static bool RunTogetherTax(string word) =>
        word.Length > 3 &&
        word != "taxes" &&
        TaxNames.Any(tax => word.StartsWith(tax, StringComparison.Ordinal) ||
            word.EndsWith(tax, StringComparison.Ordinal)) &&
        !word.StartsWith("taxab", StringComparison.Ordinal) &&
        !word.StartsWith("taxpay", StringComparison.Ordinal);

    /// <summary>
    /// Fields lists the names the check compared. Passed is null when the check could not be
    /// decided.
    /// </summary>
    internal sealed record Result(string Check, IReadOnlyList<string> Fields, bool? Passed);
}
