/*
 * Builds a job's learning eligibility from verified observations in SQLite, and separately turns
 * weighted coverage into a capability score. GetLearningEligibility keeps the job's active
 * document types whose trimmed names are unique and removes documents confirmed as conflicting
 * types. It then collects, for each type and field, the distinct documents with confirmed values.
 * These sets and counts go to LearningEligibilityPolicy, which builds areas for types, fields,
 * barcode reading, tables and page boundaries. The work runs while holding the store's gate,
 * unless a test flag sends the call to a separate store opened on the snapshot read database.
 */
using System.Text.Json;
using System.Data;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Data.Sqlite;
using ZaldaRen.SemanticReader;
using ZaldaRen.CloudSemanticProtocol;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Averages coverage by weight and maps it onto a score. Partial coverage lands in 80–164, and
    /// 165 is kept for exactly full coverage. Example: weights 1 and 3 with coverage 1 and 0.5 give
    /// (1 + 1.5) / 4 = 0.625, and 80 + 85 × 0.625 = 133.125, which becomes 133.
    /// </summary>
    internal static LearningCapabilityReport MeasureLearningCapability(
        IReadOnlyList<LearningCapabilityArea> areas, string state = "settled")
    {
        // Weights must be positive, so the denominator below is never zero for a non-empty list.
        // Validated scopes may not exceed known scopes, and coverage must be a finite value within
        // 0..1.
        if (areas.Any(a => a.Weight <= 0 || a.Tasks <= 0 || a.KnownScopes < 0 ||
            a.ValidatedScopes < 0 || a.ValidatedScopes > a.KnownScopes ||
            !double.IsFinite(a.Coverage) || a.Coverage < 0 || a.Coverage > 1))
            throw new InvalidDataException("Learning capability inputs must be bounded task measurements.");
        // An empty list yields coverage 0 rather than dividing by a zero weight sum.
        double coverage = areas.Count == 0 ? 0 :
            areas.Sum(a => a.Weight * a.Coverage) / areas.Sum(a => a.Weight);
        // The cap at 164 stops near-full coverage from rounding up to the full score. For example,
        // 0.999 gives 164.915, which would round to 165.
        int score = coverage == 1 ? 165 :
            Math.Min(164, (int)Math.Round(80 + 85 * coverage));
        return new LearningCapabilityReport(2,
            score, coverage, state, areas);
    }

    /// <summary>
    /// When set, a call made without holding the gate (and with _timesWriterGate set) runs on its
    /// own store instead of waiting for the gate.
    /// </summary>
    internal bool EligibilityOffTheGateForTests { get; set; }

    public LearningEligibility GetLearningEligibility(
        string jobId, string? batchId = null, bool recommendationsOnly = false)
    {
        // The disposal check comes first, so a disposed store never opens a second one. The
        // temporary store is disposed when the delegated call returns.
        if (EligibilityOffTheGateForTests && _timesWriterGate && !Monitor.IsEntered(_gate))
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _connectionsDisposed) != 0, this);
            var builder = new SqliteConnectionStringBuilder(_snapshotReadConnectionString);
            using var parallel = new DocumentStore(_json, builder.DataSource, true, false,
                true, ledger: null, _hostFilingUse, Diagnostics, CompanyTimeZone);
            return parallel.GetLearningEligibility(jobId, batchId, recommendationsOnly);
        }
        // Everything below runs holding the gate taken by Enter. The using releases it when the
        // method returns.
        using var _ = Enter(nameof(GetLearningEligibility));
        // A missing job throws. A job that is not active gets an eligibility with no areas.
        var job = ReadJob(jobId) ?? throw new InvalidDataException("That job no longer exists.");
        if (job.Status != "active")
            return new LearningEligibility(jobId, DateTimeOffset.UtcNow, []);
        // Names are compared case-insensitively after trimming. A name shared by two active types
        // drops both of them. For example, "Invoice" and "invoice " both vanish, so an ambiguous
        // name teaches nothing.
        var types = job.DocumentTypes.Where(type => type.Status == "active")
            .GroupBy(type => type.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Key.Length > 0 && group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.OrdinalIgnoreCase);
        var confirmedTypes = new Dictionary<(string Batch, string Document), string>();
        var readableTypeDocuments = new HashSet<string>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            // TRIM on verified_type makes column 2 match the trimmed keys in types.
            command.CommandText = "SELECT batch_id, document_id, TRIM(verified_type), features_json\n" +
                "FROM document_type_observations\n" +
                "WHERE job_id=$jobId AND verified_at IS NOT NULL\n" +
                "  AND verification_source IN ($corrected,$verified)\n" +
                "  AND verified_type IS NOT NULL AND TRIM(verified_type) <> ''\n" +
                "  AND " + TeachesType("document_type_observations", "$jobId") + ";";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$corrected", "document-type-correction");
            command.Parameters.AddWithValue("$verified", "document-type-verified");
            using var reader = command.ExecuteReader();
            while (reader.Read())
                if (types.ContainsKey(reader.GetString(2)))
                {
                    confirmedTypes[(reader.GetString(0), reader.GetString(1))] = reader.GetString(2);
                    if (DocumentTypeSuggestionEngine.TermsOf(reader.GetString(3), _json).Count > 0)
                        readableTypeDocuments.Add(reader.GetString(1));
                }
        }
        // A document id confirmed as different types in different batches is dropped from every
        // batch. For example, D confirmed "Invoice" in batch A and "Receipt" in batch B loses both
        // entries. "Invoice" against "INVOICE" is not a conflict.
        var ambiguousDocuments = confirmedTypes.GroupBy(pair => pair.Key.Document, StringComparer.Ordinal)
            .Where(group => group.Select(pair => pair.Value).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
            .Select(group => group.Key).ToHashSet(StringComparer.Ordinal);
        foreach (var pair in confirmedTypes.Keys.Where(pair => ambiguousDocuments.Contains(pair.Document)).ToList()) confirmedTypes.Remove(pair);
        // The type area receives, per type, the number of distinct confirmed documents.
        var areas = new List<LearningAreaEligibility>
        {
            LearningEligibilityPolicy.Types(
                confirmedTypes.Where(pair => types.ContainsKey(pair.Value))
                    .GroupBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.Select(pair => pair.Key.Document).Distinct(StringComparer.Ordinal).Count())
                    .ToList())
        };
        var fields = new Dictionary<(string Type, string Field), HashSet<string>>();
        // Recommendations use only fields whose name is unique within their type. The fields map
        // below also includes duplicated names, which collapse onto one upper-cased key.
        var scalarTargets = types.Values.SelectMany(type => type.Fields
            .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1).Select(group => group.Single())
            .Where(field => field.ReadText || field.ReadBarcode)
            .Where(field => field.Kind is not ("line-items" or "document-type"))
            .Select(field => (Type: type.Name.ToUpperInvariant(), Field: field.Name.ToUpperInvariant())))
            .ToHashSet();
        // Every readable scalar field starts with an empty set, so the indexer at 130 always finds
        // its key.
        foreach (var type in types.Values)
            foreach (var field in type.Fields.Where(field =>
                (field.ReadText || field.ReadBarcode) && field.Kind is not ("line-items" or "document-type")))
                fields[(type.Name.ToUpperInvariant(), field.Name.ToUpperInvariant())] = [];
        using (var command = _connection.CreateCommand())
        {
            // Only verified, non-blank values count, and only for documents with at least one
            // page.
            command.CommandText = "SELECT f.batch_id, f.document_id, f.field_name FROM field_value_observations f\n" +
                "WHERE f.job_id=$jobId AND f.verified_at IS NOT NULL\n" +
                "  AND f.verification_source IN ($corrected,$verified)\n" +
                "  AND f.verified_value IS NOT NULL AND TRIM(f.verified_value) <> ''\n" +
                "  AND " + TeachesField("f", "$jobId") + "\n" +
                "  AND EXISTS (SELECT 1 FROM batch_documents d\n" +
                "    WHERE d.job_id=f.job_id AND d.batch_id=f.batch_id AND d.document_id=f.document_id\n" +
                "      AND d.page_count > 0);";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$corrected", "field-value-correction");
            command.Parameters.AddWithValue("$verified", "field-value-verified");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var key = (reader.GetString(0), reader.GetString(1));
                // A value counts only when its batch and document have a confirmed type and the
                // field belongs to that type. The set counts a document id once, even across
                // several batches.
                if (confirmedTypes.TryGetValue(key, out var type) &&
                    fields.TryGetValue((type.ToUpperInvariant(), reader.GetString(2).ToUpperInvariant()), out var documents))
                    documents.Add(key.Item2);
            }
        }
        // In this mode only the type area and the teaching recommendations are returned. Field,
        // table and boundary areas are skipped, as is readiness.
        if (recommendationsOnly)
            return new LearningEligibility(jobId, DateTimeOffset.UtcNow, areas, Teaching());
        var dedicatedTeachingCounts = new Dictionary<(string Type, string Field), int>();
        // dedicatedTeachingCounts is filled by this call and read at 136.
        var dedicatedPlans = ReadDedicatedFieldPlans(jobId, includeCompleted: false,
            includeBarcodeOnly: true, dedicatedTeachingCounts);
        var productionSpent = ReadSpentFieldTeachingDocuments(ReadJob(jobId), null, productionOnly: true);
        foreach (var type in types.Values)
            foreach (var field in type.Fields.Where(field =>
                (field.ReadText || field.ReadBarcode) && field.Kind is not ("line-items" or "document-type")))
            {
                var documents = fields[(type.Name.ToUpperInvariant(), field.Name.ToUpperInvariant())].Count;
                // Barcode-only fields get no Field area, only the guidance area that is relabelled
                // at 149.
                if (field.ReadText)
                    areas.Add(LearningEligibilityPolicy.Field($"{type.Name} · {field.Name}", documents));
                var dedicated = dedicatedPlans.FirstOrDefault(plan =>
                    plan.DocumentType.Equals(type.Name, StringComparison.OrdinalIgnoreCase) &&
                    plan.Field.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
                var teachingExamples = dedicatedTeachingCounts.GetValueOrDefault(
                    (type.Name.Trim().ToUpperInvariant(), field.Name.ToUpperInvariant()));
                // Without a dedicated plan, eight examples are set aside and up to three of the
                // rest count toward validation. For example, 10 gives 2, 12 gives 3 (capped), and
                // 6 gives 0.
                var areaEligibility = LearningEligibilityPolicy.FieldGuidance($"{type.Name} · {field.Name}",
                    teachingExamples, dedicated is not null ? UnusedFieldValidationDocuments(jobId, dedicated)
                        : Math.Clamp(teachingExamples - 4 - 4, 0, 3));
                // If any training, search or validation document of the plan has already been
                // spent in production, the area is held until fresh examples arrive.
                var hardValidationPin = field.ReadText &&
                    dedicated is not null &&
                    dedicated.Training.Concat(dedicated.Search).Concat(dedicated.Validation)
                        .Any(example => productionSpent.Contains((type.Name.Trim().ToUpperInvariant(),
                            field.Name.ToUpperInvariant(), example.DocumentId)));
                if (hardValidationPin)
                    areaEligibility = areaEligibility with { HoldReason =
                        "More fresh confirmed examples are needed before another reading comparison." };
                areas.Add(field.ReadText ? areaEligibility : areaEligibility with
                {
                    Id = "barcode-reading",
                    Label = "Barcode reading"
                });
            }
        // Table truth is read once, and only if some type has a line-items field.
        if (types.Values.Any(type => type.Fields.Any(field => field.Kind == "line-items")))
        {
            var tableTruth = ReadConfirmedTableTruth(jobId, transaction: null);
            foreach (var type in types.Values.Where(type =>
                type.Fields.Any(field => field.Kind == "line-items")))
            {
                // A document counts only if it is not held and has at least two confirmed rows. A
                // document with a single confirmed row does not count.
                var documents = confirmedTypes.Where(pair => pair.Value.Equals(type.Name, StringComparison.OrdinalIgnoreCase))
                    .Select(pair => pair.Key.Document).Distinct(StringComparer.Ordinal)
                    .Count(id => !tableTruth.HeldDocumentIds.Contains(id)
                        && tableTruth.RowsByDocument.TryGetValue(id, out var rows) && rows.Count >= 2);
                areas.Add(LearningEligibilityPolicy.Table(type.Name, documents));
            }
            areas.AddRange(ReadDedicatedTableReadiness(jobId,
                types.Values.ToArray(), tableTruth, transaction: null));
        }
        // The pair holds the confirmed start count and the confirmed continuation count from
        // ReadBoundaryTeachingCounts.
        var (boundaryDocuments, boundaryGroups) = ReadBoundaryTeachingCounts(jobId, null);
        areas.Add(LearningEligibilityPolicy.Boundaries(boundaryDocuments, boundaryGroups));
        // These are the same per-type distinct-document counts that fed the type area, kept as a
        // lookup for readiness.
        var confirmedByType = confirmedTypes.Where(pair => types.ContainsKey(pair.Value))
            .GroupBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Select(pair => pair.Key.Document)
                .Distinct(StringComparer.Ordinal).Count(), StringComparer.OrdinalIgnoreCase);
        return new LearningEligibility(jobId, DateTimeOffset.UtcNow, areas, Teaching(),
            TrainingReadiness.ForJob(types.Values.ToArray(), areas, confirmedByType));

        // Returns null when no batch is given. Otherwise, type counts cover only documents with
        // readable features, and field sets are limited to unique-name scalar targets. By the time
        // this runs on either return path, fields is already filled.
        IReadOnlyList<TeachingRecommendation>? Teaching()
        {
            if (batchId is null) return null;
            return ReadTeachingRecommendations(jobId, batchId,
                types.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase),
                confirmedTypes.Where(pair => readableTypeDocuments.Contains(pair.Key.Document))
                    .GroupBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.Select(pair => pair.Key.Document).Distinct(StringComparer.Ordinal).Count(), StringComparer.OrdinalIgnoreCase),
                fields.Where(pair => scalarTargets.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value));
        }
    }

    /// <summary>
    /// The job's confirmed page pairs: how many were confirmed as a document start and how many
    /// as a continuation.
    /// </summary>
    private (int Starts, int Continuations) ReadBoundaryTeachingCounts(string jobId, SqliteTransaction? transaction)
    {
        // Accepts a transaction so the counts can be read inside a caller's write.
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Each comparison evaluates to 1 or 0, so each SUM counts matching rows. COALESCE turns
        // the NULL sum for a job with no rows into 0.
        command.CommandText = "SELECT COALESCE(SUM(verified_start=1),0), COALESCE(SUM(verified_start=0),0)\n"
            + "FROM boundary_observations WHERE job_id=$job AND verified_start IS NOT NULL;";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        // An aggregate query always returns exactly one row, so the result of Read is not checked.
        reader.Read();
        return (reader.GetInt32(0), reader.GetInt32(1));
    }
}
