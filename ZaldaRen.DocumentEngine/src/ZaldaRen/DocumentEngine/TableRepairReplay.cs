/*
 * Replays a proposed line-item repair setting against the current champion setting and scores both
 * against operator-verified truth. Run freezes the examples and checks the evidence. It scores a
 * search set through Measure, and only if that passes asks the caller to reserve the final set
 * before scoring it. Compare and Cells judge rows cell by cell. MeasurePipeline and
 * MeasureScalarCollateral instead rebuild a full schema extraction twice through MeasureReading
 * and BuildReading, with only the table switches differing, to count table cells, scalar fields
 * won or lost, and new findings.
 */
using System.IO;

namespace ZaldaRen.DocumentEngine;

internal static class TableRepairReplay
{
    /// <summary>
    /// The two table repair switches copied onto the line-items field. Run compares champion and
    /// candidate by record value and rejects them when they are equal.
    /// </summary>
    internal sealed record Settings(bool ShiftColumns, bool RepairQuantity);
    /// <summary>
    /// Run requires every Truth row to be verified, no Read row to be verified, and every
    /// ProtectedIndexes entry to fall inside Read; the indexes are passed on to both repair steps.
    /// </summary>
    internal sealed record Example(
        string DocumentId,
        string SourceFingerprint,
        IReadOnlyList<LineItemRow> Read,
        IReadOnlyList<LineItemRow> Truth,
        IReadOnlySet<int>? ProtectedIndexes = null);

    /// <summary>
    /// TruthCells is four per truth row: description, quantity, unit price and amount.
    /// RegressedCells counts cells that were right before and wrong after.
    /// </summary>
    internal sealed record Score(
        string DocumentId,
        bool BeforeRight,
        bool AfterRight,
        int BeforeCorrectCells,
        int AfterCorrectCells,
        int RegressedCells,
        int TruthCells);

    /// <summary>
    /// Final stays empty unless the final set was reserved and measured.
    /// </summary>
    internal sealed record Result(
        string Outcome,
        IReadOnlyList<Score> Search,
        IReadOnlyList<Score> Final);

    internal sealed record FinalSource(
        string DocumentId,
        string SourceFingerprint);

    /// <summary>
    /// Pairs the table score with the scalar field counts that MeasureReading produces for the same
    /// two readings.
    /// </summary>
    internal sealed record PipelineScore(
        Score Table,
        int BeforeCorrectFields,
        int AfterCorrectFields,
        int RegressedFields,
        int UnconfirmedFields,
        int NewFindings);

    /// <summary>
    /// ConfirmedFields is the number of scalar fields that have truth; UnconfirmedFields is the
    /// remaining scalar fields of the schema.
    /// </summary>
    internal sealed record ScalarCollateralScore(
        string DocumentId,
        int ConfirmedFields,
        int BeforeCorrectFields,
        int AfterCorrectFields,
        int RegressedFields,
        int UnconfirmedFields,
        int NewFindings);

    /// <summary>
    /// Throws InvalidDataException unless there is exactly one line-items field, non-empty fully
    /// verified table truth and a reachable blind reading. Unlike MeasureScalarCollateral, an empty
    /// fieldTruth is accepted here and simply yields zero confirmed fields.
    /// </summary>
    internal static PipelineScore MeasurePipeline(
        string documentId,
        DocumentTypeSchema champion,
        Settings candidate,
        IReadOnlyList<PageResult> pages,
        SemanticExtractionResult blindReading,
        IReadOnlyList<LineItemRow> tableTruth,
        IReadOnlyDictionary<string, string> fieldTruth,
        LookupPlan? lookups = null,
        SupplementalTableResult? supplementalTable = null,
        LayoutLineItemDescriptionMapper.DescriptionMap? descriptionMap = null)
    {
        if (champion.Fields.Count(x => x.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)) != 1
            || tableTruth.Count == 0 || tableTruth.Any(row => !row.Verified)
            || !string.IsNullOrEmpty(blindReading.ModelUnreachable))
        {
            throw new InvalidDataException(
                "Table repair comparison needs one configured table, operator truth and a completed blind reading.");
        }
        var (before, after, fields) = MeasureReading(
            documentId, champion, candidate, pages, blindReading, fieldTruth, lookups,
            supplementalTable, descriptionMap);
        // The table part compares the LineItems of the two full extractions, so any pipeline step
        // that changes rows counts toward the score.
        return new PipelineScore(
            Compare(documentId, before.LineItems, after.LineItems, tableTruth),
            fields.BeforeCorrectFields, fields.AfterCorrectFields,
            fields.RegressedFields, fields.UnconfirmedFields, fields.NewFindings);
    }

    internal static ScalarCollateralScore MeasureScalarCollateral(
        string documentId,
        DocumentTypeSchema champion,
        Settings candidate,
        IReadOnlyList<PageResult> pages,
        SemanticExtractionResult blindReading,
        IReadOnlyDictionary<string, string> fieldTruth,
        LookupPlan? lookups = null,
        SupplementalTableResult? supplementalTable = null,
        LayoutLineItemDescriptionMapper.DescriptionMap? descriptionMap = null)
    {
        // Without truth every field would be unconfirmed, and the score could not show whether the
        // table setting harmed a scalar value.
        if (fieldTruth.Count == 0)
            throw new InvalidDataException(
                "Collateral comparison requires operator-confirmed values.");
        return MeasureReading(documentId, champion, candidate, pages, blindReading,
            fieldTruth, lookups, supplementalTable, descriptionMap).Fields;
    }

    /// <summary>
    /// Returns both extractions so MeasurePipeline can score their tables as well as the scalar
    /// fields.
    /// </summary>
    private static (DocumentPipeline.SchemaExtraction Before,
        DocumentPipeline.SchemaExtraction After,
        ScalarCollateralScore Fields) MeasureReading(
        string documentId,
        DocumentTypeSchema champion,
        Settings candidate,
        IReadOnlyList<PageResult> pages,
        SemanticExtractionResult blindReading,
        IReadOnlyDictionary<string, string> fieldTruth,
        LookupPlan? lookups,
        SupplementalTableResult? supplementalTable,
        LayoutLineItemDescriptionMapper.DescriptionMap? descriptionMap)
    {
        if (champion.Fields.Count(x => x.Kind
            .Equals("line-items", StringComparison.OrdinalIgnoreCase)) != 1
            || !string.IsNullOrEmpty(blindReading.ModelUnreachable))
        {
            throw new InvalidDataException(
                "Collateral comparison requires one table and a completed blind reading.");
        }
        // Scalar fields are every field other than the line-items field.
        var fields = champion.Fields.Where(x => !x.Kind
            .Equals("line-items", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Ids must be non-blank and unique, and every truth key must name one of these scalar
        // fields, so each expected value belongs to exactly one field.
        if (fields.Any(x => string.IsNullOrWhiteSpace(x.Id))
            || fields.Select(x => x.Id).Distinct(StringComparer.Ordinal).Count()
            != fields.Length
            || fieldTruth.Keys.Any(id => !fields.Any(x => x.Id == id)))
        {
            throw new InvalidDataException(
                "Table repair field truth must identify the current scalar schema.");
        }
        // Use the same field schema for both producers. Any difference
        // outside the proposed table setting would falsify the comparison.
        var proposed = champion with
        {
            Fields = [.. champion.Fields.Select(@field =>
                @field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)
                ? @field with
                {
                    ShiftLineItemColumns = candidate.ShiftColumns,
                    RepairUnbalancedQuantity = candidate.RepairQuantity
                }
                : @field)]
        };
        // Both readings share the pages, blind reading, lookups, supplement and description map,
        // so only the table switches can make them differ.
        var before = BuildReading(pages, champion, blindReading, lookups, supplementalTable, descriptionMap);
        var after = BuildReading(pages, proposed, blindReading, lookups, supplementalTable, descriptionMap);
        // Findings are keyed by code, severity and message. An after finding identical to any
        // earlier one is not counted as new, and duplicates collapse.
        var earlier = before.Findings
            .Select(x => (x.Code, x.Severity, x.Message))
            .ToHashSet();
        var beforeRight = new List<bool>();
        var afterRight = new List<bool>();
        foreach (var field in fields)
        {
            // Fields without truth are skipped here and later counted as unconfirmed.
            if (!fieldTruth.TryGetValue(field.Id, out var expected)) continue;
            // Single throws if an extraction holds zero or several values for the field id.
            beforeRight.Add(FieldRules.SameInstructionContent(before.Fields.Single(
                x => x.FieldId == field.Id).Value, expected, field.Kind));
            afterRight.Add(FieldRules.SameInstructionContent(after.Fields.Single(
                x => x.FieldId == field.Id).Value, expected, field.Kind));
        }
        var newFindings = after.Findings.Count(x => !earlier.Contains(
            (x.Code, x.Severity, x.Message)));
        // Example: 5 scalar fields with truth for 3; before right on fields A and B, after right
        // on B and C. The result is confirmed 3, before 2, after 2, regressed 1 (A) and
        // unconfirmed 2.
        return (before, after, new ScalarCollateralScore(
            documentId,
            beforeRight.Count,
            beforeRight.Count(x => x),
            afterRight.Count(x => x),
            beforeRight.Zip(afterRight).Count(x => x.First && !x.Second),
            fields.Length - beforeRight.Count,
            newFindings));
    }

    /// <summary>
    /// Builds once without the supplemental table, then rebuilds with it only when the provider
    /// allows legacy supplements, a supplement was given and the pipeline reports it is needed.
    /// That check uses this schema's own reading, so before and after can differ in whether the
    /// supplement was applied.
    /// </summary>
    private static DocumentPipeline.SchemaExtraction BuildReading(
        IReadOnlyList<PageResult> pages,
        DocumentTypeSchema schema,
        SemanticExtractionResult blindReading,
        LookupPlan? lookups,
        SupplementalTableResult? supplementalTable,
        LayoutLineItemDescriptionMapper.DescriptionMap? descriptionMap)
    {
        var reading = DocumentPipeline.BuildSchemaExtraction(
            pages, schema, blindReading, null, lookups, null, null, null, null,
            descriptionMap, null, default);
        if (!FastExtractionReader.AllowsLegacySupplements(blindReading.Engine.Provider)
            || supplementalTable is null
            || !DocumentPipeline.SupplementalTableNeeded(schema, reading))
        {
            return reading;
        }
        return DocumentPipeline.BuildSchemaExtraction(
            pages, schema, blindReading, null, lookups, null, null, null, supplementalTable,
            descriptionMap, null, default);
    }

    internal static Result Run(
        Settings champion,
        Settings candidate,
        IReadOnlyList<Example> search,
        IReadOnlyList<Example> final,
        Func<Settings, IReadOnlyList<FinalSource>, bool> reserveFinal,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        // Freeze both the document set and its examples. The caller cannot
        // change either after reservation, and no mutable object is reused.
        search = [.. search.Select(Freeze)];
        final = [.. final.Select(Freeze)];
        var all = search.Concat(final).ToArray();
        // Each set needs at least four examples and the settings must differ. Ids and fingerprints
        // are checked for uniqueness across both sets together, so no document can appear in both
        // search and final.
        if (search.Count < 4 || final.Count < 4 || champion == candidate
            || all.Any(x => string.IsNullOrWhiteSpace(x.DocumentId)
                || string.IsNullOrWhiteSpace(x.SourceFingerprint)
                || x.Truth.Count == 0 || x.Truth.Any(row => !row.Verified)
                || x.Read.Any(row => row.Verified)
                || x.ProtectedIndexes?.Any(index => index < 0 || index >= x.Read.Count) == true)
            || all.Select(x => x.DocumentId).Distinct(StringComparer.Ordinal).Count() != all.Length
            || all.Select(x => x.SourceFingerprint).Distinct(StringComparer.Ordinal).Count() != all.Length)
        {
            return new Result("invalid-evidence", [], []);
        }
        // The search set is scored first. A failure stops here, before the final set is reserved.
        var developmentScores = Measure(champion, candidate, search, token);
        if (!Passes(developmentScores))
            return new Result("search-held", developmentScores, []);
        token.ThrowIfCancellationRequested();
        // A false return from reserveFinal leaves the final set unmeasured. Final scores exist
        // only after a successful reservation for this candidate and these sources.
        if (!reserveFinal(candidate, [.. final.Select(x => new FinalSource(
            x.DocumentId, x.SourceFingerprint))]))
        {
            return new Result("validation-already-reserved", developmentScores, []);
        }
        var finalScores = Measure(champion, candidate, final, token);
        return new Result(
            Passes(finalScores) ? "validated" : "validation-held",
            developmentScores,
            finalScores);
    }

    /// <summary>
    /// Requires at least four documents, at least two the champion already got fully right, at
    /// least one it got wrong, and the candidate fully right on every document with no regressed
    /// cell. Example: four documents, three right before and all four after with zero regressions,
    /// passes. If all four were right before, it fails because nothing was fixed.
    /// </summary>
    private static bool Passes(IReadOnlyList<Score> scores) =>
        scores.Count >= 4
        && scores.Count(x => x.BeforeRight) >= 2
        && scores.All(x => x.AfterRight && x.RegressedCells == 0)
        && scores.Any(x => !x.BeforeRight);

    /// <summary>
    /// Both settings are applied independently to the same frozen Read rows of each example.
    /// </summary>
    internal static Score[] Measure(
        Settings champion,
        Settings candidate,
        IReadOnlyList<Example> examples,
        CancellationToken token = default) =>
        examples.Select(example =>
        {
            // Evaluate the exact rows once. Applying the same last-resort
            // left-shift twice is not a normal retry and makes the merged
            // description fail truth while its correct amount remains joined.
            token.ThrowIfCancellationRequested();
            var before = Apply(champion, example.Read, example.ProtectedIndexes);
            var after = Apply(candidate, example.Read, example.ProtectedIndexes);
            return Compare(example.DocumentId, before, after, example.Truth);
        }).ToArray();

    /// <summary>
    /// A reading counts as right only when its row count equals the truth count and every cell
    /// matches. Example: truth has 3 rows and after has 4 with the first 3 matching, giving
    /// AfterCorrectCells 12 but AfterRight false.
    /// </summary>
    internal static Score Compare(
        string documentId,
        IReadOnlyList<LineItemRow> before,
        IReadOnlyList<LineItemRow> after,
        IReadOnlyList<LineItemRow> truth)
    {
        var beforeCells = Cells(before, truth);
        var afterCells = Cells(after, truth);
        return new Score(
            documentId,
            before.Count == truth.Count && beforeCells.All(x => x),
            after.Count == truth.Count && afterCells.All(x => x),
            beforeCells.Count(x => x),
            afterCells.Count(x => x),
            beforeCells.Zip(afterCells).Count(x => x.First && !x.Second),
            truth.Count * 4);
    }
    /// <summary>
    /// A null ProtectedIndexes stays null, while a present set is copied into a new HashSet.
    /// </summary>
    private static Example Freeze(Example example) => example with
    {
        // Operators may continue editing caller-owned lists between replay
        // comparisons. Every measured list must match its reservation exactly.
        Read = [.. example.Read],
        Truth = [.. example.Truth],
        ProtectedIndexes = example.ProtectedIndexes is { } indexes ? indexes.ToHashSet() : null
    };

    /// <summary>
    /// Builds a one-field throwaway schema carrying only the two switches.
    /// </summary>
    private static IReadOnlyList<LineItemRow> Apply(
        Settings settings,
        IReadOnlyList<LineItemRow> rows,
        IReadOnlySet<int>? protectedIndexes)
    {
        // Use the exact row repairs in the extraction pipeline. A simplified
        // table repair that omitted quantity balancing would test behaviour
        // which never runs in production.
        var schema = new DocumentTypeSchema("table replay", [
                new FieldSchema("rows", "line-items",
                    ShiftLineItemColumns: settings.ShiftColumns,
                    RepairUnbalancedQuantity: settings.RepairQuantity)
            ]);
        // The table shift runs first and quantity balancing then works on the shifted rows. Both
        // steps receive the protected indexes.
        return DocumentPipeline.ApplyLearnedQuantityBalance(
            schema,
            DocumentPipeline.ApplyLearnedTableShift(
                schema, rows, protectedIndexes),
            protectedIndexes);
    }

    /// <summary>
    /// Rows are matched to truth by position, so one extra row early in the table misaligns every
    /// later row. Rows past the truth length are never compared. Descriptions compare ordinally and
    /// case-sensitively, and a missing row yields four false cells.
    /// </summary>
    private static bool[] Cells(
        IReadOnlyList<LineItemRow> rows,
        IReadOnlyList<LineItemRow> truth) =>
        truth.SelectMany((expected, index) => index < rows.Count
            ? new[]
            {
                rows[index].Description.Equals(
                    expected.Description, StringComparison.Ordinal),
                rows[index].Quantity == expected.Quantity,
                rows[index].UnitPrice == expected.UnitPrice,
                rows[index].Amount == expected.Amount
            }
            : new[] { false, false, false, false }).ToArray();
}
