using System.Text.RegularExpressions;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Where a value stands on the page: the labels printed there, the box each value sits in, and the
/// placement rules that ground a reader's value in the box its field's label names.
/// </summary>
/// <remarks>
/// A label is a printed line that ends in a colon, or the part of a line before its colon ("Order
/// No: 4711"). Its answer is what follows the colon on the same line or, when nothing does, the next
/// line when that line is no label itself. A numbered form prints its box number ahead of the label
/// ("12. Consignee:"); with <see cref="NumberedLabels" /> on, that number is kept apart from the label.
/// </remarks>
internal static partial class FieldPlacement
{
    /// <summary>Whether a label's leading box number is read as the box's number.</summary>
    internal static bool NumberedLabels { get; set; } = true;

    internal enum Placement { Unplaced, OwnLabel, Misplaced }

    /// <summary>The value printed in a labelled box, with the lines it was read from.</summary>
    internal sealed record LabelAnswer(string Label, string Value, int PageNumber, IReadOnlyList<int> LineIndexes, double Confidence);

    /// <summary>A label printed on a page, its box number on a numbered form, and the answer in its box.</summary>
    internal sealed record PrintedLabel(string Text, string? Number, int LineIndex, LabelAnswer? Answer);

    internal sealed record Located(Placement Verdict, IReadOnlyList<int> LineIndexes);

    [GeneratedRegex(@"^\s*(?:(?<number>\d{1,2}[a-z]?)[.)]\s+)?(?<label>[\p{L}][\p{L}\d .,'&/#()\-]{0,60}?)\s*:\s*(?<answer>.*)$")]
    private static partial Regex LabelLine();

    [GeneratedRegex(@"^\d{1,4}[./\-]\d{1,2}[./\-]\d{1,4}$")]
    private static partial Regex DateShape();

    private static IReadOnlyList<OcrLine> LinesOf(PageResult? page) => page?.Lines ?? [];

    /// <summary>The labels printed on a page, in line order.</summary>
    internal static IReadOnlyList<PrintedLabel> PrintedLabels(PageResult page)
    {
        var lines = LinesOf(page);
        var labels = new List<PrintedLabel>();
        for (var index = 0; index < lines.Count; index++)
        {
            var match = LabelLine().Match(lines[index].Text);
            if (!match.Success) continue;
            var number = match.Groups["number"].Success && NumberedLabels ? match.Groups["number"].Value : null;
            var label = (match.Groups["number"].Success && !NumberedLabels ? match.Groups["number"].Value + " " : "") + match.Groups["label"].Value.Trim();
            var text = match.Groups["answer"].Value.Trim();
            LabelAnswer? answer = null;
            if (text.Length > 0)
                answer = new(label, text, page.Number, [index], lines[index].Confidence);
            else if (index + 1 < lines.Count && !LabelLine().IsMatch(lines[index + 1].Text) && lines[index + 1].Text.Trim().Length > 0)
                answer = new(label, lines[index + 1].Text.Trim(), page.Number, [index, index + 1], lines[index + 1].Confidence);
            labels.Add(new(label, number, index, answer));
        }
        return labels;
    }

    /// <summary>Two labels name the same box when their letters and digits agree, case aside.</summary>
    internal static bool SameLabel(string? a, string? b) =>
        a is not null && b is not null && LabelKey(a).Length > 0 && LabelKey(a) == LabelKey(b);

    private static string LabelKey(string label) =>
        new(label.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>A value's letters and digits, upper-cased: the form two values are compared in.</summary>
    internal static string ValueKey(string? value) => LabelKey(value ?? "");

    /// <summary>A value written in a date's shape (digits in three groups), or read as a whole date.</summary>
    internal static bool IsDateShapedIdentifier(string value) =>
        DateShape().IsMatch(value.Trim()) || FieldValueInterpreter.IsWholeDate(value);

    private static bool Holds(LabelAnswer answer, string key) => key.Length > 0 && ValueKey(answer.Value).Contains(key, StringComparison.Ordinal);

    /// <summary>The label of the box a value was read from, or null when it stands under none.</summary>
    internal static string? AnchorLabel(PageResult page, IReadOnlyList<int> lineIndexes, string value)
    {
        var key = ValueKey(value);
        return PrintedLabels(page).FirstOrDefault(label => label.Answer is { } answer &&
            answer.LineIndexes.Intersect(lineIndexes).Any() && Holds(answer, key))?.Text;
    }

    /// <summary>Whether the value's lines hold the value alone, with no label on them or right above.</summary>
    internal static bool UnlabelledBox(PageResult page, IReadOnlyList<int> lineIndexes, string value)
    {
        var lines = LinesOf(page);
        var key = ValueKey(value);
        if (key.Length == 0 || lineIndexes.Count == 0 || lineIndexes.Any(index => index < 0 || index >= lines.Count)) return false;
        if (ValueKey(string.Join(" ", lineIndexes.Select(index => lines[index].Text))) != key) return false;
        var above = lineIndexes.Min() - 1;
        return above < 0 || !LabelLine().IsMatch(lines[above].Text);
    }

    private static IEnumerable<LabelAnswer> AnswersUnder(IEnumerable<PageResult> pages, Func<string, bool> labelled) =>
        pages.SelectMany(PrintedLabels).Where(label => labelled(label.Text)).Select(label => label.Answer).OfType<LabelAnswer>();

    /// <summary>The one value the field's own label holds across the pages; null when none or several.</summary>
    private static LabelAnswer? Unique(IEnumerable<LabelAnswer> answers)
    {
        var distinct = answers.Where(answer => ValueKey(answer.Value).Length > 0).DistinctBy(answer => ValueKey(answer.Value)).ToList();
        return distinct.Count == 1 ? distinct[0] : null;
    }

    /// <summary>Where the value stands on the page: under the field's own label, under another
    /// field's label (misplaced), or under none of them.</summary>
    internal static Located Locate(PageResult? page, string fieldName, string? value, IReadOnlyCollection<string> schemaFieldNames)
    {
        var key = ValueKey(value);
        if (page is null || key.Length == 0) return new(Placement.Unplaced, []);
        var holding = PrintedLabels(page).Where(label => label.Answer is { } answer && Holds(answer, key)).ToList();
        if (holding.FirstOrDefault(label => SameLabel(label.Text, fieldName)) is { Answer: { } own })
            return new(Placement.OwnLabel, own.LineIndexes);
        var other = holding.FirstOrDefault(label => schemaFieldNames.Any(name => !SameLabel(name, fieldName) && SameLabel(label.Text, name)));
        return other is { Answer: { } misplaced } ? new(Placement.Misplaced, misplaced.LineIndexes) : new(Placement.Unplaced, []);
    }

    /// <summary>The value in the field's own box on the page, when it has one.</summary>
    internal static LabelAnswer? CarrierOwnBox(PageResult? page, string fieldName) =>
        page is null ? null : Unique(AnswersUnder([page], label => SameLabel(label, fieldName)));

    /// <summary>The value under the field's own label when every page agrees on it, and the label
    /// names no other field of the schema.</summary>
    internal static LabelAnswer? FindUniqueOwnedScalar(IReadOnlyList<PageResult> pages, string fieldName, string? kind,
        IReadOnlyCollection<string> schemaFieldNames)
    {
        if (schemaFieldNames.Count(name => SameLabel(name, fieldName)) > 1) return null;
        var answer = Unique(AnswersUnder(pages, label => SameLabel(label, fieldName)));
        return answer is not null && (kind is null || FieldValueInterpreter.Interpret(kind, answer.Value).Status == "valid") ? answer : null;
    }

    private static bool Names(string? text, params string[] words) =>
        text is not null && words.Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));

    private static bool OrderLabel(string label) => Names(label, "purchase order", "order no", "order number", "order ref", "p.o", "po no", "po number") ||
        LabelKey(label) is "ORDER" or "PO";

    private static bool DocumentNumberLabel(string label) => Names(label, "document no", "document number", "invoice no", "invoice number", "number") && !OrderLabel(label);

    private static bool Identifier(string value) => value.Any(char.IsDigit) && !value.Trim().Contains(' ') && !IsDateShapedIdentifier(value);

    /// <summary>On a purchase order, its own number is the one printed under the order label.</summary>
    internal static LabelAnswer? FindAdmissiblePurchaseOrderDocumentNumber(IReadOnlyList<PageResult> pages, string? documentType,
        string fieldName, string? kind)
    {
        if (!Names(documentType, "purchase order") || !Names(fieldName, "number", "no") || Names(fieldName, "invoice")) return null;
        var answer = Unique(AnswersUnder(pages, OrderLabel).Where(item => Identifier(item.Value)));
        return answer is not null && (kind is null || FieldValueInterpreter.Interpret(kind, answer.Value).Status == "valid") ? answer : null;
    }

    /// <summary>An order-reference field takes the identifier printed under the order label, when it
    /// is one value and the schema has no field of that label's own.</summary>
    internal static LabelAnswer? FindAdmissiblePurchaseOrderIdentifier(IReadOnlyList<PageResult> pages, string? documentType,
        string fieldName, string? extractedValue, IReadOnlyCollection<string> schemaFieldNames)
    {
        if (!Names(fieldName, "order") || Names(documentType, "purchase order")) return null;
        var answer = Unique(AnswersUnder(pages, label => OrderLabel(label) &&
            !schemaFieldNames.Any(name => !SameLabel(name, fieldName) && SameLabel(label, name))).Where(item => Identifier(item.Value)));
        return answer;
    }

    /// <summary>An order reference written in a date's shape is taken only when the order label holds
    /// it and it is printed on the pages more than once, so one stray date is never a reference.</summary>
    internal static LabelAnswer? FindAdmissibleRepeatedDateOrderReference(IReadOnlyList<PageResult> pages, string? documentType,
        string fieldName, string? kind, string? extractedValue, IReadOnlyCollection<string> schemaFieldNames)
    {
        if (!Names(fieldName, "order", "reference") || string.Equals(kind, "date", StringComparison.OrdinalIgnoreCase)) return null;
        var answer = Unique(AnswersUnder(pages, OrderLabel).Where(item => IsDateShapedIdentifier(item.Value)));
        if (answer is null) return null;
        var printed = pages.Sum(page => Regex.Matches(page.Text ?? "", Regex.Escape(answer.Value.Trim())).Count);
        return printed > 1 ? answer : null;
    }

    /// <summary>An invoice number printed in parts ("INV-2024 / 0017") whose one box holds the read
    /// value as one of its parts: the whole printed identifier.</summary>
    internal static LabelAnswer? FindUniqueCompositeInvoiceIdentifier(IReadOnlyList<PageResult> pages, string? documentType,
        string fieldName, string? kind, string? extractedValue)
    {
        var key = ValueKey(extractedValue);
        if (key.Length == 0 || !Names(fieldName, "invoice") || !Names(fieldName, "number", "no", "id")) return null;
        var answer = Unique(AnswersUnder(pages, label => Names(label, "invoice") && DocumentNumberLabel(label)));
        return answer is not null && ValueKey(answer.Value) != key && Holds(answer, key) &&
            Regex.Split(answer.Value.Trim(), @"\s*[/\-]\s*|\s+").Length > 1 ? answer : null;
    }

    /// <summary>An order-reference value printed under the document-number label while the order
    /// label holds another identifier.</summary>
    internal static bool InvoiceIdentifierConflictsWithOrderReference(IReadOnlyList<PageResult> pages, string? documentType,
        string fieldName, string? kind, string? value)
    {
        var key = ValueKey(value);
        if (key.Length == 0 || !Names(fieldName, "order")) return false;
        return AnswersUnder(pages, DocumentNumberLabel).Any(answer => ValueKey(answer.Value) == key) &&
            AnswersUnder(pages, OrderLabel).Any(answer => Identifier(answer.Value) && ValueKey(answer.Value) != key);
    }

    /// <summary>A name cut at the line's end: the value's own line under the field's label, continued
    /// on the next line by words that are no label.</summary>
    internal static LabelAnswer? CompleteSplitName(PageResult? page, string fieldName, string? kind, string value)
    {
        if (page is null || kind is not (null or "text") || !Names(fieldName, "name")) return null;
        var key = ValueKey(value);
        var lines = LinesOf(page);
        var own = PrintedLabels(page).FirstOrDefault(label => SameLabel(label.Text, fieldName) && label.Answer is { } answer && ValueKey(answer.Value) == key)?.Answer;
        if (own is null) return null;
        var next = own.LineIndexes.Max() + 1;
        if (next >= lines.Count || LabelLine().IsMatch(lines[next].Text)) return null;
        var rest = lines[next].Text.Trim();
        if (rest.Length == 0 || !rest.All(c => char.IsLetter(c) || c is ' ' or '.' or '-' or '\'' or '&')) return null;
        return own with { Value = own.Value + " " + rest, LineIndexes = [.. own.LineIndexes, next] };
    }
}
