namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Settles a field's value from a list printed on the page. Where the field's
/// lesson asks for it and the page's lines carry the value, the field takes
/// the listed entry beside it.
///
/// The lessons are kept per document type and field name.
/// </summary>
internal sealed class ListOnPage
{
    /// <summary>The source an answered field is recorded under.</summary>
    internal const string Source = "the list, printed on the page";

    /// <summary>
    /// Keys are the upper-cased (type, field) pair; the map must be built with upper-cased keys or
    /// lookups through Key never hit.
    /// </summary>
    private readonly IReadOnlyDictionary<(string Type, string Field), ListOnPageField> _byField;

    public ListOnPage(IReadOnlyDictionary<(string Type, string Field), ListOnPageField> fields)
    {
        _byField = fields;
    }

    private static (string Type, string Field) Key(string type, string field)
        => (type.ToUpperInvariant(), field.ToUpperInvariant());

    /// <summary>The lesson for this field's value, when there is one, else null.</summary>
    internal ListOnPageField? For(string type, string field)
        => _byField.GetValueOrDefault(Key(type, field));

    /// <summary>The fields, each taking the page's listed entry where its lesson asks for one; the reading itself when none changed.</summary>
    public IReadOnlyList<FieldResult> Apply(
        string typeName,
        IReadOnlyList<FieldResult> reading,
        IReadOnlyList<PageResult> pages)
    {
        // With no lessons or no pages nothing can change, so the caller's own list comes back
        // untouched.
        if (_byField.Count == 0 || pages.Count == 0)
            return reading;

        var changed = false;
        // Stays null until a field actually asks, so a document with no asking field never builds
        // the page's lines.
        IReadOnlyList<CaseLine>? lines = null;
        var result = reading.Select(field =>
        {
            // A verified value, a lookup answer, a settled source or a rule's answer
            // stays as it is.
            if (field.Verified || field.LookupEvidence is not null && field.Value.Length > 0
                || OwnNames.Settled(field.Source) || IntakeRuleStep.IsRuleAnswer(field))
                return field;

            var lesson = For(typeName, field.Name);
            if (lesson is null || !lesson.Asks(field.Value))
                return field;

            // The first page's lines are read once, on the first field that asks.
            lines ??= CasePages.Of(pages[0]).Lines;
            ListHit hit;
            // A lesson that asks but finds no listed entry leaves the field as read, and does not
            // count as a change.
            if (lesson.Answer(lines, field.Value) is { } answered)
                hit = answered;
            else
                return field;
            changed = true;
            return Answered(field, hit, lesson, pages[0]);
        }).ToList();
        // Returning the original list when nothing changed lets callers compare by reference to
        // tell whether any field was answered.
        return changed ? result : reading;
    }

    /// <summary>The field with its match in line, as the zone reader would have given it.</summary>
    private static FieldResult Answered(FieldResult field, ListHit hit, ListOnPageField lesson, PageResult page)
    {
        var interpretation = FieldValueInterpreter.Interpret(field.FieldKind ?? "text", hit.Entry);
        // The line is found by its text on the page, so with repeated text the first such line is
        // named; no match gives an empty evidence list rather than -1.
        var lineIndex = page.Lines.ToList().FindIndex(item => item.Text == hit.Line.Text);
        return field with
        {
            Value = hit.Entry,
            CanonicalValue = interpretation.CanonicalValue,
            Confidence = lesson.Confidence,
            Source = Source,
            EvidencePageNumber = page.Number,
            EvidenceLineIndexes = lineIndex < 0 ? [] : [lineIndex],
            BarcodeEvidence = null,
            ValidationStatus = interpretation.Status,
            ValidationMessage = interpretation.Message,
            FormRead = field.FormRead ?? field.Value,
            ReaderEvidence = field.ReaderEvidence ?? new FieldReaderEvidence(string.Empty, field.Value)
        };
    }
}
