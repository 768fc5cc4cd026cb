using System.Linq;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Where the field readers may read: the text-heavy fields for a document's
/// concluded actual type, and the learned layout model of the exact document
/// schema that produced the result.
/// </summary>
internal sealed class FieldReadingRoutes
{
    private readonly Func<bool> _layoutReaderOn;

    public FieldReadingRoutes(Func<bool>? layoutReaderOn = null)
    {
        // Defaults to the global layout reader switch when no test switch is given.
        _layoutReaderOn = layoutReaderOn ?? (static () => LayoutFieldReader.IsEnabled);
    }

    /// <summary>The answer's text-heavy fields; null when the document has no such type or field.</summary>
    public sealed record BesideHeavy(DocumentTypeSchema Schema, FieldSchema[] Fields);

    /// <summary>
    /// Given a job id and schema name, returns the field identities the layout learner answered;
    /// unset means the layout reader reads nothing.
    /// </summary>
    public Func<string, string, IReadOnlySet<string>?>? LayoutFieldsFor { get; set; }

    /// <summary>
    /// The learned layout model of a job's resolved document schema, or null
    /// when the document has none.
    /// </summary>
    public Func<string, string, LayoutQaModel?>? LayoutModelFor { get; set; }

    /// <summary>The text-heavy fields for this answer's document class; null
    /// when the answer is degraded, the document has no such type, or the reader is off.</summary>
    public BesideHeavy? ReadsBesideHeavy(IReadOnlyList<PageResult> pages, IReadOnlyList<DocumentTypeSchema> types,
        SemanticExtractionResult semantic) =>
        semantic.ModelUnreachable is null
            ? ReadsUnder(pages, types, semantic.Extraction.DocumentType.Value)
            : null;

    /// <summary>Before the answer exists the reader may still read the only
    /// type that could be chosen. A multi-type document keeps its later
    /// evidence pass; reading an arbitrary first type would spend warmup on a
    /// read that might not be the answer.</summary>
    public BesideHeavy? ReadsBeforeHeavy(IReadOnlyList<PageResult> pages, IReadOnlyList<DocumentTypeSchema> types) =>
        types.Count == 1 ? ReadsUnder(pages, types, null) : null;

    /// <summary>
    /// Shared by the before- and after-answer paths; typeName null means the answer is not known
    /// yet.
    /// </summary>
    private BesideHeavy? ReadsUnder(IReadOnlyList<PageResult> pages, IReadOnlyList<DocumentTypeSchema> types,
        string? typeName)
    {
        // No switch, no answer source, or no page with words means nothing to read.
        if (!_layoutReaderOn() || LayoutFieldsFor is null || !pages.Any(page => page.Words.Count > 0)) return null;
        // Matches the type name case-insensitively; a single-type document falls back to its only
        // type, including when the name is null.
        var schema = types.FirstOrDefault(type => type.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase))
                     ?? (types.Count == 1 ? types[0] : null);
        // Printed value only: row extraction and document-item writes stay
        // the heavy reader's and geometry's business.
        var fields = schema?.Fields.Where(field => field.ReadText &&
            !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)).ToArray() ?? [];
        // A schema with no readable printed field yields null rather than an empty set.
        return schema is not null && fields.Length > 0 ? new BesideHeavy(schema, fields) : null;
    }

    /// <summary>The learned layout model for this job's document type.</summary>
    public LayoutQaModel? ModelFor(SemanticWorkContext? context, string schemaName) =>
        context?.JobId is { Length: > 0 } jobId ? LayoutModelFor?.Invoke(jobId, schemaName) : null;

    /// <summary>The identities the layout learner answered for this job's document type.</summary>
    public IReadOnlySet<string> LayoutAnswersFor(SemanticWorkContext? context, string schemaName) =>
        context?.JobId is { Length: > 0 } jobId && context.ExtractionPreferenceAutomatic && LayoutFieldsFor is { } fields
            ? fields(jobId, schemaName) ?? new HashSet<string>()
            : new HashSet<string>();
}
