/*
 * Chooses which documents in a batch to ask a person about page breaks, and reserves held-out
 * pages and documents for boundary and field validation experiments. It also reports past field
 * and barcode learning results. BoundaryTeachingCheckpoints combines the job's confirmed start and
 * continuation counts, the page pairs already answered and the batch's own verified cuts to find
 * documents with an uncertain break, then turns them into opportunities and a selection.
 * RefreshBoundaryTeaching reruns the teaching for every batch of a job and saves the batches whose
 * requests changed. ReserveBoundaryDocumentValidation records final pages through
 * BoundaryFinalSources, and SpentBoundaryFinalSources reads them back in both fingerprint and
 * position form. GetLearningFieldResults merges field results with completed barcode reservations
 * into one list, newest first.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Returns the positions (indexes into batch.Documents) of the documents picked for boundary
    /// questions. When combined is supplied, the opportunities are appended to it and an empty set
    /// is returned, so the caller makes the selection across several sources instead.
    /// </summary>
    private IReadOnlySet<int> BoundaryTeachingCheckpoints(
        SqliteTransaction transaction,
        JobDefinition job,
        ProcessResult batch,
        IReadOnlyCollection<string>? skeletonIds = null,
        List<TeachingOpportunity>? combined = null)
    {
        // Each file is its own document in this mode, so there are no page breaks to ask about.
        if (SeparationMode.IsFilePerDocument(job.SeparationMode))
        {
            return new HashSet<int>();
        }

        // Both counts cover the whole job, not only this batch.
        var (starts, continuations) = ReadBoundaryTeachingCounts(job.Id, transaction);
        // Teaching stops once at least 2 starts and 2 continuations have been confirmed and the
        // two counts sum to 8 or more. For example, 6 starts with 2 continuations (sum 8) stops
        // it, while 7 starts with 1 continuation never does.
        if (starts >= 2 && continuations >= 2 && starts + continuations >= 8)
        {
            return new HashSet<int>();
        }

        // Right-hand page numbers in this batch whose break already has a verified answer; a break
        // ending on one of these pages is skipped below.
        var successfulCuts = new HashSet<int>();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT right_page_number FROM boundary_observations
WHERE job_id=$job AND batch_id=$batch AND verified_start IS NOT NULL;
""";
            command.Parameters.AddWithValue("$job", job.Id);
            command.Parameters.AddWithValue("$batch", batch.BatchId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                successfulCuts.Add(reader.GetInt32(0));
            }
        }

        // Document ids given as skeletonIds are passed to IsTeachingConcern as spent; with no ids
        // this set is empty.
        var spentFinalSources = skeletonIds?.ToHashSet(StringComparer.Ordinal) ?? new HashSet<string>();
        // All pages of the batch in page-number order, regardless of which document holds them.
        var pages = batch.Documents
            .SelectMany(document => document.Pages)
            .OrderBy(page => page.Number)
            .ToArray();
        // Maps each page number to the page just before it in the batch, even across documents, so
        // a document's first page is paired with the previous document's last page. For pages 1, 2
        // and 3 this holds {2→1, 3→2}; the lowest page has no entry and never forms a break.
        var batchPreviousPages = new Dictionary<int, PageResult>();
        for (var index = 1; index < pages.Length; index++)
        {
            batchPreviousPages[pages[index].Number] = pages[index - 1];
        }

        // Answered pairs are read for the whole job, so a page pair answered in another batch is
        // also skipped here.
        var answeredPairs = ReadAnsweredBoundaryPairs(job.Id, transaction);
        var candidates = new List<TeachingCandidate>();
        var uncertainStarts = new HashSet<string>(StringComparer.Ordinal);
        var uncertainInteriors = new HashSet<string>(StringComparer.Ordinal);
        // The teaching projections are queried only when some final sources are spent; otherwise
        // null is passed on.
        var spentSources = spentFinalSources.Count > 0
            ? TeachingProjections(job.Id, batch.BatchId, transaction)
            : null;
        for (var documentIndex = 0; documentIndex < batch.Documents.Count; documentIndex++)
        {
            var document = batch.Documents[documentIndex];
            // A document skipped here is not added to candidates, so it can never be chosen.
            if (IsTeachingConcern(
                document,
                documentIndex,
                job,
                spentFinalSources.Contains(document.Id),
                spentSources))
            {
                continue;
            }

            for (var pageIndex = 0; pageIndex < document.Pages.Count; pageIndex++)
            {
                var pageNumber = document.Pages[pageIndex].Number;
                // A page with no earlier page, or whose break already has a verified start in this
                // batch, raises no question.
                if (!batchPreviousPages.TryGetValue(pageNumber, out var earlierPage)
                    || successfulCuts.Contains(pageNumber))
                {
                    continue;
                }

                var laterPage = document.Pages[pageIndex];
                // The keys come from both pages' source path, source page number and teaching
                // hash, so the same two source pages answered earlier, even under other batch page
                // numbers, are not asked again.
                if (TeachingSelection.BoundaryPairKeys(
                        (earlierPage.SourcePath, earlierPage.SourcePageNumber, earlierPage.TeachingSourceHash),
                        (laterPage.SourcePath, laterPage.SourcePageNumber, laterPage.TeachingSourceHash))
                    .Any(answeredPairs.Contains))
                {
                    continue;
                }

                // A break before the document's first page asks whether a document starts there; a
                // break before any later page asks whether the page continues the document. Each
                // set holds a document id at most once however many breaks it has.
                if (pageIndex == 0)
                {
                    uncertainStarts.Add(document.Id);
                }
                else
                {
                    uncertainInteriors.Add(document.Id);
                }
            }

            // Every document not skipped above becomes a candidate, even one with no uncertain
            // break; its Position is its index in batch.Documents.
            candidates.Add(TeachingSelection.Candidate(
                document.Id,
                documentIndex,
                document.Pages.Select(page => (page.SourcePath, page.SourcePageNumber, page.TeachingSourceHash))));
        }

        var opportunities = new List<TeachingOpportunity>();
        AddBoundaryOpportunities(
            starts,
            continuations,
            uncertainStarts,
            uncertainInteriors,
            opportunities);
        if (combined is not null)
        {
            combined.AddRange(opportunities);
            return new HashSet<int>();
        }

        // At most MaximumRecommendations documents are chosen; their ids are mapped back to
        // positions through the candidates list.
        var chosen = TeachingSelection.Select(candidates, opportunities, TeachingSelection.MaximumRecommendations)
            .Select(r => r.DocumentId)
            .ToHashSet(StringComparer.Ordinal);
        return candidates
            .Where(candidate => chosen.Contains(candidate.DocumentId))
            .Select(candidate => candidate.Position)
            .ToHashSet();
    }

    /// <summary>
    /// The page pairs a person already answered, as teaching keys of the two pages' sources, so
    /// the same two source pages are never asked about again.
    /// </summary>
    private HashSet<string> ReadAnsweredBoundaryPairs(string jobId, SqliteTransaction? transaction)
    {
        // Each verified observation is joined to its left and right pages in batch_pages to
        // recover the source of each page.
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT l.source_path, l.source_page_number, l.teaching_source_hash,
                   r.source_path, r.source_page_number, r.teaching_source_hash
            FROM boundary_observations o
            JOIN batch_pages l ON l.batch_id = o.batch_id AND l.page_number = o.left_page_number
            JOIN batch_pages r ON r.batch_id = o.batch_id AND r.page_number = o.right_page_number
            WHERE o.job_id = $job AND o.verified_start IS NOT NULL;
            """;
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var answered = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read())
        {
            // A page with no recorded source cannot be matched to a later scan of it.
            if (reader.IsDBNull(0) || reader.IsDBNull(1) || reader.IsDBNull(3) || reader.IsDBNull(4)) continue;
            // A missing teaching hash is passed on as null instead of skipping the row; only a
            // missing path or page number skips it.
            answered.UnionWith(TeachingSelection.BoundaryPairKeys(
                (reader.GetString(0), reader.GetInt32(1), reader.IsDBNull(2) ? null : reader.GetString(2)),
                (reader.GetString(3), reader.GetInt32(4), reader.IsDBNull(5) ? null : reader.GetString(5))));
        }
        return answered;
    }

    /// <summary>
    /// The page-break opportunities, measured as the learning eligibility measures the breaks:
    /// confirmed starts and confirmed continuations against their class minimum, and all confirmed
    /// pairs against the pair total. Documents with an uncertain start serve the starts, those with
    /// an uncertain break inside serve the continuations, and both serve the pairs.
    /// </summary>
    private static void AddBoundaryOpportunities(int starts, int continuations,
        HashSet<string> uncertainStarts, HashSet<string> uncertainInteriors, List<TeachingOpportunity> opportunities)
    {
        // The starts and continuations opportunities compare against the class minimum
        // BoundaryClassPairs, while the combined one compares starts + continuations against
        // BoundaryPairs. For example, uncertain starts {A} and uncertain interiors {A, B} give
        // three opportunities with 1, 2 and 2 documents.
        if (uncertainStarts.Count > 0)
            opportunities.Add(new TeachingOpportunity("boundary-starts", starts,
                LearningEligibilityPolicy.BoundaryClassPairs, uncertainStarts.Count, false, true, uncertainStarts));
        if (uncertainInteriors.Count > 0)
            opportunities.Add(new TeachingOpportunity("boundary-continuations", continuations,
                LearningEligibilityPolicy.BoundaryClassPairs, uncertainInteriors.Count, false, true, uncertainInteriors));
        // A document with both an uncertain start and an uncertain interior break is counted once
        // here.
        var either = uncertainStarts.Union(uncertainInteriors).ToHashSet(StringComparer.Ordinal);
        if (either.Count > 0)
            opportunities.Add(new TeachingOpportunity("boundary-pairs", starts + continuations,
                LearningEligibilityPolicy.BoundaryPairs, either.Count, false, false, either));
    }

    /// <summary>
    /// Rebuilds boundary teaching for every batch of the job after a change in batchId. The batch
    /// named by batchId is always saved again. Another batch is saved only when its stored teaching
    /// requests no longer match freshly computed checkpoints. An unknown job changes nothing.
    /// </summary>
    private void RefreshBoundaryTeaching(SqliteTransaction transaction, string jobId, string batchId)
    {
        var job = ReadJob(transaction, jobId);
        if (job is null)
        {
            return;
        }

        foreach (var id in BatchIdsOf(transaction, jobId))
        {
            // A batch that cannot be read is skipped; needsClassification decides whether all its
            // documents are handled as skeletons.
            var batch = ReadBatchForCorrections(
                transaction,
                jobId,
                id,
                new HashSet<string>(StringComparer.Ordinal),
                out var needsClassification,
                out _);
            if (batch is null)
            {
                continue;
            }

            // When the batch still needs classification, every document id is passed as a skeleton
            // id to both the comparison and the save.
            var skeletonIds = needsClassification
                ? batch.Documents.Select(document => document.Id).ToArray()
                : null;
            if (id != batchId && TeachingRequestsMatch(
                    transaction,
                    jobId,
                    batch,
                    EvidenceTeachingCheckpoints(transaction, job, batch, skeletonIds)))
            {
                continue;
            }

            SaveBatch(
                transaction,
                jobId,
                batch,
                Array.Empty<string>(),
                null,
                skeletonIds);
        }
    }

    /// <summary>
    /// Reads the final sources reserved under the boundary validation scope as one case-insensitive
    /// set. Each row adds its fingerprint, and also a position key when its identity JSON has a
    /// string "stream" and an integer "page". A page therefore counts as spent by either form.
    /// </summary>
    internal IReadOnlySet<string> SpentBoundaryFinalSources(string jobId)
    {
        using var guard = Enter(nameof(SpentBoundaryFinalSources));
        using var command = _connection.CreateCommand();
        command.CommandText = """
SELECT document_id, source_fingerprint FROM learning_barcode_final_sources
WHERE job_id=$job AND field_id=$field;
""";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$field", BoundaryValidationScope);
        var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (!reader.IsDBNull(1))
            {
                sources.Add(reader.GetString(1));
            }

            if (reader.IsDBNull(0))
            {
                continue;
            }

            try
            {
                // The identity is the JSON written by BoundaryFinalSources; stream s1 and page 4
                // add "position:s1:4".
                using var identity = JsonDocument.Parse(reader.GetString(0));
                if (identity.RootElement.TryGetProperty("stream", out var stream)
                    && identity.RootElement.TryGetProperty("page", out var page)
                    && stream.ValueKind == JsonValueKind.String
                    && page.TryGetInt32(out var position))
                {
                    sources.Add(SpentPosition(stream.GetString()!, position));
                }
            }
            catch (JsonException)
            {
                // Fingerprints are authoritative; malformed diagnostic identity cannot erase them.
            }
        }

        return sources;
    }

    /// <summary>
    /// Builds the position key shared by the reader above and any caller matching stream positions,
    /// such as "position:s1:4" for stream s1 at index 4.
    /// </summary>
    internal static string SpentPosition(string streamId, int index)
        => $"position:{streamId}:{index}";

    /// <summary>
    /// Checks cancellation first, then validates the champion-to-candidate change and builds the
    /// document plan, throwing when the plan cannot be built. The reservation itself is delegated
    /// to ReserveScalarReadingValidation under BoundaryValidationScope, whose result is returned.
    /// The owner is the serialized candidate JSON and the sources are the final pages.
    /// </summary>
    internal bool ReserveBoundaryDocumentValidation(
        string sessionId,
        string jobId,
        string evidenceKey,
        BoundaryReplayConfiguration champion,
        BoundaryReplayConfiguration candidate,
        BoundaryExperimentSource source,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        BoundaryBarcodeCandidates.ValidateChange(champion, candidate);
        var plan = BoundaryDocumentPlanner.Create(source)
            ?? throw new InvalidDataException("The boundary document partitions are incomplete.");
        return ReserveScalarReadingValidation(
            sessionId,
            jobId,
            BoundaryValidationScope,
            evidenceKey,
            BoundaryReservationOwner(champion, candidate, source, plan),
            BoundaryFinalSources(source, plan),
            token,
            false,
            null,
            false,
            1);
    }

    /// <summary>
    /// The candidate a boundary reservation is held for, as its candidate_json stores it; a replay
    /// of the reservation names its owner in exactly this form.
    /// </summary>
    private string BoundaryReservationOwner(BoundaryReplayConfiguration champion,
        BoundaryReplayConfiguration candidate, BoundaryExperimentSource source, BoundaryDocumentPlan plan) =>
        JsonSerializer.Serialize(new
        {
            format = "boundary-document-partition",
            champion,
            candidate,
            stream = source.Stream.Id,
            final = plan.Final
        }, _json);

    /// <summary>
    /// Every page of every final document, reserved as a held-out source: its stream position as
    /// the identity and its fingerprint. Later teaching skips these pages through
    /// SpentBoundaryFinalSources. A page number missing from the stream throws
    /// KeyNotFoundException.
    /// </summary>
    private BarcodeFinalSource[] BoundaryFinalSources(BoundaryExperimentSource source, BoundaryDocumentPlan plan)
    {
        // Maps each page number to its zero-based index in the stream; a duplicate page number
        // makes ToDictionary throw.
        var positions = source.Stream.Pages
            .Select((page, index) => (Number: page.Number, Index: index))
            .ToDictionary(item => item.Number, item => item.Index);
        return plan.Final
            .SelectMany(document => document.Pages)
            .Select(number =>
            {
                // The same index serves as the stored position and selects the page's fingerprint,
                // so PageFingerprints must follow the stream's page order.
                var position = positions[number];
                return new BarcodeFinalSource(
                    JsonSerializer.Serialize(new
                    {
                        stream = source.Stream.Id,
                        page = position
                    }, _json),
                    source.PageFingerprints[position]);
            })
            .ToArray();
    }

    /// <summary>
    /// Counts the plan's validation documents not yet spent for the plan's type and field. The type
    /// is trimmed and upper-cased, the field only upper-cased, to match the spent keys. An unknown
    /// job gives 0.
    /// </summary>
    internal int UnusedFieldValidationDocuments(string jobId, DedicatedFieldPlan plan)
    {
        using var guard = Enter(nameof(UnusedFieldValidationDocuments));
        var job = ReadJob(jobId);
        if (job is null)
        {
            return 0;
        }

        var spent = ReadSpentFieldTeachingDocuments(job, null, productionOnly: false);
        return plan.Validation.Count(document => !spent.Contains((
            plan.DocumentType.Trim().ToUpperInvariant(),
            plan.Field.ToUpperInvariant(),
            document.DocumentId)));
    }

    /// <summary>
    /// Reserves a field experiment and its validation documents in one transaction. It throws when
    /// the session is no longer running under this process. It returns false without writing when
    /// the evidence key is already used, or when any validation document is already held for the
    /// same type and field; otherwise it inserts all rows, commits and returns true.
    /// </summary>
    internal bool ReserveFieldValidation(
        string sessionId,
        string jobId,
        DedicatedFieldPlan plan,
        string instruction)
    {
        DedicatedFieldExperiment.ValidatePlan(plan);
        // The plan and instruction are checked before the guard and transaction are taken.
        if (string.IsNullOrWhiteSpace(instruction))
        {
            throw new ArgumentException("A frozen winner is required.", nameof(instruction));
        }

        using var guard = Enter(nameof(ReserveFieldValidation));
        using var transaction = _connection.BeginTransaction();
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT 1 FROM learning_sessions WHERE session_id=$session AND job_id=$job
  AND owner_process_id=$pid AND owner_started_ticks=$ticks AND state='running';
""";
            command.Parameters.AddWithValue("$session", sessionId);
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$pid", WorkOwnerProcessId);
            command.Parameters.AddWithValue("$ticks", WorkOwnerProcessStartedUtcTicks);
            // The session must match both the process id and the process start ticks, so a reused
            // process id from a later process does not pass.
            if (command.ExecuteScalar() is null)
            {
                throw new InvalidOperationException("The learning session no longer owns this field experiment.");
            }
        }

        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT 1 FROM learning_field_experiments WHERE job_id=$job AND document_type=$type
  AND field_name=$field AND evidence_key=$key;
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$type", plan.DocumentType);
            command.Parameters.AddWithValue("$field", plan.Field);
            command.Parameters.AddWithValue("$key", plan.EvidenceKey);
            if (command.ExecuteScalar() is not null)
            {
                // Returning here disposes the uncommitted transaction; nothing has been written
                // yet.
                return false;
            }
        }

        foreach (var document in plan.Validation)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
SELECT 1 FROM learning_field_validation_documents WHERE job_id=$job AND document_type=$type
  AND field_name=$field AND document_id=$document;
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$type", plan.DocumentType);
            command.Parameters.AddWithValue("$field", plan.Field);
            command.Parameters.AddWithValue("$document", document.DocumentId);
            if (command.ExecuteScalar() is not null)
            {
                return false;
            }
        }

        // One hex id links the experiment row to each validation document row inserted below.
        var id = Guid.NewGuid().ToString("N");
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO learning_field_experiments(experiment_id,session_id,job_id,document_type,field_name,
    evidence_key,instruction,reserved_at) VALUES($id,$session,$job,$type,$field,$key,$instruction,$at);
""";
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$session", sessionId);
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$type", plan.DocumentType);
            command.Parameters.AddWithValue("$field", plan.Field);
            command.Parameters.AddWithValue("$key", plan.EvidenceKey);
            command.Parameters.AddWithValue("$instruction", instruction);
            // Stored as UTC in round-trip "O" format.
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }

        foreach (var document in plan.Validation)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO learning_field_validation_documents(job_id,document_type,field_name,document_id,experiment_id)
VALUES($job,$type,$field,$document,$experiment);
""";
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$type", plan.DocumentType);
            command.Parameters.AddWithValue("$field", plan.Field);
            command.Parameters.AddWithValue("$document", document.DocumentId);
            command.Parameters.AddWithValue("$experiment", id);
            command.ExecuteNonQuery();
        }

        ((DbTransaction)transaction).Commit();
        return true;
    }

    /// <summary>
    /// Returns up to limit measurements, clamped to 1–100 (0 gives 1, 500 gives 100). Field results
    /// and barcode results are each read up to that limit, merged, sorted newest first and trimmed
    /// to the limit again.
    /// </summary>
    public IReadOnlyList<LearningFieldMeasurement> GetLearningFieldResults(string jobId, int limit = 50)
    {
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        command.CommandText = """
SELECT session_id,document_type,field_name,evidence_key,recorded_at,outcome,model_reads,
       judged,before_right,after_right,regressions,applied,result_json,schema_key
FROM learning_field_results WHERE job_id=$job ORDER BY recorded_at DESC LIMIT $limit;
""";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 100));
        using var reader = command.ExecuteReader();
        var rows = new List<LearningFieldMeasurement>();
        var receipts = new List<(string Json, string SchemaKey)>();
        while (reader.Read())
        {
            // receipts is kept in step with rows by index, so receipts[index] belongs to
            // rows[index] in the loop below.
            receipts.Add((reader.GetString(12), reader.GetString(13)));
            rows.Add(new LearningFieldMeasurement(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture),
                reader.GetString(5), reader.GetInt32(6), reader.GetInt32(7), reader.GetInt32(8),
                reader.GetInt32(9), reader.GetInt32(10), reader.GetInt32(11) == 1, null));
        }

        // The reader is closed before the attempt projection below can run further queries on the
        // same read connection.
        reader.Close();
        // Caches each (type, field, schema key) lookup for this call, including null results, so
        // each key is queried at most once.
        var historicalTargets = new Dictionary<(string TypeName, string FieldName, string SchemaKey), string?>();
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            var receipt = receipts[index];
            rows[index] = rows[index] with
            {
                Attempts = LearningAttemptProjection.Fields(
                    row.EvidenceKey, receipt.Json, row.Applied, _json, () =>
                    {
                        var key = (row.DocumentType, row.Field, receipt.SchemaKey);
                        if (!historicalTargets.TryGetValue(key, out var target))
                        {
                            historicalTargets[key] = target = ReadHistoricalLearningTarget(
                                jobId, key.DocumentType, key.Field, key.SchemaKey);
                        }

                        return target;
                    })
            };
        }

        // Selects completed barcode reservations whose candidate JSON has a symbology and no kind.
        // The last column is true when an applied barcode-field suggestion carries the same
        // evidence key.
        using var barcodes = _readConnection.CreateCommand();
        barcodes.CommandText = """
SELECT r.session_id,r.field_id,r.evidence_key,r.completed_at,r.result_json,j.definition_json,
    EXISTS(SELECT 1 FROM suggestion_candidates c WHERE c.job_id=r.job_id
        AND c.target_field_id=r.field_id AND c.kind='barcode-field' AND c.status='applied'
        AND json_extract(c.evidence_json,'$.evidenceKey')=r.evidence_key)
FROM learning_barcode_reservations r JOIN jobs j ON j.job_id=r.job_id
WHERE r.job_id=$job AND json_extract(r.candidate_json,'$.kind') IS NULL
  AND json_extract(r.candidate_json,'$.symbology') IS NOT NULL
  AND r.completed_at IS NOT NULL AND r.result_json IS NOT NULL
ORDER BY r.completed_at DESC LIMIT $limit;
""";
        barcodes.Parameters.AddWithValue("$job", jobId);
        barcodes.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 100));
        using var barcodeReader = barcodes.ExecuteReader();
        while (barcodeReader.Read())
        {
            var result = JsonSerializer.Deserialize<BarcodeExperimentResult>(
                barcodeReader.GetString(4), _json)
                ?? throw new InvalidDataException("A saved barcode comparison could not be read.");
            var fieldId = barcodeReader.GetString(1);
            var definition = JsonSerializer.Deserialize<JobDefinition>(barcodeReader.GetString(5), _json);
            // Finds the document types having a field with this id; names are used only when
            // exactly one matches, otherwise the generic labels below are shown.
            var targets = definition?.DocumentTypes
                .SelectMany(type => type.Fields
                    .Where(field => field.Id == fieldId)
                    .Select(field => (DocumentType: type.Name, Field: field.Name)))
                .ToArray() ?? [];
            // Counts as adopted only when the comparison validated and a matching applied
            // suggestion exists.
            var adopted = result.Outcome == "validated" && barcodeReader.GetInt32(6) == 1;
            // Only answers for this field count. With answers (before, after) of (right, right),
            // (right, wrong) and (wrong, right), judged is 3, before-right 2, after-right 2 and
            // regressions 1.
            var answers = result.Validation?.Answers
                .Where(answer => answer.FieldId == fieldId).ToArray() ?? [];
            rows.Add(new LearningFieldMeasurement(
                barcodeReader.GetString(0),
                targets.Length == 1 ? targets[0].DocumentType : "Document",
                targets.Length == 1 ? targets[0].Field : "Recorded field",
                "barcode:" + barcodeReader.GetString(2),
                DateTimeOffset.Parse(barcodeReader.GetString(3), CultureInfo.InvariantCulture),
                result.Outcome, result.ReaderInvocations, answers.Length,
                answers.Count(answer => answer.BeforeRight), answers.Count(answer => answer.AfterRight),
                answers.Count(answer => answer.BeforeRight && !answer.AfterRight),
                adopted, LearningAttemptProjection.Barcodes(
                    result, fieldId, result.Outcome == "validated" && result.Adopted.GetValueOrDefault(adopted))));
        }
        // Ties on time are ordered by evidence key so the merged list has a stable order.
        return rows.OrderByDescending(row => row.RecordedAt)
            .ThenBy(row => row.EvidenceKey, StringComparer.Ordinal)
            .Take(Math.Clamp(limit, 1, 100))
            .ToArray();
    }

    /// <summary>
    /// Finds the id of fieldName in the historical definition of typeName whose dedicated schema
    /// key equals schemaKey. Definitions are read newest schema version first, up to 256 distinct
    /// ones. The first matching definition decides: the id when exactly one field has that name,
    /// otherwise null. A blank schema key returns null without a query.
    /// </summary>
    private string? ReadHistoricalLearningTarget(string jobId, string typeName, string fieldName, string schemaKey)
    {
        if (string.IsNullOrWhiteSpace(schemaKey))
        {
            return null;
        }

        using var command = _readConnection.CreateCommand();
        command.CommandText = """
SELECT DISTINCT t.value FROM job_schema_versions v, json_each(v.definition_json,'$.documentTypes') t
WHERE v.job_id=$job AND json_extract(t.value,'$.name')=$type
ORDER BY v.schema_version DESC LIMIT 256;
""";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", typeName);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var type = JsonSerializer.Deserialize<JobDocumentTypeDefinition>(reader.GetString(0), _json);
            if (type is null || DedicatedSchemaKey(type) != schemaKey)
            {
                continue;
            }

            var fields = type.Fields.Where(field => field.Name == fieldName).ToArray();
            // A missing or repeated field name in the matching definition ends the search with
            // null rather than trying older definitions.
            return fields.Length == 1 ? fields[0].Id : null;
        }

        return null;
    }
}
