/*
 * Builds and reads the per-document parts that feed suggestion mining for one job, plus hooks that
 * inspect them. LoadMiningParts runs three queries in the caller's transaction: verified field
 * values, active batch documents, and unverified unclassified "stranger" documents. It groups
 * every row by document id into a MiningPart. KeepMiningParts picks a variant key from the
 * reviewer flag and hands that loader to DeriveByDocument; WarmMiningParts calls it in a
 * rolled-back snapshot transaction and discards the result. ReadMiningParts flattens the parts
 * into ordered verified values, per-batch results and strangers, releasing its MiningTurn as soon
 * as the parts are loaded.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Loads the mining rows of one job, restricted to the given documents, into one MiningPart per
    /// document id. A document appears in the result if any of the three queries produced a row for
    /// it or if one of its batch copies failed to parse, so a document with only an unreadable copy
    /// still gets an entry with empty lists.
    /// </summary>
    private Dictionary<string, MiningPart> LoadMiningParts(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string jobId,
        IReadOnlyCollection<string> documents)
    {
        CountPanelPartsLoaded(MiningPartsName, documents);
        // Each of these four maps is keyed by document id with ordinal comparison, so ids
        // differing only in case stay separate.
        var fields = new Dictionary<string, List<MiningFieldRow>>(StringComparer.Ordinal);
        var batches = new Dictionary<string, List<(string BatchId, DocumentResult Document)>>(StringComparer.Ordinal);
        var strangers = new Dictionary<string, List<(long Rowid, NamedStrangerRow Stranger)>>(StringComparer.Ordinal);
        var unreadable = new Dictionary<string, List<(string BatchId, JsonException Cause)>>(StringComparer.Ordinal);
        // One filter value is bound as $documents on all three commands; when DocumentFilter
        // yields null it is bound as SQL NULL.
        object documentParameter = (object?)DocumentFilter(documents) ?? DBNull.Value;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = $"""
                SELECT batch_id, document_id, field_name, verified_value, verified_at
                FROM field_value_observations
                WHERE job_id = $jobId
                  AND verified_value IS NOT NULL
                  AND trim(verified_value) <> ''
                  AND {TeachesField("field_value_observations", "$jobId")}
                  AND {OnlyDocuments(documents, "field_value_observations.document_id")};
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$documents", documentParameter);
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Column 4 (verified_at) is the only column read as nullable; the constructor
                    // takes it first, then batch id, document id, field name and the verified
                    // value.
                    ListFor(fields, reader.GetString(1)).Add(new MiningFieldRow(
                        reader.IsDBNull(4) ? null : reader.GetString(4),
                        reader.GetString(0),
                        reader.GetString(1),
                        reader.GetString(2),
                        reader.GetString(3)));
                }
            }
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = $"""
                SELECT d.batch_id, d.document_id, d.document_json FROM batch_documents AS d
                WHERE d.job_id = $jobId AND d.workflow_state = 'active' AND {OnlyDocuments(documents, "d.document_id")};
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$documents", documentParameter);
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    DocumentResult? document;
                    // A document can be listed under several batches, so each (batch, document)
                    // row is kept separately.
                    try { document = JsonSerializer.Deserialize<DocumentResult>(reader.GetString(2), _json); }
                    // The one not-a-file the selection admitted: only it still owed a read, and only this
                    // document can reach a named row.
                    catch (JsonException cause)
                    {
                        // The failure is recorded against its batch rather than thrown here;
                        // ReadMiningParts rethrows it only when that batch's documents are
                        // assembled.
                        ListFor(unreadable, reader.GetString(1)).Add((reader.GetString(0), cause));
                        continue;
                    }
                    // JSON that parses to null is skipped without being recorded as unreadable.
                    if (document != null)
                        ListFor(batches, reader.GetString(1)).Add((reader.GetString(0), SlimForMining(document)));
                }
            }
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // The filter is the staging view's WHERE clause in SQL, everything it cannot say left to the
            // parse. Repeated for the assigned type, which is the staging view's second exclusion.
            command.CommandText = $"""
                SELECT rowid, document_id, json_extract(document_json, '$.readerTypeName'),
                       COALESCE(json_extract(document_json, '$.pages[0].text'), ''), workflow_state
                FROM batch_documents
                WHERE job_id = $jobId AND document_type_verified = 0
                  AND LOWER(TRIM(document_type)) IN ('', LOWER($unclassified))
                  AND json_valid(document_json)
                  AND TRIM(COALESCE(json_extract(document_json, '$.readerTypeName'), '')) <> ''
                  AND (workflow_state = '{DeletedState}'
                       OR json_extract(document_json, '$.exceptionRoute') IS NOT NULL)
                  AND {OnlyDocuments(documents, "document_id")};
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            // The type test matches an empty type or this label, both compared trimmed and
            // lower-cased, so "  unclassified DOCUMENT " also qualifies.
            command.Parameters.AddWithValue("$unclassified", "Unclassified document");
            command.Parameters.AddWithValue("$documents", documentParameter);
            using (var reader = command.ExecuteReader())
            {
                // The deleted flag is set when workflow_state equals DeletedState; otherwise the
                // row qualified through a non-null exceptionRoute. The rowid is kept so
                // ReadMiningParts can order strangers newest first.
                while (reader.Read())
                    ListFor(strangers, reader.GetString(1))
                        .Add((reader.GetInt64(0), new NamedStrangerRow(
                            reader.GetString(1), reader.GetString(2), HeadTextOf(reader.GetString(3)),
                            reader.GetString(4) == DeletedState)));
            }
        }
        var result = new Dictionary<string, MiningPart>(StringComparer.Ordinal);
        // The union of keys from all four maps, de-duplicated, decides which documents get a part.
        foreach (var document in fields.Keys
            .Concat(batches.Keys).Concat(strangers.Keys).Concat(unreadable.Keys).Distinct(StringComparer.Ordinal))
        {
            // Missing lists become empty collections, so consumers never see null Fields,
            // Documents, Strangers or Unreadable.
            result[document] = new MiningPart(
                fields.GetValueOrDefault(document) ?? [],
                batches.GetValueOrDefault(document) ?? [],
                strangers.GetValueOrDefault(document) ?? [])
            {
                Unreadable = unreadable.GetValueOrDefault(document) ?? []
            };
        }
        return result;
    }

    /// <summary>The recorded part of one job's mining snapshot, kept by document and keyed by
    /// whether the reviewer's answers teach.</summary>
    private DocumentParts<MiningPart> KeepMiningParts(SqliteConnection connection, SqliteTransaction transaction, string jobId)
    {
        // Read from a scalar query; any value other than 1 selects the "people-teach" key below.
        long reviewerTeaches;
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT " + AiReviewAnswersTeach("$jobId") + ";";
            command.Parameters.AddWithValue("$jobId", jobId);
            reviewerTeaches = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        // The loader closes over this connection and transaction, so every document set
        // DeriveByDocument asks for is read from the same snapshot.
        return DeriveByDocument(
            connection,
            transaction,
            jobId,
            MiningPartsName,
            reviewerTeaches == 1 ? "reviewer-teaches" : "people-teach",
            documents => LoadMiningParts(connection, transaction, jobId, documents),
            ["field_value_observations", "correction_events", "batch_documents"]);
    }


    /// <summary>
    /// Computes the job's mining parts only for their side effects in KeepMiningParts; the returned
    /// parts are dropped and the read transaction is rolled back, so it never commits.
    /// </summary>
    private void WarmMiningParts(string jobId)
    {
        using var turn = new MiningTurn(this, jobId);
        using var connection = OpenReadSnapshotConnection("suggestion-mining-warm");
        using var transaction = connection.BeginTransaction(deferred: true);
        KeepMiningParts(connection, transaction, jobId);
        transaction.Rollback();
    }

    // One read of one snapshot.
    private void ReadMiningParts(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string jobId,
        MiningTurn turn,
        List<VerifiedFieldValueRow> fieldValues,
        List<BatchResultRow> batchResults,
        List<NamedStrangerRow> namedStrangers)
    {
        // The turn is released right after the parts are loaded, before the per-batch queries
        // below, so it covers only the derivation.
        var parts = KeepMiningParts(connection, transaction, jobId);
        turn.Release();
        // Verification order: a later duplicate documents an earlier conflict, so later wins.
        var verified = parts.Parts.Values.SelectMany(p => p.Fields).ToList();
        // After sorting, a later verification of the same field follows the earlier one, and the
        // mapping keeps that order.
        verified.Sort(ByVerificationOrder);
        fieldValues.AddRange(verified.Select(row =>
            new VerifiedFieldValueRow(row.BatchId, row.DocumentId, row.FieldName, row.Value)));

        // Only batches that contributed at least one verified value get a result row, each once.
        foreach (string batchId in fieldValues.Select(row => row.BatchId).Distinct(StringComparer.Ordinal))
        {
            string? resultJson;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT result_json FROM batches WHERE batch_id = $batchId;";
                command.Parameters.AddWithValue("$batchId", batchId);
                resultJson = command.ExecuteScalar() as string;
            }
            // A batch with no row, or a non-text result_json, gets no result row at all.
            if (resultJson == null) continue;
            var full = JsonSerializer.Deserialize<ProcessResult>(resultJson, _json);
            // JSON that parses to null still yields a row, with a null result.
            if (full == null) { batchResults.Add(new BatchResultRow(batchId, null)); continue; }
            // When the stored result carries its own documents they are used, slimmed, and the
            // per-document parts are not consulted.
            if (full.Documents.Count > 0)
            {
                var slim = full with { Documents = [.. full.Documents.Select(SlimForMining)] };
                batchResults.Add(new BatchResultRow(batchId, slim));
                continue;
            }
            var documents = new List<DocumentResult>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Otherwise the documents are rebuilt from the parts in the batch's position
                // order, skipping documents with no part.
                command.CommandText = "SELECT document_id FROM batch_documents WHERE batch_id = $batchId AND workflow_state = 'active' ORDER BY position;";
                command.Parameters.AddWithValue("$batchId", batchId);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                    if (parts.Parts.TryGetValue(reader.GetString(0), out var part))
                    {
                        // A document of this batch whose JSON did not parse fails the batch's read.
                        foreach (var (unreadableBatch, cause) in part.Unreadable)
                            if (unreadableBatch == batchId) throw new JsonException(cause.Message, cause);
                        // A missing match gives a default tuple whose Item2 is null, so the
                        // document is skipped; with several copies for one batch the first
                        // recorded wins.
                        var document = part.Documents.FirstOrDefault(item => item.Item1 == batchId).Item2;
                        if (document != null) documents.Add(document);
                    }
            }
            Diagnostics.BeforePromisedCountCheck?.Invoke(batchId);
            // The count checked is the number of documents rebuilt here, which can be lower than
            // the active rows when some had no part.
            VerifyPromisedDocumentCount(connection, transaction, batchId, documents.Count);
            // If nothing was rebuilt, the stored result is kept as read, with its empty document
            // list.
            batchResults.Add(new BatchResultRow(batchId, documents.Count == 0 ? full : full with { Documents = documents }));
        }
        // Strangers from all documents are merged newest rowid first and capped at 5000; older
        // ones beyond the cap are dropped.
        namedStrangers.AddRange(parts.Parts.Values
            .SelectMany(part => part.Strangers)
            .OrderByDescending(stranger => stranger.Rowid)
            .Take(5000)
            .Select(stranger => stranger.Row));
    }

    // A batch's documents as the mining parts keep them: the first document recorded under each id.
    private static BatchResultRow AsThePartsKeepIt(BatchResultRow row) =>
        row with { Result = row.Result with { Documents = [.. row.Result.Documents.DistinctBy(document => document.Id)] } };

    // A batch whose documents each appear again later under the same id.
    private static BatchResultRow WithLaterSameIdDocuments(BatchResultRow row) =>
        row with { Result = row.Result with { Documents = [.. row.Result.Documents, .. row.Result.Documents] } };

    internal SuggestionSnapshotHandle? ReadSuggestionSnapshotForTests(string jobId)
    {
        // The false argument reads the kept snapshot, as opposed to the recomputed one the
        // comparison below asks for with true.
        var snapshot = ReadSuggestionMiningSnapshot(jobId, false);
        if (snapshot == null)
            return null;
        return new SuggestionSnapshotHandle { Snapshot = snapshot };
    }

    internal IReadOnlyList<string> CompareSuggestionSnapshotsForTests(string jobId)
    {
        var kept = ReadSuggestionMiningSnapshot(jobId, false);
        var recomputed = ReadSuggestionMiningSnapshot(jobId, true);
        // Both missing counts as agreement and returns no differences; exactly one missing is a
        // single difference.
        if (kept == null || recomputed == null)
        {
            if (kept != null || recomputed != null)
                return ["only one of the snapshots exists"];
            return [];
        }
        var differences = new List<string>();
        NoteDifference("job", kept.Job, recomputed.Job, differences);
        NoteDifference("confirmed values", kept.FieldValues, recomputed.FieldValues, differences);
        // The recomputed batches are reduced to the first document per id before comparing,
        // matching how the parts keep them.
        NoteDifference("batches (documents as the parts keep them)", kept.BatchResults,
            recomputed.BatchResults.Select(AsThePartsKeepIt), differences);
        NoteDifference("boundary rulings", kept.BoundaryObservations, recomputed.BoundaryObservations, differences);
        NoteDifference("table corrections", kept.LineItemCorrections, recomputed.LineItemCorrections, differences);
        NoteDifference("evidence revision", kept.EvidenceRevision, recomputed.EvidenceRevision, differences);
        NoteDifference("new-field decisions", kept.NewFieldDecisions, recomputed.NewFieldDecisions, differences);
        NoteDifference("named strangers", kept.NamedStrangersOutsideBatches, recomputed.NamedStrangersOutsideBatches, differences);
        // Mined drafts are compared by their serialized JSON, so any difference in output or order
        // counts.
        if (JsonSerializer.Serialize(MineSuggestions(kept), _json) != JsonSerializer.Serialize(MineSuggestions(recomputed), _json))
            differences.Add("drafts");
        return differences;
    }

    /// <summary>
    /// Casting the handle's snapshot throws InvalidCastException if it holds anything other than a
    /// SuggestionMiningSnapshot.
    /// </summary>
    internal string MineSuggestionsForTests(SuggestionSnapshotHandle handle) =>
        JsonSerializer.Serialize(MineSuggestions((SuggestionMiningSnapshot)handle.Snapshot), _json);

    internal SuggestionSnapshotHandle WithLaterSameIdDocumentsForTests(SuggestionSnapshotHandle handle)
    {
        var snapshot = (SuggestionMiningSnapshot)handle.Snapshot;
        var batchResults = snapshot.BatchResults.Select(WithLaterSameIdDocuments).ToList();
        return new SuggestionSnapshotHandle { Snapshot = snapshot with { BatchResults = batchResults } };
    }

    internal string DescribeSuggestionSnapshotForTests(SuggestionSnapshotHandle handle)
    {
        var snapshot = (SuggestionMiningSnapshot)handle.Snapshot;
        return $"{snapshot.FieldValues.Count} verified values, {snapshot.BatchResults.Count} batches " +
            $"({snapshot.BatchResults.Sum(row => row.Result.Documents.Count)} documents), " +
            $"{snapshot.BoundaryObservations.Count} boundary rows " +
            $"({snapshot.BoundaryObservations.Count(row => row.VerifiedStart is not null)} ruled on, " +
            $"{ReadVerifiedOpenings(snapshot.BoundaryObservations).Count} of them with header terms to cluster), " +
            $"{snapshot.LineItemCorrections.Count} table corrections";
    }

    internal long TimeSuggestionSnapshotInFullForTests(string jobId)
    {
        var watch = Stopwatch.StartNew();
        ReadSuggestionMiningSnapshot(jobId, true);
        return watch.ElapsedMilliseconds;
    }

    internal (SuggestionSnapshotHandle?, long) TimeSuggestionSnapshotForTests(string jobId)
    {
        var watch = Stopwatch.StartNew();
        // Tuple elements are evaluated left to right, so the elapsed time includes the read.
        return (ReadSuggestionSnapshotForTests(jobId), watch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Reads a suggestion's status without the store's gates; the first value says whether the read
    /// happened, the second is the status, null when no row matches.
    /// </summary>
    private (bool, string?) SuggestionStatusOutsideGate(string jobId, string suggestionId)
    {
        // Skipped when either option is off or when the current thread already holds the writer or
        // read gate.
        if (!RefreshOutsideWriterGate || !IncrementalDerivations || Monitor.IsEntered(_gate) || Monitor.IsEntered(_readGate))
            return (false, null);
        try
        {
            // ObjectDisposedException derives from InvalidOperationException, so a disposed store
            // is caught below and reported as not read rather than thrown.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _connectionsDisposed) != 0, this);
            // A fresh connection with no transaction, separate from any connection the gates
            // protect.
            using var connection = new SqliteConnection(_snapshotReadConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT status FROM suggestion_candidates WHERE job_id = $jobId AND candidate_id = $candidateId;";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$candidateId", suggestionId);
            return (true, command.ExecuteScalar() as string);
        }
        catch (Exception error) when (error is SqliteException or InvalidOperationException)
        {
            EngineLog.Write($"A suggestion's status was not read before the gate after {EngineLogTerm.Kind(error)}; the save checks it under the gate.");
            return (false, null);
        }
    }

}
