namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Confirmed answers and both a committed prior run and one measured candidate for the same pages.
/// Challenger values remain secret until after the complete candidate set is scored.
/// </summary>
internal sealed record ScalarReadingReplayDocument(
    string DocumentId,
    BarcodeBlindReading Champion,
    BarcodeBlindReading Challenger,
    IReadOnlyDictionary<string, string> ConfirmedValues);

/// <summary>
/// Product-owned comparison for meaning understood from documents. It never autonomously changes a
/// committed library: callers decide, from its public aggregate evidence, whether to revert or retain.
/// </summary>
internal static class ScalarReadingReplay
{
    /// <summary>
    /// Produces one shared non-line-item blind-run shape for every old committed source and one
    /// measured new candidate without carrying their source-specific evidence into the new library.
    /// The caller must already be above the barcode-route boundary; this module never simulates it.
    /// </summary>
    internal static BarcodeReplayMeasurement Measure(
        DocumentTypeSchema champion,
        DocumentTypeSchema challenger,
        IReadOnlyList<ScalarReadingReplayDocument> documents,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // The two schemas must agree field by field in position, id, name and kind, because the
        // field loop looks up both extractions by the committed schema's field ids. Ids must be
        // non-blank and unique ordinally, and names unique ignoring case.
        if (champion.Id != challenger.Id || champion.Name != challenger.Name ||
            champion.Fields.Count != challenger.Fields.Count ||
            champion.Fields.Any(field => string.IsNullOrWhiteSpace(field.Id)) ||
            champion.Fields.Select(field => field.Id).Distinct(StringComparer.Ordinal).Count() != champion.Fields.Count ||
            champion.Fields.Select(field => field.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != champion.Fields.Count ||
            champion.Fields.Where((field, index) =>
                field.Id != challenger.Fields[index].Id || field.Name != challenger.Fields[index].Name ||
                field.Kind != challenger.Fields[index].Kind).Any())
        {
            throw new InvalidDataException(
                "Reading comparisons must preserve the complete field identities and kinds.");
        }

        // Document ids must be unique ordinally, and committed fingerprints unique ignoring case,
        // so that no page set is scored twice under different ids.
        if (documents.Any(document => string.IsNullOrWhiteSpace(document.DocumentId)) ||
            documents.Select(document => document.DocumentId).Distinct(StringComparer.Ordinal).Count() != documents.Count ||
            documents.Select(document => document.Champion.SourceFingerprint)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != documents.Count)
        {
            throw new InvalidDataException("Reading comparisons require independent document identities.");
        }

        List<BarcodeReplayAnswer> answers = [];
        int unconfirmed = 0;
        int regressions = 0;
        foreach (ScalarReadingReplayDocument document in documents)
        {
            token.ThrowIfCancellationRequested();
            BarcodeBlindReading expected = document.Champion;
            BarcodeBlindReading observed = document.Challenger;
            // Both readings must cover the same original document: a 64-character hexadecimal
            // fingerprint, matched case-insensitively, and identical page and source-page numbers
            // in identical order.
            if (expected.Pages.Count == 0 || observed.Pages.Count != expected.Pages.Count ||
                expected.SourceFingerprint.Length != 64 || !expected.SourceFingerprint.All(Uri.IsHexDigit) ||
                !expected.SourceFingerprint.Equals(observed.SourceFingerprint, StringComparison.OrdinalIgnoreCase) ||
                !expected.Pages.Select(page => (page.Number, page.SourcePageNumber)).SequenceEqual(
                    observed.Pages.Select(page => (page.Number, page.SourcePageNumber))))
            {
                throw new InvalidDataException(
                    "Both readings must belong to the same original document and ordered pages.");
            }

            // A confirmed answer for an unknown field or a line-item field is rejected, because
            // otherwise it would be silently ignored by the loop below.
            if (document.ConfirmedValues.Keys.Any(id => !champion.Fields.Any(field =>
                field.Id == id && !IsLineItems(field))))
            {
                throw new InvalidDataException(
                    "Confirmed answers must belong to the configured scalar fields.");
            }

            DocumentPipeline.SchemaExtraction committed = DocumentPipeline.BuildSchemaExtraction(
                expected.Pages, champion, expected.Answer);
            DocumentPipeline.SchemaExtraction candidate = DocumentPipeline.BuildSchemaExtraction(
                observed.Pages, challenger, observed.Answer);
            // Line-item fields are skipped both here and in the total below, so every scalar field
            // of every document is either counted as unconfirmed or produces exactly one answer.
            foreach (FieldSchema field in champion.Fields.Where(field => !IsLineItems(field)))
            {
                if (!document.ConfirmedValues.TryGetValue(field.Id, out string? confirmed))
                {
                    unconfirmed++;
                    continue;
                }

                // Single throws if an extraction omits a configured field or repeats one.
                FieldResult before = committed.Fields.Single(value => value.FieldId == field.Id);
                FieldResult after = candidate.Fields.Single(value => value.FieldId == field.Id);
                // The match result is kept for both the regression check and the answer, so the
                // candidate comparison runs only once.
                bool matchesConfirmed = ProductionScalarReplay.MatchesConfirmed(after.Value, confirmed, field.Kind);
                // A regression counts only when the candidate is correct yet newly warns; a
                // warning the committed run already had, or a warning on a wrong answer, is not
                // counted.
                if (matchesConfirmed && after.ValidationStatus == "warning" &&
                    before.ValidationStatus != "warning")
                {
                    regressions++;
                }

                answers.Add(new BarcodeReplayAnswer(
                    document.DocumentId,
                    field.Id,
                    ProductionScalarReplay.MatchesConfirmed(before.Value, confirmed, field.Kind),
                    matchesConfirmed));
            }
        }

        // Cancellation is checked again after the loop, so a token cancelled during the final
        // document yields an exception rather than a partial measurement.
        token.ThrowIfCancellationRequested();
        // The expected total is the document count times the scalar field count; with two
        // documents and five scalar fields it is ten, which equals the answers plus the
        // unconfirmed count.
        return new BarcodeReplayMeasurement(
            answers.AsReadOnly(),
            unconfirmed,
            documents.Count * champion.Fields.Count(field => !IsLineItems(field)),
            regressions,
            null);
    }

    /// <summary>
    /// Kind comparison ignores case, so "Line-Items" is also excluded from scalar scoring.
    /// </summary>
    internal static bool IsLineItems(FieldSchema field) =>
        field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// A carefully reviewed current value which can be recognized again on another independent source.
/// The stable evidence belongs to the source where it was checked; the original is intentionally
/// preserved for loading existing recipes which did not record that original document fingerprint.
/// </summary>
internal sealed record ScalarRecipeTeaching(
    FieldValueExample Observation,
    string Original);

/// <summary>
/// One complete grader-owned plan for teaching and judging a scalar instance. The protocol/env/queue
/// layer supplies independently committed sets and original fingerprints; this module holds only
/// compact identifiers, bounded values, and aggregate decisions.
/// </summary>
internal sealed record ScalarRecipePlan(
    string JobId,
    string TypeId,
    string FieldId,
    string LayoutId,
    string DocumentType,
    string Field,
    string Kind,
    string EvidenceKey,
    IReadOnlyList<ScalarRecipeTeaching> Training,
    IReadOnlyList<ScalarRecipeTeaching> Selection,
    IReadOnlyList<ScalarRecipeTeaching> Final,
    IReadOnlyList<ScalarRecipeTeaching> ApplicableTruth,
    int AdditionalOriginals,
    string? Hold);
