/*
 * Builds a batch's teaching shortlist, warms learning derivations, reports per-job warm-up
 * figures, and rolls learned type or field settings back through the job's schema history.
 * ReadTeachingRecommendations reads the batch's active documents, their pages and their field
 * values. From these it builds a list of TeachingOpportunity records, including table-readiness
 * and boundary opportunities, and TeachingSelection.Select picks from that list.
 * RetireLearnedSettings compares the nine learned settings through SameProperty and
 * LearnedSetting. It walks history oldest first to find the version to restore. ResetLearning runs
 * its reset under _learningStartGate and forgets adopted rules only after the lock is released.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// The result comes from four reads on the shared connection: active documents, their pages,
    /// their field values and, when the job has line-item types, single-page table documents. Each
    /// read adds opportunities, and boundary checkpoints are added at the end. The candidates
    /// passed to TeachingSelection.Select exclude documents that ConfirmedCopies returns.
    /// </summary>
    private IReadOnlyList<TeachingRecommendation> ReadTeachingRecommendations(
        string jobId,
        string batchId,
        IReadOnlySet<string> activeTypes,
        IReadOnlyDictionary<string, int> confirmed,
        IReadOnlyDictionary<(string Type, string Field), HashSet<string>> confirmedFields)
    {
        // Holds one entry per active document whose trimmed type is in activeTypes and which has
        // at least one page, in batch position order.
        var activeCandidates = new List<TeachingCandidate>();
        // Maps each type to the documents that need teaching but whose type is not yet verified;
        // type keys ignore case.
        var copies = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Counts every qualifying active document per type, whether or not it needs teaching;
        // later lookups with upper-cased types still match because keys ignore case.
        var advisoryScanCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Maps each qualifying document that needs teaching, verified or not, to its trimmed type.
        // Later reads use this map as the set of documents that need teaching.
        var confirmedCopyTypes = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = """
SELECT document_id, position, TRIM(document_type), needs_teaching,
       document_type_verified, page_count
FROM batch_documents
WHERE job_id=$job AND batch_id=$batch AND workflow_state='active'
ORDER BY position;
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batchId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var type = reader.GetString(2);
                // A type outside activeTypes, or a page_count of zero or below, drops the document
                // from every later step, including the field and table reads.
                if (!activeTypes.Contains(type) || reader.GetInt32(5) < 1)
                {
                    continue;
                }
                advisoryScanCounts[type] = advisoryScanCounts.GetValueOrDefault(type) + 1;
                var document = reader.GetString(0);
                activeCandidates.Add(new TeachingCandidate(document, document, reader.GetInt32(1)));
                // A document with needs_teaching 0 still counts toward scan totals and stays a
                // candidate, but is not recorded as needing teaching.
                if (reader.GetInt32(3) == 0) { continue; }
                confirmedCopyTypes[document] = type;
                // Example: document A of type Invoice with needs_teaching 1 and
                // document_type_verified 0 ends up in copies["Invoice"] and in confirmedCopyTypes.
                // With verified 1, it would be in confirmedCopyTypes only.
                if (reader.GetInt32(4) == 0)
                {
                    if (!copies.TryGetValue(type, out var ids))
                    {
                        copies[type] = ids = new HashSet<string>(StringComparer.Ordinal);
                    }
                    ids.Add(document);
                }
            }
        }

        var sourcePages = new Dictionary<string, List<(string? File, int Page, string? Hash)>>(StringComparer.Ordinal);
        // The page query is filtered only by batch, so this set keeps pages of non-candidate
        // documents out of sourcePages.
        var candidateIds = activeCandidates.Select(candidate => candidate.DocumentId).ToHashSet(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = "SELECT document_id,source_path,source_page_number,teaching_source_hash FROM batch_pages WHERE batch_id=$batch;";
            command.Parameters.AddWithValue("$batch", batchId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var document = reader.GetString(0);
                if (!candidateIds.Contains(document)) { continue; }
                if (!sourcePages.TryGetValue(document, out var pages))
                {
                    sourcePages[document] = pages = new List<(string?, int, string?)>();
                }
                // A null source path or hash stays null, and a null source page number becomes 0.
                pages.Add((
                    reader.IsDBNull(1) ? null : reader.GetString(1),
                    reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3)));
            }
        }

        // Each candidate goes in with its page hashes and page numbers, or an empty page list when
        // it has no rows. The ids this returns are removed from the final candidate list at the
        // end.
        var confirmedCopies = ConfirmedCopies(
            null,
            jobId,
            batchId,
            activeCandidates.Select(candidate => (
                Document: candidate.DocumentId,
                HasLineItems: false,
                Pages: (sourcePages.GetValueOrDefault(candidate.DocumentId) ?? [])
                    .Select(page => (page.Hash, page.Page)))));
        // Candidates are rebuilt from their pages after ConfirmedCopies has read them, and each
        // keeps its id and position.
        activeCandidates = activeCandidates
            .Select(candidate => TeachingSelection.Candidate(
                candidate.DocumentId,
                candidate.Position,
                sourcePages.GetValueOrDefault(candidate.DocumentId) ?? []))
            .ToList();
        var opportunities = new List<TeachingOpportunity>();
        // True when fewer than two types have two or more confirmations. Example: {Invoice:3,
        // Receipt:1} gives one such type, so true; {Invoice:2, Receipt:2} gives false.
        var advisoryConfirmed = confirmed.Count(pair => pair.Value >= 2) < 2;
        // Adds one type-coverage opportunity per type with unverified copies, using its confirmed
        // count (0 when absent), the fixed 2 and its scan count.
        foreach (var (type, ids) in copies)
        {
            var confirmedSource = confirmed.GetValueOrDefault(type);
            opportunities.Add(new TeachingOpportunity(
                "type-coverage:" + type,
                confirmedSource,
                2,
                advisoryScanCounts.GetValueOrDefault(type),
                advisoryConfirmed,
                BasicCoverage: true,
                CandidateDocumentIds: ids));
        }
        // Always added, even when no type has unverified copies; its candidates are then an empty
        // set. It sums all confirmed counts and scan counts and takes the union of every type's
        // unverified copies.
        opportunities.Add(new TeachingOpportunity(
            "type-experiment",
            confirmed.Values.Sum(),
            8,
            advisoryScanCounts.Values.Sum(),
            false,
            false,
            copies.Values.SelectMany(ids => ids).ToHashSet(StringComparer.Ordinal)));

        // Maps each upper-cased (type, field) pair to the documents whose non-empty value for it
        // is not proven.
        var doubted = new Dictionary<(string Type, string Field), HashSet<string>>();
        var job = ReadJob(jobId);
        // With no job, TeachingProof.None is used here, but a null proof is passed to
        // AddDedicatedFieldTeachingOpportunities below.
        var recommendationTruth = job is null ? TeachingProof.None : ReadTeachingProof(job);
        // Maps each (layout, upper-cased type, upper-cased field) to a count taken from
        // MapEvidence when the key is first seen, plus every document that supplied such mapped
        // evidence.
        var mappingEvidence = new Dictionary<(string Layout, string Type, string Field), (int Count, HashSet<string> Documents)>();
        using (var command = _connection.CreateCommand())
        {
            // Returns one row per entry in each active document's fields array whose value is
            // present and not blank after trimming, together with the document's recognised layout
            // id.
            command.CommandText = """
SELECT d.document_id, json_extract(f.value,'$.name'), f.value, json_extract(d.document_json,'$.recognisedLayoutId')
FROM batch_documents d, json_each(d.document_json,'$.fields') f
WHERE d.job_id=$job AND d.batch_id=$batch AND d.workflow_state='active'
  AND TRIM(COALESCE(json_extract(f.value,'$.value'),''))<>'';
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batchId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var document = reader.GetString(0);
                // Only documents recorded as needing teaching in the first read are checked.
                if (!confirmedCopyTypes.TryGetValue(document, out var type)) { continue; }
                var pair = (type.ToUpperInvariant(), reader.GetString(1).ToUpperInvariant());
                // A pair with no confirmedFields entry is skipped, so every key that reaches
                // doubted is present in confirmedFields. A document already counted as confirmed
                // for the pair is also skipped.
                if (!confirmedFields.TryGetValue(pair, out var confirmedDocuments) || confirmedDocuments.Contains(document))
                {
                    continue;
                }

                FieldResult? evidence = null;
                try
                {
                    // Malformed field JSON leaves evidence null, which counts the field as
                    // unproven below.
                    evidence = JsonSerializer.Deserialize<FieldResult>(reader.GetString(2), _json);
                }
                catch (JsonException)
                {
                }
                var recognisedLayoutId = reader.IsDBNull(3) ? null : reader.GetString(3);
                if (evidence is null || !recommendationTruth.ProvesField(type, evidence, recognisedLayoutId))
                {
                    // Mapping evidence is gathered only when the evidence does not need review,
                    // the document has a recognised layout and the route key begins with "map:".
                    if (evidence is not null && !evidence.NeedsReview && recognisedLayoutId is not null)
                    {
                        var routeKey = TeachingProof.FieldRouteKey(
                            evidence.Source,
                            recognisedLayoutId);
                        if (routeKey is not null && routeKey.StartsWith("map:", StringComparison.Ordinal))
                        {
                            if (!mappingEvidence.TryGetValue((recognisedLayoutId, pair.Item1, pair.Item2), out var explicitEvidence))
                            {
                                explicitEvidence = (recommendationTruth.MapEvidence(pair.Item1, pair.Item2, routeKey, recognisedLayoutId), new HashSet<string>(StringComparer.Ordinal));
                                mappingEvidence[(recognisedLayoutId, pair.Item1, pair.Item2)] = explicitEvidence;
                            }
                            explicitEvidence.Documents.Add(document);
                        }
                    }
                    // Every unproven field goes into doubted, whether or not it also gave mapping
                    // evidence.
                    if (!doubted.TryGetValue(pair, out var ids)) { doubted[pair] = ids = new HashSet<string>(StringComparer.Ordinal); }
                    ids.Add(document);
                }
            }
        }
        // With no job this map is empty, so neither the field-evidence loop nor the
        // field-map-proof loop adds anything.
        var dedicatedFields = job is null
            ? new Dictionary<(string Type, string Field), JobFieldDefinition>()
            : TeachingFields(job);
        // Runs before the field-evidence loop, so its opportunities come earlier in the list
        // passed to selection.
        AddDedicatedFieldTeachingOpportunities(jobId, doubted, opportunities, null, activeCandidates, job is null ? null : recommendationTruth);
        // Only pairs whose job field reads text are added. The confirmedFields indexer cannot
        // miss, because every doubted key passed the TryGetValue check above. Example id:
        // field-evidence:["INVOICE","TOTAL"].
        foreach (var (pair, ids) in doubted.Where(pair => dedicatedFields.TryGetValue(pair.Key, out var field) && field.ReadText))
        {
            opportunities.Add(new TeachingOpportunity(
                "field-evidence:" + JsonSerializer.Serialize(new[] { pair.Type, pair.Field }),
                confirmedFields[pair].Count,
                4,
                advisoryScanCounts.GetValueOrDefault(pair.Type),
                false,
                BasicCoverage: true,
                CandidateDocumentIds: ids));
        }
        // Adds one opportunity per mapped (layout, type, field) whose job field reads text; the
        // number of supplying documents serves as its scan count.
        foreach (var added in mappingEvidence.Where(pair => dedicatedFields.TryGetValue((pair.Key.Type, pair.Key.Field), out var field) && field.ReadText))
        {
            opportunities.Add(new TeachingOpportunity(
                "field-map-proof:" + JsonSerializer.Serialize(new[] { added.Key.Layout, added.Key.Type, added.Key.Field }),
                added.Value.Count, 4, added.Value.Documents.Count, false, false, added.Value.Documents));
        }
        if (job is not null)
        {
            // Table readiness is read only when the job has at least one active document type with
            // a line-items field.
            var dedicatedLineItemTypes = job.DocumentTypes.Where(type => type.Status == "active" && type.Fields.Any(
                field => field.Kind == "line-items")).ToList();
            if (dedicatedLineItemTypes.Count > 0)
            {
                var tableReady = new Dictionary<string, string>(StringComparer.Ordinal);
                using (var command = _connection.CreateCommand())
                {
                    // Selects active, single-page documents that need teaching and have at least
                    // two line items, where every line item names the page number of page position
                    // 0. A line item with no pageNumber excludes the document.
                    command.CommandText = """
SELECT d.document_id FROM batch_documents d
JOIN batch_pages p ON p.batch_id=d.batch_id AND p.document_id=d.document_id AND p.page_position=0
WHERE d.job_id=$job AND d.batch_id=$batch AND d.workflow_state='active'
  AND d.page_count=1 AND d.line_item_count>=2 AND d.needs_teaching=1
  AND NOT EXISTS (SELECT 1 FROM json_each(d.document_json,'$.lineItems') r
    WHERE json_extract(r.value,'$.pageNumber') IS NULL
      OR json_extract(r.value,'$.pageNumber')<>p.page_number);
""";
                    command.Parameters.AddWithValue("$job", jobId);
                    command.Parameters.AddWithValue("$batch", batchId);
                    using var reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        // Keeps only documents that passed the first read's type and page checks,
                        // tagged with their type.
                        if (confirmedCopyTypes.TryGetValue(reader.GetString(0), out var type)) { tableReady[reader.GetString(0)] = type; }
                    }
                }
                if (tableReady.Count > 0)
                {
                    // Skipped when no document qualifies, so confirmed table truth is read only
                    // when there is something to check.
                    ReadDedicatedTableReadiness(jobId, job.DocumentTypes, this.ReadConfirmedTableTruth(jobId), opportunities, tableReady, null, activeCandidates, recommendationTruth);
                }
            }
        }
        // Boundary opportunities are narrowed to the documents that need teaching.
        AddBoundaryTeachingOpportunities(jobId, batchId, confirmedCopyTypes.Keys.ToHashSet(StringComparer.Ordinal), opportunities);
        // The candidate list passed on drops confirmed copies and goes through WithTeachingLayouts
        // first.
        return TeachingSelection.Select(WithTeachingLayouts(jobId,
            [.. activeCandidates.Where(candidate => !confirmedCopies.Contains(candidate.DocumentId))]), opportunities);
    }

    /// <summary>
    /// Adds the batch's boundary opportunities (<see cref="BoundaryTeachingCheckpoints"/> in its
    /// combined form), each kept only for the documents that need teaching. The shortlist's own
    /// reads run outside a transaction, so these take a read-only one of their own.
    /// </summary>
    private void AddBoundaryTeachingOpportunities(string jobId, string batchId, IReadOnlySet<string> needsTeaching,
        List<TeachingOpportunity> opportunities)
    {
        // An empty set adds nothing, and no transaction is opened.
        if (needsTeaching.Count == 0) { return; }
        // The transaction is disposed without a commit, so it only gives the reads below one
        // consistent view.
        using var transaction = _connection.BeginTransaction(deferred: true);
        // A missing job or batch adds nothing.
        if (ReadJob(transaction, jobId) is not { } job || ReadBatch(transaction, jobId, batchId) is not { } batch) { return; }
        var boundary = new List<TeachingOpportunity>();
        // Checkpoints go into a separate list, so the narrowing below touches only these
        // opportunities and not the ones already collected.
        BoundaryTeachingCheckpoints(transaction, job, batch, null, boundary);
        // Each opportunity is copied with only the candidates that need teaching, and
        // opportunities left with none are dropped.
        opportunities.AddRange(boundary
            .Select(opportunity => opportunity with
            {
                CandidateDocumentIds = opportunity.CandidateDocumentIds.Where(needsTeaching.Contains).ToHashSet(StringComparer.Ordinal)
            })
            .Where(opportunity => opportunity.CandidateDocumentIds.Count > 0));
    }

    /// <summary>
    /// Runs every part of learning in turn, one part at a time, calling
    /// <paramref name="beforeEachPart"/> before each so a caller can share its
    /// time with readers between parts. <see cref="t_yieldBetweenPieces"/> holds
    /// the same callback while the parts run.
    /// </summary>
    internal void WarmLearningParts(string jobId, Action beforeEachPart)
    {
        // When incremental derivations are off, nothing runs and the callback is never stored.
        if (!IncrementalDerivations) { return; }
        // Cleared in the finally block, so the stored callback does not outlive this call even
        // when a part throws.
        t_yieldBetweenPieces = beforeEachPart;
        // Tracing is on only when the variable is exactly "1".
        var trace = Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1";
        // Runs the callback before each of the eight parts below, then logs the part's name when
        // tracing is on.
        void Part(string name)
        {
            beforeEachPart();
            if (trace) { EngineLog.Write($"Learning parts warm-up part={EngineLogTerm.Word(name)}"); }
        }
        try
        {
            // The job's dates stay in force while the parts run.
            using var dates = JobDates(jobId);
            // The parts run in this fixed order, each only after its Part call has run the
            // callback.
            Part("table-use");
            TableImprovementUse(jobId);
            Part("layout-evidence");
            LayoutEvidenceDerivation(jobId);
            Part("capability");
            CapabilityAnswerParts(jobId);
            Part("mining");
            WarmMiningParts(jobId);
            Part("table-evidence-keys");
            ReadTableEvidenceKeys(jobId, TableRuleTypeIds);
            Part("review-impact");
            GetReviewImpactProfile(jobId);
            Part("doubted-layouts");
            DoubtedLayoutsUnlocked(jobId);
            Part("scalar-field-layouts");
            ScalarFieldLayouts(jobId);
        }
        finally { t_yieldBetweenPieces = null; }
    }

    /// <summary>
    /// Every job with its newest batch completion time and its document count,
    /// in one query.
    /// </summary>
    internal Dictionary<string, (DateTimeOffset CachedAt, long Mined)> JobWarmUpStats()
    {
        // Reads on its own snapshot connection rather than the shared handle.
        using var connection = OpenReadSnapshotConnection("warm-up-job-stats");
        // The LEFT JOIN gives a job whose batches have no documents a count of 0, because COUNT
        // skips the null document ids. A job with no batches does not appear at all.
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT b.job_id, MAX(b.completed_at), COUNT(d.document_id)
FROM batches b LEFT JOIN batch_documents d ON d.batch_id = b.batch_id
GROUP BY b.job_id;
""";
        var result = new Dictionary<string, (DateTimeOffset CachedAt, long Mined)>(StringComparer.Ordinal);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A missing or unparsable completion time becomes DateTimeOffset.MinValue, so such a
            // job sorts as oldest. A job whose batches all have a null completed_at counts as
            // missing.
            var cachedAt = DateTimeOffset.TryParse(reader.IsDBNull(1) ? null : reader.GetString(1), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var value)
                    ? value
                    : DateTimeOffset.MinValue;
            // GROUP BY gives each job one row, so no entry is overwritten.
            result[reader.GetString(0)] = (cachedAt, reader.GetInt64(2));
        }
        return result;
    }

    internal bool JobStillExists(string jobId) => JobById(jobId) is not null;
    /// <summary>
    /// Any non-zero flag means closed, and Volatile.Read returns the current value of the flag even
    /// when another thread set it.
    /// </summary>
    internal bool ConnectionsClosed => Volatile.Read(ref _connectionsDisposed) != 0;

    /// <summary>
    /// Test handle: the memoised doubted-layout candidates for one job, or null
    /// when none are memoised.
    /// </summary>
    internal object? DoubtedLayoutMemoForTests(string jobId)
    {
        // Locks the same dictionary that holds the memos, so the read does not overlap other code
        // that locks it.
        lock (_doubtedLayouts)
        {
            return _doubtedLayouts.TryGetValue(jobId, out var memo) ? memo.Candidates : null;
        }
    }

    /// <summary>
    /// Rolls a type's or field's learned settings back to an earlier schema
    /// version; the document-type scope leaves the job unchanged.
    /// </summary>
    private JobDefinition RetireLearnedSettings(SqliteTransaction transaction, JobDefinition job, string typeId, string scope, string fieldId)
    {
        // The document-type scope returns the given job before any read, and nothing is saved.
        if (scope == "document-type")
        {
            return job;
        }
        // Schema versions load oldest first inside the caller's transaction; a definition that
        // deserializes to null is skipped.
        var history = new List<(string Reason, JobDefinition Definition)>();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT reason,definition_json FROM job_schema_versions WHERE job_id=$job ORDER BY schema_version;";
            command.Parameters.AddWithValue("$job", job.Id);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var definition = JsonSerializer.Deserialize<JobDefinition>(reader.GetString(1), _json);
                if (definition is not null) { history.Add((reader.GetString(0), definition)); }
            }
        }

        // These nine names are the settings that SameProperty and LearnedSetting know; any other
        // name throws.
        var properties = new[]
        {
            "readingInstruction", "valuePattern", "formatExample", "readBarcode",
            "barcodeSymbology", "barcodeValuePrefix", "shiftLineItemColumns",
            "repairUnbalancedQuantity", "learnedFromCount"
        };
        var changed = false;
        // Types other than typeId pass through unchanged.
        var documentTypes = job.DocumentTypes.Select(type =>
        {
            if (type.Id != typeId) { return type; }
            var fields = type.Fields.ToList();
            // The field branch returns only when fieldId is found. An unknown field id falls
            // through to the type-level rollback below.
            if (scope == "field")
            {
                var index = fields.FindIndex(field => field.Id == fieldId);
                if (index >= 0)
                {
                    var previousField = fields[index];
                    // Collects this field from each historical version, oldest first, skipping
                    // versions that lack the type or the field.
                    var ancestors = history.Select(entry => entry.Definition.DocumentTypes
                        .FirstOrDefault(documentType => documentType.Id == type.Id)?.Fields
                        .FirstOrDefault(field => field.Id == fieldId))
                        .Where(field => field is not null)
                        .Select(field => field!)
                        .ToList();
                    // The oldest historical field that differs from the current one in any learned
                    // setting, or the current field when none differs.
                    var prior = ancestors.FirstOrDefault(field => properties.Any(property =>
                        !SameProperty(field, previousField, property))) ?? previousField;
                    // True when prior differs in any setting other than the learned count, the
                    // value pattern and the barcode prefix.
                    var retiredFieldFormat = properties.Any(property =>
                        property is not ("learnedFromCount" or "valuePattern" or "barcodeValuePrefix") &&
                        !SameProperty(prior, fields[index], property));
                    // Takes prior's other settings and always clears the value pattern and barcode
                    // prefix. The learned count drops to 0 when the format is retired.
                    var fieldWithoutSetting = previousField with
                    {
                        ReadingInstruction = prior.ReadingInstruction,
                        ValuePattern = null,
                        FormatExample = prior.FormatExample,
                        ReadBarcode = prior.ReadBarcode,
                        BarcodeSymbology = prior.BarcodeSymbology,
                        BarcodeValuePrefix = null,
                        ShiftLineItemColumns = prior.ShiftLineItemColumns,
                        RepairUnbalancedQuantity = prior.RepairUnbalancedQuantity,
                        LearnedFromCount = retiredFieldFormat ? 0 : prior.LearnedFromCount
                    };
                    // Example: if only valuePattern differs, the format is not retired, and the
                    // field takes prior's version, source, pattern, prefix and count. If
                    // readingInstruction also differs, the pattern and prefix are cleared, the
                    // count becomes 0 and the current version and source stay.
                    fields[index] = retiredFieldFormat
                        ? previousField.Version == prior.Version && previousField.Source == prior.Source
                            ? fieldWithoutSetting
                            : fieldWithoutSetting with { Version = previousField.Version, Source = previousField.Source }
                        : previousField with
                        {
                            Version = prior.Version,
                            Source = prior.Source,
                            ReadingInstruction = fieldWithoutSetting.ReadingInstruction,
                            ValuePattern = prior.ValuePattern,
                            FormatExample = fieldWithoutSetting.FormatExample,
                            ReadBarcode = fieldWithoutSetting.ReadBarcode,
                            BarcodeSymbology = fieldWithoutSetting.BarcodeSymbology,
                            BarcodeValuePrefix = prior.BarcodeValuePrefix,
                            ShiftLineItemColumns = fieldWithoutSetting.ShiftLineItemColumns,
                            RepairUnbalancedQuantity = fieldWithoutSetting.RepairUnbalancedQuantity,
                            LearnedFromCount = prior.LearnedFromCount
                        };
                    // Set whenever the field is found, even when prior turned out to be the
                    // current field, so the job is then saved.
                    changed = true;
                    return type with { Fields = fields };
                }
            }

            var originalInstruction = type.ReadingInstruction;
            var originalValuePattern = type.ValuePattern;
            var originalFormatExample = type.FormatExample;
            var originalReadBarcode = type.ReadBarcode;
            var originalBarcodeSymbology = type.BarcodeSymbology;
            var originalBarcodePrefix = type.BarcodeValuePrefix;
            var originalLearnedFromCount = type.LearnedFromCount;
            // typeOnly holds the same values as type; it is the baseline that history is compared
            // against.
            var typeOnly = type with
            {
                ReadingInstruction = originalInstruction,
                ValuePattern = originalValuePattern,
                FormatExample = originalFormatExample,
                ReadBarcode = originalReadBarcode,
                BarcodeSymbology = originalBarcodeSymbology,
                BarcodeValuePrefix = originalBarcodePrefix,
                LearnedFromCount = originalLearnedFromCount
            };
            // Picks the oldest version of this type that differs in any setting. A version whose
            // reason ends in "-forget" counts only when its reading instruction differs.
            var earlierAncestor = history.Select(entry =>
            {
                var retained = entry.Definition.DocumentTypes.FirstOrDefault(documentType => documentType.Id == type.Id);
                return retained is not null && properties.Any(property => !SameProperty(retained, typeOnly, property)
                    && (property == "readingInstruction" || !entry.Reason.EndsWith("-forget", StringComparison.Ordinal)))
                    ? retained : null;
            }).FirstOrDefault(candidate => candidate is not null);
            // The earlier type's settings are used, but the current version and source stay when
            // the current type has any of instruction, pattern, format example, symbology or
            // prefix set. The current fields are always kept.
            var priorType = earlierAncestor is null
                ? typeOnly
                : earlierAncestor with
                {
                    Version = originalInstruction is not null || originalValuePattern is not null
                        || originalFormatExample is not null
                        || originalBarcodeSymbology is not null || originalBarcodePrefix is not null
                        ? typeOnly.Version
                        : earlierAncestor.Version,
                    Source = originalInstruction is not null || originalValuePattern is not null
                        || originalFormatExample is not null
                        || originalBarcodeSymbology is not null || originalBarcodePrefix is not null
                        ? typeOnly.Source
                        : earlierAncestor.Source,
                    Fields = typeOnly.Fields
                };
            // Same test as the field branch: any difference other than learned count, value
            // pattern and barcode prefix retires the format.
            var retiredFormat = properties.Any(property =>
                property is not ("learnedFromCount" or "valuePattern" or "barcodeValuePrefix") &&
                !SameProperty(priorType, typeOnly, property));
            var withoutSetting = typeOnly with
            {
                ReadingInstruction = priorType.ReadingInstruction,
                ValuePattern = null,
                FormatExample = priorType.FormatExample,
                ReadBarcode = priorType.ReadBarcode,
                BarcodeSymbology = priorType.BarcodeSymbology,
                BarcodeValuePrefix = null,
                LearnedFromCount = retiredFormat ? 0 : priorType.LearnedFromCount
            };
            // Mirrors the field branch: a retired format clears the pattern and prefix and keeps
            // the current version and source, while otherwise the type takes priorType's values
            // with the fields built above.
            var restored = retiredFormat
                ? type.Version == priorType.Version && type.Source == priorType.Source
                    ? withoutSetting
                    : withoutSetting with { Version = type.Version, Source = type.Source }
                : type with
                {
                    Version = priorType.Version,
                    Source = priorType.Source,
                    ReadingInstruction = priorType.ReadingInstruction,
                    ValuePattern = priorType.ValuePattern,
                    FormatExample = priorType.FormatExample,
                    ReadBarcode = priorType.ReadBarcode,
                    BarcodeSymbology = priorType.BarcodeSymbology,
                    BarcodeValuePrefix = priorType.BarcodeValuePrefix,
                    LearnedFromCount = priorType.LearnedFromCount,
                    Fields = fields
                };
            // Unlike the field branch, the type branch marks a change only when a setting, the
            // version or the source really differs. The two line-item checks compare false with
            // false for types.
            if (!SameProperty(restored, type, "readingInstruction") ||
                !SameProperty(restored, type, "valuePattern") ||
                !SameProperty(restored, type, "formatExample") ||
                !SameProperty(restored, type, "readBarcode") ||
                !SameProperty(restored, type, "barcodeSymbology") ||
                !SameProperty(restored, type, "barcodeValuePrefix") ||
                !SameProperty(restored, type, "shiftLineItemColumns") ||
                !SameProperty(restored, type, "repairUnbalancedQuantity") ||
                !SameProperty(restored, type, "learnedFromCount") ||
                restored.Version != type.Version || restored.Source != type.Source)
            {
                changed = true;
            }
            return restored;
        }).ToList();
        // The job is saved with reason "learning-reset" only when something changed; otherwise the
        // given job is returned and nothing is written.
        return changed ? SaveJobCore(transaction, job with { DocumentTypes = documentTypes }, "learning-reset") : job;
    }

    /// <summary>Whether two fields hold the same value for one learned setting.</summary>
    private static bool SameProperty(JobFieldDefinition left, JobFieldDefinition right, string property)
        => Equals(LearnedSetting(left, property), LearnedSetting(right, property));

    /// <summary>Whether two document types hold the same value for one learned setting.</summary>
    private static bool SameProperty(JobDocumentTypeDefinition left, JobDocumentTypeDefinition right, string property)
        => Equals(LearnedSetting(left, property), LearnedSetting(right, property));

    /// <summary>
    /// A boxed value is returned, so SameProperty's Equals compares booleans and counts by value
    /// and strings by content.
    /// </summary>
    private static object? LearnedSetting(JobFieldDefinition field, string property) => property switch
    {
        "readingInstruction" => field.ReadingInstruction,
        "valuePattern" => field.ValuePattern,
        "formatExample" => field.FormatExample,
        "readBarcode" => field.ReadBarcode,
        "barcodeSymbology" => field.BarcodeSymbology,
        "barcodeValuePrefix" => field.BarcodeValuePrefix,
        "shiftLineItemColumns" => field.ShiftLineItemColumns,
        "repairUnbalancedQuantity" => field.RepairUnbalancedQuantity,
        "learnedFromCount" => field.LearnedFromCount,
        _ => throw new ArgumentOutOfRangeException(nameof(property), property, "Not a learned setting.")
    };

    /// <summary>A type holds no line-item column or quantity repair of its own: those read as off.</summary>
    private static object? LearnedSetting(JobDocumentTypeDefinition type, string property) => property switch
    {
        "readingInstruction" => type.ReadingInstruction,
        "valuePattern" => type.ValuePattern,
        "formatExample" => type.FormatExample,
        "readBarcode" => type.ReadBarcode,
        "barcodeSymbology" => type.BarcodeSymbology,
        "barcodeValuePrefix" => type.BarcodeValuePrefix,
        "shiftLineItemColumns" or "repairUnbalancedQuantity" => false,
        "learnedFromCount" => type.LearnedFromCount,
        _ => throw new ArgumentOutOfRangeException(nameof(property), property, "Not a learned setting.")
    };

    /// <summary>
    /// The active-work check, the recovery of interrupted sessions and the reset all run under one
    /// lock. Rule forgetting runs after the lock is released.
    /// </summary>
    internal LearningResetResult ResetLearning(string jobId, LearningResetRequest request)
    {
        LearningResetResult result;
        lock (_learningStartGate)
        {
            // Throws before anything is recovered or changed when the job still has learning work
            // running.
            if (_learning.HasActiveWork(jobId))
            {
                throw new InvalidDataException("Stop this job's learning session before resetting its learning.");
            }
            RecoverInterruptedLearningSessions();
            result = ResetLearningCore(jobId, request);
        }
        try
        {
            // Receives the reset job from the result. Only SqliteException is caught here, so any
            // other exception still reaches the caller even though the reset is done.
            ForgetAdoptedRules(jobId, request, result.Job);
        }
        catch (SqliteException exception)
        {
            // The reset has already succeeded; only forgetting the adopted rules failed.
            EngineLog.Write($"Reset learning could not forget the adopted rules after a running round: {EngineLogTerm.Kind(exception)}.");
        }
        return result;
    }
}
