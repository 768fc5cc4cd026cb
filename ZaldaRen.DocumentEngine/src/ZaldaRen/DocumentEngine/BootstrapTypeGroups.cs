/*
 * Sorts documents into groups by page layout before asking for any names, so that only
 * representatives of each layout need a name. Each document index is turned into a text key,
 * passed to LayoutFingerprint.Learn, and parsed back from the members of each learned layout. A
 * layout forms a group only if it has at least three documents not already in a group. The ask
 * list holds every ungrouped document plus each group's two representatives, sorted. AgreedAnswer
 * accepts a name only when all answers match.
 */
namespace ZaldaRen.DocumentEngine;

using System.Globalization;

/// <summary>Plans conservative type groups across documents before asking names.</summary>
internal static class BootstrapTypeGroups
{
    /// <summary>Returns one representative per matching pair/group and documents that need names.</summary>
    internal static Assignment Plan(IReadOnlyList<(int Index, PageResult Page)> documents)
    {
        var learned = LayoutFingerprint.Learn(documents.Select(document =>
            (document.Index.ToString(CultureInfo.InvariantCulture), "", document.Page)).ToArray());
        var groups = new List<Group>();
        var grouped = new HashSet<int>();
        foreach (var layout in learned)
        {
            // Indexes already taken by an earlier layout are dropped, so each document ends up in
            // at most one group.
            var indexes = layout.Members.Select(member => int.Parse(member.Item1, CultureInfo.InvariantCulture))
                .Where(index => !grouped.Contains(index)).Distinct().Order().ToArray();
            // For example, members 7, 3 and 9 give representatives [3, 7] and others [9]. A layout
            // with fewer than three free members stays ungrouped, and its documents are asked one
            // by one.
            if (indexes.Length >= 3)
            {
                groups.Add(new Group(indexes[..2], indexes[2..]));
                grouped.UnionWith(indexes);
            }
        }
        var ask = documents.Select(document => document.Index).Where(index => !grouped.Contains(index))
            .Concat(groups.SelectMany(group => group.Representatives)).Order().ToArray();
        return new Assignment(ask, groups);
    }

    /// <summary>
    /// Returns the first answer with its own casing, so "Invoice" and "invoice" give "Invoice". An
    /// empty list or any blank answer gives null.
    /// </summary>
    internal static string? AgreedAnswer(IReadOnlyList<string> answers) =>
        answers.Count > 0 && answers.All(answer => !string.IsNullOrWhiteSpace(answer)) &&
        answers.Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1 ? answers[0] : null;

    internal sealed record Group(IReadOnlyList<int> Representatives, IReadOnlyList<int> Others);
    internal sealed record Assignment(IReadOnlyList<int> Ask, IReadOnlyList<Group> Groups);
}
