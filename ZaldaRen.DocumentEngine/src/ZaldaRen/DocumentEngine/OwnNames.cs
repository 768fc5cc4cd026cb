namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The job's own-name lessons in force: where a text field reads as the
/// job's own name, the course each field adopted gives the known name
/// printed on the page or the sender instead. Beside them, the list
/// agreement adopted for each field held to a list.
///
/// The lessons are kept per document type and field name.
/// </summary>
internal sealed class OwnNames
{
    /// <summary>The source a replaced field is recorded under.</summary>
    internal const string Source = "the job's own name set aside";

    /// <summary>The adopted list agreement of one field: its mode, how sure it is, and the page and band cells it reads.</summary>
    internal sealed record ListAgreed(string Mode, double Confidence, IReadOnlySet<(int Page, int Band)> Place);

    /// <summary>Keys are the upper-cased (type, field) pair.</summary>
    private readonly IReadOnlyDictionary<(string Type, string Field), OwnNameField> _byField;

    public OwnNames(IReadOnlyDictionary<(string Type, string Field), OwnNameField> fields,
        IReadOnlyDictionary<(string Type, string Field), ListAgreed> agreement)
    {
        _byField = fields;
        Agreement = agreement;
    }

    /// <summary>The adopted list agreement per upper-cased (type, field) pair.</summary>
    internal IReadOnlyDictionary<(string Type, string Field), ListAgreed> Agreement { get; }

    private static (string Type, string Field) Key(string type, string field)
        => (type.ToUpperInvariant(), field.ToUpperInvariant());

    /// <summary>The lesson for this field, when there is one, else null.</summary>
    internal OwnNameField? For(string type, string field)
        => _byField.GetValueOrDefault(Key(type, field));

    /// <summary>Whether the value was already given by an own-name lesson, so no later step reworks it.</summary>
    internal static bool Settled(string? source)
        => source?.EndsWith(Source, StringComparison.Ordinal) == true;

    /// <summary>Whether an own-name lesson's answer stands, so its text is kept as given.</summary>
    internal static bool Stands(string? source) => Settled(source);

    /// <summary>The document with its fields set aside where they read as the job's own name; the same instance when none changed.</summary>
    public DocumentResult Apply(DocumentResult document)
    {
        var fields = Apply(document.DocumentType, document.Fields, document.Pages);
        return ReferenceEquals(fields, document.Fields) ? document : document with { Fields = fields };
    }

    /// <summary>The fields, each that reads as the job's own name taking what its course gives; the reading itself when none changed.</summary>
    public IReadOnlyList<FieldResult> Apply(string typeName, IReadOnlyList<FieldResult> reading, IReadOnlyList<PageResult> pages)
    {
        if (_byField.Count == 0 || pages.Count == 0)
            return reading;
        var changed = false;
        IReadOnlyList<CaseLine>? lines = null;
        var result = reading.Select(field =>
        {
            // A verified value, an operator's answer or one already set aside stays as it is.
            if (field.Verified || string.IsNullOrWhiteSpace(field.Value) || Settled(field.Source)
                || (field.Source ?? "").StartsWith("operator", StringComparison.OrdinalIgnoreCase))
                return field;
            var lesson = For(typeName, field.Name);
            if (lesson is null || !lesson.Fires(field.Value))
                return field;
            lines ??= CasePages.Of(pages[0]).Lines;
            changed = true;
            // A fired lesson that finds nothing gives a blank, which goes to a person.
            if (lesson.Next(lines) is not { } next)
                return field with { Value = "", CanonicalValue = null, Source = Source, NeedsReview = true, FormRead = field.FormRead ?? field.Value };
            var lineIndex = pages[0].Lines.ToList().FindIndex(item => item.Text == next.Line);
            return field with
            {
                Value = next.Next,
                CanonicalValue = null,
                Confidence = lesson.NextConfidence,
                Source = Source,
                EvidencePageNumber = pages[0].Number,
                EvidenceLineIndexes = lineIndex < 0 ? [] : [lineIndex],
                FormRead = field.FormRead ?? field.Value
            };
        }).ToList();
        return changed ? result : reading;
    }
}

internal static partial class OwnNameLearning
{
    /// <summary>
    /// The job's constant pairs that the confirmed answers themselves carry: a field keeps them,
    /// so they do not count as the job's own name in it.
    /// </summary>
    internal static IReadOnlySet<string> KeptPairs(IEnumerable<string> truths, JobPicture picture)
        => truths.SelectMany(truth => JobPicture.PairsOf(CaseSignals.Words(truth)))
            .Where(pair => picture.Constant.Contains(pair))
            .ToHashSet(StringComparer.Ordinal);
}
