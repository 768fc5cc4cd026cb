using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// The print of a stored corpus page: its document, stored type, type id, verification, source and the digest
    /// of its first page.
    /// </summary>
    private DoubtedStoredPrint StoredPrintOf(StoredCorpusPage page) =>
        new(page.DocumentId, page.StoredType, page.TypeId,
            page.StoredVerified, page.Source, PageDigest(page.FirstPage));

    /// <summary>
    /// A digest of the job's legacy layout rows: each row's type, source, layout and whether it was verified,
    /// every part prefixed with its length.
    /// </summary>
    private static string LegacyCorpusDigest(SqliteConnection snapshot, SqliteTransaction transaction, string jobId)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        void Add(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            // Each part is prefixed with its byte length, so different splits of the same text
            // (for example "ab"+"c" against "a"+"bc") hash differently.
            hash.AppendData(BitConverter.GetBytes(bytes.Length));
            hash.AppendData(bytes);
        }
        foreach (var (type, source, layout, verified) in LegacyLayoutRows(snapshot, transaction, jobId, false))
        {
            Add(type);
            Add(source);
            Add(layout);
            // Verification is hashed as "1" or "0", so a flip of the flag alone changes the
            // digest.
            Add(verified ? "1" : "0");
        }
        // The digest depends on the order LegacyLayoutRows returns the rows in; a change of that
        // order makes every stored memo fail to match.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// The untaught layout corpus, read in pieces, with the bars it is judged under, the print of each stored page,
    /// the corpus prints those pages give, and the digest of the legacy layout rows.
    /// </summary>
    private (
        LedgerCursor Cursor, LayoutTuning Bars, List<(string DocumentId, string Layout, PageResult Page, bool Verified, string Source)> Corpus,
        string CorpusKey,
        Dictionary<long, DoubtedStoredPrint?> Stored, List<DoubtedCorpusPrint> Prints, string LegacyDigest) ReadDoubtedLayoutCorpus(
            string jobId, LayoutTuning? bars)
    {
        // When no bars are given, they are read in the same snapshot as the corpus.
        var tuning = bars;
        var legacyDigest = "";
        var read = ReadLayoutCorpusInPieces(
            jobId, false, "doubted-layout-corpus",
            (snapshot, transaction) =>
            {
                // Bars given by the caller are kept as they are; only a null is filled, and it is
                // filled inside the snapshot so bars and corpus agree.
                tuning ??= LayoutTuningOn(snapshot, transaction, jobId);
                // The legacy digest is taken in the same snapshot as the corpus pieces, so the
                // memo never pairs a corpus with legacy rows from another moment.
                legacyDigest = LegacyCorpusDigest(snapshot, transaction, jobId);
            }, true, true);
        var stored = new Dictionary<long, DoubtedStoredPrint?>(read.Stored.Count);
        // Keys are matched by reference: two corpus entries with equal pages but different objects
        // are kept apart, and only the very page object read from storage finds its digest.
        var digests = new Dictionary<PageResult, string>(ReferenceEqualityComparer.Instance);
        foreach (var ((position, _), page) in read.Stored)
        {
            // A position whose stored page is missing is still recorded, as null, so a later check
            // knows the row was seen and does not treat it as new.
            if (page is not { } storedPage) { stored[position] = null; continue; }
            var print = StoredPrintOf(storedPage);
            stored[position] = print;
            digests[storedPage.FirstPage] = print.PageDigest;
        }
        // Corpus entries whose page has no stored print are left out of the prints, though they
        // stay in the returned corpus.
        var prints = read.Corpus
            .Where(entry => digests.ContainsKey(entry.Page))
            .Select(entry => new DoubtedCorpusPrint(entry.DocumentId, entry.Layout, entry.Verified,
                entry.Source, digests[entry.Page]))
            .ToList();
        // The tuning is never null here: it was either given or filled inside the read callback.
        return (read.Cursor, tuning!, read.Corpus, read.CorpusKey, stored, prints, legacyDigest);
    }

    /// <summary>
    /// Whether the corpus a doubted layout memo was reasoned over still stands, so the memo can be kept.
    /// </summary>
    /// <remarks>
    /// The bars are read first with <see cref="LayoutTuningOn"/>; if they differ from the memo's, the memo does not
    /// stand. Then the ledger is read since the memo's cursor for the layout teaching sources, the job's layout corpus
    /// rows are read, and each new or changed row's stored page is read again. The resulting corpus prints and the
    /// legacy digest must match the memo's; then a memo with the new cursor and stored prints is returned, else null.
    /// All of it runs in one read snapshot.
    /// </remarks>
    private DoubtedLayoutMemo? DoubtedLayoutMemoStands(string jobId, DoubtedLayoutMemo memo, out LayoutTuning bars)
    {
        using var snapshot = OpenReadSnapshotConnection("doubted-layout-check");
        using var snap = snapshot.BeginTransaction(deferred: true);
        // The bars are read in the snapshot first, and a change in them ends the check before any
        // ledger or page work.
        bars = LayoutTuningOn(snapshot, snap, jobId);
        if (memo.Tuning != bars) return null;
        // A ledger that cannot be read since the memo's cursor leaves nothing to prove, so the
        // memo is dropped.
        if (!TryLedgerChanges(snapshot, snap, jobId, memo.Cursor, out var cursor,
                out var changed, DoubtedLayoutSources, true)) return null;
        var current = LayoutCorpusRows(snapshot, snap, jobId, false);
        // Rows the memo never saw, and rows whose corpus key the ledger changed, are read over again.
        var changedAskedCurrent = current.Where(row => !memo.Stored.ContainsKey(row.RowId)
            || changed.Contains(row.DocumentId)).ToList();
        var fresh = new Dictionary<long, DoubtedStoredPrint?>(changedAskedCurrent.Count);
        // Only new or changed rows are read again; every other row reuses its print from the memo.
        ReadStoredCorpusPages(snapshot, snap, changedAskedCurrent, true, (row, page) =>
            fresh[row.RowId] = page is null ? null : StoredPrintOf(page.Value), false, true);
        // A row whose stored page was not read again leaves the memo unproven.
        if (fresh.Count != changedAskedCurrent.Count) return null;
        var untaught = ReadUntaughtTypeDocuments(jobId, snap, snapshot);
        var learned = LearnedTypeNamesOf(jobId, snapshot, snap, null);
        var stored = new Dictionary<long, DoubtedStoredPrint?>(current.Count);
        var prints = new List<DoubtedCorpusPrint>(memo.Corpus.Count);
        foreach (var row in current)
        {
            // A row that is neither fresh nor new must be in the memo's stored prints, since rows
            // absent from it were all read again above.
            var page = fresh.TryGetValue(row.RowId, out var again) ? again : memo.Stored[row.RowId];
            stored[row.RowId] = page;
            // A row with no stored page keeps its null in the stored map but adds no print.
            if (page is not { } print) continue;
            // A row the verdict gives nothing for is left out, just as it would be when the memo
            // was built.
            if (LayoutCorpusVerdict(print.DocumentId, print.StoredType, print.TypeId,
                    print.StoredVerified, learned, untaught) is (var verdictType, var verdictVerified))
                prints.Add(new DoubtedCorpusPrint(print.DocumentId, verdictType, verdictVerified,
                    print.Source, print.PageDigest));
        }
        // Prints are compared in order, so the same prints in another order do not match. The
        // memo's own corpus, candidates and members are kept; only the cursor and stored prints
        // move forward.
        return prints.SequenceEqual(memo.Corpus) && LegacyCorpusDigest(snapshot, snap, jobId) == memo.LegacyDigest
            ? new DoubtedLayoutMemo
            {
                Cursor = cursor!, Tuning = memo.Tuning, Stored = stored, Corpus = memo.Corpus,
                LegacyDigest = memo.LegacyDigest, Candidates = memo.Candidates, Members = memo.Members
            }
            : null;
    }

    /// <summary>
    /// Returns at most limit candidates not yet answered, in the order given. A null computed list
    /// falls back to the store's own doubted layouts.
    /// </summary>
    internal IReadOnlyList<DoubtedLayoutCandidate> DoubtedLayoutsToAsk(
        string jobId,
        IReadOnlyList<DoubtedLayoutCandidate> computed,
        int limit = 3)
    {
        // Layouts already given an answer are not asked again.
        var answered = ReadLayoutTypeAnswersUnlocked(jobId)
            .Select(row => row.LayoutKey)
            .ToHashSet(StringComparer.Ordinal);
        List<DoubtedLayoutCandidate> eligible = [];
        eligible.AddRange(
            (computed ?? DoubtedLayoutsUnlocked(jobId).Candidates)
            .Where(candidate => !answered.Contains(candidate.LayoutKey))
            .Take(limit));
        return eligible.AsReadOnly();
    }

    /// <summary>
    /// Routes an active document of a job on autopilot to exceptions, writing it back settled. Returns whether the
    /// document now carries that route.
    /// </summary>
    internal bool RouteToExceptions(string jobId, string batchId, string documentId,
        DocumentExceptionRoute route)
    {
        // The guard and the write transaction cover the read and the write together, so the
        // document cannot change between them.
        using var guard = Enter(nameof(RouteToExceptions));
        using var transaction = _connection.BeginTransaction();
        var job = ReadJob(transaction, jobId);
        // Only a job whose review policy runs on autopilot routes work to exceptions.
        if (job is not { ReviewPolicy: { } policy } || !policy.OnAutopilot())
            return false;
        // A document that is not active, or not in this batch, is not routed.
        if (ReadActiveDocument(transaction, jobId, batchId, documentId) is not { Document: { } document, ActiveRowPosition: var position })
            return false;
        // A document confirmed as a whole is left as it is; the answer is then only whether it
        // already has this route.
        if (document.ConfirmedAsWhole || document.ExceptionRoute == route)
            return document.ExceptionRoute == route;
        // Settling may override the route asked for; the document is written only if the route
        // survives it.
        var healed = SettleStored(job, document with { ExceptionRoute = route }, position);
        if (healed.ExceptionRoute != route)
            return false;
        WriteSettledDocument(transaction, job, jobId, batchId, documentId, healed);
        // The evidence revision is bumped so that exception send states built before this route no
        // longer match.
        BumpSuggestionEvidenceRevision(transaction, jobId);
        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Sends to exceptions the active documents whose type was removed, in jobs on autopilot that have no document types
    /// left: documents not verified, not confirmed as a whole, not yet routed and with no page left unread. The candidates
    /// are kept until the database changes. Returns how many were newly routed.
    /// </summary>
    internal int RouteRemovedTypeDocumentsOfJobsWithNoType(int limit)
    {
        // The key holds the limit, so a call with another limit does not reuse a kept list made
        // for a different size.
        var paidOff = KeptUntilTheDatabaseChanges(
            $"removed-type-no-types|{limit}",
            () => ReadSnapshot((connection, transaction) =>
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
                    SELECT d.job_id, d.batch_id, d.document_id
                    FROM batch_documents AS d
                    JOIN jobs AS j ON j.job_id = d.job_id
                    WHERE d.workflow_state = 'active'
                      AND json_valid(d.document_json) AND json_valid(j.definition_json)
                      AND COALESCE(json_array_length(j.definition_json, '$.documentTypes'), 0) = 0
                      AND json_extract(j.definition_json, '$.reviewPolicy.processingMode') IN ($autopilot, $fullAuto)
                      AND json_extract(d.document_json, '$.documentTypeSource') = $source
                      AND COALESCE(json_extract(d.document_json, '$.documentTypeVerified'), 0) = 0
                      AND COALESCE(json_extract(d.document_json, '$.confirmedAsWhole'), 0) = 0
                      AND json_extract(d.document_json, '$.exceptionRoute') IS NULL
                      AND TRIM(COALESCE(json_extract(d.document_json, '$.notReadReason'), '')) = ''
                      AND NOT EXISTS (SELECT 1 FROM json_each(d.document_json, '$.pages') AS page
                                      WHERE TRIM(COALESCE(json_extract(page.value, '$.notReadReason'), '')) <> '')
                    ORDER BY d.rowid
                    LIMIT $limit;
                    """;
                // Both processing modes count as autopilot for this query.
                command.Parameters.AddWithValue("$autopilot", "ai-reviewed");
                command.Parameters.AddWithValue("$fullAuto", "straight-through");
                command.Parameters.AddWithValue("$source", "document type removed");
                // The rows are taken in insertion order, so repeated passes work through the
                // oldest documents first.
                command.Parameters.AddWithValue("$limit", limit);
                using var reader = command.ExecuteReader();
                var rows = new List<(string JobId, string BatchId, string DocumentId)>();
                while (reader.Read())
                    rows.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2)));
                return rows;
            }));
        var routed = 0;
        // Each document is routed in its own transaction; a failure on one does not undo the
        // others.
        foreach (var (jobId, batchId, documentId) in paidOff)
        {
            try
            {
                // The check is made again under the write guard, so a document changed since the
                // snapshot may not be routed and is not counted.
                if (RouteToExceptions(jobId, batchId, documentId, ExceptionReasons.Route("no-type", null)))
                    routed++;
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                EngineLog.Write($"""
                    Automatic re-read: a removed type's document in a job with no type left was not sent to exceptions after {EngineLogTerm.Kind(error)}; it is tried again on the next pass.
                    """);
            }
        }
        return routed;
    }

    /// <summary>
    /// Settles again, through <see cref="SettleStored"/>, every routed active document of the job that has not been
    /// exported, and writes back each one whose route or review need changed. The candidates are found in a read
    /// snapshot; each is then read again and written under this method's guard. Returns how many were changed.
    /// </summary>
    internal int ResettleExceptionRoutes(string jobId)
    {
        // Candidates are found in a read snapshot first so the write guard is held only for
        // documents that actually drift.
        var drifted = ReadSnapshot((connection, transaction) =>
        {
            var job = ReadJob(transaction, jobId);
            var rows = new List<(string BatchId, string DocumentId)>();
            // A job on autopilot is settled again only where the reviewer's workstation is here.
            if (job is null || (job.ReviewPolicy?.OnAutopilot() ?? false) && !AiReviewWorkstation.ReviewerHere())
                return rows;
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                SELECT d.batch_id, d.document_id, d.document_json, d.position FROM batch_documents AS d
                WHERE d.job_id = $job AND d.workflow_state = 'active' AND json_valid(d.document_json)
                  AND json_extract(d.document_json, '$.exceptionRoute') IS NOT NULL
                  AND NOT EXISTS (SELECT 1 FROM document_exports AS e
                      WHERE e.batch_id = d.batch_id AND e.document_id = d.document_id);
                """;
            command.Parameters.AddWithValue("$job", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                try
                {
                    var document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(2), _json);
                    if (document is null) continue;
                    // The stored position decides the first-page flag in settling; position 0
                    // counts as first.
                    var healed = SettleStored(job, document, reader.GetInt32(3));
                    // Only a change in route or review need makes a document a candidate; other
                    // changes from settling are ignored.
                    if (healed.ExceptionRoute != document.ExceptionRoute || healed.NeedsReview != document.NeedsReview)
                        rows.Add((reader.GetString(0), reader.GetString(1)));
                }
                catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
                {
                    // A document that cannot be read or settled is logged and skipped so the rest
                    // of the job is still settled.
                    SkippedResettle(error);
                }
            }
            return rows;
        });
        if (drifted.Count == 0)
            return 0;
        var changed = 0;
        var waits = new ConfirmationWaits();
        foreach (var (batchId, documentId) in drifted)
        {
            // The guard is taken per document, beside confirmations, so each document waits only
            // on its own write.
            using var guard = EnterBesideConfirmations(jobId, waits, nameof(ResettleExceptionRoutes));
            using var transaction = _connection.BeginTransaction();
            var job = ReadJob(transaction, jobId);
            // A job removed since the snapshot ends the pass, keeping the count of documents
            // already changed.
            if (job is null) return changed;
            try
            {
                // The document is read again under the guard; one that has left the active state
                // since the snapshot is skipped.
                if (ReadActiveDocument(transaction, jobId, batchId, documentId) is not { Document: { } document, ActiveRowPosition: var position })
                    continue;
                var healed = SettleStored(job, document, position);
                // The drift is checked again, as another write may already have settled the
                // document.
                if (healed.ExceptionRoute == document.ExceptionRoute && healed.NeedsReview == document.NeedsReview)
                    continue;
                WriteSettledDocument(transaction, job, jobId, batchId, documentId, healed);
                transaction.Commit();
                // The owed resettle is noted only after the commit, so it never names a write that
                // was rolled back.
                NoteOwedResettle(jobId, batchId, [documentId]);
                changed++;
            }
            catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
            {
                SkippedResettle(error);
            }
        }
        return changed;
    }

    public bool HasExceptionsToSend(string jobId) => ExceptionsToSendState(jobId) is not null;

    /// <summary>
    /// Returns null when nothing is to be sent; otherwise a key that changes whenever the batch,
    /// its export revision, the job or its settings, or the suggestion evidence changes.
    /// </summary>
    internal string? ExceptionsToSendState(string jobId) => ReadSnapshot((connection, transaction) =>
    {
        var job = ReadJob(transaction, jobId);
        if (job is null || !RoutesToExceptions(job))
            return null;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Only the most recently completed batch is looked at; routed documents in older batches
        // do not count.
        command.CommandText = """
            SELECT b.batch_id, COALESCE(r.revision, 0), j.updated_at, j.definition_json
            FROM batches AS b
            JOIN jobs AS j ON j.job_id = b.job_id
            LEFT JOIN export_batch_snapshot_revisions AS r ON r.batch_id = b.batch_id
            WHERE b.batch_id = (SELECT latest.batch_id FROM batches AS latest WHERE latest.job_id = $jobId
                                ORDER BY latest.completed_at DESC LIMIT 1)
              AND EXISTS (SELECT 1 FROM batch_documents AS d
                  WHERE d.batch_id = b.batch_id
                    AND d.workflow_state = 'active'
                    AND json_valid(d.document_json)
                    AND json_extract(d.document_json, '$.exceptionRoute') IS NOT NULL);
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        // The latest batch holds no routed work: nothing to send.
        if (!reader.Read())
            return null;
        return string.Join(
            '|',
            reader.GetString(0),
            reader.GetInt64(1).ToString(CultureInfo.InvariantCulture),
            reader.GetString(2),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(reader.GetString(3)))),
            // A new correction, confirmation or rejection changes this revision without touching a document, a batch
            // or the settings, so it is part of the state too.
            ReadSuggestionEvidenceRevision(transaction, jobId).ToString(CultureInfo.InvariantCulture));
    });

    private static void SkippedResettle(Exception error) => EngineLog.Write($"""
        Exceptions route: a routed document was not settled again after {EngineLogTerm.Kind(error)}; it keeps its route and is tried again on the next re-judge.
        """);

    private (DocumentResult Document, int ActiveRowPosition)? ReadActiveDocument(
        SqliteTransaction transaction, string jobId, string batchId, string documentId)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT document_json, position FROM batch_documents
            WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId AND workflow_state = 'active';
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$documentId", documentId);
        using var reader = command.ExecuteReader();
        // A document row whose JSON deserializes to null is passed on as it is, despite the
        // non-null marking.
        return !reader.Read() ? null : (JsonSerializer.Deserialize<DocumentResult>(reader.GetString(0), _json)!,
            reader.GetInt32(1));
    }

    /// <summary>
    /// Settles a stored document under its job's review policy and filing.
    /// </summary>
    private DocumentResult SettleStored(JobDefinition job, DocumentResult document, int position) =>
        ReviewState.Settle(document, position == 0, TypeOf(job, document), typeCheckpoint: false,
            job.ReviewPolicy, document.FieldTeachingRequested, document.TableTeachingRequested,
            document.BoundaryTeachingRequested, stampMissingReasons: true, job.Filing,
            NamesTypeNotInJob(job, document));

    private void WriteSettledDocument(SqliteTransaction transaction, JobDefinition job,
        string jobId, string batchId, string documentId, DocumentResult document)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            UPDATE batch_documents
            SET document_json = $json, needs_review = $needsReview, needs_teaching = $needsTeaching, ready = $ready
            WHERE job_id = $jobId AND batch_id = $batchId AND document_id = $documentId AND workflow_state = 'active';
            """;
        command.Parameters.AddWithValue("$json", JsonSerializer.Serialize(document, _json));
        // A NeedsReview or NeedsTeaching of null is stored as 1, the same as true.
        command.Parameters.AddWithValue("$needsReview", document.NeedsReview != false ? 1 : 0);
        command.Parameters.AddWithValue("$needsTeaching", document.NeedsTeaching != false ? 1 : 0);
        // The ready column is worked out again from the settled document, so it moves with the
        // document's route and review need.
        command.Parameters.AddWithValue("$ready", IsDocumentReady(document, job) ? 1 : 0);
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$documentId", documentId);
        command.ExecuteNonQuery();
    }

    // The job's most recent active documents, newest first and at most 200, as examples for the filing advisor.
    public IReadOnlyList<DocumentResult> FilingAdvisorExamples(string jobId, int limit = 60)
    {
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        command.CommandText = """
            SELECT document_json
            FROM batch_documents
            WHERE job_id = $jobId AND workflow_state = 'active'
            ORDER BY rowid DESC
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        // The limit is clamped to 0 through 200; a negative limit reads no rows.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 0, 200));
        var examples = new List<DocumentResult>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(0), _json);
            // Rows whose JSON deserializes to null are skipped, so fewer than limit examples may
            // be returned.
            if (document is not null)
                examples.Add(document);
        }
        return examples;
    }

    // The job's export settings, with the default exported store root when none is set, and the automatic export
    // hold, route holds and automatic note applied. Null settings pass through those steps as they are.
    public ExportJobSettings? GetExportSettings(string jobId)
    {
        using var guard = Enter(nameof(GetExportSettings));
        var settings = ReadExportSettings(_connection, null, jobId);
        // Only a missing store root is filled with the default; a root already set is kept as it
        // is.
        var adjusted = settings is null || settings.LocalStoreRoot is not null
            ? settings
            : settings with { LocalStoreRoot = DefaultExportedStoreRoot() };
        return WithAutomaticNote(WithRouteHolds(WithAutomaticExportHold(adjusted)));
    }
}
