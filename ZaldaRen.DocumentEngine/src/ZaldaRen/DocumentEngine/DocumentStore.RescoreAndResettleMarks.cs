using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    // What changing the acceptance rules would have to touch, as one value.
    internal static string SettleRules { get; set; } = VerificationRules.Fingerprint;

    /// <summary>Two confirmation fingerprint maps agree only when they hold the same keys with the same values.</summary>
    private static bool SameConfirmationFingerprints(
        IReadOnlyDictionary<string, string> left,
        IReadOnlyDictionary<string, string> right) =>
        left.Count == right.Count
        && left.All(pair => right.TryGetValue(pair.Key, out var other)
            && pair.Value.Equals(other, StringComparison.Ordinal));

    /// <summary>
    /// Re-page the other tree's documents in the sealed tree's own order, and never let a seal built
    /// from older material stand as one that has been looked over.
    /// </summary>
    private static DocumentResult SealedRevisionOnFreshPages(DocumentResult sealedDocument, DocumentResult fresh)
    {
        // A tree may draw the same page number more than once; the first drawing wins, so a
        // duplicate cannot make ToDictionary throw.
        var drawn = fresh.Pages.GroupBy(page => page.Number).ToDictionary(group => group.Key, group => group.First());
        return sealedDocument with
        {
            SourcePath = fresh.SourcePath,
            SourcePaths = fresh.SourcePaths,
            Pages = sealedDocument.Pages.Select(page => drawn.TryGetValue(page.Number, out var painted)
                ? page with { PreviewPath = painted.PreviewPath, SourcePath = painted.SourcePath }
                : page).ToList(),
            ConfirmedAsWhole = false,
        };
    }

    /// <summary>
    /// "3,4" here and "4,3" there are the same pages.
    /// </summary>
    private static string DocumentPageKey(DocumentResult document) =>
        string.Join(",", document.Pages.Select(page => page.Number).Order());

    /// <summary>
    /// A blank or whitespace field id falls back to the field's name as its identity.
    /// </summary>
    private static string FieldIdentity(FieldResult field) =>
        string.IsNullOrWhiteSpace(field.FieldId) ? field.Name : field.FieldId;

    /// <summary>
    /// The shapes a document's own type definition says its fields have; null when the type is not
    /// one the job knows.
    /// </summary>
    private static IReadOnlyList<ReviewedFieldMatch.FieldShape>? TypeDefinitionShapes(
        JobDefinition job, DocumentResult document)
    {
        // Without a type id the type is found by name, ignoring case; with an id only an exact id
        // match counts, and a name match is not tried.
        var type = job.DocumentTypes.FirstOrDefault(candidate => string.IsNullOrWhiteSpace(document.DocumentTypeId)
            ? candidate.Name.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase)
            : candidate.Id.Equals(document.DocumentTypeId, StringComparison.Ordinal));
        return type is null ? null : ReviewedFieldMatch.ShapesOf(type.Fields);
    }

    /// <summary>A type named by display name (a suggestion, an old definition) still meets a confirmed id.</summary>
    private static bool TypeIdentityMatches(DocumentResult left, DocumentResult right) =>
        string.IsNullOrWhiteSpace(left.DocumentTypeId) || string.IsNullOrWhiteSpace(right.DocumentTypeId)
            ? left.DocumentType.Equals(right.DocumentType, StringComparison.OrdinalIgnoreCase)
            : left.DocumentTypeId.Equals(right.DocumentTypeId, StringComparison.Ordinal);

    /// <summary>
    /// The clock the re-scoring notes are stamped with: when re-scoring cannot be measured, that is
    /// said once, in the log and in the register. Set when the engine recovers the store.
    /// </summary>
    internal Func<DateTimeOffset>? RescoreClock { get; set; }

    internal bool RescoreOwed(string jobId) => _rescoreUnmeasured.ContainsKey(jobId);

    internal void NoteRescoreFailed(string jobId, Exception error)
    {
        // Failures while the store is closing are not recorded as owed, except out-of-memory,
        // which is always noted.
        if (_closing && error is not OutOfMemoryException) return;
        var now = RescoreClock!();
        // The log line is written only on the first failure; later failures still bump the retry
        // count and move its time, so the backoff is measured from the newest attempt.
        if (_rescoreUnmeasured.TryAdd(jobId, now))
            EngineLog.Write($$"""Re-scoring {{EngineLogTerm.Word(jobId)}} could not be measured ({{EngineLogTerm.Kind(error)}}); automatic export goes on with its last scores.""");
        _rescoreRetries.AddOrUpdate(jobId,
            _ => (1, now),
            (_, last) => (last.Attempts + 1, now));
        // The fallback register is told on every failure, not only the first.
        FallbackRegister.Take(RescoreUnmeasuredCode, RescoreComponent, error);
    }

    internal void NoteRescoreSucceeded(string jobId)
    {
        _rescoreRetries.TryRemove(jobId, out _);
        // The success line is logged only when a note was actually owed, so repeated successes
        // stay quiet.
        if (_rescoreUnmeasured.TryRemove(jobId, out _))
            EngineLog.Write($$"""Re-scoring {{EngineLogTerm.Word(jobId)}} succeeded; the note on its automatic export is gone.""");
    }

    internal bool RescoreRetryDue(string jobId, DateTimeOffset now)
    {
        if (!_rescoreUnmeasured.ContainsKey(jobId)) return false;
        // Owed with no retry record, as after a restart that kept the note but not the counts,
        // means a retry is due at once.
        if (!_rescoreRetries.TryGetValue(jobId, out var last)) return true;
        // Attempts is at least 1 once a failure is noted, so the index starts at the first wait;
        // past the table's end the last wait repeats. With three waits, attempt 1 uses waits[0],
        // and attempts 3, 4 and 5 all use waits[2].
        var wait = RescoreRetryWaits[Math.Min(last.Attempts, RescoreRetryWaits.Length) - 1];
        return now - last.At >= wait;
    }

    /// <summary>Retries an owed rescore once its backoff has passed.</summary>
    private void RetryOwedRescore(string jobId)
    {
        if (!RescoreRetryDue(jobId, RescoreClock!())) return;
        try
        {
            // Both refreshes must finish before the note is cleared; if either throws, the catch
            // records one more attempt and the backoff grows.
            RefreshTypeShapeAgreement(jobId, true, null, "owed-rescore-retry");
            RefreshFieldPeerEvidence(jobId);
            NoteRescoreSucceeded(jobId);
        }
        catch (Exception exception)
        {
            // The owing note stands.
            NoteRescoreFailed(jobId, exception);
        }
    }

    /// <summary>Settings as the engine knows them: unchanged unless this job could not be re-scored.</summary>
    private ExportJobSettings? WithAutomaticNote(ExportJobSettings? settings) =>
        settings is not null && _rescoreUnmeasured.TryGetValue(settings.JobId, out var at)
            ? settings with { AutomaticNote = new ExportAutomaticHold(
                RescoreUnmeasuredCode,
                EngineText.ProductName + " could not compare this job's documents again; automatic export goes on with their last scores.",
                at) }
            : settings;

    /// <summary>
    /// Tests reach into the middle of a resettle, here between two slices.
    /// </summary>
    internal Action? AfterResettleSliceForTests { get; set; }

    /// <summary>
    /// What a catch-up resettle would place in the waiting room once this batch has the settings of
    /// the graph that made them — without writing one.
    /// </summary>
    private List<string> HoldsAResettleWouldPlace(string jobId, ProcessResult batch)
    {
        // A deferred read-only transaction: this only plans the holds, so nothing is written and
        // everything is read from one consistent view.
        using var transaction = _connection.BeginTransaction(deferred: true);
        var job = ReadJob(transaction, jobId);
        if (job is null || IsDeletedJob(transaction, jobId)) return [];
        // Exported or frozen documents are left out before positions are counted, so position 0
        // and the learned and evidence positions all index this filtered array.
        var terminal = ExportedOrFrozenDocumentIds(transaction, batch.BatchId);
        var documents = batch.Documents.Where(document => !terminal.Contains(document.Id)).ToArray();
        IReadOnlyList<(string, bool)> typeVerified = [.. documents.Select(document => (document.DocumentType ?? "", document.DocumentTypeVerified))];
        var learned = TypeCheckpoints(typeVerified, TypeConfirmationsElsewhere(transaction, jobId, batch.BatchId),
            ConfirmedCopyPositions(transaction, jobId, batch.BatchId, documents));
        var (backed, agreeing, fingerprint) = EvidenceTeachingCheckpoints(transaction, job, batch with { Documents = documents });
        var rules = CorrectionRulesFor(transaction, job);
        var fastReaderKnown = FastReaderTrackRecordFor(transaction, job);
        var waiting = new List<string>();
        for (var position = 0; position < documents.Length; position++)
        {
            var document = documents[position];
            // Documents already waiting are skipped rather than listed, so a plan never places
            // them a second time.
            if (document.NeedsReview) continue; // it was waiting when its results were saved; the success handler owns it
            var type = TypeOf(job, document);
            var repairs = StandingRepairs(document, type, rules, fastReaderKnown, job.BoundaryOpeningProfiles);
            if (ReviewState.Settle(repairs, position == 0, type, learned.Contains(position), job.ReviewPolicy,
                    backed.Contains(position), agreeing.Contains(position), fingerprint.Contains(position),
                    true, null, NamesTypeNotInJob(job, document)).NeedsReview)
                waiting.Add(document.Id);
        }
        return waiting;
    }

    /// <summary>
    /// Re-place one what-if batch's documents under the graph that makes them now, in short runs:
    /// holds first, then the whole batch in its order. Terminal documents are never touched.
    /// Returns the turns taken and the time held, waited and the longest hold.
    /// </summary>
    private (int Turns, long Held, long Waited, long Longest) ResettleInSlices(
        DocumentStore snapshot, string jobId, ProcessResult result)
    {
        List<string> holds;
        try
        {
            // Planning runs against the snapshot under its own guard, not against this store.
            using var guard = snapshot.Enter(nameof(ResettleInSlices));
            holds = snapshot.HoldsAResettleWouldPlace(jobId, result);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not ObjectDisposedException)
        {
            // Skipping a waiting room write is recoverable. Ending the pass breaks the resettle promise.
            EngineLog.Write($"""Store deferred resettle batch={EngineLogTerm.Word(result.BatchId)} was not planned after {EngineLogTerm.Kind(exception)}; its documents are written in the batch's order.""");
            // With no plan the holds pass is empty and only the whole-batch pass runs, in batch
            // order.
            holds = [];
        }
        // The batch is marked as under way before any slice is written, so an interrupted pass is
        // not taken for a finished one; the finished flag stays false so the test hook does not
        // fire.
        MarkResettled(result.BatchId, ResettleUnderWay, finished: false);
        WarmSaveReadings(jobId, [result.BatchId]);
        var turns = 0;
        long held = 0, waited = 0, longest = 0;
        var slices = new RescoreSlices(this);
        // Holds go first, so documents that must wait are placed before the batch is written in
        // order; documents in the holds also come round again in the second pass.
        foreach (var (ids, holdsFirst) in new[]
                 {
                     (Task: (IEnumerable<string>)holds, HoldsFirst: true),
                     (Task: result.Documents.Select(document => document.Id), HoldsFirst: false),
                 })
            foreach (var slice in slices.Of(ids))
            {
                // Cancellation is checked only between slices, so a slice is never left half
                // written.
                _deferredRepairsStopping.ThrowIfCancellationRequested();
                var outcome = Persist($"Store deferred resettle batch={EngineLogTerm.Word(result.BatchId)}",
                    () => PersistRescoringOfSlice(jobId, result.BatchId, slice, holdsFirst, lowerMatters: holdsFirst));
                // When a slice reports that the rows are not in slices, the whole batch is merged
                // at once instead.
                if (outcome is Resettled.NotInSlices)
                    outcome = Persist($"Store deferred resettle merge batch={EngineLogTerm.Word(result.BatchId)}",
                        () => MergeAgreementRows(result));
                // Once the whole batch has been written in one go, no further slices are needed.
                if (outcome is Resettled.WholeBatch) return (turns, held, waited, longest);
                AfterResettleSliceForTests?.Invoke();
            }
        return (turns, held, waited, longest);

        // One turn of the writer gate for a step: its wait and hold count toward the pass's totals.
        Resettled Persist(string phase, Func<Resettled> step)
        {
            var outcome = Resettled.WholeBatch;
            var (waitedMs, heldMs) = RepairTurn(() => outcome = step(), phase);
            turns++;
            held += heldMs;
            waited += waitedMs;
            longest = Math.Max(longest, heldMs);
            return outcome;
        }

        // The whole batch at once, when its rows are not kept in slices.
        Resettled MergeAgreementRows(ProcessResult batch) =>
            ResettleLegacyBatchPreservingConfirmation(jobId, batch.BatchId);
    }

    /// <summary>A test's window into the re-settling pass: which batch it has applied to the rows.</summary>
    internal Action<string>? ResettledForTests { get; set; }

    /// <summary>
    /// What a re-run must match to mean nothing changed: the saved documents (the input), the graph's
    /// own settings (the inputs), and the reviewed sentences — which live in the correction events,
    /// not in the result. A session that changed only the graph changes none of those; one that
    /// corrected anything does.
    /// </summary>
    private static string ResettleFingerprint(DocumentStore snapshot, string jobId, ProcessResult batch)
    {
        string definition, events;
        using (var guard = snapshot.Enter(nameof(ResettleFingerprint)))
        {
            using var command = snapshot._connection.CreateCommand();
            command.CommandText =
                """
                SELECT COALESCE((SELECT definition_json FROM jobs WHERE job_id = $jobId), ''),
                       (SELECT COUNT(*) FROM correction_events WHERE job_id = $jobId),
                       COALESCE((SELECT MAX(rowid) FROM correction_events WHERE job_id = $jobId), 0),
                       COALESCE((SELECT event_id FROM correction_events
                                 WHERE rowid = (SELECT MAX(rowid) FROM correction_events WHERE job_id = $jobId)), '');
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            // The query always yields one row, since every column is an aggregate or COALESCE; a
            // missing job gives an empty definition.
            reader.Read();
            definition = reader.GetString(0);
            // The unit separator keeps the three numbers and the id apart, so counts 1 and 23
            // cannot read the same as 12 and 3. The count, newest rowid and newest event id change
            // with any added or removed correction.
            events = $"{reader.GetInt64(1)}\u001F{reader.GetInt64(2)}\u001F{reader.GetString(3)}";
        }
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(batch.Documents, snapshot._json));
        // The acceptance rules are hashed in too, so changing them makes every earlier mark stale.
        hash.AppendData(Encoding.UTF8.GetBytes(definition + events + SettleRules));
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private string? ResettleMark(string batchId)
    {
        using var guard = Enter(nameof(ResettleMark));
        // The marks table is made on first use, so older databases without it still work.
        EnsureResettleMarks();
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT fingerprint FROM paige_resettle_marks WHERE batch_id = $batchId;";
        command.Parameters.AddWithValue("$batchId", batchId);
        // No row, or no batch yet marked, gives null.
        return command.ExecuteScalar() as string;
    }

    private void MarkResettled(string batchId, string fingerprint, bool finished = true)
    {
        using var guard = Enter(nameof(MarkResettled));
        EnsureResettleMarks();
        using var command = _connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO paige_resettle_marks (batch_id, fingerprint, marked_at) VALUES ($batchId, $fingerprint, $at)
            ON CONFLICT (batch_id) DO UPDATE SET fingerprint = excluded.fingerprint, marked_at = excluded.marked_at;
            """;
        command.Parameters.AddWithValue("$batchId", batchId);
        command.Parameters.AddWithValue("$fingerprint", fingerprint);
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
        if (finished)
            ResettledForTests?.Invoke(batchId);
    }

    private void EnsureResettleMarks()
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "CREATE TABLE IF NOT EXISTS paige_resettle_marks (batch_id TEXT PRIMARY KEY, fingerprint TEXT NOT NULL, marked_at TEXT NOT NULL);";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Rounds to whole percent and clamps out-of-range values: 0.874 goes to bucket 87, 1.2 to 100
    /// and -0.1 to 0. That fits the 101-slot arrays.
    /// </summary>
    private static int ReviewImpactBucket(double confidence) =>
        Math.Clamp((int)Math.Round(confidence * 100d), 0, 100);

    /// <summary>
    /// Confidence histograms of the job's latest batch: document types, weakest fields, boundaries
    /// (the first document has none) and each field. Null when the job has no batch yet.
    /// </summary>
    public ReviewImpactProfile? GetReviewImpactProfile(string jobId, bool includeAccuracy = true)
    {
        var accuracy = includeAccuracy ? GetReviewedAccuracyEstimate(jobId) : null;
        string batchId;
        using (var guard = EnterRead())
        {
            using var command = _readConnection.CreateCommand();
            command.CommandText = "SELECT batch_id FROM batches WHERE job_id = $jobId ORDER BY completed_at DESC LIMIT 1;";
            command.Parameters.AddWithValue("$jobId", jobId);
            // A job with no completed batch has no profile.
            if (command.ExecuteScalar() is not string latest) return null;
            batchId = latest;
        }
        var parts = this.DeriveOnReadSide<ReviewImpactPart>(jobId, "read:review-impact", batchId,
            (connection, transaction, documents) => ReadReviewImpactParts(connection, transaction, batchId, documents),
            ["batch_documents", "batch_pages"], false).Parts;
        var positions = new Dictionary<string, long>(StringComparer.Ordinal);
        string? firstDocument = null;
        using (var guard = EnterRead())
        {
            using var command = _readConnection.CreateCommand();
            command.CommandText = "SELECT document_id, position FROM batch_documents WHERE batch_id = $batchId;";
            command.Parameters.AddWithValue("$batchId", batchId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                positions[reader.GetString(0)] = reader.GetInt64(1);
                // The document at position 0 has no boundary before it, so it is kept out of the
                // boundary histogram.
                if (reader.GetInt64(1) == 0) firstDocument = reader.GetString(0);
            }
        }
        var typeBuckets = new int[101];
        var weakestBuckets = new int[101];
        var boundaryBuckets = new int[101];
        // Fields are keyed ignoring case, so keys differing only in case share one histogram; the
        // name and label of the first one seen are kept.
        var fields = new Dictionary<string, (string Name, string Label, int[] Buckets)>(StringComparer.OrdinalIgnoreCase);
        var counted = 0;
        // Documents without a position sort last and ties go by id, so the order of field
        // histograms stays the same between runs.
        foreach (var (documentId, part) in parts
                     .OrderBy(pair => positions.TryGetValue(pair.Key, out var position) ? position : long.MaxValue)
                     .ThenBy(pair => pair.Key, StringComparer.Ordinal))
        {
            if (part.Counted) counted++;
            // A bucket below zero means the value is missing, and it is not counted.
            if (part.TypeBucket >= 0) typeBuckets[part.TypeBucket]++;
            foreach (var (fieldKey, fieldName, fieldLabel, bucket) in part.Fields)
            {
                if (!fields.TryGetValue(fieldKey, out var entry))
                    fields[fieldKey] = entry = (fieldName, fieldLabel, new int[101]);
                entry.Buckets[bucket]++;
            }
            if (part.WeakestBucket >= 0) weakestBuckets[part.WeakestBucket]++;
            if (part.BoundaryBucket >= 0 && documentId != firstDocument) boundaryBuckets[part.BoundaryBucket]++;
        }
        return new ReviewImpactProfile(counted, typeBuckets, boundaryBuckets, weakestBuckets,
            [.. fields.Values.Select(entry => new FieldImpactHistogram(entry.Name, entry.Label, entry.Buckets))])
        {
            AccuracyEstimate = accuracy,
        };
    }
}
