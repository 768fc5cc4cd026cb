using ZaldaRen.SemanticReader;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Chooses among the candidates found for each field. (1) Decoys — a printed tax rate (8.875%) is
/// also a decimal number but never a field value, and two values that interpret to the same shape
/// are distinguished by the field's own expected format. (2) Amounts — any amount can share a line
/// with a trailing word, so a currency/number/decimal field keeps only the printed amount.
/// (3) Position — when more than one candidate is of the right kind, the value printed next to its
/// own label (an Invoice No next to "INVOICE #") wins.
/// </summary>
internal static class FastScalarSelector
{
    /// <summary>
    /// Requires exactly two decimals and refuses a figure preceded by a digit, dot or comma or
    /// followed by a digit or "%". So "8.875%" and "12.50%" never match, while "1,234.56" and
    /// "168.30" do.
    /// </summary>
    private static readonly Regex PrintedAmount = new(@"(?<![\d.,])(?:\d{1,3}(?:,\d{3})+|\d+)\.\d{2}(?![\d%])", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a whole trimmed candidate that is only a rate, optionally in parentheses, e.g.
    /// "(8.875%)" or "7 %".
    /// </summary>
    private static readonly Regex Rate = new(@"^\(?\s*\d{1,3}(?:\.\d+)?\s*%\s*\)?$", RegexOptions.CultureInvariant);

    /// <summary>The candidates chosen for one field, in the order a caller tries them.</summary>
    internal sealed record Selection(string Field, IReadOnlyList<FastScalarCandidate> Values);

    internal static IReadOnlyList<Selection> Select(IReadOnlyList<PageResult> pages, IReadOnlyList<FieldSchema> fields, FastScalarResult result)
    {
        var text = FastExtractionReader.ScalarText(string.Join("\n", pages.Select(p => p.Text)));
        var contract = fields.Select(f => new FastScalarField(f.Name, f.Description ?? f.Name)).ToArray();
        // Validation runs against the same joined text whose offsets the candidates use, before
        // any offset is read below.
        FastScalarClient.ValidateResult(result, text, contract, result.Threads);
        var lines = LocateLines(pages);
        return fields.Select(field =>
        {
            var anchors = lines.Where(line => IsAnchor(field.Name, line.Text)).ToArray();
            // Ranking order: nearest to a label first, then higher confidence, then earliest in
            // the text. Candidates with no usable label all tie at infinity and fall to
            // confidence.
            IEnumerable<FastScalarCandidate> ofKind = result.Candidates[field.Name]
                .Select(candidate => WithPrintedSign(ToPrintedAmount(candidate, field.Kind), text, field.Kind))
                .Select(candidate => ToWholeDate(candidate, text, field.Kind))
                .Where(candidate => OfKind(field, candidate.Text))
                .Select(candidate => (Candidate: candidate, Distance: Distance(candidate, anchors, lines)))
                .OrderBy(hit => hit.Distance)
                .ThenByDescending(hit => hit.Candidate.Confidence)
                .ThenBy(hit => hit.Candidate.Start)
                .Select(hit => hit.Candidate);
            // Filtering to the expected format happens after sorting, so the order within the
            // preferred group is kept.
            var ranked = PreferShape(field, ofKind);
            FastScalarCandidate[] values = field.Multiple ? ranked.ToArray() : ranked.Take(1).ToArray();
            // A currency field with no value of the expected format may instead take the amount
            // printed beside a rate candidate.
            if (field.Kind.Equals("currency", StringComparison.OrdinalIgnoreCase) && !values.Any(c => DocumentPipeline.MatchesExpectedFormat(c.Text, field)))
            {
                // Starts from the raw candidates, not the filtered ones, because a rate such as
                // "8.875%" is not itself of the currency kind and was dropped above.
                var repaired = PreferShape(field, result.Candidates[field.Name].Select(c => AmountForRate(c, text, lines)).Where(c => c is not null).Select(c => WithPrintedSign(c!, text, field.Kind)).Where(c => OfKind(field, c.Text)))
                    .Take(1).ToArray();
                // The repaired amount replaces the chosen values only when nothing was chosen or
                // it does match the expected format, so a non-matching repair never displaces an
                // existing value.
                if (repaired.Length > 0 && (values.Length == 0 || DocumentPipeline.MatchesExpectedFormat(repaired[0].Text, field)))
                    values = repaired;
            }

            return new Selection(field.Name, values);
        }).ToArray();
    }

    /// <summary>Whether `value` is of this field's own kind: it must interpret as a valid value of
    /// that kind. An identifier must in addition fit on one line and be at most 80 characters long.</summary>
    internal static bool OfKind(FieldSchema field, string value)
    {
        if (field.Kind.Equals("identifier", StringComparison.OrdinalIgnoreCase)
            // Cheques print account, routing and cheque numbers as one run, so an identifier's length
            // has no tight bound; only what won't fit one line is refused.
            && !(value.Length <= 80 && !value.Contains('\n') && !value.Contains('\r')))
            return false;
        return FieldValueInterpreter.Interpret(field.Kind, value).Status is "valid";
    }

    /// <summary>The candidates that match the field's expected format, or all of them when none does.</summary>
    internal static IReadOnlyList<FastScalarCandidate> PreferShape(FieldSchema field, IEnumerable<FastScalarCandidate> ofKind)
    {
        var kinds = ofKind.ToArray();
        var expected = kinds.Where(candidate => DocumentPipeline.MatchesExpectedFormat(candidate.Text, field)).ToArray();
        return expected.Length == 0 ? kinds : expected;
    }

    /// <summary>
    /// Anchored at both ends so the whole line must be one amount.
    /// </summary>
    private static readonly Regex LoneAmount = new(@"^[\s(]*[-−]?[$€£¥]?\s*(?:\d{1,3}(?:,\d{3})+|\d+)\.\d{2}\s*(?:\)|-)?\s*$", RegexOptions.CultureInvariant);

    /// <summary>Kinds that are money in one form or another: a debit/credit column (`number`),
    /// a balance/subtotal/sales-tax field (`decimal`), or a money amount (`currency`) — all the
    /// same printed-figure reading for layout purposes.</summary>
    private static bool IsMoneyKind(string kind) =>
        kind is { } && (kind.Equals("currency", StringComparison.OrdinalIgnoreCase) || kind.Equals("number", StringComparison.OrdinalIgnoreCase) || kind.Equals("decimal", StringComparison.OrdinalIgnoreCase));
    /// <summary>A money field's value is the printed amount, never a figure that carries a suffix of
    /// its own. A candidate that couldn't be turned into a value is swapped for its printed amount
    /// alone when the span holds exactly one; otherwise it is left as printed.</summary>
    internal static FastScalarCandidate ToPrintedAmount(FastScalarCandidate candidate, string kind)
    {
        if (!IsMoneyKind(kind) || FieldValueInterpreter.Interpret(kind, candidate.Text).Status == "valid")
            return candidate;
        var printed = PrintedAmount.Matches(candidate.Text);
        if (printed.Count != 1)
            return candidate;
        var amount = printed[0];
        return candidate with { Text = amount.Value, Start = candidate.Start + amount.Index, End = candidate.Start + amount.Index + amount.Length };
    }

    /// <summary>A date field's candidate is widened to the whole month-name date printed on its line.
    /// A candidate already spanning a line end, or one for which `WholeMonthNameDate` finds no whole
    /// date, is left exactly as the model reported it.</summary>
    internal static FastScalarCandidate ToWholeDate(FastScalarCandidate candidate, string text, string kind)
    {
        if (kind is { } && kind.Equals("date", StringComparison.OrdinalIgnoreCase) && candidate.Start >= 0 && candidate.End <= text.Length && candidate.Start < candidate.End
            && text.AsSpan(candidate.Start, candidate.End - candidate.Start).IndexOfAny('\n', '\r') < 0)
        {
            // Line bounds split only on '\n'; a '\r' before it stays in the slice handed to
            // WholeMonthNameDate.
            int start = candidate.Start == 0 ? 0 : text.LastIndexOf('\n', candidate.Start - 1) + 1;
            int end = text.IndexOf('\n', candidate.End);
            if (end < 0) end = text.Length;
            if (FieldValueInterpreter.WholeMonthNameDate(text[start..end], candidate.Start - start, candidate.End - start) is (int from, int to))
                return candidate with { Text = text[(start + from)..(start + to)], Start = start + from, End = start + to };
        }
        return candidate;
    }

    /// <summary>A negative amount keeps its own printed sign. A money candidate is widened to take in
    /// enclosing parentheses (`$(168.30)`), a leading minus, or a trailing minus that ends the line or
    /// is followed by whitespace (`177.66-`). A candidate already carrying its own sign is never changed.</summary>
    internal static FastScalarCandidate WithPrintedSign(FastScalarCandidate candidate, string text, string kind)
    {
        if (!IsMoneyKind(kind))
            return candidate;
        // An offset outside the text would make the scans below index out of range, so such a
        // candidate is returned unchanged.
        if (candidate.Start < 0 || candidate.End > text.Length || candidate.Start >= candidate.End)
            return candidate;

        string at = candidate.Text.Trim();
        // A candidate whose trimmed text already starts with a sign or an opening parenthesis, or
        // ends with a closing parenthesis or minus, already carries its sign and is returned as
        // is.
        if (at.Length == 0 || at[0] is '(' or '-' or '−' || at[^1] is ')' or '-')
            return candidate;

        // Step past a currency symbol and the spaces around it, so a sign printed before the
        // symbol (`$(168.30)`) is found.
        const string separators = "$£¥€";
        int kept = candidate.Start;
        while (kept > 0 && text[kept - 1] == ' ')
            kept--;
        while (kept > 0 && separators.Contains(text[kept - 1]))
            kept--;
        while (kept > 0 && text[kept - 1] == ' ')
            kept--;
        int end = candidate.End;
        while (end < text.Length && text[end] == ' ')
            end++;
        // Parentheses count only as a pair: an opening one before the amount (past any symbol and
        // spaces) and a closing one right after it (past spaces).
        if (kept > 0 && text[kept - 1] == '(' && end < text.Length && text[end] == ')')
            return candidate with { Text = text[(kept - 1)..(end + 1)], Start = kept - 1, End = end + 1 };
        // A minus counts as a sign only when the character before it is not a letter or digit, so
        // a hyphen inside a word or a range like 10-20.00 is not taken as one.
        if (kept > 0 && text[kept - 1] == '-' && !(kept - 1 > 0 && char.IsLetterOrDigit(text[kept - 2])))
            return candidate with { Text = text[(kept - 1)..candidate.End], Start = kept - 1 };

        // A trailing minus after the digits, taken only at a line end or when it directly follows
        // the digits and is followed by whitespace.
        if (end < text.Length && text[end] == '-' && char.IsDigit(text[candidate.End - 1]))
        {
            int run = end + 1;
            while (run < text.Length && text[run] == ' ')
                run++;
            // Taken when the line ends after the minus (trailing spaces allowed), or when the
            // minus touches the digits and the next character is whitespace; a minus followed by
            // more text on the line is left out.
            if (run == text.Length || text[run] is '\n' or '\r' || (end == candidate.End && char.IsWhiteSpace(text[end + 1])))
                return candidate with { Text = text[candidate.Start..(end + 1)], End = end + 1 };
        }
        return candidate;
    }

    /// <summary>For a candidate that is a printed rate (8.875%), the amount printed with it: the one
    /// printed amount on the rest of the rate's line, or else a lone amount on the next line. The next
    /// line's amount is refused when both lines are located and it does not sit under or beside the
    /// rate. Anything else yields null.</summary>
    internal static FastScalarCandidate? AmountForRate(FastScalarCandidate candidate, string text, List<Line>? lines = null)
    {
        if (candidate.Start < 0 || candidate.End > text.Length || candidate.Start >= candidate.End || !Rate.IsMatch(candidate.Text.Trim()))
            return null;
        int end = text.IndexOf('\n', candidate.End);
        if (end < 0)
            end = text.Length;
        string own = text[candidate.End..end];
        MatchCollection ownAmounts = PrintedAmount.Matches(own);
        // Exactly one amount on the rest of the rate's line is taken; two or more are ambiguous
        // and yield null rather than falling back to the next line.
        if (ownAmounts.Count == 1)
            return candidate with { Text = ownAmounts[0].Value, Start = candidate.End + ownAmounts[0].Index, End = candidate.End + ownAmounts[0].Index + ownAmounts[0].Length };
        if (ownAmounts.Count > 1 || end >= text.Length)
            return null;
        // The amount on its own value line, one line down.
        int following = end + 1;
        int lineEnd = text.IndexOf('\n', following);
        if (lineEnd < 0)
            lineEnd = text.Length;
        string next = text[following..lineEnd];
        // The next line must hold only an amount, with an optional sign, currency symbol,
        // parentheses or trailing minus; any other text on it refuses the match.
        if (!LoneAmount.IsMatch(next))
            return null;
        var amount = PrintedAmount.Match(next);
        var found = candidate with { Text = amount.Value, Start = following + amount.Index, End = following + amount.Index + amount.Length };
        // An amount that is not laid out under or beside the rate's own line is unrelated to it.
        if (lines is { Count: > 0 } && lines.FirstOrDefault(l => candidate.Start >= l.Start && candidate.End <= l.End) is { } rate
            && lines.FirstOrDefault(l => found.Start >= l.Start && found.End <= l.End) is { } under
            && double.IsPositiveInfinity(Distance(found, new[] { rate }, lines)))
            return null;
        return found;
    }

    /// <summary>One printed line of the page as OCR lays it out, with its offsets in the joined text,
    /// so a candidate and a recognised label are ranked against each other by one geometric model
    /// (`Distance`).</summary>
    internal sealed record Line(int Page, int Start, int End, string Text, double Left, double Top, double Right, double Bottom);

    private static List<Line> LocateLines(IReadOnlyList<PageResult> pages)
    {
        var lines = new List<Line>();
        int offset = 0;
        foreach (var page in pages)
        {
            int from = 0;
            foreach (var line in page.Lines)
            {
                if (string.IsNullOrEmpty(line.Text))
                    continue;
                // Searching from the end of the previous match keeps a repeated line text, such as
                // two "Total" lines, mapped to successive occurrences instead of the first one
                // each time.
                int found = page.Text.IndexOf(line.Text, from, StringComparison.Ordinal);
                if (found < 0)
                    continue;
                from = found + line.Text.Length;
                // Lines without at least four finite polygon points or with a zero-area box are
                // skipped, but `from` has already moved past them so later lines still map in
                // order.
                if (line.Polygon.Count < 4 || line.Polygon.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)))
                    continue;
                double left = line.Polygon.Min(p => p.X), right = line.Polygon.Max(p => p.X), top = line.Polygon.Min(p => p.Y), bottom = line.Polygon.Max(p => p.Y);
                if (right <= left || bottom <= top)
                    continue;
                // End is the offset just past the line's text, so it is exclusive like a
                // candidate's End.
                lines.Add(new(page.Number, offset + found, offset + from, line.Text, left, top, right, bottom));
            }
            // The extra 1 accounts for the "\n" that Select joins pages with, so these offsets
            // match the joined text candidates refer to.
            offset += page.Text.Length + 1;
        }
        return lines;
    }

    /// <summary>How far a value candidate sits from a label as the page lays them out: directly
    /// under its label (a header field's value-under-label arrangement) or directly right of it on
    /// the same height. Every other candidate costs infinity, as does a candidate with no located
    /// line or one on the label's own line.</summary>
    private static double Distance(FastScalarCandidate candidate, Line[] anchors, List<Line> lines)
    {
        // The first located line whose offsets fully contain the candidate is used; a candidate
        // spanning two lines matches none and costs infinity.
        Line? line = lines.FirstOrDefault(l => candidate.Start >= l.Start && candidate.End <= l.End);
        if (line is null)
            return double.PositiveInfinity;
        double best = double.PositiveInfinity;
        foreach (var anchor in anchors)
        {
            // A candidate on the label's own line is not ranked by this label, so the value next
            // to "INVOICE #" on one OCR line gets no position bonus from it.
            if (anchor.Page != line.Page || anchor == line)
                continue;
            // Using the taller of the two lines, with a floor of 1, keeps the ratios finite when a
            // polygon is very flat.
            double h = Math.Max(1, Math.Max(anchor.Bottom - anchor.Top, line.Bottom - line.Top));
            double gap = line.Top - anchor.Bottom, drift = Math.Abs(line.Left - anchor.Left);
            // Under the label: the top of the line may overlap the label's bottom by up to 0.3 of
            // a line height or sit up to 2.5 heights below it, and the left edges may differ by at
            // most 2 heights. With h = 10, gap 5 and drift 4 this costs 0.5 + 0.4 = 0.9.
            if (gap >= -0.3 * h && gap <= 2.5 * h && drift <= 2 * h)
                best = Math.Min(best, Math.Max(0, gap) / h + drift / h);
            double side = line.Left - anchor.Right, vertical = Math.Abs((line.Top + line.Bottom - anchor.Top - anchor.Bottom) / 2.0);
            // Beside the label: the line starts at or right of the label's right edge, within 12
            // heights, with centres at most half a height apart. Horizontal gaps are scaled by 4h,
            // so with h = 10 a side of 40 and vertical 0 cost 1.0, the same as one height of drift
            // under a label.
            if (side >= 0 && side <= 12 * h && vertical <= 0.5 * h)
                best = Math.Min(best, side / (4 * h) + vertical / h);
        }
        return best;
    }

    /// <summary>
    /// Comparing on lower-case ASCII letters and digits only lets "Invoice No." and "INVOICE #"
    /// both reduce to keys compared with the field name reduced the same way.
    /// </summary>
    private static string Key(string text) => new(text.ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());

    private static bool IsAnchor(string @field, string text)
    {
        string key = Key(text);
        // A few fields accept more than one printed label; every other field is anchored by a
        // label spelled like its own name.
        return Key(field) switch
        {
            "vendor" => key is "vendor" or "supplier",
            "employee" or "employeename" => key is "employee" or "employeename",
            "terms" => key is "terms" or "paymentterms",
            // The amount owed is printed as Total, Total Due, Amount Due or Grand Total.
            "total" => key is "total" or "totaldue" or "amountdue" or "grandtotal",
            _ => key == Key(field)
        };
    }
}
