using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

// The spellings a field's answers have been given. Fill asks whether the text it just read is among them.
internal static class FieldSpelling
{
    internal const int MostSpellings = 5000;

    private const int ShortestRunTogether = 5;
    private const int ShortestHalf = 2;

    // How many answers a field needs before it can be taken as one whose answers hold spaces.
    internal const int SpacedAnswers = 50;

    internal static string Key(string value)
    {
        return AnswerForm.Key(value);
    }

    // The spellings a batch of answers should be taken down under, or null when there are none. Only text
    // fields are learned. Empty and multi-line answers are skipped, as is any key that was spelled more than
    // one way. The most frequent spellings are kept, in ordinal order.
    internal static IReadOnlyList<string>? Learn(IEnumerable<string> answers, string kind)
    {
        if (!kind.Trim().Equals("text", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Ties on count are broken ordinally so the cut at MostSpellings picks the same spellings
        // every time; the kept ones are then re-sorted ordinally.
        List<string> spellings = answers.Select(answer => answer.Trim())
            .Where(answer => answer.Length > 0 && answer.IndexOfAny(['\n', '\r']) < 0)
            .GroupBy(Key)
            .Where(group => group.Key.Length > 0)
            .Select(group => (Spellings: group.Distinct(StringComparer.Ordinal).ToList(), Count: group.Count()))
            .Where(item => item.Spellings.Count == 1)
            .OrderByDescending(item => item.Count)
            .ThenBy(item => item.Spellings[0], StringComparer.Ordinal)
            .Take(MostSpellings)
            .Select(item => item.Spellings[0])
            .OrderBy(spelling => spelling, StringComparer.Ordinal)
            .ToList();
        return spellings.Count > 0 ? spellings : null;
    }

    // Whether a text field's answers, given enough of them, almost all hold a space.
    internal static bool LearnSpaced(IEnumerable<string> answers, string kind)
    {
        if (!kind.Trim().Equals("text", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        List<string> given = answers.Select(answer => answer.Trim()).Where(answer => answer.Length > 0).ToList();
        // At most one answer in a hundred may lack a space; with 200 answers, up to 2 may be
        // unspaced.
        return given.Count >= SpacedAnswers && given.Count(value => !value.Contains(' ')) * 100 <= given.Count;
    }

    // The learned spelling that matches the value's key; failing that, the value with run-together words
    // split as the pages' text splits them; failing that, the value unchanged.
    internal static string Spell(string value, IReadOnlyList<string>? spellings, IReadOnlyList<PageResult>? pages)
    {
        string trimmed = value.Trim();
        if (trimmed.Length == 0 || trimmed.IndexOfAny(['\n', '\r']) >= 0)
        {
            // Empty and multi-line values come back as given, untrimmed.
            return value;
        }

        if (spellings is { Count: > 0 })
        {
            string key = Key(trimmed);
            // Learn keeps one spelling per key, so at most one spelling can match here.
            string? exact = spellings.FirstOrDefault(spelling => Key(spelling) == key);
            if (exact is not null)
            {
                return exact;
            }
        }

        if (pages is not { Count: > 0 })
        {
            return value;
        }

        return Split(trimmed, spellings, pages);
    }

    // Splits each run-together word in two where the pages' lines show its two halves as neighbouring
    // words, in either order, and only where exactly one cut does so. Words found more than once on the
    // pages or among the learned spellings' parts are left as they are.
    private static string Split(string value, IReadOnlyList<string>? spellings, IReadOnlyList<PageResult> pages)
    {
        string[] words = value.Split(' ');
        // Returning here skips scanning the pages when no word could be split.
        if (!words.Where(RunTogether).Any())
        {
            return value;
        }

        // Parts of learned spellings are treated as known words that must not be split.
        HashSet<string> taken = new(spellings?.SelectMany(Parts) ?? [], StringComparer.Ordinal);
        Dictionary<string, int> counts = new(StringComparer.Ordinal);
        HashSet<(string Left, string Right)> pairs = [];
        foreach (OcrLine line in pages.SelectMany(page => page.Lines))
        {
            List<string> letters = Parts(line.Text).ToList();
            for (int i = 0; i < letters.Count; i++)
            {
                counts[letters[i]] = counts.GetValueOrDefault(letters[i]) + 1;
                if (i > 0)
                {
                    pairs.Add((letters[i - 1], letters[i]));
                }
            }
        }

        bool corrected = false;
        for (int i = 0; i < words.Length; i++)
        {
            string word = words[i];
            string upper = word.ToUpperInvariant();

            // The lookups use the upper-cased word because counts and taken hold upper-cased
            // parts. A word seen twice on the pages is taken as a real word and left whole.
            if (!RunTogether(word) || counts.GetValueOrDefault(upper) > 1 || taken.Contains(upper))
            {
                continue;
            }

            // Cuts run from 2 to Length - 2, so each half keeps at least two letters; a six-letter
            // word is tried at cuts 2, 3 and 4. A cut counts when the halves sit side by side on a
            // page line in either order.
            List<int> cuts = [.. Enumerable.Range(2, upper.Length - 4 + 1).Where(cut => pairs.Contains((upper[..cut], upper[cut..])) || pairs.Contains((upper[cut..], upper[..cut])))];
            if (cuts.Count == 1)
            {
                // The cut is applied to the word as read, so its letter case is kept.
                words[i] = word[..cuts[0]] + ' ' + word[cuts[0]..];
                corrected = true;
            }
        }

        // When nothing was split, the trimmed value is returned as is.
        return corrected ? string.Join(' ', words) : value;
    }

    private static bool RunTogether(string word) => word.Length >= ShortestRunTogether && word.All(char.IsLetter);

    private static IEnumerable<string> Parts(string text) => Regex.Split(text ?? "", @"[^\p{L}\p{N}]+")
        .Where(part => part.Length > 0)
        .Select(part => part.ToUpperInvariant());
}
