/*
 * Decides whether a printed label text sits beside an actual value on the sample pages and, if so,
 * which labelled heading owns that value. Find folds the label, scans every page's printed lines
 * and sends each line whose label head folds to the same letters to IsValue. IsValue rejects lines
 * that are labels themselves or that have a typed or unclaimed neighbour. It accepts a line when
 * Claimed walks up a block to a labelled line, or when Twinned and Adjacent find repeated matching
 * cells in stacked rows. Labelled, built on LabelWords, separates labels from values throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>Extracts a value printed beside a non-mandatory schema field.</summary>
internal static class SetupPrintedValues
{
    private const int MaxBlockLines = 8;
    private static readonly string[] PartyWords =
        ["to", "from", "by", "attn", "attention", "sold", "ship", "bill", "remit", "via"];
    /// <summary>
    /// Holds the party words plus every letter-bearing word of every schema role name, minus "the",
    /// "of" and "a". It is built once from SetupSchemaLibrary when the type initialises.
    /// </summary>
    private static readonly HashSet<string> LabelWords = BuildLabelWords();

    private static HashSet<string> BuildLabelWords()
    {
        var words = new HashSet<string>(PartyWords, StringComparer.Ordinal);
        foreach (var role in SetupSchemaLibrary.Families.SelectMany(family => family.Roles))
            words.UnionWith(SetupSchemaAlignment.Words(role.Name).Where(word => word.Any(char.IsLetter) && word is not ("the" or "of" or "a")));
        return words;
    }

    /// <summary>
    /// Understood is true only if some line matched and every matching line passed IsValue; one
    /// failing match returns (false, null) at once. Value keeps the first non-null head found.
    /// </summary>
    internal static (bool Understood, string? Value) Find(IReadOnlyList<IReadOnlyList<PageResult>> documents, string text)
    {
        var target = SetupPrintedLabels.Fold(text);
        if (target.Length < 2) return (false, null);
        var understood = false;
        string? value = null;
        foreach (var pages in documents.SelectMany(pages => pages))
        {
            var lines = SetupFieldKinds.PrintedLines(pages);
            // The label set is computed per page, so ValueNear and Claimed only see labels on the
            // same page.
            var labels = lines.Where(Labelled).ToHashSet();
            foreach (var line in lines)
            {
                var label = SetupLabelMiner.LabelOf(line.Text)?.Head ?? line.Text;
                if (SetupPrintedLabels.Fold(label) != target) continue;
                understood = true;
                if (!IsValue(line, lines, labels, out var head)) return (false, null);
                value ??= head;
            }
        }
        return understood ? (true, value) : (false, null);
    }

    private static bool IsValue(SetupFieldKinds.PrintedLine line, IReadOnlyList<SetupFieldKinds.PrintedLine> lines,
        IReadOnlySet<SetupFieldKinds.PrintedLine> labels, out string? head)
    {
        head = null;
        // A line with a colon or a label word is a label, never a value.
        if (Labelled(line)) return false;
        var next = SetupLabelMiner.ValueNear(line, lines, labels);
        if (next is not null && !Same(next.Text, line.Text))
        {
            // A different neighbouring value on the same row disqualifies the line unless a label
            // claims that neighbour. A neighbour on another row disqualifies it only if the
            // neighbour looks typed.
            if (SameRow(next, line) ? !Claimed(next, lines, labels, out _) : Typed(next.Text)) return false;
        }
        // Without a claiming label, the line still counts when it repeats on its own row and an
        // adjacent stacked line also repeats on its row, as in table columns.
        return Claimed(line, lines, labels, out head)
            || (Twinned(line, lines) && lines.Any(next => next != line && Adjacent(line, next) && Twinned(next, lines)));
    }

    private static bool Twinned(SetupFieldKinds.PrintedLine line, IReadOnlyList<SetupFieldKinds.PrintedLine> lines)
        => lines.Any(other => other != line && SameRow(other, line) && Same(other.Text, line.Text));

    private static bool Adjacent(SetupFieldKinds.PrintedLine line, SetupFieldKinds.PrintedLine other)
    {
        // Size is the line height, at least 1. The other line must start within one height
        // horizontally, sit on another row and leave a vertical gap of at most half a height.
        var size = Math.Max(1, line.Bottom - line.Top);
        return Math.Abs(other.Left - line.Left) <= size && !SameRow(other, line)
            && Math.Max(other.Top - line.Bottom, line.Top - other.Bottom) <= size / 2;
    }

    private static bool Claimed(SetupFieldKinds.PrintedLine line, IReadOnlyList<SetupFieldKinds.PrintedLine> lines,
        IReadOnlySet<SetupFieldKinds.PrintedLine> labels, out string? head)
    {
        head = null;
        var current = line;
        // Walks from the line toward the label whose nearest value it is, hopping through
        // unlabelled, left-aligned lines of a block, for at most eight steps.
        for (var i = 0; i < MaxBlockLines; i++)
        {
            var label = lines.FirstOrDefault(other => other != current
                && SetupLabelMiner.LabelOf(other.Text) is { Continuation: null } && SetupLabelMiner.ValueNear(other, lines, labels) == current);
            if (label is null) return false;
            // Reaching a labelled line ends the walk and returns its head. An unlabelled step must
            // start within one line height of the current line's left edge.
            if (Labelled(label)) { head = SetupLabelMiner.LabelOf(label.Text)!.Value.Head; return true; }
            if (Math.Abs(label.Left - current.Left) > Math.Max(1, current.Bottom - current.Top)) return false;
            current = label;
        }
        return false;
    }

    internal static bool Same(string left, string right) => Key(left) == Key(right);
    /// <summary>
    /// Compares only letters and digits, upper-cased, so "A-12" and "a 12" count as the same.
    /// </summary>
    private static string Key(string text) => new(text.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Dates, percentages, integers and money count as typed; codes count only when they contain no
    /// inner whitespace.
    /// </summary>
    private static bool Typed(string value) => SetupFieldKinds.ValueShape(value) switch { "date" or "percentage" or "integer" or "money" => true, "code" => value.Trim().Any(char.IsWhiteSpace) is false, _ => false };

    private static bool Labelled(SetupFieldKinds.PrintedLine line)
        => line.Text.Contains(':') || SetupSchemaAlignment.Words(line.Text).Any(LabelWords.Contains);

    private static bool SameRow(SetupFieldKinds.PrintedLine left, SetupFieldKinds.PrintedLine right)
    {
        var size = Math.Max(1, Math.Min(left.Bottom - left.Top, right.Bottom - right.Top));
        // Two lines share a row when their vertical overlap is at least half the smaller height.
        // For example, heights 10 and 12 overlapping by 5 share a row.
        return Math.Min(left.Bottom, right.Bottom) - Math.Max(left.Top, right.Top) >= 0.5 * size;
    }
}
