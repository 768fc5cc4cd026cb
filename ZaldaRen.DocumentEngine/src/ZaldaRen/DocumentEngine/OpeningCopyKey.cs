using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// Learns from pages a human labelled which printed label's value identifies a copy,
/// so that a change of that value marks a copy's opening page. The rule is a printed
/// label (or two joined ones), not a model.
internal static partial class OpeningCopyKey
{
    /// <summary>
    /// The header window's size in characters, counted from the start of the page text.
    /// </summary>
    private const int HeaderWindow = 800;

    internal const string LabelSeparator = " + ";

    // A label of up to three words, a colon or hash, then its value: 4-25 letters,
    // digits or hyphens, beginning with a letter or digit and carrying at least one
    // digit. The value may sit on the same line, the next one, or the one after.
    [GeneratedRegex(@"(?<label>[A-Za-z][A-Za-z0-9'.]*(?:[ \t]+[A-Za-z0-9][A-Za-z0-9'.]*){0,2})[ \t]*[:#][^A-Za-z0-9\n]*(?:\r?\n(?:[^0-9:\n]*\r?\n)?[^A-Za-z0-9\n]*)?(?<value>(?=[A-Za-z0-9-]*[0-9])[A-Za-z0-9][A-Za-z0-9-]{3,24})")]
    private static partial Regex LabelledValueRegex();

    /// Upper-cases a label, collapses whitespace to single spaces, drops punctuation,
    /// and folds OCR-confused digits to letters (0 -> O, 1 -> I, 5 -> S, 8 -> B) so
    /// different readings of one printed label meet.
    internal static string NormalizeLabel(string label)
    {
        var builder = new System.Text.StringBuilder(label.Length);
        string upper = label.ToUpperInvariant();
        for (int i = 0; i < upper.Length; i++)
        {
            char c = upper[i];
            if (char.IsWhiteSpace(c))
            {
                // Runs of whitespace become one space, and leading whitespace is dropped.
                if (builder.Length > 0 && builder[^1] != ' ')
                    builder.Append(' ');
                continue;
            }
            if (!char.IsLetterOrDigit(c))
                continue;
            builder.Append(c switch
            {
                '0' => 'O',
                '1' => 'I',
                '5' => 'S',
                '8' => 'B',
                _ => c,
            });
        }
        // Trim removes a trailing space left by whitespace at the end of the label.
        return builder.ToString().Trim();
    }

    /// Every (key, value) labelled line in a page's header window. Each label yields
    /// its word tails, shortest first ("MATCH ID" gives "ID" and "MATCH ID"), all
    /// bound to the upper-cased value.
    internal static IReadOnlyList<(string Key, string Value)> Candidates(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Array.Empty<(string, string)>();
        // Only the first HeaderWindow characters are searched, so labels lower on the page never
        // count.
        string window = text!.Substring(0, Math.Min(HeaderWindow, text.Length));
        var lines = new List<(string, string)>();
        foreach (Match match in LabelledValueRegex().Matches(window))
        {
            string[] words = NormalizeLabel(match.Groups["label"].Value)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string value = match.Groups["value"].Value.ToUpperInvariant();
            // Tails run shortest first, from the last word to the whole label, so a label of up to
            // three words yields up to three keys.
            for (int start = 1; start <= words.Length; start++)
                lines.Add((string.Join(' ', words[^start..]), value));
        }
        return lines;
    }

    /// The page's value for a learned key ("ID" or "MATCH ID + ID"): every label of
    /// the key must be found in the header window, either exactly or as the spaceless
    /// tail of a longer label, and the first match's value is taken. The values are
    /// joined in the key's order; null when any label is missing.
    internal static string? Key(string? text, string key)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var candidates = Candidates(text);
        var parts = new List<string>();
        foreach (string label in key.Split(LabelSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            // The tail fallback compares without spaces, so a learned "ID" matches a read "ORDER
            // ID" via "ORDERID". An exact label match is always tried first.
            string joined = label.Replace(" ", "", StringComparison.Ordinal);
            var exact = candidates.FirstOrDefault(item => item.Key.Equals(label, StringComparison.Ordinal));
            // A default tuple has a null Value, which signals that no candidate matched.
            if (exact.Value is null)
                exact = candidates.FirstOrDefault(item =>
                    item.Key.Replace(" ", "", StringComparison.Ordinal).EndsWith(joined, StringComparison.Ordinal));
            if (exact.Value is null)
                return null;
            parts.Add(exact.Value);
        }
        // The values are joined with ", ", while keys use LabelSeparator, so the two never mix.
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    /// A human's label for one page: its text, the text of the latest opening page
    /// before it, and whether the person marked it a copy's opening.
    internal sealed record Answer(string Text, string? PreviousOpeningText, bool Start);

    /// The copy-identifying key the answers share, or null when the pages carry none.
    /// A label must be carried by at least 4/5 of the pages; where a page and its
    /// previous opening both carry it, an equal value on a continuation counts as
    /// support, and a value change agreeing with the human's mark counts as visible,
    /// otherwise as a split. A label needs support of at least 3 and fewer splits than
    /// a quarter of its visible pages. Priority: fewest splits, then most visible
    /// pages, then the longest label. A second label may be joined to the winner.
    internal static string? Learn(IReadOnlyList<Answer> answers)
    {
        // With no answers there is nothing to learn, so null is returned.
        if (answers.Count == 0)
            return null;
        var perPage = answers
            .Select(answer => (
                answer,
                current: Candidates(answer.Text).GroupBy(item => item.Key).ToDictionary(group => group.Key, group => group.First().Value),
                previous: Candidates(answer.PreviousOpeningText).GroupBy(item => item.Key).ToDictionary(group => group.Key, group => group.First().Value)))
            .ToArray();
        // Labels carried by at least 4/5 of the sheets, in first-seen order.
        string[] labels = perPage
            .SelectMany(item => item.current.Keys)
            .GroupBy(label => label)
            .Where(group => group.Count() * 5 >= perPage.Length * 4)
            .Select(group => group.Key)
            .ToArray();
        string? best = null;
        int bestSplits = 0;
        int bestVisible = 0;
        // Careless counts continuations whose value changed, and only labels with zero careless
        // pages may be joined.
        var stats = new Dictionary<string, (int Support, int Careless)>(StringComparer.Ordinal);
        foreach (string label in labels)
        {
            int support = 0, visible = 0, splits = 0, careless = 0;
            foreach (var (answer, current, previous) in perPage)
            {
                if (!current.TryGetValue(label, out string? value)
                    || !previous.TryGetValue(label, out string? prior))
                    continue;
                bool same = value.Equals(prior, StringComparison.Ordinal);
                if (same && !answer.Start) support++;
                if (!same && !answer.Start) careless++;
                // A page is visible when the value change agrees with the mark: changed on an
                // opening, unchanged on a continuation. An unchanged opening or a changed
                // continuation is a split, and the changed continuation also counts as careless.
                if (same != answer.Start) visible++; else splits++;
            }
            // Stats are recorded before the filter, so a label that could not win may still be
            // joined as the second label.
            stats[label] = (support, careless);
            // Splits are rejected once they reach a quarter of the visible pages. With 8 visible
            // pages, 1 split passes (4 < 8) and 2 splits fail (8 >= 8).
            if (support < 3 || splits * 4 >= visible)
                continue;
            if (best is null || splits < bestSplits
                || (splits == bestSplits && (visible > bestVisible
                    || (visible == bestVisible && label.Length > best.Length))))
            {
                best = label;
                bestSplits = splits;
                bestVisible = visible;
            }
        }
        if (best is null)
            return null;
        // Two labels read differently when their per-page value columns differ. A page without the
        // label counts as empty, so equal labels that are missing on different pages still differ.
        string bestValues = RuleValuesFor(best);
        // A second label joins when it has support of at least 3, never changes on a
        // continuation, is not a tail of the winner nor the winner a tail of it, and
        // reads differently from the winner somewhere. Ties: most support, then the
        // longest label, then ordinal order.
        string? extra = stats
            .Where(item => item.Key != best
                && item.Value.Support >= 3 && item.Value.Careless == 0
                && !best.EndsWith(item.Key, StringComparison.Ordinal)
                && !item.Key.EndsWith(best, StringComparison.Ordinal)
                && RuleValuesFor(item.Key) != bestValues)
            .OrderByDescending(item => item.Value.Support)
            .ThenByDescending(item => item.Key.Length)
            .ThenBy(item => item.Key, StringComparer.Ordinal)
            .Select(item => item.Key)
            .FirstOrDefault();
        // The joined key is the form Key splits on LabelSeparator, for example "MATCH ID + ID".
        return extra is null ? best : best + LabelSeparator + extra;

        // The label's value on every page, one line per page.
        string RuleValuesFor(string label) => string.Join("\n", perPage.Select(item => item.current.GetValueOrDefault(label) ?? ""));
    }
}
