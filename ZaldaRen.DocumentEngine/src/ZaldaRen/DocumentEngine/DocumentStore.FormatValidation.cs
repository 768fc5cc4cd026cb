/*
 * Counts how often validated field instructions were actually read into stored documents, decides
 * whether a field-reader route may be exported, records a format experiment result against its
 * reservation, and loads confirmed table truth. Format completion first checks the deserialized
 * result in memory. Only then does it open one transaction that checks the owner, the reserved
 * candidate, the reserved table coverage and the final documents before writing result_json once.
 * Table-truth loading takes a writer-side per-document derivation or a reader-side kept
 * derivation, depending on the connection passed in.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    // Instruction usage is only a receipt for a mechanism already proved by validation; it is
    // not a reason to reread source pages or call a model.
    private (int Found, int Fields, int Uses) ReadFieldInstructionUse(string jobId)
    {
        // Each entry is an experiment whose recorded result was applied and validated, judged at
        // least once and improved right answers. The net gain plus regressions must be at least
        // four times the regressions: before 10, after 13, one regression gives 3+1=4>=4 and
        // passes, while two regressions give 5>=8 and fail.
        var validations = new List<(string Experiment, string Document, string Field, string Instruction, DateTimeOffset At)>();
        using (var command = _readConnection.CreateCommand())
        {
            // The second arm covers production rows with an 'instruction:' evidence key. It has no
            // experiment row, so it builds the id from session and evidence key and takes the
            // instruction from the non-blank text winner in result_json.
            command.CommandText = """
SELECT e.experiment_id,r.document_type,r.field_name,e.instruction,r.recorded_at
FROM learning_field_results r JOIN learning_field_experiments e
  ON e.job_id=r.job_id AND e.session_id=r.session_id AND e.document_type=r.document_type
  AND e.field_name=r.field_name AND e.evidence_key=r.evidence_key
WHERE r.job_id=$job AND r.applied=1 AND r.outcome='validated'
  AND r.judged>0 AND r.after_right>r.before_right AND (r.after_right-r.before_right+r.regressions)>=4*r.regressions
  AND e.instruction=json_extract(r.result_json,'$.selectedInstruction')
UNION ALL
SELECT 'production:' || r.session_id || ':' || r.evidence_key,
       r.document_type,r.field_name,json_extract(r.result_json,'$.winner'),r.recorded_at
FROM learning_field_results r
WHERE r.job_id=$job AND r.applied=1 AND r.outcome='validated'
  AND r.judged>0 AND r.after_right>r.before_right AND (r.after_right-r.before_right+r.regressions)>=4*r.regressions
  AND r.evidence_key LIKE 'instruction:%'
  AND json_extract(r.result_json,'$.outcome')='validated'
  AND json_type(r.result_json,'$.winner')='text'
  AND length(trim(json_extract(r.result_json,'$.winner')))>0;
""";
            command.Parameters.AddWithValue("$job", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Rows whose recorded_at does not parse are dropped silently. The instruction text
                // is hashed with FieldInstructionUse.Hash so it can be compared with the receipt's
                // InstructionSha256.
                if (DateTimeOffset.TryParse(reader.GetString(4), out var validatedAt))
                    validations.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2),
                        FieldInstructionUse.Hash(reader.GetString(3)), validatedAt));
            }
        }
        // With no qualifying validation, the document scan is skipped.
        if (validations.Count == 0) return (0, 0, 0);
        // accepted holds distinct experiment ids and accepting holds distinct document ids, while
        // fields counts every matching field row. They are returned as Found, Fields and Uses, so
        // a document with two matching fields adds 1 to Fields and 2 to Uses.
        var accepted = new HashSet<string>(StringComparer.Ordinal);
        var accepting = new HashSet<string>(StringComparer.Ordinal);
        var fields = 0;
        using var read = _readConnection.CreateCommand();
        // json_each expands each document's fields array; only fields carrying an instructionRead
        // object are returned.
        read.CommandText = """
SELECT d.document_id,d.document_type,json_extract(f.value,'$.name'),
       json_extract(f.value,'$.value'),json_extract(f.value,'$.instructionRead')
FROM batch_documents d, json_each(d.document_json,'$.fields') f
WHERE d.job_id=$job AND json_type(f.value,'$.instructionRead')='object';
""";
        read.Parameters.AddWithValue("$job", jobId);
        using var rows = read.ExecuteReader();
        while (rows.Read())
        {
            FieldInstructionRead? receipt;
            try
            {
                // A receipt that fails to deserialize is ignored rather than failing the whole
                // count.
                receipt = JsonSerializer.Deserialize<FieldInstructionRead>(rows.GetString(4), _json);
            }
            catch (JsonException) { continue; }
            // The receipt counts only while its recorded value still equals the field's stored
            // value, so a later edit or a null value drops it.
            if (receipt is null || receipt.ReadAt == default || rows.IsDBNull(3) || receipt.Value != rows.GetString(3))
                continue;
            // The document type, field and instruction hash must match a validation, and that
            // validation must be recorded no later than the read. Of several such validations, the
            // most recent one is credited.
            var matched = validations
                .Where(candidate => candidate.Document == rows.GetString(1)
                    && candidate.Field == rows.GetString(2)
                    && candidate.Instruction == receipt.InstructionSha256
                    && candidate.At <= receipt.ReadAt)
                .OrderByDescending(candidate => candidate.At)
                .Select(candidate => (string?)candidate.Experiment)
                .FirstOrDefault();
            if (matched is null) continue;

            accepted.Add(matched);
            accepting.Add(rows.GetString(0));
            fields++;
        }
        return (accepted.Count, accepting.Count, fields);
    }
    // An exported field is only release material after the independent reader protocol shows
    // a better exact rate and no paired regression.
    internal static ExportRouteAuthorization MeasureFieldReaderRoute(
        string jobId, string fieldId, string route,
        IReadOnlyList<FieldReaderJudgment> judgments, DateTimeOffset measuredAt)
    {
        // Judgments that share any original page are merged into one component. A component counts
        // as better only if every judgment merged into it was right.
        var components = new List<(HashSet<string> Pages, bool Better)>();
        bool invalid = false;
        foreach (var judgment in judgments)
        {
            // A page must be a 64-character provenance identity, a colon and a page number of at
            // least 1. A judgment with no pages or with any malformed page sets invalid, which
            // blocks approval, and is left out of the components.
            if (judgment.OriginalPages.Count == 0 || judgment.OriginalPages.Any(page =>
                    page is null || page.Length < 66 || !FieldReaderProvenance.IsIdentity(page[..64])
                    || page[64] != ':' || !int.TryParse(page[65..], out var pageNumber) || pageNumber < 1))
            { invalid = true; continue; }

            // Pages are upper-cased so the ordinal set comparison ignores case.
            var pages = new HashSet<string>(judgment.OriginalPages.Select(page => page.ToUpperInvariant()),
                StringComparer.Ordinal);
            var better = judgment.Right;
            // After absorbing an overlapping component, index is reset so the scan restarts from
            // the end, because the enlarged set may now overlap components already passed. With
            // components {A} and {B}, a judgment over {A,B} merges all three into one.
            for (var index = components.Count - 1; index >= 0; index--)
            {
                if (!components[index].Pages.Overlaps(pages)) continue;
                pages.UnionWith(components[index].Pages);
                better &= components[index].Better;
                components.RemoveAt(index);
                index = components.Count;
            }
            components.Add((pages, better));
        }

        // The route must name a reader: the fixed 'semantic-reader:reader:' prefix followed by a
        // provenance identity.
        var identifiedRoute = route.StartsWith("semantic-reader:reader:", StringComparison.Ordinal)
            && FieldReaderProvenance.IsIdentity(route["semantic-reader:reader:".Length..]);
        var independent = components.Count(component => component.Better);
        var noHarm = components.Count - independent;
        // Approval needs an identified route, no malformed judgment, at least eight independent
        // components and none without improvement.
        var approved = identifiedRoute && !invalid && components.Count >= 8 && noHarm == 0;
        return new ExportRouteAuthorization(
            jobId, "field", route, fieldId,
            components.Count, independent, noHarm, components.Count, approved, measuredAt,
            $"field-reader-pre-operator-reading:{components.Count}-independent-originals");
    }
    /// <summary>
    /// The public entry supplies no completion callback.
    /// </summary>
    internal bool CompleteFormatValidation(string sessionId, string jobId, string fieldId, string evidenceKey,
        FieldFormatExperimentResult result, CancellationToken token = default)
        => CompleteFormatValidationCore(sessionId, jobId, fieldId, evidenceKey, result, null, token);
    private bool CompleteFormatValidationCore(string sessionId, string jobId, string fieldId, string evidenceKey,
        FieldFormatExperimentResult result, Action<SqliteTransaction>? onCompleted, CancellationToken token)
    {
        // Round-tripping through the serializer means every check below runs on exactly the JSON
        // that will be stored.
        var stored = JsonSerializer.Serialize(result, _json);
        result = JsonSerializer.Deserialize<FieldFormatExperimentResult>(stored, _json)
            ?? throw new InvalidDataException("Format results are unavailable.");
        var final = result.Validation
            ?? throw new InvalidDataException("The format result is incomplete or inconsistent.");
        // The outcome must agree with the final validation: 'validated' exactly when a winner
        // exists and the final measurement passes, otherwise 'validation-held'.
        var canonicalAccepted = result.Winner is not null
            && result.Validation is { } validation
            && BarcodeFieldExperiment.Passes(validation, fieldId);
        // The search must hold one to six distinct candidates, each passing its own measurement.
        if ((result.Outcome is not ("validated" or "validation-held") ||
                canonicalAccepted != (result.Outcome == "validated"))
            || result.Search.Count == 0 || result.Search.Count > 6
            || result.Search.Any(candidate => !BarcodeFieldExperiment.Passes(candidate.Measurement, fieldId))
            || result.Search.Select(candidate => candidate.Candidate).Distinct().Count() != result.Search.Count
            || result.Outcome == "validated" &&
               !BarcodeFieldExperiment.Passes(result.Search.Single(candidate =>
                   candidate.Candidate == result.Winner).Measurement, fieldId))
            throw new InvalidDataException("The format result is incomplete or inconsistent.");
        // Even a held result must name a winner that is in the search and passes.
        var winner = result.Search.SingleOrDefault(candidate => candidate.Candidate == result.Winner);
        if (winner is null || !BarcodeFieldExperiment.Passes(winner.Measurement, fieldId))
            throw new InvalidDataException("The final format result has no successful frozen search winner.");
        var sampleDocuments = winner.Measurement.Answers.Select(answer => answer.DocumentId)
            .ToHashSet(StringComparer.Ordinal);
        var searchAnswers = winner.Measurement.Answers
            .Select(answer => (answer.DocumentId, answer.FieldId)).ToHashSet();
        var finalDocuments = final.Answers.Select(answer => answer.DocumentId).ToHashSet(StringComparer.Ordinal);
        var measuredFields = winner.Measurement.Answers.Select(answer => answer.FieldId)
            .ToHashSet(StringComparer.Ordinal);
        // Sample and final documents must be disjoint, with at least four final documents. Reader
        // calls must equal one read per candidate plus one extra per sample document, and two per
        // final document: 3 samples, 2 candidates and 4 finals give 3*3+4*2=17. All candidates
        // must answer the same document-field pairs, and each final document must answer fieldId.
        if (sampleDocuments.Overlaps(finalDocuments) || finalDocuments.Count < 4 ||
            result.ReaderCalls != sampleDocuments.Count * (result.Search.Count + 1) + finalDocuments.Count * 2 ||
            result.Search.Any(candidate => !searchAnswers.SetEquals(candidate.Measurement.Answers.Select(answer =>
                (answer.DocumentId, answer.FieldId)))) ||
            finalDocuments.Any(id => !final.Answers.Any(answer =>
                answer.DocumentId == id && answer.FieldId == fieldId)))
            throw new InvalidDataException("The format result does not represent independent paired readings.");
        // A validated winner must give every sample and final document the full set of fields seen
        // in the search measurement.
        if (result.Outcome == "validated" && (sampleDocuments.Any(id => !measuredFields.SetEquals(winner.Measurement.Answers
                    .Where(answer => answer.DocumentId == id).Select(answer => answer.FieldId))) ||
                finalDocuments.Any(id => !measuredFields.SetEquals(final.Answers
                    .Where(answer => answer.DocumentId == id).Select(answer => answer.FieldId)))))
            throw new InvalidDataException(
                "A winning format must preserve complete field coverage in every final document.");
        // Cancellation is checked before entering the guarded section and opening the transaction.
        token.ThrowIfCancellationRequested();
        using (Enter("CompleteFormatValidationCore"))
        {
            using var transaction = _connection.BeginTransaction();
            RequireLearningExperimentOwner(sessionId, jobId, transaction);
            // The reserved candidate_json is compared as text, so this serialization must match
            // the one used when reserving.
            var candidate = JsonSerializer.Serialize(new { kind = "field-format", candidate = result.Winner }, _json);
            string reservationId;
            using (var owner = _connection.CreateCommand())
            {
                owner.Transaction = transaction;
                owner.CommandText = """
SELECT reservation_id,candidate_json,result_json FROM learning_barcode_reservations WHERE session_id=$session AND job_id=$job AND field_id=$field AND evidence_key=$key;
""";
                owner.Parameters.AddWithValue("$session", sessionId);
                owner.Parameters.AddWithValue("$job", jobId);
                owner.Parameters.AddWithValue("$field", fieldId);
                owner.Parameters.AddWithValue("$key", evidenceKey);
                using var ownedRows = owner.ExecuteReader();
                if (!ownedRows.Read() || ownedRows.GetString(1) != candidate) throw new InvalidDataException(
                    "The format result does not match its reserved candidate.");
                // An already completed reservation returns false without writing; the transaction
                // is disposed uncommitted.
                if (!ownedRows.IsDBNull(2)) return false;
                reservationId = ownedRows.GetString(0);
            }
            // The coverage check gets every search measurement plus the final one.
            RequireReservedTableCoverage(transaction, reservationId,
                result.Search.Select(item => item.Measurement).Append(final));
            var reserved = new HashSet<string>(StringComparer.Ordinal);
            using (var sources = _connection.CreateCommand())
            {
                sources.Transaction = transaction;
                sources.CommandText = "SELECT document_id FROM learning_barcode_final_sources WHERE reservation_id=$id;";
                sources.Parameters.AddWithValue("$id", reservationId);
                using var rows = sources.ExecuteReader();
                while (rows.Read()) reserved.Add(rows.GetString(0));
            }
            // The final documents must equal the reserved final sources exactly, with none missing
            // and none extra.
            if (!reserved.SetEquals(finalDocuments))
                throw new InvalidDataException(
                    "The format result must cover exactly its reserved final documents.");
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // The 'result_json IS NULL' guard means at most one completion updates the row.
            command.CommandText = """
UPDATE learning_barcode_reservations SET result_json=$result,completed_at=$at WHERE reservation_id=$id AND result_json IS NULL;
""";
            command.Parameters.AddWithValue("$result", stored);
            // The completion time is stored as a UTC round-trip ("O") string.
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
            command.Parameters.AddWithValue("$id", reservationId);
            token.ThrowIfCancellationRequested();
            var updated = command.ExecuteNonQuery() == 1;
            // The callback runs in the same transaction and only when this call wrote the row, so
            // its writes commit or vanish together with the result.
            if (updated) onCompleted?.Invoke(transaction);
            // Cancellation after the update but before commit leaves the transaction uncommitted,
            // so the result is not saved.
            token.ThrowIfCancellationRequested();
            transaction.Commit();
            return updated;
        }
    }
    private ConfirmedTableTruthReplay ReadIncrementalConfirmedTableTruth(
        string jobId, SqliteTransaction transaction, SqliteConnection? connection = null)
    {
        // Only the first item of the tuple is used. Its rows and held ids are copied into new
        // collections with ordinal comparers.
        var replay = ConfirmedTableTruthWithRevision(jobId, transaction, null, connection).Item1;
        return new ConfirmedTableTruthReplay(
            new Dictionary<string, IReadOnlyList<LineItemRow>>(replay.RowsByDocument, StringComparer.Ordinal),
            new HashSet<string>(replay.HeldDocumentIds, StringComparer.Ordinal));
    }
    private DocumentParts<TableTruthPart> ConfirmedTableTruthParts(string jobId,
        SqliteTransaction transaction, SqliteConnection? connection = null)
    {
        // Ordinary table extraction reads this rarely changing measurement on the writer while
        // holding the one-lane transaction. Hot loads therefore keep the transaction-local
        // upstream marker; customer-open and evidence-refused reads use a separate reader-owned
        // marker. Those callers are allowed to run after the analysis transaction rolls back.
        if (connection is not null && connection != _writerConnection)
            return ReadSideTableTruthParts(connection, transaction, jobId, ColdLoad.Here);
        // The writer path derives per document under the "table-truth" key and loads through
        // _connection inside the caller's transaction.
        return DeriveByDocument(transaction, jobId, "table-truth", "",
            documents => LoadTableTruthParts(_connection, transaction, jobId, documents));
    }
    /// <summary>
    /// The reader path keeps its own "read:table-truth" derivation on the given connection, tied to
    /// correction_events and RetiredEventsSource. Its loader uses whatever connection and
    /// transaction it is handed.
    /// </summary>
    private DocumentParts<TableTruthPart> ReadSideTableTruthParts(SqliteConnection connection,
        SqliteTransaction transaction, string jobId, ColdLoad cold)
        => DeriveKept(connection, transaction, jobId, "read:table-truth", "",
            (loadConnection, loadTransaction, documents) =>
                LoadTableTruthParts(loadConnection, loadTransaction, jobId, documents),
            cold, ["correction_events", RetiredEventsSource], false);
}
