/*
 * Finds teaching opportunities for dedicated fields and table-backed fields, and keeps the SQLite
 * records for table validation experiments. AddDedicatedFieldTeachingOpportunities filters
 * candidate documents by pages already used, adds layout coverage and field-experiment
 * opportunities, and then hands its lazily loaded table truth, table-final set and source-page map
 * by ref to AddFieldExperimentTableRequests, so each is read at most once per call.
 * ReserveTableValidation and SaveTableExperimentResult form a two-step lifecycle: a reservation
 * row is inserted first, and a later save completes it. Both steps run in one transaction and
 * first check that the calling process still owns a running learning session.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable {
    private void AddDedicatedFieldTeachingOpportunities(
        string jobId, IReadOnlyDictionary<(string Type,string Field),HashSet<string>> candidates,
        List<TeachingOpportunity> opportunities, SqliteTransaction? transaction=null,
        IReadOnlyList<TeachingCandidate>? currentSources=null, TeachingProof? proof=null) {
        // Nothing to do when no field has candidates and no current sources were passed. With
        // current sources but no candidates, the loop below adds nothing, but the table requests
        // still run for the batch.
        if(!candidates.Values.Any(ids=>ids.Count>0) && (currentSources==null || currentSources.Count<=0)) return;
        // The stopwatch exists only when the trace variable is exactly "1"; otherwise every Record
        // call below is skipped by the null-conditional.
        var phaseClock=Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS")=="1" ? System.Diagnostics.Stopwatch.StartNew() : null;
        // An unknown job yields no opportunities and leaves the list untouched.
        var job=transaction==null?ReadJob(jobId):ReadJob(transaction,jobId); if(job==null) return;
        proof ??= ReadTeachingProof(job,transaction);
        var fields=TeachingFields(job); var spent=ReadSpentFieldTeachingDocuments(job,transaction);
        phaseClock?.Record("dedicated-start");
        // The basis supplies, per field, the known and spent documents, the pages they already
        // used, the eligible answers and each source's original candidate.
        var basis=DedicatedTeachingBasis(jobId,transaction,spent); phaseClock?.Record("dedicated-basis");
        var current=new Dictionary<string,TeachingCandidate>(StringComparer.Ordinal);
        // A later source with the same document id overwrites an earlier one, so the last
        // occurrence wins.
        foreach(var source in currentSources??Array.Empty<TeachingCandidate>()) current[source.DocumentId]=source;
        // A current source whose pages moved since the basis took it is rechecked.
        var recheckedDocuments=current.Where(pair=>basis.SourceIds.Contains(pair.Key) && !SamePages(pair.Value,basis.Originals.GetValueOrDefault(pair.Key))).Select(pair=>pair.Key).ToHashSet(StringComparer.Ordinal);
        phaseClock?.Record("dedicated-restated"); var layoutLearning=ReadLayoutLearningStateUnlocked(jobId,transaction);
        phaseClock?.Record("dedicated-layout-state");
        // Layout coverage is offered only when layout learning has caught up without error;
        // otherwise layouts stays null and the coverage loop is skipped.
        var layouts=layoutLearning.IsCaughtUp && layoutLearning.LastError==null
            ? TeachingLayoutMembers(jobId,transaction) : null;
        phaseClock?.Record("dedicated-layouts");
        // These start null and are loaded on first need, then shared by ref with
        // AddFieldExperimentTableRequests.
        ConfirmedTableTruthReplay? truth=null; HashSet<string>? tableFinalDocuments=null; IReadOnlyDictionary<string,SourcePagesPart>? allSourcePages=null;
        // A document's original is the current source first, then the one the basis took; its
        // pages are that original's source pages. Through the job's stored source pages, a
        // document the batch and the basis both miss still finds its original.
        TeachingCandidate? original(string id)=>current.TryGetValue(id,out var candidate) ? candidate : basis.Originals.GetValueOrDefault(id);
        IEnumerable<string> PagesOf(string id)=>original(id)?.SourcePages ?? [];
        // The full source-page map is read from storage only the first time a document misses both
        // the batch and the basis.
        TeachingCandidate? throughSourcePages(string id)=>original(id) ?? (allSourcePages ??= TeachingSourcePages(jobId,transaction)).GetValueOrDefault(id)?.Candidate;
        foreach(var ((type,field),ids) in candidates) {
            if(ids.Count==0 || !fields.TryGetValue((type,field),out var target)) continue;
            var known=basis.Known.GetValueOrDefault((type,field))??new(); var spentKnown=basis.Spent.GetValueOrDefault((type,field))??new();
            // If a rechecked document belongs to this field's known or spent set, the used pages
            // are rebuilt from the current originals, because the basis's stored pages may be
            // stale. Otherwise the precomputed used pages are reused.
            var used=recheckedDocuments.Count>0 && (known.Overlaps(recheckedDocuments)||spentKnown.Overlaps(recheckedDocuments))
                ? known.Concat(spentKnown).SelectMany(PagesOf).ToHashSet(StringComparer.Ordinal)
                : basis.UsedPages.GetValueOrDefault((type,field)) ?? new();
            // This mutates the caller's set. A candidate whose pages are {p3,p4} is dropped when
            // used holds p4, so no page already used for this field is taught twice.
            ids.RemoveWhere(id=>PagesOf(id).Any(used.Contains));
            // Coverage is computed against the ids that survived the page filter.
            if(target.ReadText) foreach(var (layout,members) in layouts ?? Array.Empty<(LayoutSnapshotEntry,HashSet<string>)>()) {
                if(!layout.DocumentType.Equals(type,StringComparison.OrdinalIgnoreCase)) continue;
                if(TeachingSelection.LayoutFieldCoverageOfMembers(layout.Id,type,field,members,known,ids) is {} coverage) opportunities.Add(coverage);
            }
            // A read-text field goes on to a field experiment only when the teaching proof records
            // it as missed; other fields always go on.
            if(target.ReadText && !proof.MissedFields.Contains((type,field))) continue;
            var eligible=basis.Eligible((type,field));
            // Read-text fields need at least four eligible answers before an experiment is
            // considered.
            if(target.ReadText && eligible.Count<4) continue;
            // Type matches case-insensitively but field ordinally, the same comparisons used for
            // spent items in the table-request method.
            var spentDocuments=spent.Where(item=>item.Item1.Equals(type,StringComparison.OrdinalIgnoreCase)
                && item.Item2.Equals(field,StringComparison.Ordinal)).Select(item=>item.Item3).ToHashSet(StringComparer.Ordinal);
            var tableFinal=new HashSet<string>(StringComparer.Ordinal); if(TableTeachingType(job,type)) {
                truth??=ReadConfirmedTableTruth(jobId,transaction);
                // Keeps answers whose document has at least one confirmed table row and is not in
                // the truth's held set. Eligible is replaced only when at least one such answer
                // exists.
                var held=eligible.Where(answer=>truth.RowsByDocument.TryGetValue(answer.DocumentId,out var rows)
                    && rows.Count>0 && !truth.HeldDocumentIds.Contains(answer.DocumentId)).ToArray();
                // Table-only teaching may use its own read truth.
                if(held.Length>0) eligible=held;
                // For read-text fields, table-final documents count as spent, so they cannot be
                // counted as independent originals.
                if(target.ReadText) {
                    tableFinal=tableFinalDocuments ??= ReadTableFinalDocuments(jobId,transaction);
                    spentDocuments.UnionWith(tableFinal);
                }
            }
            // When table-final documents exist, originals fall back to the stored source pages, so
            // finals outside the batch and the basis can still be resolved.
            var originalOf=tableFinal.Count==0 ? (Func<string,TeachingCandidate?>)original : throughSourcePages;
            var (independent,independentInherited)=DedicatedFieldExperiment.IndependentOriginals(
                eligible,originalOf,spentDocuments);
            // A positive count is the number of further teaching documents the experiment still
            // needs; zero means no opportunity for this field.
            var additional=DedicatedFieldExperiment.AdditionalTeachingDocuments(independent,independentInherited,target.ReadText);
            if(additional>0) {
                // Members exclude candidates sharing any page with a table-final document. PagesOf
                // uses only current and basis originals, so a final known only through stored
                // source pages adds no pages here.
                var pages=tableFinal.SelectMany(PagesOf).ToHashSet(StringComparer.Ordinal);
                var members=ids.Where(id=>!PagesOf(id).Any(pages.Contains)).ToHashSet(StringComparer.Ordinal);
                // The key is the prefix followed by a JSON array, for example
                // field-experiment:["Invoice","Total"].
                if(members.Count>0) opportunities.Add(new($"field-experiment:{JsonSerializer.Serialize(new[]{type,field})}",
                    0,additional,members.Count,false,false,members));
            }
        }
        // The caches travel by ref, so truth, table finals and source pages loaded here are not
        // read again there.
        AddFieldExperimentTableRequests(jobId,job,fields,basis,proof,original,opportunities,
            transaction,current.Keys.ToHashSet(StringComparer.Ordinal),
            ref truth,ref tableFinalDocuments,ref allSourcePages);
    }
    private void AddFieldExperimentTableRequests(
        string jobId,JobDefinition job,IReadOnlyDictionary<(string Type,string Field),JobFieldDefinition> fields,
        DedicatedTeachingBase basis,TeachingProof proof,Func<string,TeachingCandidate?> original,
        List<TeachingOpportunity> opportunities,SqliteTransaction? transaction,
        IReadOnlySet<string> inBatch,ref ConfirmedTableTruthReplay? tableTruth,
        ref HashSet<string>? tableFinalDocuments,ref IReadOnlyDictionary<string,SourcePagesPart>? allSourcePages) {
        // Table requests are made only for fields with at least one eligible answer in the current
        // batch, so an empty batch can produce none.
        if(inBatch.Count==0) return;
        var spent=ReadSpentFieldTeachingDocuments(job,transaction);
        foreach(var ((type,field),target) in fields) {
            // Only table teaching types qualify, and read-text fields again must be recorded as
            // missed.
            if(!TableTeachingType(job,type) || (target.ReadText && !proof.MissedFields.Contains((type,field)))) continue;
            var eligible=basis.Eligible((type,field));
            if(!eligible.Any(answer=>inBatch.Contains(answer.DocumentId)) ||
               (target.ReadText && eligible.Count<4)) continue;
            var truth=tableTruth??=ReadConfirmedTableTruth(jobId,transaction);
            // Unlike the dedicated path, the experiment is measured only on answers with
            // confirmed, non-held table rows, even when there are none.
            var heldCoveredByTeaching=eligible.Where(answer=>truth.RowsByDocument.TryGetValue(answer.DocumentId,out var rows)
                && rows.Count>0 && !truth.HeldDocumentIds.Contains(answer.DocumentId)).ToArray();
            // A finalized table family is measured on its own.
            var spentDocuments=spent.Where(item=>item.DocumentType.Equals(type,StringComparison.OrdinalIgnoreCase)
                && item.Field.Equals(field,StringComparison.Ordinal)).Select(item=>item.DocumentId).ToHashSet(StringComparer.Ordinal);
            var tableFinal=new HashSet<string>(StringComparer.Ordinal);
            // Table-final documents count as spent only for read-text fields, as in the dedicated
            // path.
            if(target.ReadText) {
                tableFinal=tableFinalDocuments??=ReadTableFinalDocuments(jobId,transaction);
                spentDocuments.UnionWith(tableFinal);
            }
            // A lambda cannot capture a ref parameter, so the map is copied to a local, filled
            // lazily inside the lambda, and written back after use.
            var sourcePages=allSourcePages;
            var originalOf=tableFinal.Count==0 ? original : (Func<string,TeachingCandidate?>)(id
                =>original(id) ?? (sourcePages ??= TeachingSourcePages(jobId,transaction)).GetValueOrDefault(id)?.Candidate);
            var (independent,independentInherited)=DedicatedFieldExperiment.IndependentOriginals(
                heldCoveredByTeaching,originalOf,spentDocuments);
            var additional=DedicatedFieldExperiment.AdditionalTeachingDocuments(independent,independentInherited,target.ReadText);
            // The write-back keeps a map loaded by the lambda for later fields and for the caller.
            allSourcePages=sourcePages;
            if(additional==0) continue;
            var tableFinalPages=tableFinal.SelectMany(id=>original(id)?.SourcePages ?? []).ToHashSet(StringComparer.Ordinal);
            // Members come from every eligible answer, not just those in the batch, minus any that
            // share a page with a table-final document.
            var members=eligible.Select(answer=>answer.DocumentId)
                .Where(id=>!(original(id)?.SourcePages ?? []).Any(tableFinalPages.Contains)).ToHashSet(StringComparer.Ordinal);
            if(members.Count>0) opportunities.Add(new(
                $"{FieldExperimentTablesPrefix}{JsonSerializer.Serialize(new[]{type,field})}",0,additional,
                members.Count,false,false,members));
        }
    }
    internal bool ReserveTableValidation(
        string sessionId,string jobId,DedicatedTablePlan plan,DedicatedTableExperiment.Rule rule,
        IReadOnlyDictionary<string,IReadOnlyList<string>>? pageFingerprints=null) {
        // Page freezing happens before the transaction opens. Without fingerprints, no final pages
        // are recorded.
        ValidateTablePlan(plan);
        var validationPages=pageFingerprints is null ? null : FreezeTableFinalPages(
            plan.Validation.Select(x=>x.DocumentId),pageFingerprints);
        using var _=Enter("ReserveTableValidation"); using var transaction=_connection.BeginTransaction();
        // Fails with an exception if this process no longer owns a running session for the job.
        RequireLearningExperimentOwner(sessionId,jobId,transaction);
        using(var command=_connection.CreateCommand()) { command.Transaction=transaction;
            command.CommandText="SELECT 1 FROM learning_barcode_reservations\nWHERE job_id=$job AND json_extract(candidate_json,'$.kind')='table-repair' LIMIT 1;";
            // Without fingerprints, any table-repair barcode reservation for the job blocks the
            // reservation. With fingerprints, unreconciled table finals or unavailable frozen
            // pages block it instead.
            command.Parameters.AddWithValue("$job",jobId); if(validationPages is null ? command.ExecuteScalar()!=null :
                HasUnreconciledTableFinals(jobId,transaction) || !TableFinalPagesAvailable(jobId,validationPages,transaction)) return false; }
        // A document may be a validation document for only one experiment per job and type; any
        // overlap refuses the reservation.
        foreach(var example in plan.Validation) using(var command=_connection.CreateCommand()) { command.Transaction=transaction;
            command.CommandText="SELECT 1 FROM learning_table_validation_documents\nWHERE job_id=$job AND document_type=$type AND document_id=$document;";
            command.Parameters.AddWithValue("$job",jobId); command.Parameters.AddWithValue("$type",plan.DocumentType.Trim());
            command.Parameters.AddWithValue("$document",example.DocumentId); if(command.ExecuteScalar()!=null) return false; }
        // The same plan key (type, layout, evidence, schema, source) can be reserved only once per
        // job.
        using(var command=_connection.CreateCommand()) { command.Transaction=transaction;
            command.CommandText="SELECT 1 FROM learning_table_experiments WHERE job_id=$job AND document_type=$type\n  AND layout_id=$layout AND evidence_key=$evidence AND schema_key=$schema AND source_key=$source;";
            AddTablePlanParameters(command,jobId,plan); if(command.ExecuteScalar()!=null) return false; }
        // Each false return above leaves without Commit, so the disposed transaction writes
        // nothing; inserts start only after every check passes.
        var experimentId=Guid.NewGuid().ToString("N");
        using(var command=_connection.CreateCommand()) { command.Transaction=transaction;
            command.CommandText="INSERT INTO learning_table_experiments(experiment_id,session_id,job_id,document_type,\n    layout_id,evidence_key,schema_key,source_key,rule_json,reserved_at)\nVALUES($id,$session,$job,$type,$layout,$evidence,$schema,$source,$rule,$at);";
            AddTablePlanParameters(command,jobId,plan); command.Parameters.AddWithValue("$id",experimentId);
            command.Parameters.AddWithValue("$session",sessionId);
            // The serialized rule is stored here, and the save step later matches the result's
            // candidate against it.
            command.Parameters.AddWithValue("$rule",JsonSerializer.Serialize(rule,_json));
            command.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O")); command.ExecuteNonQuery(); }
        foreach(var example in plan.Validation) using(var command=_connection.CreateCommand()) { command.Transaction=transaction;
            command.CommandText="INSERT INTO learning_table_validation_documents(job_id,document_type,document_id,experiment_id)\nVALUES($job,$type,$document,$experiment);";
            command.Parameters.AddWithValue("$job",jobId); command.Parameters.AddWithValue("$type",plan.DocumentType.Trim());
            command.Parameters.AddWithValue("$document",example.DocumentId); command.Parameters.AddWithValue("$experiment",experimentId);
            command.ExecuteNonQuery(); }
        // Frozen pages are tied to the new experiment id inside the same transaction, so they
        // commit or roll back together with it.
        if(validationPages is not null)
            InsertTableFinalPages(jobId,experimentId,false,validationPages,transaction,CancellationToken.None);
        transaction.Commit(); return true;
    }
    internal void SaveTableExperimentResult(
        string sessionId,string jobId,DedicatedTablePlan plan,DedicatedTableExperiment.Result result) {
        using var _=Enter("SaveTableExperimentResult"); using var transaction=_connection.BeginTransaction();
        // If the inner save throws, Commit is never reached and the transaction rolls back on
        // dispose.
        SaveTableExperimentResult(sessionId,jobId,plan,result,transaction); transaction.Commit();
    }
    private void SaveTableExperimentResult(
        string sessionId,string jobId,DedicatedTablePlan plan,DedicatedTableExperiment.Result result,SqliteTransaction transaction) {
        ValidateTablePlan(plan);
        // The result must carry a candidate and one of the two outcomes, with "validated" also
        // requiring Passed and a non-negative reader-call count. Its search and validation
        // document ids must match the plan in the same order.
        if(result.Candidate is null || result.Outcome is not ("validated" or "validation-held") ||
           (result.Outcome=="validated" && !result.Passed) || result.ReaderInvocations<0 ||
           !result.Search.Select(x=>x.DocumentId).SequenceEqual(plan.Search.Select(x=>x.DocumentId)) ||
           !result.Validation.Select(x=>x.DocumentId).SequenceEqual(plan.Validation.Select(x=>x.DocumentId)))
            throw new InvalidOperationException("The table result does not describe the reserved experiment.");
        RequireLearningExperimentOwner(sessionId,jobId,transaction);
        using(var lookup=_connection.CreateCommand()) {
            lookup.Transaction=transaction;
            // Only reservations made by this session for this plan key are read.
            lookup.CommandText="SELECT v.document_id FROM learning_table_validation_documents v\nJOIN learning_table_experiments e ON e.experiment_id=v.experiment_id\nWHERE e.session_id=$session AND e.job_id=$job AND e.document_type=$type AND e.layout_id=$layout\n  AND e.evidence_key=$evidence AND e.schema_key=$schema AND e.source_key=$source;";
            AddTablePlanParameters(lookup,jobId,plan); lookup.Parameters.AddWithValue("$session",sessionId);
            using var reader=lookup.ExecuteReader(); var reserved=new HashSet<string>(StringComparer.Ordinal);
            while(reader.Read()) reserved.Add(reader.GetString(0));
            // This is a set comparison, so order is ignored here. Any document added or missing
            // relative to the reservation throws.
            if(!reserved.SetEquals(plan.Validation.Select(x=>x.DocumentId)))
                throw new InvalidOperationException("The table result changed its reserved final documents.");
        }
        using var command=_connection.CreateCommand(); command.Transaction=transaction;
        // The row is matched on the rule stored at reservation and on completed_at still being
        // null. A second save, another session, or a candidate that serializes differently matches
        // no row.
        command.CommandText="UPDATE learning_table_experiments SET completed_at=$at,outcome=$outcome,\n    reader_invocations=$calls,result_json=$result\nWHERE session_id=$session AND job_id=$job AND document_type=$type AND layout_id=$layout\n  AND evidence_key=$evidence AND schema_key=$schema AND source_key=$source\n  AND rule_json=$rule AND completed_at IS NULL;";
        AddTablePlanParameters(command,jobId,plan); command.Parameters.AddWithValue("$session",sessionId);
        command.Parameters.AddWithValue("$rule",JsonSerializer.Serialize(result.Candidate,_json));
        command.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$outcome",result.Outcome);
        command.Parameters.AddWithValue("$calls",result.ReaderInvocations);
        command.Parameters.AddWithValue("$result",JsonSerializer.Serialize(result,_json));
        // Exactly one row must change. For example, saving the same result twice updates one row
        // the first time and zero the second, which throws.
        if(command.ExecuteNonQuery()!=1) throw new InvalidOperationException("That table experiment is no longer owned, was already saved, or its frozen winner changed.");
    }
    private void RequireLearningExperimentOwner(string sessionId,string jobId,SqliteTransaction transaction) {
        using var command=_connection.CreateCommand(); command.Transaction=transaction;
        // Ownership requires the session to belong to the job, to be in the running state, and to
        // record this process's id and start ticks. Checking the start ticks means a later process
        // that reuses the same id does not match.
        command.CommandText="SELECT 1 FROM learning_sessions WHERE session_id=$session AND job_id=$job\n  AND owner_process_id=$pid AND owner_started_ticks=$ticks AND state='running';";
        command.Parameters.AddWithValue("$session",sessionId); command.Parameters.AddWithValue("$job",jobId);
        command.Parameters.AddWithValue("$pid",WorkOwnerProcessId); command.Parameters.AddWithValue("$ticks",WorkOwnerProcessStartedUtcTicks);
        if(command.ExecuteScalar()==null) throw new InvalidOperationException("The learning session no longer owns this experiment.");
    }
}
