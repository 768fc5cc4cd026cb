/*
 * Finds labels printed on at least half of a set of completed forms and turns each into a numbered
 * candidate with sample values. Mine parses every line with LabelOf and merges near-identical
 * labels with Add. It keeps groups seen in enough documents, strips occurrences on lines
 * BodyAndHeadings returns, and removes title-like and value-like groups. It then describes, ranks
 * and numbers the rest. RecurringLabelLines runs only the grouping and recurrence steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static ZaldaRen.DocumentEngine.SetupFieldKinds;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Discovers recurring printed labels and their value cells by geometry only.
/// </summary>
internal static partial class SetupLabelMiner
{
    internal const int MaxCandidates = 24;

    /// <summary>
    /// Groups printed labels repeated across completed forms and describes the
    /// value found beside or below each of them. Near-duplicate labels are kept
    /// separate.
    /// </summary>
    internal static IReadOnlyList<Candidate> Mine(
        IReadOnlyList<IReadOnlyList<PageResult>> documents,
        string? typeName = null)
    {
        var lines = documents.Select(document =>
            (IReadOnlyList<PrintedLine>[])document.Select(SetupFieldKinds.PrintedLines).ToArray()).ToArray();
        // Half the documents, rounded up: 5 documents need 3, and 4 need 2.
        var need = (int)Math.Ceiling(documents.Count / 2.0);
        var groups = Recurring(Groups(lines), need);
        // Every line of every recurring group. It is passed to BodyAndHeadings and serves as the
        // set of known labels during value search.
        var labelLines = groups.SelectMany(group => group.Seen.Select(seen => seen.Line)).ToHashSet();
        var body = lines.SelectMany(document =>
            document.Select(group => SetupTableColumns.BodyAndHeadings(group, labelLines, true)))
            .SelectMany(lines => lines)
            .ToHashSet();
        foreach (var group in groups)
        {
            // Occurrences on lines that BodyAndHeadings returns are removed. Recurrence is then
            // checked again, since a group may fall below need.
            group.Seen.RemoveAll(seen => body.Contains(seen.Line));
        }

        var selected = Recurring(groups, need)
            .Where(group => !IsTitle(group, typeName))
            .ToList();
        var withoutValues = WithoutValues(selected, labelLines, documents.Count);

        // Keeps the 24 groups seen in the most documents, with ties going to earlier groups, then
        // restores group order before the last filter. Candidates dropped by that filter are not
        // replaced, so fewer than 24 may remain.
        var ranked = withoutValues
            .Select((group, order) => (group, order, repeated: group.Seen.Select(seen => seen.Document).Distinct().Count()))
            .Select(item => (item.order, item.repeated, candidate: Describe(item.group, labelLines, documents.Count, need)))
            .Where(item => item.candidate is not null)
            .OrderByDescending(item => item.repeated)
            .ThenBy(item => item.order)
            .Take(MaxCandidates)
            .OrderBy(item => item.order)
            .Where(item => item.candidate!.Values.Any(value => !SetupPrintedValues.Same(value, item.candidate.Label))
                && (item.repeated > 1 || !SetupPrintedValues.Find(documents, item.candidate.Label).Item1))
            .Select((item, index) => item.candidate! with { N = index + 1 })
            .ToList();
        return [.. ranked];
    }

    /// <summary>
    /// Reports labels that repeat across documents even when no corroborating
    /// value was found. It deliberately does not apply candidate correctness
    /// filtering, which is owned by <see cref="Mine"/>.
    /// </summary>
    internal static IReadOnlySet<PrintedLine> RecurringLabelLines(IReadOnlyList<IReadOnlyList<PageResult>> documents)
    {
        var lines = documents.Select(document =>
            (IReadOnlyList<PrintedLine>[])document.Select(SetupFieldKinds.PrintedLines).ToArray()).ToArray();
        var need = (int)Math.Ceiling(documents.Count / 2.0);
        return Recurring(Groups(lines), need)
            .SelectMany(group => group.Seen.Select(seen => seen.Line))
            .ToHashSet();
    }

    static List<Group> Groups(IReadOnlyList<PrintedLine>[][] pages)
    {
        var groups = new List<Group>();
        // Occurrences are added in document, page and line order, which fixes each group's key and
        // first label.
        for (var document = 0; document < pages.Length; document++)
        {
            foreach (var lines in pages[document])
            {
                foreach (var line in lines)
                {
                    if (LabelOf(line.Text) is var (label, inline))
                    {
                        Add(groups, new Occurrence(document, lines, line, label, inline));
                    }
                }
            }
        }

        return groups;
    }

    /// <summary>
    /// Distinct documents are counted, so repeats within one document do not make a label recur.
    /// </summary>
    static List<Group> Recurring(IEnumerable<Group> groups, int need) =>
        groups.Where(group => group.Seen.Select(seen => seen.Document).Distinct().Count() >= need).ToList();

    static Candidate? Describe(Group group, IReadOnlySet<PrintedLine> labels, int documents, int need)
    {
        // One value per document: an inline value after a colon is preferred over a line found by
        // ValueNear.
        var values = group.Seen
            .GroupBy(seen => seen.Document)
            .Select(seen => seen
                .OrderBy(item => item.Inline is null ? 1 : 0)
                .Select(item => item.Inline ?? ValueNear(item.Line, item.Lines, labels)?.Text)
                .FirstOrDefault(value => value is not null))
            .OfType<string>()
            .Select(value => value.Trim())
            .Where(value => value.Length > 0)
            .ToList();
        if (values.Count < need)
        {
            return null;
        }

        // The label is rejected when every document's value has the same fold and the same digits,
        // so the value is the same on every form.
        if (documents > 1 && values.Count > 1)
        {
            var unlikely = values.Select(SetupPrintedLabels.Fold).Distinct(StringComparer.Ordinal).Count() == 1
                && values.Select(value => new string(value.Where(char.IsDigit).ToArray())).Distinct(StringComparer.Ordinal).Count() == 1;
            if (unlikely)
            {
                return null;
            }
        }

        // The most frequent raw spelling names the group; ties go to the ordinal-first spelling.
        var label = group.Seen.GroupBy(seen => seen.Label, StringComparer.Ordinal)
            .OrderByDescending(item => item.Count()).ThenBy(item => item.Key, StringComparer.Ordinal).First().Key;
        var stripped = Regex.Replace(label, @"\s*\([^)]*\d[^)]*\)", "").Trim();
        if (stripped.Count(char.IsLetter) >= 2)
        {
            label = stripped;
        }

        // Most common value shape. On a tie the shape seen first wins, because grouping keeps
        // first-seen order and the sort is stable.
        var shape = values.Select(SetupFieldKinds.ValueShape).GroupBy(item => item).OrderByDescending(item => item.Count()).First().Key;
        // Mine replaces this 0 with the final 1-based rank.
        var representative = 0;
        // Stores up to three values, each cut to 40 characters.
        return new Candidate(
            representative,
            label,
            values.Take(3).Select(value => value.Length > 40 ? value[..40] : value).ToArray(),
            shape,
            SetupLabelGuards.IsDateRange(values));
    }

    static void Add(List<Group> groups, Occurrence occurrence)
    {
        var key = SetupPrintedLabels.Fold(occurrence.Label);
        // Joins the closest group whose key lies within the tolerance for the longer key. It skips
        // a group when either label's words are a strict subset of the other's, or when the group
        // holds a differently folded label from the same document. Equal distances go to the
        // earlier group.
        var match = groups
            .Select(group => (group, distance: SetupPrintedLabels.Distance(group.Key, key)))
            .Where(pair => pair.distance <= SetupPrintedLabels.Tolerance(Math.Max(pair.group.Key.Length, key.Length)))
            .Where(pair => !OneMoreWord(pair.group.Seen[0].Label, occurrence.Label))
            .Where(pair => !pair.group.Seen.Any(seen => seen.Document == occurrence.Document
                && !string.Equals(SetupPrintedLabels.Fold(seen.Label), key, StringComparison.Ordinal)))
            .OrderBy(pair => pair.distance)
            .Select(pair => pair.group)
            .FirstOrDefault();
        if (match is null)
        {
            groups.Add(match = new Group(key));
        }

        match.Seen.Add(occurrence);
    }
}
