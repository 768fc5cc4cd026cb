using System.Globalization;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

internal sealed record DateEvidenceResolution(string Value, FieldInterpretation Interpretation);

internal static partial class DateEvidenceReconciler
{
    private const string AmbiguousDateMessage = "Date order is unclear. Enter it like 2026-07-30.";

    internal static DateEvidenceResolution Reconcile(
        string kind,
        string value,
        IReadOnlyList<PageResult> pages,
        int evidencePageNumber,
        IReadOnlyList<int> evidenceLineIndexes,
        NumericDateOrder? explicitOrder = null,
        CultureInfo? workstationCulture = null,
        DateOrder? jobDateOrder = null)
    {
        var isDate = kind.Trim().Equals("date", StringComparison.OrdinalIgnoreCase);
        // Unless a culture is given, a date is read in the order the
        // job's documents have stated.
        var culture = workstationCulture
            ?? (isDate ? JobDateOrder.For(jobDateOrder) : CultureInfo.CurrentCulture);
        var returned = new DateEvidenceResolution(
            value,
            FieldValueInterpreter.Interpret(kind, value, culture));
        if (!isDate || string.IsNullOrWhiteSpace(value) ||
            evidenceLineIndexes is null || evidenceLineIndexes.Count == 0)
            return returned;

        var citedPages = pages.Where(page => page.Number == evidencePageNumber).ToList();
        // Zero or several pages carrying the cited number leave the evidence unclear, so the plain
        // interpretation is kept.
        if (citedPages.Count != 1) return returned;

        var citedPage = citedPages[0];
        var printed = evidenceLineIndexes
            .Distinct()
            .Where(index => index >= 0 && index < citedPage.Lines.Count)
            .Select(index => TryReadWholeNumericDate(citedPage.Lines[index].Text, out var date) ? date : null)
            .OfType<PrintedNumericDate>()
            .ToList();
        if (printed.Count == 0)
        {
            // No full-date line is cited. The completion step may cite a
            // compact 07/09/26 form; treat that as a complete date only
            // when the order read for this job gives the same date.
            return ShortYearForm(
                       value, citedPage, evidenceLineIndexes, pages,
                       explicitOrder, culture)
                ?? returned;
        }
        // Two cited lines that both hold dates could disagree, so only a single printed date is
        // reconciled.
        if (printed.Count != 1) return returned;

        var cited = printed[0];
        // PossibleDates lists the month-first reading before the day-first one and drops the
        // second when both give the same day, so 03/03/2026 yields one date and 13/05/2026 yields
        // only the day-first one.
        var possibleDates = PossibleDates(cited).ToList();
        // A reading is the cited date only when it is the printed text, or
        // when it is one of the dates the printed digits can stand for.
        if (possibleDates.Count == 0 || !ReadingCouldReferTo(value, cited, possibleDates))
            return returned;

        var interpretedValue = cited.Text;
        // Documents in a job almost always use one date order. Prefer that order over the
        // operator's workstation culture when there is no contrary printed evidence.
        // Conflicting printed orders leave the order unknown.
        var inferredOrder = InferConsistentOrder(pages, out var conflictingOrders);
        // An explicit order wins, then the order the job's printed dates show, then the culture's
        // order; once two printed lines disagree the culture is not consulted and the date ends as
        // a warning.
        var order = explicitOrder ??
                    inferredOrder ??
                    (conflictingOrders ? null : DateOrderForCulture(culture));
        if (order is not null && TryDateForOrder(cited, order.Value, out var castDate))
        {
            return new DateEvidenceResolution(
                interpretedValue,
                new FieldInterpretation(
                    castDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    "valid",
                    null));
        }

        return new DateEvidenceResolution(
            interpretedValue,
            new FieldInterpretation(
                null,
                "warning",
                AmbiguousDateMessage));
    }

    private static DateEvidenceResolution? ShortYearForm(
        string value,
        PageResult citedPage,
        IReadOnlyList<int> evidenceLineIndexes,
        IReadOnlyList<PageResult> pages,
        NumericDateOrder? explicitOrder,
        CultureInfo culture)
    {
        // A year-first culture says nothing about day and month order for a two-digit form, so the
        // compact reading is refused there and the caller's own interpretation is returned.
        if (!DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ||
            JobDateOrder.StatesYearFirst(culture))
            return null;

        var printed = evidenceLineIndexes
            .Distinct()
            .Where(index => index >= 0 && index < citedPage.Lines.Count)
            .Select(index => TryReadWholeNumericDate(
                citedPage.Lines[index].Text,
                ShortYearDateTokenRegex(),
                out var date)
                    ? date
                    : null)
            .OfType<PrintedNumericDate>()
            .ToList();
        if (printed.Count != 1) return null;

        var inferredOrder = InferConsistentOrder(pages, out var conflictingOrders);
        var order = explicitOrder ??
                    inferredOrder ??
                    (conflictingOrders ? null : DateOrderForCulture(culture));
        // The compact form is accepted only when the job's order gives exactly the date the
        // reading already holds; for example, 07/09/26 read day-first must match a reading of
        // 2026-09-07.
        if (order is null ||
            !TryDateForOrder(printed[0], order.Value, out var castDate) ||
            castDate != parsed)
            return null;

        return new DateEvidenceResolution(
            printed[0].Text,
            new FieldInterpretation(
                parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                "valid",
                null));
    }

    internal static NumericDateOrder? DateOrderForCulture(CultureInfo culture)
    {
        // Order comes from where 'M' and 'd' first appear in the short pattern. "dd/MM/yyyy" has d
        // at 0 and M at 3, so it reads day-first; a pattern lacking either gives no order.
        var pattern = culture.DateTimeFormat.ShortDatePattern;
        var month = PatternComponentIndex(pattern, 'M');
        var day = PatternComponentIndex(pattern, 'd');
        return month < 0 || day < 0 || month == day
            ? null
            : (month < day ? NumericDateOrder.MonthDay : NumericDateOrder.DayMonth);
    }

    private static int PatternComponentIndex(string pattern, char component)
    {
        var quoted = false;
        for (var index = 0; index < pattern.Length; index++)
        {
            var current = pattern[index];
            // A backslash escapes the next character, so that character is skipped and never
            // counted as a component.
            if (current == '\\') { index++; continue; }
            // Quoted text is literal, so a letter inside quotes is not taken as a date component;
            // one flag covers both quote marks.
            if (current == '"' || current == '\'') { quoted = !quoted; continue; }
            if (!quoted && current == component) return index;
        }
        return -1;
    }

    private static NumericDateOrder? InferConsistentOrder(
        IReadOnlyList<PageResult> pages,
        out bool conflictingOrders)
    {
        conflictingOrders = false;
        var orders = new HashSet<NumericDateOrder>();
        foreach (var line in pages.SelectMany(page => page.Lines))
        {
            if (!TryReadWholeNumericDate(line.Text, out var date)) continue;
            // A component above 12 can only be the day, which shows the
            // order that line was printed in.
            if (date.First > 12 && date.Second <= 12 &&
                TryDateForOrder(date, NumericDateOrder.DayMonth, out _))
                orders.Add(NumericDateOrder.DayMonth);
            else if (date.Second > 12 && date.First <= 12 &&
                     TryDateForOrder(date, NumericDateOrder.MonthDay, out _))
                orders.Add(NumericDateOrder.MonthDay);
            // Stopping at the second order found is enough, because the set can only grow and any
            // later line leaves the result as a conflict.
            if (orders.Count > 1)
            {
                conflictingOrders = true;
                return null;
            }
        }
        return orders.Count == 1 ? orders.Single() : null;
    }

    private static IEnumerable<DateOnly> PossibleDates(PrintedNumericDate value)
    {
        // For identical inputs this preserves the caller's month-first fallback.
        if (TryDateForOrder(value, NumericDateOrder.MonthDay, out var monthDay))
            yield return monthDay;
        if (TryDateForOrder(value, NumericDateOrder.DayMonth, out var dayMonth) &&
            dayMonth != monthDay)
            yield return dayMonth;
    }

    private static bool ReadingCouldReferTo(
        string reading,
        PrintedNumericDate cited,
        IReadOnlyList<DateOnly> possibleDates)
    {
        // The reading may be the cited text itself.
        if (CollapseNumericDate(reading).Equals(CollapseNumericDate(cited.Text), StringComparison.Ordinal))
            return true;
        if (TryReadWholeNumericDate(reading, out var exactPrint) &&
            exactPrint.First == cited.First && exactPrint.Second == cited.Second &&
            exactPrint.Year == cited.Year)
            return true;
        // An ISO reading matches when it is any date the digits can stand for, even if the order
        // settled later then gives a different date.
        return DateOnly.TryParseExact(reading.Trim(), "yyyy-MM-dd",
                   CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) &&
               possibleDates.Contains(parsed);
    }

    private static bool TryDateForOrder(
        PrintedNumericDate value,
        NumericDateOrder order,
        out DateOnly date)
    {
        var month = order == NumericDateOrder.MonthDay ? value.First : value.Second;
        var day = order == NumericDateOrder.MonthDay ? value.Second : value.First;
        // DateOnly throws for a month or day out of range, such as month 13 or 31 April, and that
        // marks the order as impossible for these digits.
        try
        {
            date = new DateOnly(value.Year, month, day);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            date = default;
            return false;
        }
    }

    // The numeric date shapes the printed source offers: two numbers and a
    // year, separated by the same slash or dash twice.
    private static bool TryReadWholeNumericDate(string text, out PrintedNumericDate date) =>
        TryReadWholeNumericDate(text, NumericDateTokenRegex(), out date);

    private static bool TryReadWholeNumericDate(
        string text,
        Regex token,
        out PrintedNumericDate date)
    {
        var matches = token.Matches(text);
        // Two or more date tokens on one line leave the choice between them unclear, so such a
        // line is not read as a date.
        if (matches.Count != 1)
        {
            date = null;
            return false;
        }

        var match = matches[0];
        // The cited line must be the date and nothing else. Lawful
        // punctuation and spaces may surround it; a letter or digit is
        // stray content, and then the evidence is not a clean date.
        var unmatched = text.Remove(match.Index, match.Length);
        // NumberStyles.None rejects signs and spaces, and the regex already limits each group to
        // digits, so these parses fail only in unusual cases.
        if (unmatched.Any(char.IsLetterOrDigit) ||
            !int.TryParse(match.Groups["first"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var first) ||
            !int.TryParse(match.Groups["second"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var second) ||
            !int.TryParse(match.Groups["year"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var year))
        {
            date = null;
            return false;
        }

        date = new PrintedNumericDate(
            match.Value.Trim(),
            first,
            second,
            // A two-digit year is expanded by the invariant calendar's rule.
            CultureInfo.InvariantCulture.Calendar.ToFourDigitYear(year));
        return true;
    }

    /// <summary>
    /// Spaces are removed and dashes turned into slashes, so "07 - 09 - 2026" and "07/09/2026"
    /// compare as the same text.
    /// </summary>
    private static string CollapseNumericDate(string value) =>
        Regex.Replace(value.Trim(), @"\s+", string.Empty).Replace('-', '/');

    /// <summary>
    /// The back-reference makes both separators match, so 07/09-2026 is not a date; the lookarounds
    /// keep a token from starting or ending inside a longer run of digits.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(?<first>\d{1,2})\s*(?<separator>[/-])\s*(?<second>\d{1,2})\s*\k<separator>\s*(?<year>\d{4})(?!\d)", RegexOptions.CultureInvariant)]
    private static partial Regex NumericDateTokenRegex();

    // A complete year that the source printed in two digits.
    [GeneratedRegex(@"(?<!\d)(?<first>\d{1,2})\s*(?<separator>[/-])\s*(?<second>\d{1,2})\s*\k<separator>\s*(?<year>\d{2})(?!\d)", RegexOptions.CultureInvariant)]
    private static partial Regex ShortYearDateTokenRegex();

    private sealed record PrintedNumericDate(string Text, int First, int Second, int Year);
}
