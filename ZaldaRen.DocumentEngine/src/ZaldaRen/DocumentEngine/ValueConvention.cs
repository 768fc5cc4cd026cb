using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>A learned way of writing one kind of answer down and the number of reading structures it was confirmed on.</summary>
internal sealed record ConventionEntry(
    string Key,
    IReadOnlyList<string> Template,
    int Support,
    int Against
);

/// <summary>The conventions observed across one client's confirmed answers, frozen and stamped for reproducibility.</summary>
internal sealed record ConventionSpec(IReadOnlyList<ConventionEntry> Entries);

/// <summary>
/// Writes a text answer out the way this client writes it down, learned from data instead of from
/// a rule in code.
///
/// A convention stands only while it beats returning the reading unchanged on the confirmed answers.
/// </summary>
internal static partial class ValueConvention
{
    /// <summary>The price of one misnormalisation against the credit of one confirmed reproduction.</summary>
    private const int Price = 4;

    /// <summary>
    /// Letters, digits and everything else form separate runs, so "AB12-3" splits into "AB", "12",
    /// "-", "3".
    /// </summary>
    [GeneratedRegex(@"\p{L}+|\p{N}+|[^\p{L}\p{N}]+", RegexOptions.CultureInvariant)]
    private static partial Regex Run();

    /// <summary>Text answers are the convention's to shape; dates, numbers and references keep their own normalisation.</summary>
    internal static bool Applies(string kind) =>
        kind.Trim().Equals("text", StringComparison.OrdinalIgnoreCase);

    private static List<string> Runs(string value) =>
        Run().Matches(value.Trim()).Select(match => match.Value).ToList();

    /// <summary>
    /// Matches are never empty, so run[0] is always present.
    /// </summary>
    private static bool IsWord(string run) => char.IsLetterOrDigit(run[0]);

    /// <summary>The structure class of a value: words, digit runs and symbol runs, so "ISA 2022/2023" and "(AIM) Limited" are each one pattern however the document spells its numbers.</summary>
    internal static string Structure(string value) =>
        string.Join("\u001F", Runs(value).Select(run => !IsWord(run) ? run : char.IsDigit(run[0]) ? "9" : "A"));

    /// <summary>
    /// How each word of the answer could have been written from the reading, or null when the two do
    /// not align word for word. Every choice is kept rather than one that happens to win, so the
    /// learner can count the candidates.
    /// </summary>
    private static List<HashSet<string>>? Options(string reading, string answer)
    {
        var readingRuns = Runs(reading);
        var answerRuns = Runs(answer);
        var readingWords = readingRuns.Where(IsWord).ToList();
        var answerWords = answerRuns.Where(IsWord).ToList();
        // A reading with no words has nothing to shape.
        if (readingWords.Count == 0 || readingWords.Count != answerWords.Count)
        {
            // A different number of words, or none at all, is a rewording that writing cannot explain.
            return null;
        }

        var glue = new List<string>();
        var between = new StringBuilder();
        foreach (var run in answerRuns)
        {
            if (IsWord(run))
            {
                // The passage gathered before each word is closed here, so glue ends up with one
                // more entry than there are words. The trimmed answer has no outer whitespace, but
                // outer punctuation is kept.
                glue.Add(between.ToString());
                between.Clear();
            }
            else
            {
                between.Append(run);
            }
        }

        glue.Add(between.ToString());

        var shaped = new List<HashSet<string>>();
        for (var i = 0; i < readingWords.Count; i++)
        {
            var word = readingWords[i];
            var value = answerWords[i];
            var choices = new HashSet<string>(StringComparer.Ordinal);
            foreach (var suffix in new[] {"", "0"})
            {
                // The "0" variant tries the word with leading zeros trimmed, only for all-digit
                // words longer than one character: "007" becomes "7".
                var stem = suffix == "0"
                    ? (word.All(char.IsDigit) && word.Length > 1 ? word.TrimStart('0') : null)
                    : word;

                // "000" trims to empty and gives no "0" choice, so a zero run is never emptied.
                if (stem is null or "")
                {
                    continue;
                }

                if (stem == value)
                {
                    choices.Add("K" + suffix);
                }

                if (stem.ToUpperInvariant() == value)
                {
                    choices.Add("U" + suffix);
                }

                if (stem.ToLowerInvariant() == value)
                {
                    choices.Add("L" + suffix);
                }
            }

            if (choices.Count == 0)
            {
                return null;
            }

            shaped.Add(choices);
        }

        // What stood between the words, as passages the reading does not mention: the answer is the
        // reading with those passages joined in, each one its own choice so the separator that
        // recurs the way this client writes the form carries more support.
        foreach (var passage in glue)
        {
            shaped.Add(new HashSet<string> {"=" + passage});
        }

        return shaped;
    }

    /// <summary>A reading written out the way a template says: words emitted word for word, with only its own capitalisation and leading zeros allowed to change.</summary>
    private static string? Render(string reading, IReadOnlyList<string> template)
    {
        var words = Runs(reading).Where(IsWord).ToList();
        // A template holds one casing code per word, then words+1 passages each prefixed "=": "ab
        // 01" has 2 words, so 5 entries.
        if (template.Count != words.Count * 2 + 1)
        {
            return null;
        }

        // template[words.Count] is the passage before the first word; [1..] drops its "=" marker.
        var rendered = new StringBuilder(template[words.Count][1..]);
        for (var i = 0; i < words.Count; i++)
        {
            var pattern = template[i];
            // The same trimming rule as when learning, so "000" is emitted whole rather than as
            // nothing.
            var word = pattern.EndsWith('0') && words[i].All(char.IsDigit) && words[i].TrimStart('0').Length > 0
                ? words[i].TrimStart('0')
                : words[i];
            rendered.Append(pattern[0] switch
            {
                'L' => word.ToLowerInvariant(),
                'U' => word.ToUpperInvariant(),
                _ => word
            });
            rendered.Append(template[words.Count + i + 1][1..]);
        }

        return rendered.ToString();
    }

    /// <summary>A reading taken whole, upper-cased or lower-cased the way the narrow convention writes it.</summary>
    private static string? RenderCase(string reading, string op) => op switch
    {
        "U" => reading.ToUpperInvariant(),
        "L" => reading.ToLowerInvariant(),
        _ => null
    };

    /// <summary>
    /// The client's conventions for answers, or null when no convention earns its entry. Entry keys are
    /// reading structures; the value is the way confirmed answers wrote a structure like that down.
    /// </summary>
    internal static ConventionSpec? Learn(IReadOnlyList<SearchExample> train, IReadOnlyList<string> readings)
    {
        var byStructure = new Dictionary<string, List<(string Reading, string Answer, List<HashSet<string>>? Shaped)>>(StringComparer.Ordinal);
        var cased = new List<(string Reading, string Answer)>();
        for (var i = 0; i < train.Count; i++)
        {
            var answer = train[i].Answer.Trim();
            // readings is indexed alongside train, one reading per example.
            var reading = readings[i];
            if (answer.Length == 0 || reading is null or "")
            {
                continue;
            }

            if (AnswerForm.Key(reading) == AnswerForm.Key(answer) || Options(reading, answer) is not null)
            {
                // Pairs the reading reproduces or that align word for word feed both the
                // per-structure table and the casing that holds for the text as a whole.
                cased.Add((reading, answer));
                var key = Structure(reading);
                if (!byStructure.TryGetValue(key, out var bucket))
                {
                    byStructure[key] = bucket = new List<(string, string, List<HashSet<string>>?)>();
                }

                bucket.Add((reading, answer, Options(reading, answer)));
            }
        }

        var entries = new List<ConventionEntry>();
        foreach (var (key, graded) in byStructure.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            var shaped = graded.Where(item => item.Shaped is not null).ToList();
            if (shaped.Count == 0)
            {
                continue;
            }

            // Every item in a bucket shares one structure, hence the same word and passage count,
            // so the first item fixes the slot count.
            var slots = shaped[0].Shaped!.Count;
            var template = Enumerable.Range(0, slots).Select(slot =>
                shaped.SelectMany(item => item.Shaped![slot])
                    .GroupBy(choice => choice, StringComparer.Ordinal)
                    .OrderByDescending(group => group.Count())
                    .ThenBy(group => group.Key.StartsWith('K') ? 0 : group.Key.StartsWith('U') ? 1 : 2)
                    .ThenBy(group => group.Key.Length)
                    .First().Key)
                .ToList();
            var support = 0;
            var against = 0;
            var shaping = 0;
            foreach (var (reading, answer, _) in graded)
            {
                var written = Render(reading, template);
                if (written == answer)
                {
                    support++;
                    if (reading != answer)
                    {
                        shaping++;
                    }
                }
                else if (reading == answer || (written is not null && AnswerForm.Key(reading) == AnswerForm.Key(answer)))
                {
                    // The reading was already right, or right up to its form, and the template spoils it.
                    against++;
                }
            }

            // Each spoiled answer costs Price confirmed ones beyond the first: 5 for and 1 against
            // passes (4 >= 4), 4 for and 1 against fails. At least one answer must actually have
            // been changed.
            if (shaping > 0 && support >= 2 && support - 1 >= Price * against)
            {
                entries.Add(new ConventionEntry(key, template, support, against));
            }
        }

        // A casing that holds across the client's answers, whatever the structure.
        foreach (var op in new[] {"U", "L"})
        {
            var support = 0;
            var against = 0;
            var shaping = 0;
            foreach (var (reading, answer) in cased)
            {
                if (RenderCase(reading, op) == answer)
                {
                    support++;
                    if (reading != answer)
                    {
                        shaping++;
                    }
                }
                else if (reading == answer)
                {
                    against++;
                }
            }

            if (shaping > 0 && support >= 2 && support - 1 >= Price * against)
            {
                entries.Add(new ConventionEntry("*", new[] {op}, support, against));
                // Only one whole-text casing is kept, and upper case is tried first.
                break;
            }
        }

        // Ordinal ordering keeps entries in a fixed order, so Stamp is repeatable.
        return entries.Count == 0 ? null : new ConventionSpec(entries.OrderBy(entry => entry.Key, StringComparer.Ordinal).ToList());
    }

    /// <summary>
    /// The answer written out the way the client writes this reading down, or not changed at all.
    /// A structure the client never answered for falls back on whatever convention the text as a
    /// whole shows, and then on the reading itself.
    /// </summary>
    internal static string Apply(ConventionSpec spec, string reading, SearchExample? leaveOut)
    {
        var own = leaveOut?.Answer.Trim();
        var key = Structure(reading);
        var entry = spec.Entries.FirstOrDefault(candidate => candidate.Key == key);
        // A convention for the reading's own structure is tried before the whole-text casing.
        if (entry is not null && Render(reading, entry.Template) is { } written && Counts(entry, written, shaped: true))
        {
            return written;
        }

        var cased = spec.Entries.FirstOrDefault(candidate => candidate.Key == "*");
        if (cased is not null && RenderCase(reading, cased.Template[0]) is { } whole && Counts(cased, whole, shaped: false))
        {
            return whole;
        }

        return reading;

        // Leave-one-out: the held-out example's own vote is taken back before the entry is judged.
        // Support 2 with the example matching drops to 1, which fails just as learning without
        // the example would.
        bool Counts(ConventionEntry candidate, string written, bool shaped)
        {
            var support = candidate.Support;
            var against = candidate.Against;
            if (own is not null && own.Length > 0)
            {
                if (written == own)
                {
                    support--;
                }
                else if (reading == own || (shaped && written is not null && AnswerForm.Key(reading) == AnswerForm.Key(own)))
                {
                    // Holding the answer out takes back the case it counted against the entry.
                    against--;
                }
            }

            // Max keeps a negative count against from turning into credit.
            return support >= 2 && support - 1 >= Price * Math.Max(0, against);
        }
    }

    /// <summary>How the convention is told to anyone reading the export.</summary>
    internal static string Describe(ConventionSpec spec) =>
        $"written as the confirmed answers write {spec.Entries.Count} reading structure(s)";

    /// <summary>A short content stamp for the frozen conventions.</summary>
    internal static string Stamp(ConventionSpec spec) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\u001E", spec.Entries.Select(entry => $"{entry.Key}\u001F{string.Join(",", entry.Template)}\u001F{entry.Support}\u001F{entry.Against}"))))).Substring(0, 16);
}
