/*
 * Decides whether a document can be exported and records which route authorizations back its
 * unverified parts. Blockers come from review settlement, missing required values, unresolved
 * line-item arithmetic, an open document, an unresolved type, unread pages and missing page
 * images, and the document is ready only when there are none. Separately, the type, the boundary,
 * each filled unverified field and each unverified line-item route are matched against the job's
 * authorizations. Each match adds a counts summary to the judged list, and a missing authorization
 * adds no blocker here. A review-bypass list is built when the job's policy releases the document
 * without a person.
 */
namespace ZaldaRen.DocumentEngine;

internal static class ExportReadinessEvaluator
{
    public static ExportReadiness Evaluate(
        JobDefinition job,
        JobDocumentTypeDefinition? schema,
        DocumentResult document,
        bool opensBatch,
        bool closed,
        IReadOnlyList<ExportRouteAuthorization> authorizations,
        bool confirmedAsWhole = false)
    {
        var blockers = new List<string>();
        var judged = new List<string>();
        var reviewBypass = job.ReviewPolicy?.ReleasesWithoutPerson(document) == true
            ? ReviewState.ExportedWithoutReview(document, schema, job.ReviewPolicy, opensBatch, confirmedAsWhole)
            : [];
        // Only authorizations whose job id matches this job, in exact case, are considered.
        var confirmations = authorizations
            .Where(item => item.JobId.Equals(job.Id, StringComparison.Ordinal))
            .ToList();
        var settlement = ReviewState.Settle(document, opensBatch, schema, false, job.ReviewPolicy);
        // Confirming the document as a whole overrides a settlement that still needs review.
        if (settlement.NeedsReview && !confirmedAsWhole)
            blockers.Add("The document still needs attention.");
        // The required-value and arithmetic checks are skipped when the policy releases without a
        // person. Arithmetic is checked unless the policy explicitly turns it off, so a null
        // policy keeps it on.
        if (job.ReviewPolicy?.ReleasesWithoutPerson(document) != true &&
            schema is not null &&
            ReviewState.HasMissingRequiredValue(document, schema))
        {
            blockers.Add("One or more required values are missing.");
        }
        if (job.ReviewPolicy?.ReleasesWithoutPerson(document) != true &&
            job.ReviewPolicy?.LineItemArithmeticEnabled != false &&
            ReviewState.HasUnresolvedArithmetic(document))
        {
            blockers.Add("One or more line-item amounts still need review.");
        }
        if (!closed)
            blockers.Add("The document is not closed yet.");
        if (schema is null)
            blockers.Add("The document type is not resolved in this job.");
        if (!string.IsNullOrWhiteSpace(document.NotReadReason) ||
            document.Pages.Any(page => !string.IsNullOrWhiteSpace(page.NotReadReason)))
        {
            blockers.Add("One or more pages were not read.");
        }
        foreach (var page in document.Pages)
        {
            // The preview file must exist on disk at evaluation time, not only be named.
            if (string.IsNullOrWhiteSpace(page.PreviewPath) || !File.Exists(page.PreviewPath))
                blockers.Add(MissingPageImageBlocker(page.Number));
        }
        if (!document.DocumentTypeVerified)
            RecordEvidence("document-type", RouteForType(document), schema?.Id, confirmations, judged);
        // The first document of a batch has no boundary to judge. Any other needs its first page
        // to carry a reason containing "You confirmed".
        if (!opensBatch && !BoundaryWasConfirmed(document.Pages.FirstOrDefault()))
            RecordEvidence("boundary", "boundary-analysis", null, confirmations, judged);
        // The Document type field is left out because the type was handled above. Fields with a
        // blank value are skipped.
        foreach (var field in document.Fields.Where(field =>
            !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) &&
            !field.Verified &&
            !string.IsNullOrWhiteSpace(field.CanonicalValue ?? field.Value)))
        {
            RecordEvidence(
                "field",
                RouteForField(field),
                field.FieldId,
                confirmations,
                judged);
        }
        if (document.LineItems.Count > 0)
        {
            var lineItems = schema?.Fields.Where(field =>
                field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)).ToList() ?? [];
            // Line items need exactly one line-items definition with a non-blank id to scope their
            // evidence against.
            if (lineItems.Count != 1 ||
                String.IsNullOrWhiteSpace(lineItems[0].Id))
            {
                blockers.Add("The document has line items but its document type does not have one stable line-item definition.");
            }
            else
            {
                var scopedDefinitionId = lineItems[0].Id!;
                // Routes are deduplicated so each is recorded once, however many rows share it.
                foreach (var route in document.LineItems
                    .Where(row => !row.Verified)
                    .Select(RouteForLineItem)
                    .Distinct(StringComparer.Ordinal))
                {
                    RecordEvidence("line-items", route, scopedDefinitionId, confirmations, judged, requireExactScope: true);
                }
            }
        }
        // Readiness uses the raw count, which is zero exactly when the deduplicated list is empty.
        return new ExportReadiness(
            blockers.Count == 0,
            blockers.Distinct(StringComparer.Ordinal).ToList(),
            judged,
            reviewBypass);
    }

    internal static string MissingPageImageBlocker(int pageNumber) =>
        $"Page {pageNumber} does not have its authoritative page image.";

    /// <summary>
    /// Uses the same conditions under which Evaluate looks up evidence, except that unverified line
    /// items count here whatever the schema holds.
    /// </summary>
    internal static bool RequiresAuthorization(DocumentResult document, bool opensBatch) =>
        !document.DocumentTypeVerified ||
        (!opensBatch && !BoundaryWasConfirmed(document.Pages.FirstOrDefault())) ||
        document.Fields.Any(field =>
            !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) &&
            !field.Verified && !string.IsNullOrWhiteSpace(field.CanonicalValue ?? field.Value)) ||
        document.LineItems.Any(row => !row.Verified);

    private static void RecordEvidence(
        string area,
        string route,
        string? scopeId,
        IReadOnlyList<ExportRouteAuthorization> authorizations,
        List<string> used,
        bool requireExactScope = false)
    {
        // Takes the first authorized match on area and route. Without an exact-scope requirement,
        // an authorization with a null scope applies to any scope id.
        var authorization = authorizations.FirstOrDefault(item =>
            item.Authorized && item.Area == area && item.Route == route &&
            (requireExactScope
                ? item.ScopeId == scopeId
                : item.ScopeId is null || item.ScopeId == scopeId));
        if (authorization is null)
            return;
        used.Add($"{area}:{route}:{authorization.Judged} judged/{authorization.Wrong} wrong/{authorization.Reach} reach");
    }

    /// <summary>
    /// A null or non-layout source falls back to "semantic-reader".
    /// </summary>
    internal static string RouteForType(DocumentResult document) =>
        // A type taken from the operator's confirmed examples is trusted as authorized-learned.
        document.DocumentTypeTrust is DocumentTypeTrustLevel.AuthorizedLearned
            ? "confirmed-examples"
            : (document.DocumentTypeSource ?? "semantic-reader").StartsWith("layout", StringComparison.OrdinalIgnoreCase)
                ? "layout"
                : "semantic-reader";

    /// <summary>
    /// Checks in priority order: an explicit answered-by value, then the list-on-page suffix, then
    /// the barcode, lookup and layout prefixes, then reader provenance, and finally
    /// "semantic-reader".
    /// </summary>
    internal static string RouteForField(FieldResult field) =>
        field.ValueAnsweredBy ??
        (field.Source.EndsWith("the list, printed on the page", StringComparison.Ordinal)
            ? "list-on-page"
            : field.Source.StartsWith("barcode", StringComparison.OrdinalIgnoreCase)
                ? "barcode"
                : field.Source.StartsWith("lookup", StringComparison.OrdinalIgnoreCase)
                    ? "lookup"
                    : field.Source.StartsWith("layout", StringComparison.OrdinalIgnoreCase)
                        ? "layout"
                        : field.ReaderEvidence is { } evidence
                            ? FieldReaderProvenance.Route(evidence, field.Value)
                            : "semantic-reader");

    internal static string RouteForLineItem(LineItemRow row)
    {
        // Example: a source of " semantic-reader " becomes "semantic-reader"; with a 64-hex-digit
        // reader identity the route is "semantic-reader:reader:" followed by that identity, and
        // otherwise it is the trimmed source.
        var source = String.IsNullOrWhiteSpace(row.Source) ? "semantic-reader" : row.Source.Trim();
        return source.StartsWith("semantic-reader", StringComparison.Ordinal)
            && row.ExportReaderIdentity is { Length: 64 } identity
            && identity.All(Uri.IsHexDigit)
                ? $"{source}:reader:{identity}"
                : source;
    }

    /// <summary>
    /// A missing page or a missing reasons list counts as not confirmed.
    /// </summary>
    private static bool BoundaryWasConfirmed(PageResult? page) =>
        page?.BoundaryReasons?.Any(reason => reason.Contains(
            "You confirmed", StringComparison.OrdinalIgnoreCase)) == true;
}
