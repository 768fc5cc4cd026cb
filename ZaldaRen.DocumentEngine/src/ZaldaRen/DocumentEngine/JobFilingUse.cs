using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// The plan a job's filing is evaluated against, and the revision of the
/// settings that carries it.
/// </summary>
/// <remarks>
/// Built once per job, so what receives classified documents cannot
/// diverge from what filed them: a destination renders against the
/// document's typed facts instead of re-running patterns against text.
/// </remarks>
public sealed class JobFilingUse
{
    /// <summary>
    /// Null means nothing is filed by fields; every member below checks this first.
    /// </summary>
    private readonly FilingPlan? _plan;
    private readonly DateOrder? _dateOrder;
    /// <summary>
    /// Null means the plan applies to every type it names; a set restricts it to exactly those ids.
    /// </summary>
    private readonly IReadOnlySet<string>? _documentTypeIds;

    private JobFilingUse(
        FilingPlan? plan,
        DateOrder? dateOrder,
        long revision,
        IReadOnlySet<string>? documentTypeIds = null)
    {
        _plan = plan;
        _dateOrder = dateOrder;
        Revision = revision;
        _documentTypeIds = documentTypeIds;
    }

    /// <summary>
    /// Nothing filed by fields: every rendering stands on its own.
    /// </summary>
    public static JobFilingUse None { get; } = new(null, null, 0);

    /// <summary>
    /// The settings revision the plan was read at.
    /// </summary>
    internal long Revision { get; }

    /// <summary>
    /// Whether this job's renderings read typed facts over text.
    /// </summary>
    internal bool FilesByFields => _plan is not null;

    /// <summary>
    /// The one derivation of a job's filing facts from its export
    /// settings: what filed this job and the settings
    /// revision it read.
    /// </summary>
    /// <remarks>
    /// Without type routes, only an export to a filesystem destination
    /// takes a snapshot of the filing; any other destination files
    /// nothing by fields.
    /// </remarks>
    internal static JobFilingUse From(ExportJobSettings? settings, JobDefinition job)
    {
        // A disabled export, or one with no filing plan, files nothing by fields.
        if (settings is not { Enabled: true, FilingPlan: { } plan })
            return None;

        // Type routes take priority over the destination kind: the plan is restricted to the types
        // the routes file, whatever the destination.
        if (settings.TypeRoutes.Count != 0)
            return From(plan, job.DateOrder, settings.Revision,
                ExportTypeRoutes.NameFiledTypeIds(settings, job));

        // The comparison is ordinal and case-sensitive, so only the exact string "filesystem"
        // takes a snapshot.
        if (settings.DestinationKind != "filesystem")
            return None;

        return new JobFilingUse(plan, job.DateOrder, settings.Revision);
    }

    /// <summary>
    /// Derives a job's filing facts from its configured plan and date
    /// order.
    /// </summary>
    /// <remarks>
    /// <paramref name="documentTypeIds" /> is the exact set the
    /// rendering stands for, where a rendering stands for fewer types
    /// than the plan names: the plan is restricted to
    /// exactly those types. Where the set names no type, the job files
    /// nothing.
    /// </remarks>
    public static JobFilingUse From(
        FilingPlan? plan,
        DateOrder? dateOrder,
        long revision,
        IEnumerable<string>? documentTypeIds = null)
    {
        if (plan is null)
            return None;
        // A null set means no restriction, which is different from an empty one.
        if (documentTypeIds is null)
            return new JobFilingUse(plan, dateOrder, revision);

        // Null and empty ids are dropped and duplicates fold together; for example { "a", "", "a"
        // } yields { "a" }.
        var files = documentTypeIds
            .Where(id => !string.IsNullOrEmpty(id))
            .ToHashSet(StringComparer.Ordinal);
        // A set with no usable id files nothing rather than the whole plan, so an empty
        // restriction never widens to every type.
        return files.Count == 0
            ? None
            : new JobFilingUse(
                FilingPlanEvaluator.Restrict(plan, files),
                dateOrder,
                revision,
                files);
    }

    /// <summary>
    /// Which of this job's fields the plan names that could not be
    /// settled. Empty where nothing is filed by fields or the
    /// document is confirmed as a whole.
    /// </summary>
    /// <remarks>
    /// The members <see cref="Unsettled" /> reads, names only.
    /// </remarks>
    public IReadOnlyList<string> UnsettledFieldIds(
        JobDocumentTypeDefinition documentType, DocumentResult document)
        => [.. Unsettled(documentType, document).Select(value => value.FieldId)];

    /// <summary>
    /// The fields a job's plan names that the document has yet to
    /// settle before the rendering may stand.
    /// </summary>
    /// <remarks>
    /// Empty where nothing is filed by fields, the document has no type
    /// or one this use does not file, the document is confirmed as a
    /// whole, or it or any of its pages was not read.
    /// </remarks>
    internal IReadOnlyList<FilingPlanEvaluator.UnsettledFilingValue> Unsettled(
        JobDocumentTypeDefinition? documentType, DocumentResult document, bool confirmedAsWhole = false)
        => _plan is null
            || documentType is null
            || (_documentTypeIds is not null && !_documentTypeIds.Contains(documentType.Id))
            || confirmedAsWhole
            || document.ConfirmedAsWhole
            || !string.IsNullOrWhiteSpace(document.NotReadReason)
            || document.Pages.Any(page => !string.IsNullOrWhiteSpace(page.NotReadReason))
                ? []
                : FilingPlanEvaluator.UnsettledFilingValues(_plan, _dateOrder, documentType, document);

    /// <summary>
    /// A deterministic fingerprint of the filing this use names.
    /// </summary>
    internal string Signature => _plan is null
        ? "none"
        : JsonSerializer.Serialize(new
        {
            plan = _plan,
            dateOrder = _dateOrder,
            documentTypeIds = _documentTypeIds?.Order(StringComparer.Ordinal)
        });
}
