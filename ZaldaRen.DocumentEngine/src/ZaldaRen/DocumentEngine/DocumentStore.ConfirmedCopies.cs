/*
 * Works out which unconfirmed documents in a batch are complete copies of a single confirmed
 * original. It also finds, for each copy, the confirmed whole document it can take answers from,
 * and builds the teaching plans and checkpoint sets for a batch. ConfirmedCopies and
 * ConfirmedOriginals both match pages by their PageKey. Both also draw on the per-job confirmed
 * page keys from ConfirmedPageKeys, so confirmations from earlier batches count.
 * EvidenceTeachingPlan collects opportunities from the scalar, table and boundary passes into one
 * shared list and drops documents found to be confirmed copies before selection. The checkpoint
 * helpers turn plans or stored teaching projections into per-kind sets of document positions.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns true only when the active stored teaching projections for the batch request exactly
    /// the same (document id, kind) pairs that the checkpoint positions describe. Each checkpoint
    /// position must be a valid index into batch.Documents.
    /// </summary>
    private bool TeachingRequestsMatch(SqliteTransaction transaction, string jobId, ProcessResult batch,
        (IReadOnlySet<int> Field, IReadOnlySet<int> Table, IReadOnlySet<int> Boundary) checkpoints)
    {
        var expected = new HashSet<(string, string)>();
        foreach (var position in checkpoints.Field)
        {
            expected.Add((batch.Documents[position].Id, "field"));
        }

        foreach (var position in checkpoints.Table)
        {
            expected.Add((batch.Documents[position].Id, "table"));
        }

        foreach (var position in checkpoints.Boundary)
        {
            expected.Add((batch.Documents[position].Id, "boundary"));
        }

        var existing = new HashSet<(string, string)>();
        // Inactive projections are skipped, so a request that was withdrawn does not count toward
        // the match.
        foreach (var (documentId, projection) in TeachingProjections(jobId, batch.BatchId, transaction))
        {
            if (!projection.Active)
            {
                continue;
            }

            if (projection.FieldTeachingRequested)
            {
                existing.Add((documentId, "field"));
            }

            if (projection.TableTeachingRequested)
            {
                existing.Add((documentId, "table"));
            }

            if (projection.BoundaryTeachingRequested)
            {
                existing.Add((documentId, "boundary"));
            }
        }

        // Both extra and missing requests fail the match. With expected {(d1,field)}, an existing
        // set of {(d1,field),(d2,table)} returns false.
        return existing.SetEquals(expected);
    }

    /// <summary>
    /// The reverse of TeachingRequestsMatch: reads the active stored teaching projections and turns
    /// them back into per-kind sets of positions in this batch.
    /// </summary>
    private (
        IReadOnlySet<int> Field,
        IReadOnlySet<int> Table,
        IReadOnlySet<int> Boundary) StandingTeachingRequests(
        SqliteTransaction transaction,
        string jobId,
        ProcessResult batch)
    {
        var positions = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var index = 0; index < batch.Documents.Count; index++)
        {
            // TryAdd keeps the first index for a repeated document id, so a duplicated id always
            // resolves to its earliest position.
            positions.TryAdd(batch.Documents[index].Id, index);
        }

        var field = new HashSet<int>();
        var table = new HashSet<int>();
        var boundary = new HashSet<int>();
        foreach (var (documentId, projection) in TeachingProjections(jobId, batch.BatchId, transaction))
        {
            // Projections for documents that are not in this batch are ignored rather than treated
            // as errors.
            if (!projection.Active || !positions.TryGetValue(documentId, out var position))
            {
                continue;
            }

            if (projection.FieldTeachingRequested)
            {
                field.Add(position);
            }

            if (projection.TableTeachingRequested)
            {
                table.Add(position);
            }

            if (projection.BoundaryTeachingRequested)
            {
                boundary.Add(position);
            }
        }

        return (field, table, boundary);
    }

    /// <summary>
    /// Builds the teaching plan and sorts each request's position into the field, table and
    /// boundary sets, based on the prefixes of its opportunity ids.
    /// </summary>
    private (
        IReadOnlySet<int> Field,
        IReadOnlySet<int> Table,
        IReadOnlySet<int> Boundary) EvidenceTeachingCheckpoints(
        SqliteTransaction transaction,
        JobDefinition job,
        ProcessResult batch,
        IReadOnlyCollection<string> skeletonIds = null)
    {
        var plan = EvidenceTeachingPlan(transaction, job, batch, skeletonIds);
        var field = new HashSet<int>();
        var table = new HashSet<int>();
        var boundary = new HashSet<int>();
        foreach (var request in plan.Requests)
        {
            foreach (var id in request.OpportunityIds)
            {
                // One request can land in several sets when its opportunity ids carry different
                // prefixes. Ids that match none of the prefixes add nothing.
                if (id.StartsWith("field-evidence:", StringComparison.Ordinal) ||
                    id.StartsWith("field-layout-evidence:", StringComparison.Ordinal) ||
                    id.StartsWith("field-experiment:", StringComparison.Ordinal) ||
                    id.StartsWith("field-map-proof:", StringComparison.Ordinal))
                {
                    field.Add(request.Position);
                }
                else if (id.StartsWith("table-columns:", StringComparison.Ordinal) ||
                         id.StartsWith(FieldExperimentTablesPrefix, StringComparison.Ordinal))
                {
                    table.Add(request.Position);
                }
                else if (id.StartsWith("boundary-", StringComparison.Ordinal))
                {
                    boundary.Add(request.Position);
                }
            }
        }

        return (field, table, boundary);
    }

    /* Physical duplicates are not carried forward from an earlier human answer. A complete copy whose every page is
     * byte-identical to a confirmed whole document is withheld; duplicate pages at different positions are data. */
    internal IReadOnlySet<string> ConfirmedCopies(
        SqliteTransaction transaction,
        string jobId,
        string batchId,
        IEnumerable<(string DocumentId, bool Confirmed, IEnumerable<(string PageHash, int SourcePage)> Pages)>
            documents)
    {
        // Each page becomes a PageKey of hash and source page. A null key marks a page that cannot
        // be keyed.
        var all = documents.Select(document => (document.DocumentId, document.Confirmed,
            Pages: document.Pages.Select(page => PageKey(page.PageHash, page.SourcePage)).ToArray())).ToArray();
        var result = new HashSet<string>(StringComparer.Ordinal);
        // Only unconfirmed documents with at least one page, all of them keyable, can be called
        // copies. An empty or partly unkeyable document is never withheld.
        var complete = all.Where(document => !document.Confirmed && document.Pages.Length != 0 &&
                                             document.Pages.All(key => key != null)).ToArray();
        if (complete.Length == 0)
        {
            return result;
        }

        /* A copy must match one unambiguous confirmed original. Identical pages confirmed independently have
         * richer duplicate-page and source-neighbourhood bytes than the copy, so combining them would forge one
         * complete original and erase a distinct, legitimate copy. */
        Dictionary<string, HashSet<string>> confirmedBy = new(StringComparer.Ordinal);
        // Records that a document confirms a page key. A key confirmed by two documents therefore
        // ends up with a set of size 2.
        void Confirm(string key, string documentId)
        {
            if (!confirmedBy.TryGetValue(key, out var set))
            {
                confirmedBy[key] = set = new HashSet<string>(StringComparer.Ordinal);
            }

            set.Add(documentId);
        }

        // Unkeyable pages of confirmed documents are skipped. The confirmed document still counts
        // for its other pages.
        foreach (var document in all.Where(document => document.Confirmed))
        {
            foreach (var key in document.Pages.OfType<string>())
            {
                Confirm(key, document.DocumentId);
            }
        }

        /* The per-job table can hold an identically packed document from a prior import under a different batch id.
         * That earlier instance is an independent confirmation of the same bytes, not a third document or a reason
         * to withhold completion teaching. */
        var wanted = complete.SelectMany(document => document.Pages)
            .Select(hash => hash[..64])
            .Distinct(StringComparer.Ordinal).ToArray();
        // The lookup holds each hash prefix both as given and in lower case, so stored values in
        // either form are found.
        var wantedLookup = wanted.Concat(wanted.Select(hash => hash.ToLowerInvariant()))
            .ToHashSet(StringComparer.Ordinal);
        // Pulls confirmed page keys stored for the whole job, which can include other batches.
        // Each owner lists its pages as (rootRunId, documentId, index) entries. Here documentId is
        // matched against page hash prefixes.
        foreach (var (owner, pages) in ConfirmedPageKeys(jobId, transaction))
        {
            foreach (var (rootRunId, documentId, index) in pages)
            {
                if (!wantedLookup.Contains(documentId))
                {
                    continue;
                }

                // The key is rebuilt from the upper-cased value, so a lower-case stored value
                // yields the same key as its upper-case form.
                var key = PageKey(documentId.ToUpperInvariant(), index);
                if (key != null)
                {
                    // Owners from other batches are prefixed with their batch id and a unit
                    // separator. Owners from this batch are left bare, so the same owner id in two
                    // batches stays two distinct confirmers.
                    Confirm(key, rootRunId == batchId ? owner : rootRunId + "\u001F" + owner);
                }
            }
        }

        foreach (var document in complete)
        {
            // A document counts as a copy only when every page is confirmed by exactly one owner,
            // and by the same owner as its first page. For example, pages A and B with A={X} and
            // B={X} is a copy. B={X,Y} is not a copy, and neither is B={Y}.
            if (document.Pages.All(key =>
                    confirmedBy.TryGetValue(key, out var originalBasis) && originalBasis.Count == 1 &&
                    confirmedBy.TryGetValue(document.Pages[0], out var firstBasis) &&
                    originalBasis.SetEquals(firstBasis)))
            {
                result.Add(document.DocumentId);
            }
        }

        return result;
    }

    /// <summary>The page's key: its teaching source hash and source page, or null when unkeyable.</summary>
    private static string? PageKey(PageResult page) => PageKey(page.TeachingSourceHash, page.SourcePageNumber);

    /* Pages differing only in origin page number (backup-offset page sets) carry the same content across the
     * batches of one logical source, so selection is limited to equal content identity; equal pages otherwise key
     * one whole original. */
    internal IReadOnlyDictionary<string, DocumentResult> ConfirmedOriginals(
        SqliteTransaction transaction,
        string jobId,
        string batchId,
        IReadOnlyList<DocumentResult> documents,
        IReadOnlySet<string> only = null,
        IReadOnlySet<string> skeletons = null)
    {
        // A null only means every document is considered. Documents with any unkeyable page are
        // dropped up front.
        var rows = documents.Where(document => only == null || only.Contains(document.Id))
            .Select(document => (document, keys: document.Pages.Select(PageKey).ToArray()))
            .Where(row => row.keys.All(key => key != null)).ToArray();
        var result = new Dictionary<string, DocumentResult>(StringComparer.Ordinal);
        if (rows.Length == 0)
        {
            return result;
        }

        // Documents named in skeletons are never offered as originals, though they can still
        // receive one.
        var held = documents.Where(document => skeletons != null && skeletons.Contains(document.Id))
            .Select(document => document.Id).ToHashSet(StringComparer.Ordinal);
        // Whole-confirmed documents from this batch come first. Later DistinctBy keeps the first
        // entry per id, so a current-batch document wins over an earlier-batch one with the same
        // id.
        var confirmedWhole = documents.Where(document => document.ConfirmedAsWhole)
            .ToList();
        // Only the first 64 characters of each key, as given and lower-cased, are used to find
        // stored pages from other batches.
        var candidates = rows.SelectMany(row => row.keys)
            .Select(key => key[..64])
            .Distinct(StringComparer.Ordinal).ToArray();
        var wanted = candidates.Concat(candidates.Select(hash => hash.ToLowerInvariant()))
            .ToHashSet(StringComparer.Ordinal);
        // Each matching stored page yields a (batch, document) pair outside the current batch.
        // Duplicates are removed, and the pairs are sorted ordinally so originals load in a stable
        // order.
        foreach (var (sourceBatchId, documentId) in ConfirmedPageKeys(jobId, transaction)
                     .SelectMany(page => page.Value.Where(item => wanted.Contains(item.Item2))
                         .Select(item => (item.Item1, page.Key)))
                     .Where(item => item.Item1 != batchId)
                     .Distinct()
                     .OrderBy(item => item.Item1, StringComparer.Ordinal)
                     .ThenBy(item => item.Item2, StringComparer.Ordinal)
                     .ToList())
        {
            // The stored document JSON is read inside the caller's transaction, so it sees that
            // transaction's uncommitted writes.
            using var documentQuery = _connection.CreateCommand();
            documentQuery.Transaction = transaction;
            documentQuery.CommandText = "SELECT document_json FROM batch_documents WHERE batch_id=$batch AND document_id=$document;";
            documentQuery.Parameters.AddWithValue("$batch", sourceBatchId);
            documentQuery.Parameters.AddWithValue("$document", documentId);
            // A missing row or a non-string value is skipped, so a stale page key loads nothing.
            if (documentQuery.ExecuteScalar() is not string json)
            {
                continue;
            }

            var original = JsonSerializer.Deserialize<DocumentResult>(json, _json);
            // A loaded document is only a candidate if it is itself confirmed as a whole.
            if (original?.ConfirmedAsWhole == true)
            {
                confirmedWhole.Add(original);
            }
        }

        // Candidates are grouped by the "|"-joined sequence of page keys. A match therefore needs
        // the same pages, in the same order, with the same source page numbers.
        var candidateMap = confirmedWhole
            .Select(document => (document, key: string.Join("|", document.Pages.Select(PageKey))))
            .Where(row => row.document.Pages.All(page => PageKey(page) != null))
            .GroupBy(row => row.key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key,
                group => group.Select(row => row.document).ToList(),
                StringComparer.Ordinal);
        // Rows are matched by their joined page keys, the same way candidates were grouped.
        foreach (var (document, keys) in rows)
        {
            if (candidateMap.TryGetValue(string.Join("|", keys), out var matches))
            {
                // The document itself and held skeletons are excluded, and repeated ids collapse
                // into one entry.
                var unique = matches
                    .Where(candidate => candidate.Id != document.Id && !held.Contains(candidate.Id))
                    .DistinctBy(item => item.Id)
                    .ToList();
                // Two or more distinct originals with identical pages are ambiguous, so no
                // original is assigned.
                if (unique.Count == 1)
                {
                    result[document.Id] = unique[0];
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Copies the original's document type, fields and line items onto the copy, re-pointing page
    /// numbers to the copy's pages. The copy is returned untouched whenever the carry-over could
    /// override or misstate a confirmation.
    /// </summary>
    internal static DocumentResult TakeConfirmedAnswers(DocumentResult copy, DocumentResult original,
        Func<string, bool> heldToList = null)
    {
        // A copy that is already confirmed, has a different page count, or holds any verified
        // field or line item keeps its own answers.
        if (copy.ConfirmedAsWhole || copy.Pages.Count != original.Pages.Count ||
            copy.Fields.Any(field => field.Verified) || copy.LineItems.Any(row => row.Verified))
        {
            return copy;
        }

        // Pages are paired by position. For example, original pages 3 and 4 against copy pages 1
        // and 2 send evidence on page 4 to page 2. Two original pages with the same number would
        // make ToDictionary throw.
        var pageOf = original.Pages.Zip(copy.Pages, (left, right) => (left, right))
            .ToDictionary(pair => pair.left.Number, pair => pair.right.Number);
        // The type confidence is set to 1 and the source is marked as a confirmed copy. Page
        // numbers without a mapping are kept as they were.
        var answered = copy with
        {
            DocumentType = original.DocumentType,
            DocumentTypeId = original.DocumentTypeId,
            DocumentTypeSchemaVersion = original.DocumentTypeSchemaVersion,
            DocumentTypeConfidence = 1,
            DocumentTypeSource = ConfirmedCopySource,
            Fields = new global::System.Collections.Generic.List<FieldResult>(original.Fields
                .Select(field => field with
                {
                    EvidencePageNumber = pageOf.TryGetValue(field.EvidencePageNumber, out var copied)
                        ? copied : field.EvidencePageNumber
                })),
            LineItems = new global::System.Collections.Generic.List<LineItemRow>(original.LineItems.Select(row =>
                row with
                {
                    PageNumber = pageOf.TryGetValue(row.PageNumber, out var copied) ? copied : row.PageNumber
                }))
        };
        // A verified value on a field held to a list, that no person gave, would be laid over by
        // the list again, so the carried answer would no longer equal what was confirmed and the
        // whole carry-over is dropped.
        if (answered.Fields.Where(field => field.Verified).Any(field =>
                heldToList?.Invoke(field.Name) == true && !ListDelivery.PersonSource(field.Source)))
        {
            return copy;
        }

        return answered;
    }

    /// <summary>
    /// Runs ConfirmedCopies over the batch, using ConfirmedAsWhole as the confirmed flag, and
    /// returns the indexes of the copies found.
    /// </summary>
    private IReadOnlySet<int> ConfirmedCopyPositions(
        SqliteTransaction transaction,
        string jobId,
        string batchId,
        IReadOnlyList<DocumentResult> documents)
    {
        var copies = ConfirmedCopies(transaction, jobId, batchId, documents.Select(document => (document.Id,
            document.ConfirmedAsWhole, document.Pages.Select(page => (page.TeachingSourceHash, page.SourcePageNumber)))));

        // Every index whose id is a copy is included, so a repeated id marks all of its positions.
        return copies.Count == 0
            ? new HashSet<int>()
            : Enumerable.Range(0, documents.Count).Where(index => copies.Contains(documents[index].Id)).ToHashSet();
    }

    /// <summary>
    /// Builds a teaching plan for every batch of the job without changing anything, and returns an
    /// empty map for an unknown job.
    /// </summary>
    internal IReadOnlyDictionary<string, DocumentStore.TeachingPlan> ExplainTeachingPlans(
        string jobId)
    {
        // The gate serializes this work with other store operations on the shared connection.
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            var explanations = new Dictionary<string, TeachingPlan>(StringComparer.Ordinal);
            var job = ReadJob(transaction, jobId);
            if (job == null)
            {
                return explanations;
            }

            foreach (var batchId in BatchIdsOf(transaction, jobId))
            {
                // The empty set passed in asks for no extra documents. evidenceCurrent says
                // whether the batch's stored evidence is current.
                var result = ReadBatchForCorrections(transaction, jobId, batchId,
                    new HashSet<string>(StringComparer.Ordinal), out var evidenceCurrent, out _);
                if (result == null || result.Documents.Count == 0)
                {
                    continue;
                }

                // When evidence is current, every document id is passed as the skeletonIds
                // argument. Otherwise null is passed.
                var requested = evidenceCurrent ? result.Documents.Select(document => document.Id).ToArray() : null;
                explanations[batchId] = EvidenceTeachingPlan(transaction, job, result, requested);
            }

            // The plans are only read, so the transaction is rolled back to leave the database
            // exactly as it was.
            transaction.Rollback();
            return explanations;
        }
    }

    /// <summary>
    /// Fills one shared opportunity list from the scalar, table and boundary passes in that order.
    /// It then offers every document that is not a confirmed copy as a candidate and lets
    /// TeachingSelection choose requests.
    /// </summary>
    private TeachingPlan EvidenceTeachingPlan(
        SqliteTransaction transaction,
        JobDefinition job,
        ProcessResult batch,
        IReadOnlyCollection<string> skeletonIds)
    {
        var opportunities = new List<TeachingOpportunity>();
        /* A slow archive is only actionable when it names its stage; this measures the offering path once per
         * simulator request so a regression cannot hide in aggregate elapsed time. */
        var trace = Environment.GetEnvironmentVariable("ZALDAREN_TRACE_CALLS") == "1"
            ? Stopwatch.StartNew() : null;
        // Mark writes elapsed time only when tracing is enabled, so it costs nothing otherwise.
        void Mark(string stage) { if (trace != null) { Console.Error.WriteLine($"[teaching] {stage}: {trace.ElapsedMilliseconds}ms"); } }

        ScalarTeachingCheckpoints(transaction, job, batch, skeletonIds, opportunities);
        Mark("scalar");
        TableTeachingCheckpoints(transaction, job, batch, skeletonIds, opportunities);
        Mark("table");
        BoundaryTeachingCheckpoints(transaction, job, batch, skeletonIds, opportunities);
        Mark("boundary");
        // Confirmed copies are removed from the candidates, so their documents are never picked
        // for teaching.
        var copies = ConfirmedCopyPositions(transaction, job.Id, batch.BatchId, batch.Documents);
        Mark("copies");
        var candidates = batch.Documents
            .Select((document, index) => TeachingSelection.Candidate(document.Id, index,
                document.Pages.Select(page => (page.SourcePath, page.SourcePageNumber, page.TeachingSourceHash))))
            .Where(candidate => !copies.Contains(candidate.Position)).ToArray();
        Mark("candidates");
        var perceived = WithTeachingLayouts(job.Id, candidates, transaction);
        Mark("layouts");
        // ToDictionary throws if two candidates share a document id. Each recommendation is mapped
        // back to its position in the batch.
        var positions = perceived.ToDictionary(candidate => candidate.DocumentId, candidate => candidate.Position,
            StringComparer.Ordinal);
        // A limit of int.MaxValue means selection is not capped by count.
        var requests = TeachingSelection.Select(perceived, opportunities, int.MaxValue)
            .Select(recommendation => new TeachingPlanRequest(
                recommendation.DocumentId, positions[recommendation.DocumentId], recommendation.OpportunityIds))
            .ToArray();
        Mark("select");
        return new TeachingPlan(opportunities, requests);
    }

    /// <summary>
    /// Forwards the job's id and document types to the general ReadTeachingProof overload.
    /// </summary>
    private TeachingProof ReadTeachingProof(
        JobDefinition job,
        SqliteTransaction? transaction = null,
        ConfirmedTableTruthReplay? tableTruth = null)
    {
        return ReadTeachingProof(job.Id, job.DocumentTypes, transaction, tableTruth);
    }
}
