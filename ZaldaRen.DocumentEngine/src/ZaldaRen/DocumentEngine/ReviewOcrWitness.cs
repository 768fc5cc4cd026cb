using System.Globalization;
namespace ZaldaRen.DocumentEngine;
/// <summary>
/// The independent OCR witness for a proposed value. A value the model returns must be
/// verifiable AGAINST THE PAGE by a recognizer that never saw the model's output: the
/// deterministic OCR layer of the same page. It relates the value to where it WAS FOUND
/// rather than where the model says it came from.
/// </summary>
internal static class ReviewOcrWitness
{
    /// <summary>
    /// Row matching allows up to 12 lines; ordinary values allow 3, because a row's cells may each
    /// sit on their own line.
    /// </summary>
    const int MinimumCharacters = 4, MinimumAcrossLines = 6, MaximumLinesAcross = 3, MaximumRowLines = 12, MaximumTokens = 3;
    internal static bool IsCanonicalKind(string kind)
        => kind.Trim().ToLowerInvariant() is "date" or "currency" or "number" or "decimal" or "integer" or "percentage";
    /// <summary>Reads the page as a set, and resolves it once per kind.</summary>
    internal static Page Read(DocumentResult document, IEnumerable<string> kinds)
    {
        // Recognized lines are preferred. The raw page text split on newlines is used only for
        // pages with no line list.
        var raw = document.Pages
            .SelectMany(page => page.Lines.Count > 0 ? page.Lines.Select(line => line.Text) : (page.Text ?? "").Split('\n'))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToArray();
        // Canonical sets are built from the unsquashed lines, because the interpreter needs the
        // original separators and spacing. Each distinct kind is resolved once here instead of
        // once per lookup.
        var canonical = kinds.Where(IsCanonicalKind).Select(kind => kind.Trim().ToLowerInvariant()).Distinct()
            .ToDictionary(kind => kind, kind => (IReadOnlySet<string>)CanonicalValues(kind, raw), StringComparer.OrdinalIgnoreCase);
        // Lines that squash to nothing are dropped so they never take up a slot in an across-lines
        // window.
        return new Page(raw.Select(ReviewWitness.Squash).Where(line => line.Length > 0).ToArray(), canonical);
    }
    // A PLAIN set of independently-canonicalized lines and candidate windows — never a
    // containment test against the page text. Containment would match a number INSIDE another
    // (1,234.50 inside 11,234.50), reintroducing the false accept in a new place.
    static HashSet<string> CanonicalValues(string kind, IEnumerable<string> lines)
    {
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines)
            foreach (string candidate in Candidates(line))
                if (Canonical(kind, candidate) is { } canonical) values.Add(canonical);
        return values;
    }
    // The whole line, its part after a colon, and every run of three words or fewer. Bounded,
    // so a long line costs a few hundred comparisons rather than a quadratic scan.
    static IEnumerable<string> Candidates(string line)
    {
        yield return line.Trim();
        int colon = line.LastIndexOf(':');
        if (colon >= 0 && colon < line.Length - 1) yield return line[(colon + 1)..].Trim();
        string[] tokens = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        for (int start = 0; start < tokens.Length; start++)
            for (int count = 1; count <= MaximumTokens && start + count <= tokens.Length; count++)
                yield return string.Join(' ', tokens, start, count);
    }
    /// <summary>Whether the value is specific enough to demand physical proof, rather than fail open.</summary>
    internal static bool Checkable(string value) => ReviewWitness.Squash(value).Length >= MinimumCharacters;
    internal static bool OnPage(string kind, string value, Page page)
    {
        string squashed = ReviewWitness.Squash(value);
        // A value this short is never confirmed. Callers use Checkable to tell this apart from a
        // real miss.
        if (squashed.Length < MinimumCharacters) return false;
        if (InOneLine(squashed, page) || AcrossLines(squashed, page)) return true;
        // A multi-line value counts as found when each of its lines appears whole inside some page
        // line, in any order.
        string[] parts = value.Split('\n').Select(ReviewWitness.Squash).Where(part => part.Length > 0).ToArray();
        if (parts.Length > 1 && parts.All(part => InOneLine(part, page))) return true;
        // The canonical fallback runs last and only for numeric or date kinds. For example, a
        // model value of "1234.5" can match a page value of "1,234.50" through their shared
        // canonical form.
        return IsCanonicalKind(kind)
            && page.Canonical.TryGetValue(kind.Trim(), out var values)
            && Canonical(kind, value) is { } canonical
            && values.Contains(canonical);
    }
    static string? Canonical(string kind, string value)
    {
        var interpreted = FieldValueInterpreter.Interpret(kind, value);
        // An invalid interpretation yields no canonical form, so it can never match anything in
        // the page set.
        string? canonical = interpreted is { Status: not "invalid" } ? interpreted.CanonicalValue : null;
        // Non-numeric canonical values such as dates are returned as they are. Numbers lose
        // trailing zeros, so "12.50" becomes "12.5".
        if (canonical is null) return null;
        // Strips trailing zeros, so a page value and a model value in a different scale
        // compare equal.
        return decimal.TryParse(canonical, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number)
            ? (number / 1.0000000000000000000000000000M).ToString(CultureInfo.InvariantCulture)
            : canonical;
    }
    static bool InOneLine(string key, Page page)
        => page.Lines.Any(line => line.Contains(key, StringComparison.Ordinal));
    /// <summary>
    /// Whether an extracted ROW — a list, a beneficial-ownership register — appears on the
    /// page, even though OCR ordered each cell on its own line and a column of names and a
    /// column of percentages therefore never sit on one line together.
    ///
    /// A row may span more content lines than its own text has tokens, since each word may be its own.
    /// </summary>
    internal static bool RowOnPage(string row, Page page)
    {
        string squashed = ReviewWitness.Squash(row);
        if (squashed.Length < MinimumCharacters) return false;
        // A null row counts as zero tokens. The window is tokens + 2 capped at 12, so a 4-token
        // row may span 6 lines.
        int tokens = (row ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        return InOneLine(squashed, page) || AcrossLines(squashed, page, Math.Min(MaximumRowLines, tokens + 2));
    }
    static bool AcrossLines(string key, Page page, int lines = MaximumLinesAcross)
    {
        // A value quoted from ACROSS consecutive content lines, joined without gaps, at most
        // `lines` of them. Below MinimumAcrossLines an across-lines reconstruction of the
        // short key could only collide by chance, so it must still appear INSIDE ONE LINE.
        if (key.Length < MinimumAcrossLines) return false;
        // Every start line is tried, so the cost is the number of lines times the window size.
        for (int start = 0; start < page.Lines.Count; start++)
        {
            string joined = page.Lines[start];
            // The window starts at two lines, because a match inside a single line is handled by
            // InOneLine. The condition end < start + lines keeps the window to at most `lines`
            // lines.
            for (int end = start + 1; end < page.Lines.Count && end < start + lines; end++)
            {
                joined += page.Lines[end];
                if (joined.Contains(key, StringComparison.Ordinal)) return true;
            }
        }
        return false;
    }
    internal sealed record Page(IReadOnlyList<string> Lines, IReadOnlyDictionary<string, IReadOnlySet<string>> Canonical)
    {
        internal static readonly Page Empty = new(Array.Empty<string>(), new Dictionary<string, IReadOnlySet<string>>());
    }
}
