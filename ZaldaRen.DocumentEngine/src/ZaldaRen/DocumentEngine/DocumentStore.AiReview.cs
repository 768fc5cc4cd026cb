namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// One record per boundary check: whether the document was expected to start here and whether
    /// the read said so. Comparing ExpectedStart with SaidStart gives the verdict, and VerifiedAt
    /// keeps when that comparison was made.
    /// </summary>
    private sealed record BoundaryVerdict(string Key, bool ExpectedStart, bool SaidStart, DateTimeOffset VerifiedAt);
    /// <summary>A not-read candidate Check with AI's second read can reach: each Check
    /// trigger's own shape filter, so the sweep never drafts against a valid hold.</summary>
    internal sealed record AiReviewCandidate(string BatchId, string DocumentId);

    /// <summary>The same batch's already-verified fleet, handed back as reading
    /// examples alongside the candidate. Check with AI borrows reasoning that is
    /// already correct - no settled answer yet - so a source the fleet already holds
    /// is proposed from a fleet that holds it, and one it lacks still is not. This is
    /// the AI-half analogue of completion's Overlay (the batch that fixed one
    /// document line-completes its siblings): it needs no hand-coded format contract,
    /// because the source of a source's verified reading is that source's own
    /// document, which the loader declared - a condition, not a prophecy.</summary>
    internal sealed record AiReviewTeaching(IReadOnlyDictionary<string, IReadOnlyList<string>> Examples);
    /// <summary>
    /// Releases a document the AI reviewer could not settle: the attempt, when given, is recorded,
    /// and the document is marked with the reviewer's reasons (and the exception route, when one is
    /// given) and settled again. The reviewer only reviews documents no one changed in review, so a
    /// change mark on it now is the reviewer's own and is dropped. What the review leaves (a
    /// document that stands, or the reviewed copy) is written only while the job's schema is the
    /// one it was reviewed under; otherwise the stored document is marked. An exported document
    /// keeps its stored form. True when the document changed.
    /// </summary>
    internal bool MarkAiReviewUnsettled(string jobId, string batchId, string documentId, IReadOnlyList<string> reasons,
        (string Outcome, object Detail)? attempt = null, (DocumentResult Document, int SchemaVersion)? leaveAs = null,
        DocumentExceptionRoute? route = null, DocumentResult? stands = null)
    {
        using var guard = EnterWarmed(jobId, [batchId]);
        using var transaction = _connection.BeginTransaction();
        var job = ReadJob(transaction, jobId);
        if (job is null) return false;
        if (attempt is { } tried)
            WriteAiReviewAttempt(transaction, jobId, batchId, documentId, tried.Outcome, tried.Detail);
        var changed = false;
        var candidates = new HashSet<string>(StringComparer.Ordinal) { documentId };
        candidates.ExceptWith(ExportedOrFrozenDocumentIds(transaction, batchId));
        if (candidates.Count > 0
            && ReadBatchForCorrections(transaction, jobId, batchId, candidates, out var usedSkeletons, out _) is { } batch
            && batch.Documents.FirstOrDefault(document => document.Id == documentId) is { } current)
        {
            var reviewedUnder = leaveAs is { } left && left.SchemaVersion == job.SchemaVersion;
            var basis = (reviewedUnder ? stands ?? leaveAs!.Value.Document : null) ?? current;
            var marked = basis with
            {
                AiReviewUnsettled = reasons,
                ExceptionRoute = route ?? basis.ExceptionRoute,
                ChangedInReview = null,
            };
            marked = ReviewState.Settle(marked, schema: TypeOf(job, marked), policy: job.ReviewPolicy,
                fieldCheckpoint: marked.FieldTeachingRequested, tableCheckpoint: marked.TableTeachingRequested,
                boundaryCheckpoint: marked.BoundaryTeachingRequested, filing: job.Filing);
            changed = !JsonSerializer.Serialize(marked, _json).Equals(JsonSerializer.Serialize(current, _json), StringComparison.Ordinal);
            if (changed)
            {
                IReadOnlyCollection<string>? untouched = usedSkeletons
                    ? batch.Documents.Where(item => item.Id != documentId).Select(item => item.Id).ToArray()
                    : null;
                SaveBatch(transaction, jobId, batch with
                    {
                        Documents = [.. batch.Documents.Select(document => document.Id == documentId ? marked : document)]
                    },
                    candidates, null, untouched, false, null, false);
                NoteOwedResettle(jobId, batchId, candidates);
            }
        }
        transaction.Commit();
        return changed;
    }
}
