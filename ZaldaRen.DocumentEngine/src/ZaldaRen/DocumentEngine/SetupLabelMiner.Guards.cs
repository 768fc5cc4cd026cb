/*
 * Decides whether a printed line reads as a field label and finds the line that holds its value,
 * using position alone. LabelOf splits raw text into a label head and any value after a colon.
 * ValueNear looks to the right of a label first, then below it. OneMoreWord and IsTitle keep
 * word-subset labels apart and drop labels that repeat the type name. WithoutValues discards
 * groups whose lines mostly act as other labels' values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static ZaldaRen.DocumentEngine.SetupFieldKinds;

namespace ZaldaRen.DocumentEngine;

internal static partial class SetupLabelMiner
{
    /// <summary>
    /// These lowercase lead words are dropped when they come before a colon with no digit after it,
    /// so the text after the colon becomes the label.
    /// </summary>
    static readonly HashSet<string> Operators = new(StringComparer.Ordinal) { "less", "plus", "add", "minus", "deduct" };

    internal static (string Head, string? Continuation)? LabelOf(string line)
    {
        var text = line.Trim();
        text = SetupPrintedLabels.StripItemNumber(text);
        string? inline = null;
        var colon = text.IndexOf(':');
        // For example, "Less: Discounts" gives the label "Discounts". "Plus: 5" has a digit, so it
        // falls to the next branch, giving head "Plus" and inline "5".
        if (colon > 0 && Operators.Contains(text[..colon].Trim().ToLowerInvariant()) && !text[(colon + 1)..].Any(char.IsDigit))
        {
            text = text[(colon + 1)..];
        }
        else if (colon > 0)
        {
            // Any other colon separates the label from an inline value: "Name: Ana Lee" gives head
            // "Name" and inline "Ana Lee".
            inline = text[(colon + 1)..].Trim();
            text = text[..colon];
        }

        var sentence = text.IndexOf(". ", StringComparison.Ordinal);
        // Cuts off a following sentence: "Date of birth. Enter as shown" keeps "Date of birth". A
        // single word before the period, as in "No. Items", is not cut.
        if (sentence > 0
            && sentence + 2 < text.Length
            && char.IsUpper(text[sentence + 2])
            && text[..sentence].Split(' ').Length >= 2)
        {
            text = text[..sentence];
        }

        text = text.Trim();
        // Letters are counted without parenthesised text, so a note like "(see page 3)" neither
        // supplies the two required letters nor adds digits.
        var core = Regex.Replace(text, @"\([^)]*\)", "");
        var letters = core.Count(char.IsLetter);
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        if (letters < 2
            || words > 8
            || letters < core.Count(char.IsDigit)
            || text.Contains('$')
            || text.Contains('@'))
        {
            return null;
        }

        return (text, string.IsNullOrWhiteSpace(inline) ? null : inline);
    }

    internal static PrintedLine? ValueNear(
        PrintedLine line,
        IReadOnlyList<PrintedLine> lines,
        IReadOnlySet<PrintedLine> labels)
    {
        // Line height, at least 1, scales every distance below.
        var height = Math.Max(1, line.Bottom - line.Top);
        // A right neighbour may start up to one height left of the label's right edge. It must
        // overlap vertically by half the smaller height and start within 12 heights; the leftmost
        // one wins.
        var beside = lines
            .Where(other => other != line
                && other.Left >= line.Right - height
                && Math.Min(other.Bottom, line.Bottom) - Math.Max(other.Top, line.Top) >= 0.5 * Math.Min(height, other.Bottom - other.Top)
                && other.Left - line.Right < 12 * height)
            .OrderBy(other => other.Left)
            .FirstOrDefault();
        // A right neighbour that is itself a label counts only if it has a digit. Otherwise the
        // nearest horizontally overlapping line below, within 4 heights, is preferred, with the
        // neighbour as last resort.
        if (beside is not null && (beside.Text.Any(char.IsDigit) || !labels.Contains(beside)))
        {
            return beside;
        }

        return lines
            .Where(other => other != line
                && other.Top >= line.Bottom - 0.25 * height
                && other.Top - line.Bottom < 4 * height
                && Math.Min(other.Right, line.Right) - Math.Max(other.Left, line.Left) > 0)
            .OrderBy(other => other.Top)
            .FirstOrDefault()
            ?? beside;
    }

    static bool OneMoreWord(string left, string right)
    {
        HashSet<string> Words(string label) =>
            label.Split([' ', '.', ',', ':', '/', '(', ')'], StringSplitOptions.RemoveEmptyEntries)
                .Select(word => word.ToUpperInvariant())
                .ToHashSet(StringComparer.Ordinal);
        var a = Words(left);
        var b = Words(right);
        // True when the case-insensitive word sets differ and one contains the other, as with
        // "Date" and "Date of birth".
        return !a.SetEquals(b) && (a.IsSubsetOf(b) || b.IsSubsetOf(a));
    }

    static bool IsTitle(Group group, string? typeName)
    {
        if (typeName is null)
        {
            return false;
        }

        var title = SetupSchemaAlignment.Words(typeName).ToHashSet(StringComparer.Ordinal);
        var label = SetupSchemaAlignment.Words(group.Seen[0].Label);
        // Every word of the group's first label must appear in the type name. An empty label or a
        // null type name gives false.
        return label.Count > 0 && label.All(title.Contains);
    }

    static List<Group> WithoutValues(List<Group> groups, IReadOnlySet<PrintedLine> labels, int samples)
    {
        var values = groups.SelectMany(group => group.Seen.Where(seen => seen.Inline is null).Select(seen => ValueNear(seen.Line, seen.Lines, labels))).OfType<PrintedLine>().ToHashSet();
        return groups.Where(group =>
        {
            var perDocument = group.Seen.GroupBy(seen => seen.Document).ToList();
            // A label seen in every one of several documents is kept outright.
            if (samples > 1 && perDocument.Count == samples)
            {
                return true;
            }

            // Counts documents where this label's line was picked as another label's value and its
            // own nearest value is a label. The group is kept only if these are under half: 1 of 3
            // gives 2 < 3, true.
            var valueBacked = perDocument.Count(seen => seen.Any(item =>
                values.Contains(item.Line)
                && ValueNear(item.Line, item.Lines, labels) is { } value
                && labels.Contains(value)));
            return valueBacked * 2 < perDocument.Count;
        }).ToList();
    }

    internal sealed record Candidate(int N, string Label, IReadOnlyList<string> Values, string Shape, bool Range);

    sealed record Occurrence(
        int Document,
        IReadOnlyList<PrintedLine> Lines,
        PrintedLine Line,
        string Label,
        string? Inline);

    /// <summary>
    /// Key is the folded label of the first occurrence added. Seen keeps insertion order, so
    /// Seen[0] is the earliest occurrence.
    /// </summary>
    sealed class Group(string key)
    {
        public string Key { get; } = key;
        public List<Occurrence> Seen { get; } = [];
    }
}
