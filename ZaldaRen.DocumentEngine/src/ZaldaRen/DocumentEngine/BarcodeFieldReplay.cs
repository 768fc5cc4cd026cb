
/*
 * Measures what would change if barcode reading were turned on for one scalar field. Each document
 * is extracted twice: once with the given schema, and once with a copy in which that field reads
 * barcodes of the given symbology and prefix. Inputs are validated first, and any ambiguity throws
 * InvalidDataException. Each scalar field that has a confirmed value yields an answer saying
 * whether the before and after values match it. Unconfirmed scalar fields and table fields are
 * only counted.
 */
namespace ZaldaRen.DocumentEngine;

internal static class BarcodeFieldReplay
{
    public static BarcodeReplayMeasurement Measure(
        DocumentTypeSchema champion,
        string fieldId,
        string symbology,
        string? prefix,
        IReadOnlyList<BarcodeReplayDocument> documents,
        CancellationToken cancellationToken = default)
    {
        // Field ids must be non-blank and unique by ordinal comparison, and names must be unique
        // ignoring case. Exactly one non-table field may carry fieldId, so the candidate edit
        // below touches a single field.
        if (string.IsNullOrWhiteSpace(fieldId) || string.IsNullOrWhiteSpace(symbology)
            || champion.Fields.Any(field => string.IsNullOrWhiteSpace(field.Id))
            || champion.Fields.Select(field => field.Id).Distinct(StringComparer.Ordinal).Count() != champion.Fields.Count
            || champion.Fields.Select(field => field.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != champion.Fields.Count
            || champion.Fields.Count(field => field.Id == fieldId && !IsTable(field)) != 1)
            throw new InvalidDataException("Barcode replay requires an unambiguous configured scalar field identity.");
        if (documents.Any(document => string.IsNullOrWhiteSpace(document.DocumentId) || document.Pages.Count == 0)
            || documents.Select(document => document.DocumentId).Distinct(StringComparer.Ordinal).Count() != documents.Count)
            throw new InvalidDataException("Barcode replay requires distinct documents with retained pages.");
        // The record copy replaces only the target field and passes every other field through
        // unchanged.
        var candidate = champion with
        {
            Fields = champion.Fields.Select(field => field.Id == fieldId
                ? field with { ReadBarcode = true, BarcodeSymbology = symbology, BarcodeValuePrefix = prefix }
                : field).ToArray()
        };
        var answers = new List<BarcodeReplayAnswer>();
        var fields = 0;
        foreach (var document in documents)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A confirmed key that names no scalar field aborts the whole run, not just this
            // document.
            if (document.ConfirmedValues.Keys.Any(id => !champion.Fields.Any(field => field.Id == id && !IsTable(field))))
                throw new InvalidDataException("Barcode replay truth must identify a current scalar field.");
            var beforeSchema = DocumentPipeline.BuildSchemaExtraction(
                document.Pages, champion, document.ReaderAnswer);
            var afterSchema = DocumentPipeline.BuildSchemaExtraction(
                document.Pages, candidate, document.ReaderAnswer);
            foreach (var field in champion.Fields.Where(field => !IsTable(field)))
            {
                // A field without a confirmed value adds no answer and only raises the count. For
                // example, 2 documents × 3 scalar fields with 4 confirmed values gives 4 answers
                // and a count of 2.
                if (!document.ConfirmedValues.TryGetValue(field.Id, out var confirmed)) { fields++; continue; }
                var before = beforeSchema.Fields.Single(result => result.FieldId == field.Id).Value;
                var after = afterSchema.Fields.Single(result => result.FieldId == field.Id).Value;
                answers.Add(new(document.DocumentId, field.Id,
                    ProductionScalarReplay.MatchesConfirmed(before, confirmed, field.Kind),
                    ProductionScalarReplay.MatchesConfirmed(after, confirmed, field.Kind)));
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Table fields are never compared, only counted: 3 documents with 2 line-items fields
        // gives 6.
        return new(answers.AsReadOnly(), fields,
            documents.Count * champion.Fields.Count(IsTable), 0, null);
    }
    /// <summary>
    /// Only the kind "line-items", in any letter case, counts as a table.
    /// </summary>
    private static bool IsTable(FieldSchema field) => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase);
}
