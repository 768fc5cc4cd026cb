/*
 * Gathers verified evidence for repairing line-item table learning on one job's document type, and
 * runs the explicit relearning experiment against a stamped context. ReadTableRepairEvidence
 * checks eligibility, reads documents whose type was verified, sets aside held, malformed,
 * duplicated or colliding ones, and attaches confirmed table rows and verified scalar values.
 * RunTableRepairLearningWithContextAsync takes a context stamp and reader identity before work and
 * compares them again during the run, so a change yields instead of producing results under stale
 * rules. TableRepairContextStamp hashes job, rules, tables, layout learning, lifecycle header,
 * inheritance and tuning into one hex key.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// True only when job and type are both active, the type has exactly one line-items field,
    /// every field Id is non-blank, Ids are distinct ordinally and names distinct ignoring case. A
    /// null job or type fails because the null-conditional Status is not "active", which is why
    /// NotNullWhen(true) holds for callers.
    /// </summary>
    internal static bool TableEvidenceEligible([NotNullWhen(true)] JobDefinition? job, [NotNullWhen(true)] JobDocumentTypeDefinition? type)
    {
        if (job?.Status != "active"
            || type?.Status != "active"
            || type.Fields.Count(f => f.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)) != 1
            || type.Fields.Any(f => string.IsNullOrWhiteSpace(f.Id))
            || type.Fields.Select(f => f.Id).Distinct(StringComparer.Ordinal).Count() != type.Fields.Count
            || type.Fields.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != type.Fields.Count)
        {
            return false;
        }
        // The evidence query matches observations by trimmed type name, not by id, so exactly one
        // active type in the job may carry this name ignoring case and surrounding spaces.
        return job.DocumentTypes.Count(x => x.Status == "active" && x.Name.Trim().Equals(type.Name.Trim(),
            StringComparison.OrdinalIgnoreCase)) == 1;
    }

    /// <summary>
    /// Returns null when the type is ineligible. Otherwise returns the type, the suggestion
    /// evidence revision, table evidence, the sorted excluded ids, scalar collateral and a
    /// missing-originals count.
    /// </summary>
    TableRepairEvidence? ReadTableRepairEvidence(SqliteTransaction? transaction, string jobId, string typeId)
    {
        var connection = transaction?.Connection ?? _connection;
        var job = ReadJob(transaction, jobId);
        GatePhases.MarkCurrent("evidence-read-job");
        // SingleOrDefault throws if two types share this id, and gives null when none does, which
        // the eligibility check then rejects.
        var type = job?.DocumentTypes.SingleOrDefault(x => x.Id == typeId);
        if (!TableEvidenceEligible(job, type)) return null;
        // One verified-rows query per job, not per document.
        var truth = ReadConfirmedTableTruth(jobId, transaction);
        GatePhases.MarkCurrent("evidence-table-truth");
        // Held documents start out excluded; they are reported in the result only if the type
        // query below also returns them.
        var excluded = new HashSet<string>(truth.HeldDocumentIds, StringComparer.Ordinal);
        var eligible = new HashSet<string>(StringComparer.Ordinal);
        var retained = new List<(string Batch, DocumentResult Result)>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // Rows come from the listed workflow states with at least one page, whose type
            // observation was verified by correction or confirmation under this type's name, and
            // whose stored type id is empty or this type. Ordering by verification time, batch and
            // document makes the retained list deterministic.
            command.CommandText = $"""
SELECT b.batch_id,b.document_json,b.document_id FROM batch_documents b
JOIN learning_document_type_observations o ON o.job_id=b.job_id AND o.batch_id=b.batch_id AND o.document_id=b.document_id
WHERE b.job_id=$job AND b.workflow_state IN ('active','frozen','exported','deleted','training') AND b.page_count>0
  AND o.verified_at IS NOT NULL AND o.verification_source IN ($corrected,$verified)
  AND TRIM(o.verified_type)=$type COLLATE NOCASE AND {TeachesType("o", "$job")}
  AND COALESCE(b.document_type_id,'') IN ('',$typeId)
ORDER BY o.verified_at,b.batch_id,b.document_id;
""";
            command.Parameters.AddWithValue("$job", jobId); command.Parameters.AddWithValue("$type", type.Name.Trim());
            command.Parameters.AddWithValue("$typeId", type.Id); command.Parameters.AddWithValue("$corrected", "document-type-correction"); command.Parameters.AddWithValue("$verified", "document-type-verified");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Every returned id counts as eligible, so a document whose JSON fails to load or
                // carries a different id still shows up in the excluded list.
                eligible.Add(reader.GetString(2));
                var document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(1), _json);
                if (document is null || document.Id != reader.GetString(2)) excluded.Add(reader.GetString(2));
                else retained.Add((reader.GetString(0), document));
            }
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // A document id stored in more than one batch row of the job is excluded outright,
            // even if one copy was retained above.
            command.CommandText = "SELECT document_id FROM batch_documents WHERE job_id=$job GROUP BY document_id HAVING COUNT(*)>1;";
            command.Parameters.AddWithValue("$job", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) excluded.Add(reader.GetString(0));
        }
        // Erased originals stay in the expected/factual set, but only as an
        // explicit refusal count. Falling back to persisted blobs would copy an
        // invisible activity into repaired truth and bring the blobs back.
        var evidence = new List<TableRepairDocumentEvidence>();
        var scalarCollateral = new List<TableRepairDocumentEvidence>();
        var missingOriginals = 0;
        foreach (var entry in retained)
        {
            var (batchId, source) = entry;
            if (excluded.Contains(source.Id)) continue;
            // These documents are neither evidence nor listed as excluded; only the count reaches
            // the result.
            if (RetainedOriginals.Missing(source.Pages) > 0) { missingOriginals++; continue; }
            var hadTable = truth.RowsByDocument.TryGetValue(source.Id, out var rows);
            // No pages, or a confirmed table with zero rows, gives nothing to learn from, so the
            // document is excluded. A document with no table entry at all continues and may become
            // scalar collateral.
            if (source.Pages.Count == 0 || (hadTable && rows!.Count == 0)) { excluded.Add(source.Id); continue; }
            var scalar = new Dictionary<string, string>(StringComparer.Ordinal);
            var collision = false;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Verified scalar values for this exact batch and document, limited to field-value
                // corrections and confirmations.
                command.CommandText = $"""
SELECT field_name,verified_value FROM learning_field_value_observations
WHERE job_id=$job AND batch_id=$batch AND document_id=$document
  AND verified_at IS NOT NULL AND verified_value IS NOT NULL
  AND {TeachesField("learning_field_value_observations", "$job")}
  AND verification_source IN ($corrected,$verified);
""";
                command.Parameters.AddWithValue("$job", jobId); command.Parameters.AddWithValue("$batch", batchId); command.Parameters.AddWithValue("$document", source.Id);
                command.Parameters.AddWithValue("$corrected", "field-value-correction"); command.Parameters.AddWithValue("$verified", "field-value-verified");
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Observation names map to non-line-items fields ignoring case; eligibility
                    // guarantees distinct names, so SingleOrDefault cannot throw here. Unknown
                    // names are ignored.
                    var field = type.Fields.SingleOrDefault(x => !x.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)
                        && x.Name.Equals(reader.GetString(0), StringComparison.OrdinalIgnoreCase));
                    // Two verified values for the same field, for example one corrected and one
                    // confirmed value for Total, mark a collision.
                    if (field is not null && !scalar.TryAdd(field.Id, reader.GetString(1))) collision = true;
                }
            }
            // A collision excludes the whole document rather than choosing one of the values.
            if (collision) { excluded.Add(source.Id); continue; }
            // Without table truth rows is null and the truth carries an empty row array.
            var item = new TableRepairDocumentEvidence(batchId, source.Id, Array.AsReadOnly(source.Pages.ToArray()), new TableRepairExperiment.Truth(Array.AsReadOnly(rows?.ToArray() ?? []), scalar));
            // Documents with table truth are evidence even with no scalars. Those without it are
            // kept as scalar collateral only if at least one scalar matched; otherwise they are
            // dropped without being listed as excluded.
            if (hadTable) evidence.Add(item);
            else if (scalar.Count > 0) scalarCollateral.Add(item);
        }
        GatePhases.MarkCurrent("evidence-documents");
        // Records the retained count, taken before any exclusion or missing-original skip.
        GatePhases.NoteCurrent("evidence_documents", retained.Count);
        // The excluded list keeps only ids the type query returned, sorted ordinally, so held or
        // duplicated ids outside that set are not reported.
        return new(type, ReadSuggestionEvidenceRevision(transaction, jobId), evidence.AsReadOnly(),
            [.. eligible.Where(excluded.Contains).Order(StringComparer.Ordinal)])
            { ScalarCollateral = scalarCollateral.AsReadOnly(), MissingOriginals = missingOriginals };
    }

    /// <summary>Explicit "relearn this job" action. Visibly slow when requested;
    /// never on the ordinary suggestion path.</summary>
    internal Task<TableRepairLearningResult?> RunTableRepairLearningExperimentAsync(string sessionId, string jobId, string typeId,
        DocumentPipeline pipeline, Func<bool> busy, Action<string>? report, CancellationToken token = default) =>
        RunTableRepairLearningWithContextAsync(sessionId, jobId, typeId,
            (pages, schema, context, cancellation) => pipeline.ReadTableRepairEvidenceAsync(this, jobId, pages, schema,
                context.Lookups, context.DescriptionMap, cancellation),
            busy, report, token, true, () => pipeline.TableLearningReaderIdentity);

    /// <summary>The context stamp and the reader identity, taken before the
    /// work starts, so a rule or reader change becomes a clean yield.</summary>
    internal async Task<TableRepairLearningResult?> RunTableRepairLearningWithContextAsync(string sessionId, string jobId, string typeId,
        Func<IReadOnlyList<PageResult>, DocumentTypeSchema, TableRepairReadingContext, CancellationToken,
            Task<TableRepairExperiment.Reading>> read, Func<bool> busy, Action<string>? report,
        CancellationToken token = default, bool adopt = false, Func<string>? readerIdentity = null)
    {
        // Cancellation and the busy check both run before any store access; a busy store yields
        // through the exception.
        token.ThrowIfCancellationRequested();
        if (busy()) throw new DedicatedLearningYieldException();
        LookupPlan? lookups = null;
        try
        {
            // The reader identity is captured before locking and compared again in the check
            // passed to the experiment.
            var readerStamp = readerIdentity?.Invoke();
            LayoutIndex layouts; IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap> maps;
            string? stamp;
            using (Enter("RunTableRepairLearningWithContextAsync"))
            {
                // The transaction only scopes the ownership check and is disposed without commit.
                using (var ownerTransaction = _connection.BeginTransaction())
                    RequireLearningExperimentOwner(sessionId, jobId, ownerTransaction);
                // The stamp is taken before routes and lookups are read and again afterwards; any
                // difference means something changed mid-read, so the run yields.
                stamp = TableRepairContextStamp(jobId);
                (layouts, _, _, _, maps) = ReadLayoutRuntimeRoutes(jobId);
                // Assigned outside the try's inner scope so the finally disposes it on every path,
                // including yields and exceptions.
                lookups = OpenLookupPlan(jobId);
                // TOCTOU only in conservatism: wasted route read. Stamping the
                // lookup compile separately requires lookups to return stamp
                // and rules together; TableRepairContextStamp reads both.
                if (stamp != TableRepairContextStamp(jobId)) throw new DedicatedLearningYieldException();
            }
            var configured = ConfiguredTypes(jobId); // before yield; instance can close underneath
            // Lookups are shared by every reading, and description maps are resolved per page set
            // through ReadingMaps below.
            var context = new TableRepairReadingContext(lookups, ReadingMaps);
            return await RunTableRepairLearningExperimentAsync(sessionId, jobId, typeId,
                (pages, schema, cancellation) => read(pages, schema, context, cancellation),
                busy, report, token, () =>
                {
                    // Runs whenever the experiment checks in. With no readerIdentity both sides
                    // are null and only the context stamp decides.
                    if (stamp != TableRepairContextStamp(jobId) || readerStamp != readerIdentity?.Invoke())
                        throw new DedicatedLearningYieldException();
                }, stamp, adopt, readerStamp);

            // The description map of the layout the first page matches, under the routes read above.
            LayoutLineItemDescriptionMapper.DescriptionMap? ReadingMaps(IReadOnlyList<PageResult> pages) =>
                pages.Count == 0 ? null : TableRepairDescriptionMap(layouts?.Match(pages[0]), maps);
        }
        finally { lookups?.Dispose(); }
    }

    /// <summary>The description rows an individual match may expand over: a
    /// map filed under another layout is refused, because its cell map would
    /// pair this directory's columns with that table's rows.</summary>
    internal static LayoutLineItemDescriptionMapper.DescriptionMap? TableRepairDescriptionMap(
        LayoutMatch? match, IReadOnlyDictionary<string, LayoutLineItemDescriptionMapper.DescriptionMap> maps)
    {
        // A map is used only when it is filed under the matched layout's id and its own LayoutId
        // agrees. For example, a match on layout A finding a map under key A whose LayoutId is B
        // gives null, as does no match at all.
        var layout = match?.RuleLayoutId;
        return layout is not null && maps.TryGetValue(layout, out var map)
            && string.Equals(layout, map.LayoutId, StringComparison.Ordinal)
            ? map : null;
    }

    /// <summary>One revision key over the whole context reading reflects. The
    /// rule and evidence reads happen on the session connection *before* the
    /// transaction that observes the store stamp, so a change landing between
    /// read and stamp must fail closed — each is written with a value that
    /// moves whenever its table changes.</summary>
    string TableRepairContextStamp(string jobId)
    {
        // Holds the store's entry guard for the duration of all the reads below.
        using var _ = Enter("TableRepairContextStamp");
        var lifecycle = ReadStoredLayoutHeader(_connection, null, jobId);
        // A job without a stored layout header contributes null to the hash.
        var lifecycleRevision = lifecycle is null ? null : new
        {
            lifecycle.Header,
            Key = new
            {
                lifecycle.Header.ConfirmationsKey, lifecycle.Header.DocumentCount, Blank = "", lifecycle.Header.Mode,
                lifecycle.Header.BaseKey, lifecycle.Header.FullBuiltAt, lifecycle.Header.Algorithm,
                lifecycle.Header.ConfirmedJson, lifecycle.Header.DeferredJson, lifecycle.Header.MembershipMark,
                lifecycle.Header.FullConfirmedCount,
            },
            lifecycle.Revision,
            lifecycle.BuiltAt, // calendar recoveries keep their rows, so built_at is half the lifecycle
        };
        // The snapshot is serialized with the store's JSON options, encoded as UTF-8 and hashed
        // with SHA-256 into uppercase hex, so any change in any part changes the stamp and callers
        // compare stamps by string.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            new
            {
                Job = ReadJob(jobId), Rules = ListLookupRules(jobId), ListDataTables(jobId).Tables,
                Learning = ReadLayoutLearningStateUnlocked(jobId, null), Lifecycle = lifecycleRevision,
                Inherited = InheritedLayoutsOf(jobId, null), Tuning = LayoutTuningFor(jobId),
            }, _json))));
    }
}
