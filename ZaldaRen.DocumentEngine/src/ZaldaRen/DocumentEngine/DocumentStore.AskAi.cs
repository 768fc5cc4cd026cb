using ZaldaRen.CloudSemanticProtocol;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>Every not-read document Ask with AI can act on. A document already
    /// under review (a draft awaiting the operator) is eligible: the operator may want
    /// a better answer than the first one, and re-asking writes nothing - it supersedes
    /// the pending draft.</summary>
    internal sealed record AskAiCandidate(string BatchId, string DocumentId);
    private sealed record SettlementDecision(string Revision, DocumentResult Next, string TuningUse, TypeProfileTuning Tuning, bool Unchanged);
    private sealed partial record RegroupedWindow(int Start, int StoredEnd, int SavedEnd, IReadOnlyList<string> StoredIds)
    {
        /// <summary>
        /// Positive when the saved window ends later than the stored one, negative when it ends
        /// earlier. For example, StoredEnd 7 and SavedEnd 9 give a shift of 2 for pages after the
        /// window.
        /// </summary>
        public int Shift => SavedEnd - StoredEnd;
    }
    /// <summary>The jobs with a document type that asks the AI.</summary>
    internal IReadOnlyList<JobDefinition> ListAskAiJobs() =>
        ListJobs().Where(AskAi.AnyIn).ToList();

    /// <summary>
    /// The job's active documents holding an Ask AI question: those waiting for an answer, and,
    /// when a reviewer may answer here, those held as unavailable too.
    /// </summary>
    internal IReadOnlyList<AskAiCandidate> ListAskAiCandidates(JobDefinition job, bool here, int limit = 50)
    {
        using var _g = Enter(nameof(ListAskAiCandidates));
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT d.batch_id, d.document_id
            FROM batch_documents d
            WHERE d.job_id = $jobId AND d.workflow_state = 'active'
              AND CASE WHEN json_valid(d.document_json)
                       THEN EXISTS (SELECT 1 FROM json_each(d.document_json, '$.fields') AS field
                                    WHERE json_extract(field.value, '$.validationStatus') IN ($waiting, $unavailable))
                       ELSE 0 END = 1
            ORDER BY d.rowid
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$jobId", job.Id);
        command.Parameters.AddWithValue("$waiting", AskAi.WaitingStatus);
        command.Parameters.AddWithValue("$unavailable", here ? AskAi.UnavailableStatus : AskAi.WaitingStatus);
        command.Parameters.AddWithValue("$limit", limit);
        using var reader = command.ExecuteReader();
        var result = new List<AskAiCandidate>();
        while (reader.Read())
            result.Add(new AskAiCandidate(reader.GetString(0), reader.GetString(1)));
        return result;
    }

    /// <summary>
    /// Writes an Ask AI change of one document: the change is made to the document as it stands
    /// under the gate, under its configured type. Null when the job, the document or its type is
    /// gone, or the document was exported; the document itself when the change left it as it was.
    /// </summary>
    internal DocumentResult? SaveAskAi(string jobId, string batchId, string documentId, DocumentResult read,
        Func<JobDocumentTypeDefinition, DocumentResult, DocumentResult> change)
    {
        using var guard = EnterWarmed(jobId, [batchId]);
        using var transaction = _connection.BeginTransaction();
        var job = ReadJob(transaction, jobId);
        if (job is null) return null;
        var candidates = new HashSet<string>(StringComparer.Ordinal) { documentId };
        candidates.ExceptWith(ExportedOrFrozenDocumentIds(transaction, batchId));
        if (candidates.Count == 0) return null;
        var batch = ReadBatchForCorrections(transaction, jobId, batchId, candidates, out var usedSkeletons, out _);
        var current = batch?.Documents.FirstOrDefault(document => document.Id == documentId);
        if (batch is null || current is null || TypeOf(job, current) is not { } type) return null;
        var changed = change(type, current);
        if (ReferenceEquals(changed, current)) return current;
        IReadOnlyCollection<string>? untouched = usedSkeletons
            ? batch.Documents.Where(item => item.Id != documentId).Select(item => item.Id).ToArray()
            : null;
        SaveBatch(transaction, jobId, batch with
            {
                Documents = [.. batch.Documents.Select(document => document.Id == documentId ? changed : document)]
            },
            candidates, null, untouched, false, null, false);
        NoteOwedResettle(jobId, batchId, candidates);
        transaction.Commit();
        return changed;
    }

    /// <summary>
    /// Reason, Cause and HoldSince are optional, so a candidate can be built from just job, batch
    /// and document.
    /// </summary>
    internal sealed record NotReadCandidate(
        string JobId,
        string BatchId,
        string DocumentId,
        string? Reason = null,
        string? Cause = null,
        string? HoldSince = null);
}
