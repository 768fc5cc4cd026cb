/*
 * Picks, from sample texts, the most common printed spelling of a field label, allowing small
 * typing differences. Find splits each sample into trimmed lines, asks Match for a spelling on
 * each line and counts the results. Match strips an item number and anything after a colon, then
 * compares the letter-only upper-case forms by edit distance within Tolerance. Failing that, it
 * accepts a leading prefix that covers the label.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>Finds printed spellings that differ from a field's name by keyboard noise.</summary>
internal static class SetupPrintedLabels
{
    internal sealed record Found(string Spelling, int Samples);

    /// <summary>
    /// Returns null when the label has fewer than two letters or when no sample yields a match.
    /// Samples counts the texts that have at least one matching line, not the matching lines.
    /// </summary>
    internal static Found? Find(string label, IReadOnlyList<string> sampleTexts)
    {
        var target = Fold(label);
        if (target.Length < 2) return null;
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var samples = 0;
        foreach (var text in sampleTexts)
        {
            var matched = false;
            foreach (var line in Lines(text))
            {
                var spelling = Match(line, target);
                if (spelling is null) continue;
                counts[spelling] = counts.GetValueOrDefault(spelling) + 1;
                matched = true;
            }
            if (matched) samples++;
        }
        if (samples == 0) return null;
        // Spellings that fold exactly to the label win over near misses. Within the chosen pool
        // the highest count wins, and ties go to the ordinally smallest spelling.
        var exact = counts.Where(item => Fold(item.Key) == target).ToList();
        var pool = exact.Count > 0 ? exact : counts.ToList();
        var best = pool.OrderByDescending(item => item.Value).ThenBy(item => item.Key, StringComparer.Ordinal).First();
        return new Found(best.Key, samples);
    }

    /// <summary>
    /// Keeps letters only, upper-cased, so "Invoice No." and "INVOICE NO" both become INVOICENO.
    /// </summary>
    internal static string Fold(string value)
        => new(value.Where(char.IsLetter).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Gives the edits allowed for a label of this many letters: 0 for one or two letters, 1 for
    /// three to nine, then length/5, so 12 letters allow 2.
    /// </summary>
    internal static int Tolerance(int length) => Math.Max(length >= 3 ? 1 : 0, length / 5);

    /// <summary>
    /// Treats " | " as a line break as well as a newline, and drops blank lines and lines that
    /// start with "BLOCK ".
    /// </summary>
    private static IEnumerable<string> Lines(string text)
        => text.Split('\n').SelectMany(line => line.Split(" | ")).Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith("BLOCK ", StringComparison.Ordinal));

    internal static string? Match(string line, string target)
    {
        var text = StripItemNumber(line);
        var colon = text.IndexOf(':');
        if (colon > 0) text = text[..colon];
        text = text.Trim().TrimEnd(':').Trim();
        var folded = Fold(text);
        if (folded.Length == 0) return null;
        // A whole label within tolerance returns the trimmed text as printed.
        if (Distance(folded, target) <= Tolerance(target.Length)) return text;
        if (folded.Length <= target.Length) return null;
        // The prefix holds exactly the label's letter count. For example, target TOTAL and line
        // "Total Due" give folded TOTALDUE, which is too far for a whole match, but the prefix
        // "Total" ends before a space and folds to TOTAL, so "Total" is returned.
        var prefix = Prefix(text, target.Length);
        if ((prefix.Length == text.Length || !char.IsLetter(text[prefix.Length]))
            && folded.StartsWith(target, StringComparison.Ordinal)) return prefix;
        // Only labels of eight or more letters may match a prefix that has typos, and only when
        // that prefix stays within Tolerance.
        if (target.Length < 8 || Distance(folded[..target.Length], target) > Tolerance(target.Length)) return null;
        return prefix;
    }

    /// <summary>Removes a leading item number, with or without its point.</summary>
    internal static string StripItemNumber(string line)
    {
        // Only one or two leading digits count as an item number, optionally followed by one
        // letter, and a space must follow. "3a Wages" becomes "Wages", while "123 Main" and
        // "1.Total" stay unchanged.
        var index = 0;
        while (index < line.Length && char.IsDigit(line[index])) index++;
        if (index > 2 || index == 0) return line;
        if (index < line.Length && char.IsLetter(line[index]) && index + 1 < line.Length && line[index + 1] == ' ') index++;
        if (index >= line.Length || line[index] != ' ') return line;
        return line[(index + 1)..];
    }

    /// <summary>
    /// Returns the text up to and including its letters-th letter, or the whole text when it has
    /// fewer letters.
    /// </summary>
    private static string Prefix(string text, int letters)
    {
        var count = 0;
        for (var index = 0; index < text.Length; index++)
        {
            if (!char.IsLetter(text[index])) continue;
            if (++count == letters) return text[..(index + 1)];
        }
        return text;
    }

    /// <summary>
    /// Computes Levenshtein edit distance in two rolling rows. After each row the swap leaves the
    /// finished row in previous, so an empty left returns the length of right.
    /// </summary>
    internal static int Distance(string left, string right)
    {
        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        var current = new int[right.Length + 1];
        for (var i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= right.Length; j++)
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + (left[i - 1] == right[j - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }
        return previous[right.Length];
    }
}
