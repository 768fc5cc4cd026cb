using System.Buffers;
using System.Globalization;
using System.Text;

namespace ZaldaRen.DocumentEngine;

/// <summary>A field's evidence scrolls to the characters its value rides.</summary>
public static class FieldWordCitation
{
    // A value is its tokens, never its blanks: a grid with no border line
    // splits a number into loose groups, and the scroll must still land on
    // the figure the reviewer reads.
    private const double TokenShare = 0.6;
    private const int TokenWindow = 12;

    /// <summary>
    /// Recomputes each field's word indexes from its evidence lines against its
    /// evidence page's words, copying the list only when an index set changes.
    /// </summary>
    public static IReadOnlyList<FieldResult> Attach(
        IReadOnlyList<FieldResult> fields,
        IReadOnlyList<PageResult> pages)
    {
        // The list is copied only on the first change, so an unchanged input is returned as the
        // same instance.
        FieldResult[]? copy = null;
        for (var f = 0; f < fields.Count; f++)
        {
            var field = fields[f];
            // If several pages share a number, the first one wins. If no page matches, the field
            // gets null indexes.
            var page = pages.FirstOrDefault(candidate => candidate.Number == field.EvidencePageNumber);
            // Barcode, lookup and mark evidence carry no words to cite.
            var indexes = field.BarcodeEvidence is null && field.LookupEvidence is null &&
                          field.MarkEvidence is null && page is not null &&
                          field.EvidenceLineIndexes is { Count: > 0 }
                ? Locate(page.Words, field.EvidenceLineIndexes, field.Value) : null;
            // Null and an empty list count as different, so a field that loses its citation is
            // rewritten.
            if (!SameIndexes(indexes, field.EvidenceWordIndexes))
                (copy ??= fields.ToArray())[f] = field with { EvidenceWordIndexes = indexes };
        }
        return copy ?? fields;
    }

    /// <summary>The word indexes whose collapsed letters are one contiguous run containing the value's.</summary>
    public static IReadOnlyList<int>? Locate(
        IReadOnlyList<OcrWord> words, IReadOnlyList<int> lineIndexes, string? value)
    {
        var lines = lineIndexes.ToHashSet();
        // Duplicate line indexes collapse here. A value with no letter or digit gets no citation.
        if (lines.Count == 0 || Key(value ?? "").Length == 0) return null;
        var candidates = Enumerable.Range(0, words.Count)
            .Where(index => lines.Contains(words[index].LineIndex)).ToArray();
        return Spell(words, candidates, value);
    }

    private static string Key(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var rune in text.Normalize(NormalizationForm.FormKC).ToLower(CultureInfo.InvariantCulture).EnumerateRunes())
            if (Rune.IsLetter(rune) || Rune.IsNumber(rune)) builder.Append(rune.ToString());
        return builder.ToString();
    }

    /// <summary>
    /// The words covered by every occurrence of the value's collapsed letters
    /// that starts and ends on a token edge within the candidates' collapsed
    /// letters. Otherwise the shortest window of at most TokenWindow words that
    /// holds every piece of the value densely enough. Null when neither exists.
    /// </summary>
    private static IReadOnlyList<int>? Spell(
        IReadOnlyList<OcrWord> words, IReadOnlyList<int> candidates, string? value)
    {
        var target = Key(value ?? "");
        if (target.Length == 0 || candidates.Count == 0) return null;

        var buffer = new StringBuilder();
        var wordOfChar = new List<int>();
        var atWordStart = new List<bool>();
        var atWordEnd = new List<bool>();
        for (var k = 0; k < candidates.Count; k++)
        {
            var text = words[candidates[k]].Text;
            // Each rune is its own token, so an edge means the neighbouring rune in the same word
            // has no letter or digit. Word boundaries are always edges.
            var tokens = text.Normalize(NormalizationForm.FormKC)
                             .ToLower(CultureInfo.InvariantCulture).EnumerateRunes()
                             .Select(rune => rune.ToString()).ToArray();
            for (var ti = 0; ti < tokens.Length; ti++)
            {
                var token = Key(tokens[ti]);
                if (token.Length == 0) continue;
                // A char is an edge when the neighbouring rune carries no letter or digit.
                var leadingEdge = ti == 0 || Key(tokens[ti - 1]).Length == 0;
                var trailingEdge = ti == tokens.Length - 1 || Key(tokens[ti + 1]).Length == 0;
                for (var c = 0; c < token.Length; c++)
                {
                    wordOfChar.Add(k);
                    atWordStart.Add(c == 0 && leadingEdge);
                    atWordEnd.Add(c == token.Length - 1 && trailingEdge);
                }
                buffer.Append(token);
            }
        }

        var line = buffer.ToString();
        // Candidates are in ascending page order, so the set returns each word once, in page
        // order, even when occurrences share words.
        var exact = new SortedSet<int>();
        for (var start = line.IndexOf(target, StringComparison.Ordinal); start >= 0;)
        {
            var end = start + target.Length - 1;
            if (atWordStart[start] && atWordEnd[end])
            {
                // This takes every candidate word between the first and last matched char,
                // including words whose letters sit inside the match.
                for (var w = wordOfChar[start]; w <= wordOfChar[end]; w++)
                    exact.Add(candidates[w]);
                // Moving start to the match's last char makes the next search begin after it, so
                // accepted occurrences never overlap. A rejected occurrence advances by one char
                // only.
                start = end;
            }
            start = start + 1 < line.Length ? line.IndexOf(target, start + 1, StringComparison.Ordinal) : -1;
        }
        if (exact.Count > 0) return exact.ToArray();

        var pieces = SplitTokens(value ?? "");
        // A value with fewer than two pieces could only match exactly, so there is nothing more to
        // try.
        if (pieces.Count < 2) return null;
        var matchedLetters = pieces.Sum(piece => piece.Length);
        var keys = candidates.Select(index => Key(words[index].Text)).ToArray();
        (int From, int To, int Length)? best = null;
        for (var from = 0; from < keys.Length; from++)
        {
            // A window must start on a word that contains some piece, which keeps leading filler
            // out of the span.
            if (keys[from].Length == 0 || !pieces.Any(piece => keys[from].Contains(piece, StringComparison.Ordinal)))
                continue;
            for (var to = from; to < Math.Min(keys.Length, from + TokenWindow); to++)
            {
                var window = string.Concat(keys[from..(to + 1)]);
                if (!pieces.All(piece => window.Contains(piece, StringComparison.Ordinal))) continue;
                // Both branches stop at the first window that holds every piece, because adding
                // more words only makes it longer. The share is letters matched over window
                // letters. For pieces "12" and "345" (5 letters), the window "12a345" gives 5/6 ≈
                // 0.83 and is kept. A 9-letter window gives 5/9 ≈ 0.56 and ends the search from
                // this start.
                if ((double)matchedLetters / window.Length < TokenShare || best is not null && window.Length >= best.Value.Length) break;
                best = (from, to, window.Length);
                break;
            }
        }
        if (best is not { } span) return null;
        // The span counts positions in the candidate list. Words on uncited lines between them are
        // never included.
        return candidates.Skip(span.From).Take(span.To - span.From + 1).ToArray();
    }

    private static List<string> SplitTokens(string value)
    {
        var pieces = new List<string>();
        var piece = new StringBuilder();
        foreach (var rune in value.Normalize(NormalizationForm.FormKC).ToLower(CultureInfo.InvariantCulture).EnumerateRunes())
        {
            if (Rune.IsLetter(rune) || Rune.IsNumber(rune)) piece.Append(rune.ToString());
            else if (piece.Length > 0) { pieces.Add(piece.ToString()); piece.Clear(); }
        }
        if (piece.Length > 0) pieces.Add(piece.ToString());
        return pieces;
    }

    private static bool SameIndexes(IReadOnlyList<int>? left, IReadOnlyList<int>? right)
        => left is null ? right is null : right is not null && left.SequenceEqual(right);
}
