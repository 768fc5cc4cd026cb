/*
 * Learns which printed label usually sits before a field's answer, and uses it to spot documents
 * whose label or answer disagrees. Labels are found next to the value on page lines and reduced to
 * lowercase letters and digits. They are kept as versions only when one cluster dominates the
 * sample. Contradicts and Doubt then test a new document against the learned keys by suffix match,
 * and the first learned key is the dominant cluster.
 */
namespace ZaldaRen.DocumentEngine;

using System.Text.RegularExpressions;

/// <summary>Leaf-field label versions, derived from inert normaliser answers.</summary>
internal static class FieldLabel
{
    /// <summary>A version needs a strong cluster but not unanimity.</summary>
    internal const int AnswersNeeded = 8;

    /// <summary>Case and printed punctuation never make two labels different versions.</summary>
    internal static string Key(string label) => new([.. label
        .Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant)]);

    /// <summary>Spacing is not an answer difference.</summary>
    static string Normalize(string? text) =>
        string.Join(' ', (text ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    /// <summary>Finds the nearest printed label before a follow-on value.</summary>
    internal static string? Before(IReadOnlyList<PageResult> pages, string value)
    {
        // Comparison uses collapsed whitespace in upper case, so "12  34" and "12 34" match the
        // same line; a blank value never has a label.
        var target = Normalize(value);
        if (target.Length == 0)
            return null;
        foreach (var page in pages)
            for (var index = 0; index < page.Lines.Count; index++)
            {
                var line = Normalize(page.Lines[index].Text);
                // An exact line match settles the result. The first of up to three earlier lines
                // with a letter or digit is returned trimmed if it ends in a colon, otherwise
                // null, and no later line is tried.
                if (line == target)
                {
                    for (var previous = index - 1; previous >= Math.Max(0, index - 3); previous--)
                    {
                        var candidate = (page.Lines[previous].Text ?? "").Trim();
                        if (candidate.Any(char.IsLetterOrDigit))
                            return candidate.Length > 1 && candidate.EndsWith(':') ? candidate : null;
                    }
                    return null;
                }
                // For a value at the end of a line, the text before it becomes the label in
                // normalised form: the line "Invoice  no: 123" with value 123 gives "INVOICE NO:".
                // A prefix without a colon lets the scan continue.
                if (line.Length > target.Length && line.EndsWith(" " + target, StringComparison.Ordinal))
                {
                    var label = line[..^target.Length].TrimEnd();
                    if (label.Length > 1 && label.EndsWith(':'))
                        return label;
                }
            }
        return null;
    }

    /// <summary>A trustworthy version is a supermajority cluster with real support.</summary>
    internal static IReadOnlyList<string>? Learn(
        IEnumerable<(IReadOnlyList<PageResult> Pages, string Value)> answers)
    {
        // Documents without a label, and labels with no letters or digits, drop out before the
        // sample size is checked.
        var labels = answers.Select(answer => Before(answer.Pages, answer.Value)).OfType<string>()
            .Select(Key).Where(key => key!.Length > 0).ToList();
        if (labels.Count < AnswersNeeded)
            return null;
        var counts = labels.GroupBy(key => key).OrderByDescending(group => group.Count()).ToList();
        // The top cluster must hold at least 80% of labels: with 10 labels, 8 pass (40 ≥ 40) and 7
        // fail (35 < 40).
        if (counts[0].Count() * 5 < labels.Count * 4)
            return null;
        List<string> accepted = [];
        // Any cluster seen at least twice and making up 1% or more of labels is kept, in
        // descending count. The top cluster always qualifies, so it is always first.
        accepted.AddRange(counts.Where(group => group.Count() >= 2 && group.Count() * 100 >= labels.Count)
            .Select(group => group.Key)!);
        return accepted.AsReadOnly();
    }

    /// <summary>A printed label with another explicit answer is a new form version.</summary>
    internal static (string Label, string Answer)? Contradicts(
        IReadOnlyList<PageResult> pages, string value, IReadOnlyList<string> labels, Func<string, bool>? couldAnswer = null)
    {
        // A value with no run of three or more letters or digits cannot be compared and is never
        // called contradicted.
        if (labels.Count == 0 || Words(value) is not { Count: > 0 } words) return null;
        // Only the dominant version is searched for, and by suffix, so "Customer invoice no:"
        // matches a learned "invoiceno".
        var learned = labels[0];
        var valueKey = AnswerForm.Key(value);
        (string Label, string Answer)? printed = null;
        foreach (var page in pages)
            for (var index = 0; index < page.Lines.Count; index++)
            {
                var text = (page.Lines[index].Text ?? "").Trim();
                string? label = null, answer = null;
                // A label alone on its line takes its answer from the first of the next three
                // lines that is neither blank nor itself a label.
                if (text.EndsWith(':') && Key(text)!.EndsWith(learned, StringComparison.Ordinal))
                {
                    label = text;
                    answer = page.Lines.Skip(index + 1).Take(3)
                        .Select(line => (line.Text ?? "").Trim()).FirstOrDefault(next => next.Length > 0 && !next.EndsWith(':'));
                }
                else
                {
                    var colon = text.IndexOf(':');
                    if (colon > 0 && Key(text[..(colon + 1)])!.EndsWith(learned, StringComparison.Ordinal) &&
                        text[(colon + 1)..].Trim() is { Length: > 0 } same && !same.EndsWith(':'))
                    {
                        (label, answer) = (text[..(colon + 1)], same);
                    }
                }
                if (answer is not null)
                {
                    // Answers the caller's test rejects count as neither agreement nor
                    // contradiction.
                    if (couldAnswer is not null && !couldAnswer(answer)) continue;
                    var printedKey = AnswerForm.Key(answer)!;
                    // A printed answer that shares a word with the value, in either direction,
                    // clears the whole document. Otherwise the first disagreeing label and answer
                    // found are reported.
                    if (words.Any(word => printedKey.Contains(word, StringComparison.Ordinal)) ||
                        Words(answer).Any(word => valueKey.Contains(word, StringComparison.Ordinal)))
                        return null;
                    printed ??= (label!, answer);
                }
            }
        return printed;
    }

    /// <summary>A significant word boundary avoids treating part of a larger answer as a match.</summary>
    static List<string> Words(string text) =>
        [.. System.Text.RegularExpressions.Regex.Matches(text.ToUpperInvariant(), @"[\p{L}\p{N}]{3,}")
            .Select(match => match.Value)];

    /// <summary>The printed label, but only when it matches none of the learned versions.</summary>
    internal static string? Doubt(
        IReadOnlyList<PageResult> pages, string value, IReadOnlyList<string> labels)
    {
        var printed = Before(pages, value);
        // Returns the label only when no learned version ends it; an absent label, or one with no
        // letters or digits, gives null.
        return printed is not null && Key(printed) is { Length: > 0 } key &&
            !labels.Any(learned => key.EndsWith(learned, StringComparison.Ordinal))
                ? printed : null;
    }
}
