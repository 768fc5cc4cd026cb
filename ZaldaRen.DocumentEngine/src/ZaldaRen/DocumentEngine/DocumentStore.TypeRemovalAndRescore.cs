/*
 * Runs background work for removing a document type and rewrites the stored type confidence of
 * batch documents. RemoveDocumentTypeBackgroundWork runs a work delegate inside a job lifecycle
 * and a JobDates scope, and it disposes the caller's activity handle on every path.
 * UnfileRemovedTypeDocument and RemovedTypeUnfiling reset documents whose type was removed. Small
 * holder classes carry captured state for the LINQ predicates and passes that use them.
 * TypeShapeRescore first picks documents whose stored agreement or confidence differs from the
 * expected one, then rewrites them chunk by chunk, each chunk in its own transaction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using SkiaSharp;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Runs the work as a task that never faults, so the caller can start it and not observe it.
    /// </summary>
    internal static Task RemoveDocumentTypeBackgroundWork(DocumentStore store, string jobId, string what, Func<Task> work, IDisposable? updateActivity)
    {
        return Core(store, jobId, what, work, updateActivity);

        static async Task Core(DocumentStore store, string jobId, string what,
                               Func<Task> work, IDisposable? updateActivity)
        {
            // A JobOperationClosedException or ObjectDisposedException from any step ends the run
            // silently; any other exception is logged by its type name only.
            try
            {
                // With no JobOperations the lifecycle is null, which a using declaration accepts.
                using var lifecycle = store.JobOperations == null
                    ? null
                    : await store.JobOperations.EnterAsync(
                            jobId, foreground: false,
                            caller: "QueueTypeRemovalBackgroundWork");
                using var _ = store.JobDates(jobId);
                // Closing is checked only after entering the lifecycle, so a store that starts
                // shutting down while the call waits skips the work.
                if (!store._closing)
                    await work();
            }
            catch (JobOperationClosedException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                // Only the exception's type name is logged, not its message.
                EngineLog.Write($"Document type removal {EngineLogTerm.Word(what)} failed: {EngineLogTerm.Word(ex.GetType().Name)}");
            }
            finally
            {
                // Disposed whether the work ran, was skipped, or threw.
                updateActivity?.Dispose();
            }
        }
    }

    /// <summary>
    /// A document filed under a removed type, unfiled: no type, the removed one kept as the
    /// original prediction, its "Document type" field cleared, and the removal named as the source.
    /// </summary>
    private static DocumentResult UnfileRemovedTypeDocument(DocumentResult document)
    {
        // A new clearing instance is used for each document, so its flag reflects only this
        // document's fields.
        var clearing = new TypeFieldClearing();
        return document with
        {
            DocumentType = "Unclassified document",
            DocumentTypeId = null,
            DocumentTypeSchemaVersion = 0,
            DocumentTypeConfidence = 0,
            DocumentTypeVerified = false,
            DocumentTypeSource = ReviewState.TypeFromRemovedType,
            DocumentTypeOriginalPrediction = document.DocumentTypeOriginalPrediction ?? document.DocumentType,
            DocumentTypeOriginalConfidence = document.DocumentTypeOriginalConfidence ?? document.DocumentTypeConfidence,
            ConfirmedAsWhole = false,
            Fields = [.. document.Fields.Select(clearing.Clear)],
        };
    }

    /// <summary>
    /// Holds the removed id for a predicate; with a null removedId, IsRemoved is false for every
    /// type.
    /// </summary>
    private sealed class RemovedTypeIdMatch
    {
        public string? removedId;
        internal bool IsRemoved(JobDocumentTypeDefinition type) => type.Id.Equals(removedId, StringComparison.Ordinal);
    }

    private sealed class FilingRuleTypeMatch
    {
        public string? typeId;
        /// <summary>
        /// String equality here is ordinal, and a null typeId matches rules whose type id is also
        /// null.
        /// </summary>
        internal bool IsForType(DocumentFilingRule rule) => rule.DocumentTypeId == typeId;
        internal bool IsNotForType(DocumentFilingRule rule) => rule.DocumentTypeId != typeId;
        internal bool IsBoundToType(DestinationTypeBinding value) => value.LocalDocumentTypeId == typeId;
    }

    private sealed class TypeFieldClearing
    {
        public bool hasTypeField;
        internal FieldResult Clear(FieldResult field)
        {
            // The name match ignores case; every other field is returned as the same instance.
            if (!field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase))
            {
                return field;
            }

            // Set once and never reset, so it records whether any field of the document matched.
            hasTypeField = true;
            return field with
            {
                Value = "Unclassified document",
                Confidence = 0,
                Source = "document type removed",
                NeedsReview = true,
                Verified = false
            };
        }
    }

    private sealed class RemovedTypeUnfiling
    {
        public IReadOnlySet<string>? skeletonIds;
        public JobDefinition job;
        public List<string>? unfiled;
        internal DocumentResult Unfile(DocumentResult document)
        {
            // A document is left as it is when its id is in skeletonIds, when TypeOf still finds a
            // type for it in the job, or when no removed entry matches its type by name or by
            // ordinal id.
            if ((skeletonIds?.Contains(document.Id) ?? false) ||
                                TypeOf(job, document) != null ||
                                !(job.RemovedDocumentTypes ?? []).Any(entry =>

                                    SameTypeName(entry.Name, document.DocumentType) ||
                                        entry.Id.Equals(document.DocumentTypeId,
                                        StringComparison.Ordinal)))
            {
                return document;
            }

            (unfiled ??= []).Add(document.Id);
            return UnfileRemovedTypeDocument(document);
        }

        /// <summary>
        /// A type counts as known when its name is a removed-type name or its id appears among the
        /// live types or the removed entries.
        /// </summary>
        internal bool IsKnownType(JobDocumentTypeDefinition type) => IsRemovedTypeName(job, type.Name) || job.DocumentTypes.Any(

                                live => live.Id == type.Id)
                                || (job.RemovedDocumentTypes ?? []).Any(
                                entry => entry.Id == type.Id);
        internal bool IsUnknownType(JobDocumentTypeDefinition type) => !IsKnownType(type);
    }

    /// <summary>
    /// Holds one rescore pass: agreement maps ids to expected agreement, record feeds WithRecord
    /// for ids missing from it, planned lists changed ids per batch, and rescored counts written
    /// documents.
    /// </summary>
    private sealed class TypeShapeRescore
    {
        public string jobId;
        public IReadOnlyDictionary<string, TypeShapeAgreement> agreement;
        public Dictionary<string, (int Agree, int Peers)> record;
        public List<(string BatchId, HashSet<string> Changed)> planned;
        public RescoreSlices slices;
        public DocumentStore store;
        public List<string> deferredOpen;
        public int rescored;
        public bool recordReleases;
        public string now;

        /// <summary>
        /// Reads only unverified, active documents whose type source is empty or
        /// "confirmed-examples", and returns the ids whose stored state differs from the expected
        /// state.
        /// </summary>
        internal HashSet<string> ChangedCandidates(SqliteConnection connection, SqliteTransaction? view, string batchId)
        {
            var candidates = new HashSet<string>(StringComparer.Ordinal);
            using var select = connection.CreateCommand();
            select.Transaction = view;
            select.CommandText = """
                SELECT document_id, document_type_confidence, document_type,
                       json_extract(document_json, '$.typeShapeAgreement.agree'),
                       json_extract(document_json, '$.typeShapeAgreement.peers'),
                       json_extract(document_json, '$.typeShapeAgreement.recordRight'),
                       json_extract(document_json, '$.typeShapeAgreement.recordAnswers'),
                       document_type_source = $learned
                FROM batch_documents
                WHERE job_id=$jobId AND batch_id=$batchId AND document_type_verified=0
                  AND (COALESCE(document_type_source, '') = '' OR document_type_source = $learned)
                  AND workflow_state='active';
                """;
            select.Parameters.AddWithValue("$jobId", jobId);
            select.Parameters.AddWithValue("$batchId", batchId);
            select.Parameters.AddWithValue("$learned", "confirmed-examples");
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetString(0);
                // Ids absent from the agreement map are compared against an all-zero agreement
                // passed through WithRecord with the stored type name.
                var expected = agreement.TryGetValue(id, out var value)
                    ? value
                    : WithRecord(new TypeShapeAgreement(0, 0, 0, 0),
                        reader.IsDBNull(2) ? null : reader.GetString(2), record);
                // When the agree column is null there is no stored agreement, and actual stays
                // null.
                var actual = reader.IsDBNull(3)
                    ? null
                    : new TypeShapeAgreement(reader.GetInt32(3), reader.GetInt32(4),
                        reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                        reader.IsDBNull(6) ? 0 : reader.GetInt32(6));
                // Column 7 is NULL when the source is NULL, hence the IsDBNull test. A
                // learned-source row becomes a candidate only if it has a stored agreement that
                // differs. Any other row becomes a candidate if its confidence is more than 1e-9
                // from TypeConfidence(expected) or its agreement differs, including when none is
                // stored.
                var typeSourceMatches = !reader.IsDBNull(7) && reader.GetInt64(7) == 1
                    ? actual != null && actual != expected
                    : Math.Abs(reader.GetDouble(1) - TypeConfidence(expected)) > 1e-9 || actual != expected;
                if (typeSourceMatches)
                    candidates.Add(id);
            }
            return candidates;
        }

        /// <summary>
        /// Each chunk gets its own lease, hold and transaction, so a chunk that is skipped or
        /// deferred does not undo chunks that were already committed.
        /// </summary>
        internal void Rescore()
        {
            foreach (var (batchId, changed) in planned)
                foreach (var chunk in slices.Of(changed))
                {
                    using var lease = store.EnterWarmed(jobId, [batchId],
                        WaitBesideConfirmations);
                    using var hold = slices.Hold();
                    // A job that can no longer be read ends the whole pass, not only this chunk.
                    if (store.ReadJob(jobId) is null)
                        return;
                    using var transaction = store._connection.BeginTransaction();
                    var candidates = chunk.ToHashSet(StringComparer.Ordinal);
                    // Exported or frozen documents are removed before the read, so they are never
                    // rewritten.
                    candidates.ExceptWith(store.ExportedOrFrozenDocumentIds(
                        transaction, batchId));
                    if (candidates.Count == 0) { transaction.Rollback(); continue; }
                    var currentOutcome =
                        store.ReadBatchForCorrections(transaction, jobId, batchId,
                            candidates, out var mayCreate, out var capturedCurrent);
                    var current =
                        currentOutcome;
                    if (current is null) { transaction.Rollback(); continue; }
                    store.RejudgePointForTests?.Invoke("slice read");
                    var touched = new HashSet<string>(StringComparer.Ordinal);
                    // Falls back to 0.7 when the job has no document-type review policy.
                    var typeBar = store.ReadJob(jobId)?.ReviewPolicy?.DocumentType ?? 0.7;
                    var stamped = current.Documents.Select(document =>
                        {
                            if (!candidates.Contains(document.Id)) return document;
                            // A document that is not reader-typed keeps its confidence; only a
                            // learned same-type document with a stored agreement has that
                            // agreement replaced.
                            if (!IsReaderTypedForAgreement(document))
                            {
                                if (!IsLearnedSameTypeForAgreement(document) ||
                                                                                document.TypeShapeAgreement is null)
                                    return document;
                                var expectedEdit = agreement.TryGetValue(document.Id, out var priorEdit)
                                                                                    ? priorEdit
                                                                                    : WithRecord(new TypeShapeAgreement(0, 0, 0, 0), document.DocumentType, record);
                                if (document.TypeShapeAgreement == expectedEdit) return document;
                                touched.Add(document.Id);
                                return document with
                                {
                                    TypeShapeAgreement = expectedEdit
                                };
                            }
                            var expected = agreement.TryGetValue(document.Id, out var prior)
                                ? prior
                                : WithRecord(new TypeShapeAgreement(0, 0, 0, 0), document.DocumentType, record);
                            var confidence = TypeConfidence(expected);
                            // A drop is skipped when the document is not awaiting review and the
                            // new confidence is below both the bar and its current confidence,
                            // provided agree >= peers or the document is open for review. With bar
                            // 0.7, current 0.9, new 0.5 and agree 3 of 3 peers, the document is
                            // kept.
                            if (!document.NeedsReview && confidence < typeBar &&
                                                                                confidence < document.DocumentTypeConfidence &&
                                (expected.Agree >= expected.Peers || store.IsOpenForReview(jobId, document.Id))) return document;
                            // The 1e-9 tolerance stops floating-point noise from counting as a
                            // change.
                            if (Math.Abs(document.DocumentTypeConfidence - confidence) <= 1e-9 &&
                                                                                document.TypeShapeAgreement == expected) return document;
                            touched.Add(document.Id);
                            var rescored = document with
                            {
                                DocumentTypeConfidence = confidence,
                                TypeShapeAgreement = expected,
                                Fields = [.. document.Fields.Select(field =>
                                    field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase) && !field.Verified
                                    ? field with
                                    {
                                        Confidence = confidence
                                    }
                                    : field)]
                            };
                            return rescored;
                        }).ToList();
                    // An empty chunk is rolled back and nothing is written.
                    if (touched.Count == 0)
                    {
                        transaction.Rollback();
                        continue;
                    }
                    // If OpenDocumentIn returns an id, the whole chunk is abandoned and that id is
                    // deferred for a later pass.
                    if (store.OpenDocumentIn(jobId, current) is { } edited)
                    {
                        deferredOpen.Add(edited);
                        transaction.Rollback(); continue;
                    }
                    store.RejudgePointForTests?.Invoke("slice judged");
                    // Captured from the pre-save documents so that the check below can see which
                    // touched documents stopped needing review.
                    var waiting = current.Documents.Where(item => item.NeedsReview &&
                        touched.Contains(item.Id)).Select(item => item.Id)
                        .ToHashSet(StringComparer.Ordinal);
                    // When mayCreate is set, the ids of the non-candidate documents in the read
                    // are passed as the last argument.
                    store.SaveBatch(transaction, jobId, current with
                    {
                        Documents = stamped
                    },
                        touched, null,
                        mayCreate
                            ? current.Documents.Where(item =>
                                !candidates.Contains(item.Id))
                            .Select(item => item.Id).ToArray()
                            : null);
                    store.NoteOwedResettle(jobId, current.BatchId, touched);
                    rescored += touched.Count;
                    // The skeletons are reread inside the same transaction, so they reflect the
                    // save just made. A document that needed review before the save and no longer
                    // does gets a hold row.
                    if (recordReleases && waiting.Count > 0)
                        foreach (var document in store.ReadDocumentSkeletons(
                                     store._connection, transaction, batchId)
                                     .Where(item => waiting.Contains(item.Id) &&
                                                    !item.NeedsReview))
                        {
                            using var insert = store._connection.CreateCommand();
                            insert.Transaction = transaction;
                            // OR IGNORE lets an existing conflicting row stand instead of failing
                            // the chunk.
                            insert.CommandText = """
                                INSERT OR IGNORE INTO review_rule_change_holds(batch_id, document_id, job_id, held_at)
                                VALUES($batchId, $documentId, $jobId, $heldAt);
                                """;
                            insert.Parameters.AddWithValue("$batchId", batchId);
                            insert.Parameters.AddWithValue("$documentId", document.Id);
                            insert.Parameters.AddWithValue("$jobId", jobId);
                            insert.Parameters.AddWithValue("$heldAt", now);
                            insert.ExecuteNonQuery();
                        }
                    store.RejudgePointForTests?.Invoke("slice written");
                    // The commit is per chunk, after the hold rows, so the save and the holds land
                    // together.
                    transaction.Commit();
                    store.RejudgePointForTests?.Invoke("slice committed");
                }
        }

        /// <summary>
        /// Passed to EnterWarmed as the factory for the guard that waits beside confirmations.
        /// </summary>
        internal DocumentStore.Guard WaitBesideConfirmations() =>
            store.EnterBesideConfirmations(jobId, slices.Waits,
                                    "RefreshTypeShapeAgreement");
    }

    /// <summary>
    /// Checks cold readings through its own connection built from the snapshot read connection
    /// string.
    /// </summary>
    private sealed class ColdReadingCheck
    {
        public DocumentStore store;

        public string jobId;

        public IReadOnlyCollection<string>? batchIds;

        public bool everyBatch;

        internal bool Check(out bool whole, out List<string>? coldOnes, out bool keptAhead)
        {
            using var connection = new SqliteConnection(store._snapshotReadConnectionString);
            connection.Open();
            // A deferred transaction that is never committed; it only gives SaveReadingsCold one
            // consistent view and is discarded on return.
            using var transaction = connection.BeginTransaction(true);
            var noted = store.SaveReadingsCold(transaction, jobId, batchIds, everyBatch, out whole, out coldOnes, out keptAhead);
            store.SaveWarmPointForTests?.Invoke("checked");
            return noted;
        }
    }

    private sealed class RulesSnapshotRead
    {
        public DocumentStore rulesSnapshot;

        public List<string> reading;

        public bool wholeJob;

        public Exception? rulesFailed;

        public DocumentStore.ColdReadingCheck check;

        /// <summary>
        /// A failure is stored in rulesFailed instead of thrown, so the caller must inspect that
        /// field after Read returns.
        /// </summary>
        internal void Read()
        {
            try
            {
                rulesSnapshot.ReadSaveReadings(check.jobId,
                    reading, wholeJob, SaveReadingPart.Rules, null);
            }
            catch (Exception ex)
            {
                rulesFailed = ex;
            }
        }
    }

    /// <summary>
    /// Decides whether a recorded derivation still matches the ledger. It caches the current
    /// context, the view's newest cursor and journal answers across calls on one instance.
    /// </summary>
    private sealed class LedgerFreshness
    {
        public string ledgerContext;

        public string? currentContext;

        public DocumentStore store;

        public string jobId;

        public string jobJson;

        public SqliteTransaction? transaction;

        public LedgerCursor? viewNewest;

        public SqliteConnection connection;

        public bool ahead;

        public Dictionary<(LedgerCursor Cursor, string Sources, bool RowMoves), bool> journalSays;

        internal bool IsFresh(string name, string context)
        {
            // Only a context equal to ledgerContext is swapped for the job's current ledger
            // context, which is computed once and cached.
            var current = ledgerContext != null && context == ledgerContext
                ? currentContext ??= store.LedgerContextOf(jobId, jobJson)
                : context;
            DocumentDerivation derivation;
            LedgerCursor cursor;
            string derivedContext;
            // The cursor and context are copied under the lock, so the work that follows runs
            // without holding it.
            lock (store._documentDerivations)
            {
                if (!store._documentDerivations.TryGetValue((jobId, name), out derivation))
                {
                    // A name with no recorded derivation counts as fresh.
                    return true;
                }

                (cursor, derivedContext) = (derivation.Cursor, derivation.Context);
            }

            if (transaction is not null)
            {
                // Read once per instance from the snapshot transaction and reused for every later
                // name.
                viewNewest ??= CurrentLedgerCursor(connection, transaction);
                // A derivation newer than this view cannot be judged, so it is reported stale and
                // ahead is set for the caller.
                if (cursor.Sequence > viewNewest.Value.Sequence)
                {
                    ahead = true;
                    return false;
                }
            }
            // A derivation recorded under another context is reported fresh without consulting the
            // journal.
            if (derivedContext != current) return true;
            // Null sources become "\0" while an empty list joins to "", so the two never share a
            // cache entry.
            var key = (cursor, derivation.Sources == null ? "\0" : string.Join('\u001f', derivation.Sources), derivation.RowMoves);
            if (!journalSays.TryGetValue(key, out var moved))
            {
                journalSays[key] = moved = CanBringLedgerForward(
                    connection, transaction, jobId, cursor, derivation.Sources, derivation.RowMoves);
            }
            // Fresh only when CanBringLedgerForward reported false for this cursor, sources and
            // row-move setting.
            return !moved;
        }

        internal bool IsFreshEntry(KeyValuePair<string, string> pair) => IsFresh(pair.Key, pair.Value);

        internal bool IsFreshPair(KeyValuePair<string, string> pair) => IsFresh(pair.Key, pair.Value);
    }

    /// <summary>
    /// Carries the delegates, session and failure ledger that a learning run shares; attempted
    /// collects what the run has already tried.
    /// </summary>
    private sealed class LearningRunScope
    {
        public Func<bool> busy;

        public Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>> readProduction;

        public DocumentStore store;

        public string jobId;

        public Func<string> readerIdentity;

        public HashSet<string> attempted;

        public LearnerFailureLedger failures;

        public string sessionId;

        public Func<IReadOnlyList<PageResult>, DocumentTypeSchema, CancellationToken, Task<BarcodeBlindReading>> read;

        public FrozenExperiment frozen;
    }
}
