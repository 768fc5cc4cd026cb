/*
 * Matches ground-truth rows to a job's stored documents, checks each row against the job's
 * document types, and applies the accepted ones as ground-truth sets batch by batch.
 * ApplyTruthRows first reads every live document through TruthRowDocuments and indexes it under
 * several keys. It then sorts each row into a refusal, a pending set entry, an absorbed identity
 * or a training move. Capture dates are written first, then pending rows are applied in chunks,
 * absorbed identities are finished, and moves go to MoveToMatchTrainingFlag. TruthRowIdentity
 * gives each row a content digest, which is looked up among earlier imports and, through
 * TruthRowRecorded, in correction events.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Applies ground-truth rows taken from a table or a paste to the job's documents (round-14).
    /// <para>
    /// Each row is matched to one document by the key it carries: a document's
    /// <c>teachingSourceHash</c>, its <c>sourcePath</c>, its source's file name or its source name.
    /// A row that matches no document is <i>unmatched</i>; one that matches more than one document
    /// is <i>ambiguous</i>. Unknown sources, types and fields, repeated fields and pages without a
    /// value or outside the document are refused for the affected row. Rows are applied per batch,
    /// at most 100 documents at a time. Every row's identity is content-addressed, so handing the
    /// same rows again applies nothing.
    /// </para>
    /// </summary>
    internal TruthRowsResult ApplyTruthRows(
        string jobId,
        string origin,
        IReadOnlyList<TruthRow> rows,
        bool training,
        bool forOperator = false
    )
    {
        var job = GetJob(jobId) ?? throw new KeyNotFoundException("That job does not exist.");
        // A blank origin becomes "truth rows"; the trimmed origin is part of every row's identity,
        // so the same rows sent under another origin count as new rows.
        var foundOrigin = string.IsNullOrWhiteSpace(origin) ? "truth rows" : origin.Trim();
        // The origin is serialized once: the text goes to RecordPending and the parsed node goes
        // into every set entry.
        var originText = JsonSerializer.Serialize(new { origin = foundOrigin }, _json);
        var originJson = JsonNode.Parse(originText);

        var documents = TruthRowDocuments(jobId);
        // Each key maps to the set of document ids that carry it, compared ignoring case. A key
        // shared by two documents makes a row with that key ambiguous instead of picking one of
        // them.
        var byKey = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        void Index(string? key, string documentId)
        {
            // Keys are trimmed before they are stored and looked up, and blank keys are skipped,
            // so " Invoice.PDF" and "invoice.pdf" land in the same set.
            if (string.IsNullOrWhiteSpace(key)) return;
            if (!byKey.TryGetValue(key.Trim(), out var set))
                byKey[key.Trim()] = set = [];
            set.Add(documentId);
        }
        foreach (var document in documents.Values)
        {
            // A document can be named by its source key as TruthRowSourceKey builds it, by its
            // source name, by its first page's source path, or by that path's file name alone.
            Index(document.Key, document.Id);
            Index(document.SourceName, document.Id);
            if (document.SourcePath is { Length: > 0 } source)
            {
                Index(source, document.Id);
                Index(Path.GetFileName(source), document.Id);
            }
        }
        // Rows recorded by earlier calls, keyed by identity; their State tells finished rows apart
        // from ones recorded as pending.
        var imported = ReadImportedRows(jobId);
        var refused = new List<TruthRowRefusal>();
        // Ids of documents already claimed by an earlier row of this call; a second valid row for
        // the same document is refused as a duplicate.
        var placed = new HashSet<string>(StringComparer.Ordinal);
        var pending = new List<(TruthRow Row, TruthRowDocument Document, JobDocumentTypeDefinition Type, string Identity)>();
        // An already-recorded row needs no new set: it is absorbed, and its document is moved
        // where the training flag says it belongs (round-22 defect 194).
        var absorbed = new List<(int Index, string Key, TruthRowDocument Document, string Identity)>();
        var moves = new List<(int Index, string Key, TruthRowDocument Document, bool ToTraining)>();
        // Capture dates wait here and are written in one transaction.
        var captures = new List<(string Document, DateOnly Date, string Rule)>();
        var written = 0;
        var alreadyPlaced = 0;
        // Checks run in a fixed order and the first failure refuses the row, so a row carries
        // exactly one refusal, tagged with its index and trimmed key.
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            var key = (row.SourceKey ?? "").Trim();
            void Fail(string reason, IEnumerable<string>? names = null) =>
                refused.Add(new TruthRowRefusal(index, key, reason, (names ?? Array.Empty<string>()).ToList()));
            // A null source passes; a given source must be one of TruthRowSources.
            if (row.Source is not null && !TruthRowSources.Contains(row.Source))
                Fail("unknown-source", [row.Source]);
            else if (!byKey.TryGetValue(key, out var matching) || matching.Count == 0)
                Fail("unmatched");
            else if (matching.Count > 1)
                Fail("ambiguous", matching.Order(StringComparer.Ordinal));
            else
            {
                var document = documents[matching.First()];
                // Without a type on the row, the document's stored type is used; when both are
                // missing the lookup fails and the row is refused with an empty name.
                var typeName = string.IsNullOrWhiteSpace(row.Type) ? document.Type : row.Type.Trim();
                var type = job.DocumentTypes.FirstOrDefault(candidate =>
                    candidate.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase));
                if (type is null)
                    Fail("unknown-type", [typeName ?? ""]);
                else
                {
                    var fields = row.Fields ?? new Dictionary<string, string>();
                    var empty = row.Empty ?? [];
                    // Line-item fields are left out, so a row can only set or empty scalar fields.
                    var scalar = type.Fields.Where(field =>
                        !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    // Any name in the field values or the empty list that is not a scalar field of
                    // the type is refused, reported once whatever its casing.
                    var unknownFields = fields.Keys.Concat(empty)
                        .Where(name => !scalar.Any(field =>
                            field.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (unknownFields.Count > 0)
                        Fail("unknown-fields", unknownFields);
                    else
                    {
                    // A name is refused when it is both given a value and listed empty, or appears
                    // twice in the values, the empties or the pages, ignoring case and surrounding
                    // spaces. Example: values {"Total":"5"} with empty ["total"] refuses "Total".
                    var repeatedFields = fields.Keys.Where(name => empty.Contains(name, StringComparer.OrdinalIgnoreCase))
                        .Concat(Repeated(fields.Keys)).Concat(Repeated(empty))
                        .Concat(Repeated(row.Pages?.Keys ?? Array.Empty<string>())).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (repeatedFields.Count > 0)
                        Fail("field-twice", repeatedFields);
                    else
                    {
                        var pages = row.Pages ?? new Dictionary<string, int>();
                        // A page may be given only for a scalar field that also has a value in the
                        // row; a page for an emptied field is refused.
                        var badPages = pages.Keys.Where(name =>
                            !scalar.Any(field => field.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                            || !fields.ContainsKey(name)).ToList();
                        if (badPages.Count > 0)
                            Fail("page-without-value", badPages);
                        else
                        {
                            // Page numbers are 1-based positions within the stored page count. For
                            // a 3-page document, Total=0 and Total=4 are both refused and listed
                            // as "Total=0" and "Total=4".
                            var outside = pages.Where(pair => pair.Value < 1 || pair.Value > document.PageCount)
                                .Select(pair => $"{pair.Key}={pair.Value}").ToList();
                            if (outside.Count > 0)
                                Fail("page-out-of-range", outside);
                            else
                            {
                                // The truth row's date, read through the job's zone. A
                                // present-but-unreadable date is refused even when a correction
                                // rides along (round-14 defect 200).
                                DateOnly? capture = null;
                                if (!string.IsNullOrWhiteSpace(row.CapturedAt))
                                {
                                    // An unreadable date skips the rest of the row, so the
                                    // document is not yet claimed and a later row may still use
                                    // it.
                                    capture = DocumentFacts.ParseDate(row.CapturedAt, JobZone(job));
                                    if (capture is null)
                                    {
                                        Fail("captured-at-invalid", [row.CapturedAt]);
                                        continue;
                                    }
                                }
                                // The document is claimed only after every check has passed, so an
                                // earlier refused row does not block a valid later row for the
                                // same document.
                                if (!placed.Add(document.Id))
                                    Fail("duplicate");
                                else
                                {
                                // The capture rule falls back to CarriedTableRulesKey when the row
                                // names none.
                                if (capture is { } dated)
                                    captures.Add((
                                        document.Id,
                                        dated,
                                        string.IsNullOrWhiteSpace(row.CapturedAtSource)
                                            ? CarriedTableRulesKey
                                            : row.CapturedAtSource.Trim()));
                                // A date alone is a dated row, not a correction.
                                if (capture is not null && fields.Count == 0 && empty.Count == 0)
                                    continue;
                                // The identity uses the resolved type's own name and the trimmed
                                // origin, so rerunning the same content gives the same digest.
                                var identity = TruthRowIdentity(
                                    document.Id,
                                    type.Name,
                                    fields,
                                    empty,
                                    row.Source,
                                    foundOrigin,
                                    pages);
                                // A known identity is never added twice. If finished, it either
                                // counts as already placed or becomes a move. If recorded in
                                // correction events, it is absorbed. Otherwise it is applied again
                                // when its document is active.
                                if (imported.TryGetValue(identity, out var prior))
                                {
                                    if (prior.State == Done)
                                    {
                                        // A finished row placed as asked counts as already placed;
                                        // otherwise its document is moved the way the flag points.
                                        if (PlacedAsAsked(document, training))
                                            alreadyPlaced++;
                                        else
                                            moves.Add((index, key, document, training));
                                    }
                                    else if (TruthRowRecorded(jobId, identity))
                                        absorbed.Add((index, key, document, identity));
                                    else if (document.State != "active")
                                        Fail("not-in-work", [document.State]);
                                    else
                                        pending.Add((row, document, type, identity));
                                    continue;
                                }
                                // New rows need the document in the "active" state; any other
                                // state is refused and reported.
                                if (document.State != "active")
                                    Fail("not-in-work", [document.State]);
                                else
                                    pending.Add((row, document, type, identity));
                                }
                            }
                        }
                    }
                    }
                }
            }
        }
        // Dates are committed under the store's lock before any set is applied, so they remain
        // stored even if a later step throws.
        if (captures.Count > 0)
            using (Enter(nameof(ApplyTruthRows)))
            {
                using var transaction = _connection.BeginTransaction();
                WriteDocumentCaptures(transaction, jobId, captures);
                transaction.Commit();
            }
        var confirmed = 0;
        var confirmedDocuments = new List<string>();
        var sets = new HashSet<string>(StringComparer.Ordinal);
        // Pending rows are grouped by batch and applied at most 100 at a time. Their identities
        // are recorded as pending before applying, so an interrupted call leaves them to be picked
        // up by the next one.
        foreach (var chunk in pending.GroupBy(item => item.Document.Batch, StringComparer.Ordinal))
            foreach (var group in chunk.Chunk(100))
            {
            RecordPending(jobId, chunk.Key, group.Select(item => (item.Identity, item.Document.Id)), originText, false, null);
            GroundTruthSetResult? result = null;
            // An InvalidOperationException is retried up to three attempts in all. Attempt 1 fails
            // and sleeps 200 ms, attempt 2 fails and sleeps 400 ms, and a third failure
            // propagates. Any other exception propagates at once.
            var attempts = 1;
            while (result is null)
            {
                var acc = new List<DocumentCorrectionBatchEntry>();
                foreach (var (row, document, type, identity) in group)
                {
                    // Documents are reread on every attempt, so entries are built from the stored
                    // state the set will be applied against.
                    var stored = GetBatchDocument(jobId, chunk.Key, document.Id)
                        ?? throw new InvalidDataException("A document of the job could not be read.");
                    // Each 1-based page position becomes that stored page's own Number; page 2
                    // maps to stored.Pages[1].Number. Positions beyond the current page list are
                    // dropped here.
                    var bin = (row.Pages ?? new Dictionary<string, int>())
                        .Where(pair => pair.Value >= 1 && pair.Value <= stored.Pages.Count)
                        .ToDictionary(pair => pair.Key.Trim(),
                            pair => stored.Pages[pair.Value - 1].Number,
                            StringComparer.OrdinalIgnoreCase);
                    acc.Add(ImportedTruthEntry(Answerable(stored, type, row), TruthRowEntry(stored, type, row, identity), originJson, row.Source, bin));
                }
                try
                {
                    result = ApplyGroundTruthSet(jobId, chunk.Key, new GroundTruthSet(Answers: acc), forOperator);
                }
                catch (InvalidOperationException) when (attempts < 3)
                {
                    Thread.Sleep(200 * attempts);
                }
                attempts++;
            }
            RestoreStageForTests?.Invoke("truth-rows-applied", group.Length);
            // In training mode the chunk's documents are marked as training only after their set
            // has been applied.
            if (training)
                MarkTrainingDocuments(jobId, chunk.Key, [.. group.Select(item => item.Document.Id)], true, null, forOperator);
            // Identities are finished only after the set and the training mark succeed, so a
            // failure before this leaves them pending for a retry.
            FinishTruthRows(jobId, group.Select(item => item.Identity));
            written += group.Length;
            confirmedDocuments.AddRange(result.Documents.Where(item => item.Confirmed).Select(item => item.DocumentId));
            // Confirmed counts documents across all chunks so far, not only this chunk.
            confirmed = confirmedDocuments.Count;
            sets.Add(chunk.Key);
            }
        // Absorbed rows already have correction events, so they are only finished and counted as
        // written. Their move is queued with ToTraining false, so it never adds to Moved.
        foreach (var (index, key, document, identity) in absorbed)
        {
            if (!PlacedAsAsked(document, training))
                moves.Add((index, key, document, false));
            FinishTruthRows(jobId, [identity]);
            written++;
            sets.Add(document.Batch);
        }
        // Refusals for moves are added to the same list as row refusals.
        var movedRecorded = MoveToMatchTrainingFlag(jobId, moves, training, refused, forOperator);
        if (sets.Count > 0)
        {
            // Every batch touched by a written or absorbed row is finished in a single call, and
            // then the training check runs.
            FinishGroundTruthSet(jobId, [.. sets], forOperator);
            AskCaseRouteTrainingIfDue(jobId);
        }
        // Training counts written plus moved rows, and only in training mode. Example: 3 written,
        // 1 absorbed and 2 moved into training give Written 4 and Training 6.
        return new TruthRowsResult(rows.Count, written, alreadyPlaced, confirmed, training ? written + movedRecorded : 0, refused)
        {
            Captured = captures.Count,
            ConfirmedDocuments = confirmedDocuments,
            Moved = movedRecorded,
        };
    }

    /// <summary>True when the document's training state already matches what was asked.</summary>
    private static bool PlacedAsAsked(TruthRowDocument document, bool training) =>
        training == (document.State == TrainingState);

    /// <summary>Moves recorded rows' documents to where the training flag says they belong (round-22 defect 194).</summary>
    private int MoveToMatchTrainingFlag(
        string jobId,
        IReadOnlyList<(int Index, string Key, TruthRowDocument Document, bool ToTraining)> moves,
        bool training,
        List<TruthRowRefusal> refused,
        bool forOperator
    ) {
        // Moves go batch by batch. A document is sent to MarkTrainingDocuments only when it is
        // active and training was asked, or already in training and training was not asked.
        // Documents in any other state are left where they are without a refusal.
        var moved = 0;
        void RefuseMove((int Index, string Key, TruthRowDocument Document, bool ToTraining) move, string reason, string sentence) =>
            refused.Add(new TruthRowRefusal(move.Index, move.Key, "cannot-move", [reason]) { Sentence = sentence });
        foreach (var chunk in moves.GroupBy(item => item.Document.Batch, StringComparer.Ordinal))
        {
            // The state the row asks for is not always the place it names: an
            // exported or frozen document stays work (not training), and a
            // training batch never becomes work.
            var eligible = new List<(int Index, string Key, TruthRowDocument Document, bool ToTraining)>();
            foreach (var move in chunk)
            {
                if (training && move.Document.State == "exported")
                    RefuseMove(move, "exported",
                        "This document was exported, so it can't be moved into training; it stays the job's work.");
                else if (training && move.Document.State == "frozen")
                    RefuseMove(move, "frozen",
                        "This document is frozen for export, so it can't be moved into training; it stays the job's work.");
                else if (!training && JobTrainingSets.IsTrainingBatch(chunk.Key))
                    RefuseMove(move, "training-batch",
                        "This document is in a training set's batch, which never holds the job's work, so it stays in training.");
                else if ((training ? move.Document.State == "active" : move.Document.State == TrainingState))
                    eligible.Add(move);
            }
            // A batch with nothing eligible makes no call to MarkTrainingDocuments.
            if (eligible.Count == 0) continue;
            var marked = MarkTrainingDocuments(jobId, chunk.Key,
                [.. eligible.Select(item => item.Document.Id)], training, null, forOperator);
            // A document missing from Moved is refused with the reason MarkTrainingDocuments gave,
            // or "changed" when it gave none.
            var landed = marked.Moved.ToHashSet(StringComparer.Ordinal);
            foreach (var move in eligible)
            {
                if (landed.Contains(move.Document.Id))
                {
                    // Only moves into training are counted; a move out of training is carried out
                    // but adds nothing to the total.
                    if (move.ToTraining) moved++;
                }
                else
                {
                    var reason = marked.Refused.FirstOrDefault(refusal => refusal.DocumentId == move.Document.Id)?.Reason
                                 ?? "changed";
                    RefuseMove(move, reason, reason == "exported"
                            ? "This document was exported, so it can't be moved into training; it stays the job's work."
                            : "This document changed while it was being moved, so it was left where it is. Apply the rows again.");
                }
            }
        }
        return moved;
    }

    /// <summary>
    /// Names are grouped by their trimmed form ignoring case, and each repeated group yields its
    /// first form once. Example: ["Total", " total"] yields "Total".
    /// </summary>
    private static IEnumerable<string> Repeated(IEnumerable<string> names) =>
        names.GroupBy(name => name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1).Select(group => group.Key);

    /// <summary>
    /// Reads one snapshot of the job's documents, skipping deleted rows and rows whose JSON is
    /// invalid. The hash and source path come from the first page only, and a missing pages array
    /// gives a page count of 0.
    /// </summary>
    private Dictionary<string, TruthRowDocument> TruthRowDocuments(string jobId) =>
        ReadSnapshot(
            (connection, transaction) =>
            {
                using var read = connection.CreateCommand();
                read.Transaction = transaction;
                read.CommandText = """
SELECT document_id, batch_id, workflow_state, json_extract(document_json, '$.sourceName'),
    json_extract(document_json, '$.pages[0].teachingSourceHash'), json_extract(document_json, '$.pages[0].sourcePath'),
    json_extract(document_json, '$.documentType'), json_array_length(document_json, '$.pages')
FROM batch_documents WHERE job_id = $j AND workflow_state <> 'deleted' AND json_valid(document_json)
ORDER BY batch_id, position;
""";
                read.Parameters.AddWithValue("$j", jobId);
                using var reader = read.ExecuteReader();
                // A column as a string; null where it is null or not text.
                string? ReadString(int index) => reader.IsDBNull(index) ? null : reader.GetValue(index) as string;
                var result = new Dictionary<string, TruthRowDocument>(StringComparer.Ordinal);
                while (reader.Read())
                {
                    // The id, batch and workflow state are read as non-null strings; the other
                    // columns may be null.
                    var id = reader.GetString(0);
                    result[id] = new TruthRowDocument(
                        id,
                        reader.GetString(1),
                        reader.GetString(2),
                        TruthRowSourceKey(
                            ReadString(4),
                            ReadString(5),
                            ReadString(3),
                            id
                        ),
                        ReadString(3),
                        ReadString(5),
                        ReadString(6),
                        reader.IsDBNull(7) ? 0 : reader.GetInt32(7));
                }
                return result;
            }
        );

    // The source a stored document came from, keyed as LearningSplit.SourceKey keys it: its
    // content hash, else its file, else the document itself.
    private static string TruthRowSourceKey(string? hash, string? sourcePath, string? sourceName, string documentId) =>
        hash is { Length: > 0 } ? "content:" + hash.ToUpperInvariant()
        : !string.IsNullOrWhiteSpace(sourcePath) ? "source:" + Path.GetFullPath(sourcePath).ToUpperInvariant()
        : "document:" + documentId;

    /// <summary>
    /// The idempotence key: a digest of what lands — document, type, fields, empties,
    /// source, origin and pages.
    /// </summary>
    private static string TruthRowIdentity(
        string document,
        string type,
        IReadOnlyDictionary<string, string> fields,
        IReadOnlyList<string> empty,
        string? source,
        string origin,
        IReadOnlyDictionary<string, int>? pages = null
    )
    {
        // Lines are joined by newlines, and the type and field names are upper-cased while values
        // are kept exactly as given. So {"total":"5"} and {"TOTAL":"5"} give the same digest, but
        // "5 " differs from "5".
        var text = new StringBuilder()
            .Append("truth-row\n")
            .Append(document)
            .Append('\n')
            .Append(type.ToUpperInvariant())
            .Append('\n');
        // Field names fold case: a set that re-cases a field must not make it a different
        // reading — which would also let the document count twice.
        foreach (var (name, value) in fields.OrderBy(
                     pair => pair.Key.Trim().ToUpperInvariant(),
                     StringComparer.Ordinal
                 ))
            text.Append(name.Trim().ToUpperInvariant()).Append('=').Append(value).Append('\n');
        // Emptied names end in "=\0", so emptying a field never hashes the same as giving it an
        // empty value.
        foreach (var name in empty.Select(name => name.Trim().ToUpperInvariant())
                     .Order(StringComparer.Ordinal))
            text.Append(name).Append("=\0\n");
        text.Append(source ?? "").Append('\n').Append(origin);
        // Pages fold case-insensitively too (defect 120): a wire that re-cased a name must not
        // make the same row a second learning event. A differing number is a different row.
        foreach (var (name, page) in (pages ?? new Dictionary<string, int>()).OrderBy(
                     pair => pair.Key.Trim().ToUpperInvariant(), StringComparer.Ordinal))
            text.Append("\npage ").Append(name.Trim().ToUpperInvariant()).Append('=').Append(page);
        // The digest is SHA-256 over the UTF-8 text, written as hex by JobTrainingSets.Hex.
        return JobTrainingSets.Hex(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>True when a correction event of the job already records this imported-truth identity.</summary>
    private bool TruthRowRecorded(string jobId, string identity) =>
        ReadSnapshot(
            (connection, transaction) =>
            {
                // The EXISTS query returns 0 or 1, and only correction events whose metadata JSON
                // is valid are searched.
                using var read = connection.CreateCommand();
                read.Transaction = transaction;
                read.CommandText = """
SELECT EXISTS (SELECT 1 FROM correction_events WHERE job_id = $j AND json_valid(metadata_json)
    AND json_extract(metadata_json, '$.importedTruth.identity') = $identity);
""";
                read.Parameters.AddWithValue("$j", jobId);
                read.Parameters.AddWithValue("$identity", identity);
                return Convert.ToInt64(read.ExecuteScalar()) == 1L;
            }
        );
}
