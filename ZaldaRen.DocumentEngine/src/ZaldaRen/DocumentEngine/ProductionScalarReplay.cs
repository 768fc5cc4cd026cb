/*
 * Replays paired champion and challenger readings of the same documents against operator-confirmed
 * values and counts where the challenger gains or loses. Measure first rejects the whole batch if
 * field ids, document ids or source fingerprints are blank or repeated, then checks that each pair
 * shares its fingerprint and context key. Each scalar field with a confirmed value becomes one
 * answer that scores both readings through MatchesConfirmed, and each scalar without one is
 * counted as an abstention. A single line-items field with confirmed rows is scored as table
 * collateral, while other table fields are counted as unsuppressed. Any inconsistency throws
 * InvalidDataException rather than being skipped.
 */
namespace ZaldaRen.DocumentEngine;

/// <summary>
/// One document's pair of readings, the operator's confirmed scalar values keyed by field id and,
/// optionally, its confirmed line-item rows.
/// </summary>
internal sealed record ProductionScalarComparison(
    string DocumentId,
    ProductionLearningReading Champion,
    ProductionLearningReading Challenger,
    IReadOnlyDictionary<string, string> ConfirmedValues,
    IReadOnlyList<LineItemRow>? ConfirmedTable = null);

internal static class ProductionScalarReplay
{
    /// <summary>
    /// A blank or whitespace truth means the field is confirmed empty, so only a blank value
    /// matches it; any other truth is compared by the rules for the field's kind.
    /// </summary>
    internal static bool MatchesConfirmed(string value, string truth, string kind)
        => string.IsNullOrWhiteSpace(truth)
            ? string.IsNullOrWhiteSpace(value)
            : FieldRules.SameInstructionContent(value, truth, kind);

    internal static BarcodeReplayMeasurement Measure(
        DocumentTypeSchema schema,
        IReadOnlyList<ProductionScalarComparison> documents,
        CancellationToken token = default)
    {
        // Every field whose kind is not line-items, compared case-insensitively, is treated as a
        // scalar.
        FieldSchema[] scalars = [.. schema.Fields.Where(field =>
            !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))];
        // Ids are compared ordinally but fingerprints ignore case, so two documents whose
        // fingerprints differ only in letter case count as the same source and fail the batch.
        if (schema.Fields.Any(field => string.IsNullOrWhiteSpace(field.Id)) ||
            schema.Fields.Select(field => field.Id).Distinct(StringComparer.Ordinal).Count() !=
                schema.Fields.Count ||
            documents.Any(document => string.IsNullOrWhiteSpace(document.DocumentId)) ||
            documents.Select(document => document.DocumentId).Distinct(StringComparer.Ordinal).Count() !=
                documents.Count ||
            documents.Select(document => document.Champion.SourceFingerprint)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != documents.Count)
        {
            throw new InvalidDataException(
                "Production comparisons require independent documents and unambiguous field identities.");
        }
        List<BarcodeReplayAnswer> answers = [];
        int abstained = 0;
        int falseWarns = 0;
        int unsuppressed = 0;
        List<ProductionTableCollateral> collateral = [];
        foreach (ProductionScalarComparison document in documents)
        {
            token.ThrowIfCancellationRequested();
            ProductionLearningReading champion = document.Champion;
            ProductionLearningReading challenger = document.Challenger;
            // The fingerprint must be exactly 64 hex digits, while the context key is compared
            // case-sensitively; a confirmed key that names a table field or an unknown id is
            // rejected, not ignored.
            if (champion.SourceFingerprint.Length != 64 || champion.SourceFingerprint.Any(character => !Uri.IsHexDigit(character)) ||
                !champion.SourceFingerprint.Equals(challenger.SourceFingerprint, StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(champion.ContextKey) ||
                champion.ContextKey != challenger.ContextKey ||
                document.ConfirmedValues.Keys.Any(id => !scalars.Any(field => field.Id == id)))
            {
                throw new InvalidDataException(
                    "The paired production readings must share original bytes, job context and configured truth.");
            }
            ProductionLearningSource.SelectExact(champion.Document.Pages, schema, [champion.Document]);
            ProductionLearningSource.SelectExact(champion.Document.Pages, schema, [challenger.Document]);
            foreach (FieldSchema field in scalars)
            {
                // Abstentions are counted per field, so a document with three unconfirmed scalars
                // adds three; an empty confirmed value is still a truth and is scored.
                if (!document.ConfirmedValues.TryGetValue(field.Id, out string? truth))
                {
                    abstained++;
                    continue;
                }
                FieldResult[] beforeFields = [.. champion.Document.Fields.Where(value => value.FieldId == field.Id)];
                FieldResult[] afterFields = [.. challenger.Document.Fields.Where(value => value.FieldId == field.Id)];
                // Requiring exactly one result per field in each reading keeps every answer a
                // one-to-one comparison.
                if (beforeFields.Length != 1 || afterFields.Length != 1)
                {
                    throw new InvalidDataException(
                        "A production reading omitted or duplicated a configured scalar field.");
                }
                FieldResult before = beforeFields[0];
                FieldResult after = afterFields[0];
                bool afterRight = MatchesConfirmed(after.Value, truth, field.Kind);
                // A warning counts as false only when it is new: the challenger is right and flags
                // a warning, and the champion did not.
                if (afterRight && after.ValidationStatus == "warning" &&
                    before.ValidationStatus != "warning")
                {
                    falseWarns++;
                }
                answers.Add(new BarcodeReplayAnswer(document.DocumentId, field.Id,
                    MatchesConfirmed(before.Value, truth, field.Kind), afterRight));
            }
            // Equals the number of line-items fields, since scalars holds all the other fields.
            int tableCount = schema.Fields.Count - scalars.Length;
            if (tableCount <= 0)
            {
                continue;
            }
            // Table scoring handles only a single table field with at least one confirmed row;
            // otherwise every table field of the document is added to unsuppressed.
            if (tableCount > 1 || document.ConfirmedTable is not { Count: > 0 } confirmed)
            {
                unsuppressed += tableCount;
                continue;
            }
            if (confirmed.Any(row => !row.Verified))
            {
                throw new InvalidDataException("Table collateral requires complete operator-confirmed rows.");
            }
            TableRepairReplay.Score table = TableRepairReplay.Compare(
                document.DocumentId,
                champion.Document.LineItems,
                challenger.Document.LineItems,
                confirmed);
            // Findings are matched on code, severity and message together, so a challenger finding
            // that repeats a champion one with any of these changed counts as added.
            HashSet<(string Code, string Severity, string Message)> prior = champion.Document.ValidationFindings
                .Select(finding => (finding.Code, finding.Severity, finding.Message)).ToHashSet();
            ValidationFinding[] added = [.. challenger.Document.ValidationFindings
                .Where(finding => !prior.Contains((finding.Code, finding.Severity, finding.Message)))];
            // The row count regresses when the challenger lands farther from the confirmed count:
            // confirmed 5, champion 4 and challenger 7 give 2 > 1, so true.
            collateral.Add(new ProductionTableCollateral(
                table,
                Math.Abs(challenger.Document.LineItems.Count - confirmed.Count) >
                    Math.Abs(champion.Document.LineItems.Count - confirmed.Count),
                added.Length)
            { AddedFindings = added });
        }
        return new BarcodeReplayMeasurement(answers.AsReadOnly(), abstained, unsuppressed, falseWarns, collateral.AsReadOnly());
    }
}

internal sealed record ProductionTableCollateral(
    TableRepairReplay.Score Cells,
    bool RowCountRegressed,
    int NewFindings)
{
    /// <summary>
    /// True only when nothing got worse: no cell regressed, the row count held, no finding was
    /// added, and a table the champion had right stays right.
    /// </summary>
    internal bool Preserved => Cells.RegressedCells == 0 && !RowCountRegressed &&
        NewFindings == 0 && (!Cells.BeforeRight || Cells.AfterRight);

    /// <summary>
    /// The added findings themselves; NewFindings holds the count that Measure passes in for them.
    /// </summary>
    public IReadOnlyList<ValidationFinding> AddedFindings { get; init; } = [];
}
