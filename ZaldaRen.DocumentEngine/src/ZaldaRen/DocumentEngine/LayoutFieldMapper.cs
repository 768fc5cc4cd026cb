namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Learns where one field is printed on one layout, from confirmed examples, and reads it back:
/// a "prefix" map finds the value after its label on the same line ("Invoice #: 1042"), a
/// "label-above" map finds it on the line or lines under a label line of its own. A map is
/// learned only when every example agrees on it and reads back through it.
/// </summary>
internal static class LayoutFieldMapper
{
    internal const string Prefix = "prefix";
    internal const string LabelAbove = "label-above";

    /// <summary>Examples a map needs before it is learned.</summary>
    internal const int MinimumExamples = 2;

    /// <summary>What the learner knows of the field beside its examples: its kind, when known.</summary>
    internal sealed record Context(string? Kind);

    /// <summary>A value read through a map, with the page lines it was read from.</summary>
    internal sealed record Extraction(string Value, IReadOnlyList<int> LineIndexes);

    /// <summary>
    /// The map every example agrees on and reads back through, or null. An example's value lines
    /// are the ones it cites, or else the first line holding its value.
    /// </summary>
    internal static LayoutFieldMap? Learn(string layoutId, string fieldName,
        IReadOnlyList<(PageResult Page, string Value, IReadOnlyList<int> Lines)> examples, Context? context = null)
    {
        var usable = examples.Where(example => !string.IsNullOrWhiteSpace(example.Value)).ToList();
        if (usable.Count < MinimumExamples || usable.Count != examples.Count) return null;
        List<(string Strategy, string Anchor, int Lines)>? shared = null;
        foreach (var (page, value, cited) in usable)
        {
            var candidates = Candidates(page, value.Trim(), cited).ToList();
            shared = shared is null ? candidates : shared.Intersect(candidates).ToList();
            if (shared.Count == 0) return null;
        }
        foreach (var (strategy, anchor, lines) in shared!)
        {
            var map = new LayoutFieldMap(layoutId, fieldName, strategy, anchor, lines, usable.Count);
            if (usable.All(example => Extract(map, example.Page) is { } read && Clean(read.Value) == Clean(example.Value)
                    && (context?.Kind is not { } kind || FieldValueInterpreter.Interpret(kind, read.Value).Status == "valid")))
                return map;
        }
        return null;
    }

    /// <summary>The value a map reads on a page, or null when its label is missing or printed more than once.</summary>
    internal static Extraction? Extract(LayoutFieldMap map, PageResult page)
    {
        var lines = page.Lines.Select(line => Clean(line.Text)).ToList();
        var anchor = Clean(map.Anchor);
        if (anchor.Length == 0) return null;
        switch (map.Strategy)
        {
            case Prefix:
            {
                var at = lines.Select((text, index) => (text, index))
                    .Where(line => line.text.StartsWith(anchor, StringComparison.OrdinalIgnoreCase) && line.text.Length > anchor.Length).ToList();
                if (at.Count != 1) return null;
                var value = at[0].text[anchor.Length..].Trim();
                return value.Length == 0 ? null : new Extraction(value, [at[0].index]);
            }
            case LabelAbove:
            {
                var at = lines.Select((text, index) => (text, index))
                    .Where(line => line.text.Equals(anchor, StringComparison.OrdinalIgnoreCase)).ToList();
                if (at.Count != 1 || map.ValueLineCount < 1) return null;
                var indexes = Enumerable.Range(at[0].index + 1, map.ValueLineCount).ToList();
                if (indexes[^1] >= lines.Count || indexes.Any(index => lines[index].Length == 0)) return null;
                return new Extraction(string.Join(" ", indexes.Select(index => lines[index])), indexes);
            }
            default:
                return null;
        }
    }

    /// <summary>The field as the map answers it on a page, or null when the map reads nothing there.</summary>
    internal static FieldResult? Answer(LayoutFieldMap map, FieldSchema field, PageResult page) =>
        Extract(map, page) is { } read
            ? new FieldResult(field.Name, read.Value, Confidence(map), "layout map", false, page.Number, read.LineIndexes,
                FieldId: field.Id, FieldKind: field.Kind)
            : null;

    /// <summary>
    /// Whether a map's answer may stand in for the reader: a value that reads as its field's
    /// kind, from a map built on enough examples.
    /// </summary>
    internal static bool CanReplaceReader(FieldResult answer) =>
        !string.IsNullOrWhiteSpace(answer.Value)
        && answer.Confidence >= Confidence(MinimumExamples)
        && FieldValueInterpreter.Interpret(answer.FieldKind ?? "text", answer.Value).Status == "valid";

    /// <summary>More agreeing examples, more confidence: 0.80 at two, 0.95 from five.</summary>
    static double Confidence(LayoutFieldMap map) => Confidence(map.BuiltFromExamples);

    static double Confidence(int examples) => Math.Min(0.95, 0.70 + 0.05 * examples);

    /// <summary>The maps one example's value could have been read through.</summary>
    static IEnumerable<(string Strategy, string Anchor, int Lines)> Candidates(PageResult page, string value, IReadOnlyList<int> cited)
    {
        var lines = page.Lines.Select(line => Clean(line.Text)).ToList();
        var wanted = Clean(value);
        var valueLines = cited.Where(index => index >= 0 && index < lines.Count).Distinct().Order().ToList();
        if (valueLines.Count == 0 && lines.FindIndex(text => text.Contains(wanted, StringComparison.OrdinalIgnoreCase)) is var found and >= 0)
            valueLines = [found];
        if (valueLines.Count == 0 || valueLines[^1] - valueLines[0] + 1 != valueLines.Count) yield break;
        var first = lines[valueLines[0]];
        // The label before the value on its own line.
        if (valueLines.Count == 1 && first.EndsWith(wanted, StringComparison.OrdinalIgnoreCase) && first.Length > wanted.Length)
        {
            var label = first[..^wanted.Length].TrimEnd();
            if (label.Any(char.IsLetter)) yield return (Prefix, label, 1);
        }
        // A label line right above the value lines.
        if (valueLines[0] > 0 && lines[valueLines[0] - 1] is { Length: > 0 } above && above.Any(char.IsLetter)
            && !above.Contains(wanted, StringComparison.OrdinalIgnoreCase))
            yield return (LabelAbove, above, valueLines.Count);
    }

    /// <summary>A header line that prints a date beside its label ("Invoice Date: 14/03/2024 Page 1").</summary>
    internal sealed record CompositeDateHeader(string Label, string Date);

    private static readonly System.Text.RegularExpressions.Regex DateHeader = new(
        @"(?<label>\b[\p{L} ]*date)\s*[:#.-]?\s*(?<date>\d{1,4}[-/.]\d{1,2}[-/.]\d{1,4})(?![\p{N}])",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>The label and date of a line that prints a date after a date label, or null.</summary>
    internal static CompositeDateHeader? ParseCompositeDateHeader(string? text) =>
        DateHeader.Match(text ?? "") is { Success: true } match
            ? new CompositeDateHeader(match.Groups["label"].Value.Trim(), match.Groups["date"].Value)
            : null;

    /// <summary>
    /// The one line that prints the value as a number in another form ("$1,234.50" for 1234.50),
    /// or null when none or several do.
    /// </summary>
    internal static int? UniquePrintedValueLine(PageResult page, string? value)
    {
        if (LayoutTableMapper.AsAmount(value) is not { } number) return null;
        var lines = page.Lines.Select((line, index) => (line, index))
            .Where(item => item.line.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Any(token => LayoutTableMapper.AsAmount(token.TrimEnd('.', ',', ';', ':')) == number))
            .Select(item => item.index).ToList();
        return lines.Count == 1 ? lines[0] : null;
    }

    /// <summary>
    /// The one line whose text is the value once accents, case and spacing are set aside, or null
    /// when none or several are.
    /// </summary>
    internal static int? UniqueDiacriticTextLine(PageResult page, string? value)
    {
        static string Plain(string? text) => new((text ?? "").Normalize(System.Text.NormalizationForm.FormD)
            .Where(character => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.NonSpacingMark
                && !char.IsWhiteSpace(character))
            .Select(char.ToUpperInvariant).ToArray());
        var wanted = Plain(value);
        if (wanted.Length < 3) return null;
        var lines = page.Lines.Select((line, index) => (line, index)).Where(item => Plain(item.line.Text) == wanted).Select(item => item.index).ToList();
        return lines.Count == 1 ? lines[0] : null;
    }

    static string Clean(string? text) =>
        string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
