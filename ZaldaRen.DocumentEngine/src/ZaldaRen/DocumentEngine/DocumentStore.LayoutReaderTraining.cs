/*
 * Gathers what layout-reader training needs from a job's verified field observations: how many
 * documents are confirmed, the latest attempt and the post-reset attempt watermark, the schemas of
 * non-removed types, the model directories still referenced, and the training documents
 * themselves. LayoutReaderTrainingDocuments holds the guard only while reading the database, then
 * parses stored results and matches each confirmed answer to the schema's field spelling and kind.
 * LayoutReaderSplit feeds those documents to LayoutReaderTuning.HeldBack and reports each document
 * on either the train or the held-back side.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZaldaRen.SemanticReader;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    internal int LayoutReaderConfirmedDocumentCount(string jobId)
    {
        using Guard _ = Enter();
        using var command = _connection.CreateCommand();
        // Uses the same join and filter as the training query, so it counts the documents that
        // have at least one verified value, before any document is dropped for an unreadable or
        // page-less stored result.
        command.CommandText =
            $@"SELECT COUNT(DISTINCT o.document_id) FROM field_value_observations o
{TypeByDocumentJoin}
WHERE o.job_id = $j AND o.verified_value IS NOT NULL AND t.verified_type IS NOT NULL AND {TeachesField("o", "$j")};";
        command.Parameters.AddWithValue("$j", jobId);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    internal (string Outcome, string ReportJson)? LatestLayoutReaderAttempt(string jobId)
    {
        using Guard _ = Enter();
        using var command = _connection.CreateCommand();
        // attempted_at is written as a UTC round-trip ("O") string, so string order is time order
        // and DESC LIMIT 1 picks the newest; a job with no attempts yields null.
        command.CommandText = "SELECT outcome, report_json FROM job_layout_reader_attempts WHERE job_id=$job ORDER BY attempted_at DESC LIMIT 1;";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? (reader.GetString(0), reader.GetString(1)) : null;
    }

    // The watermark is CURRENT-SESSION: attempt rows from before the job's last
    // reset must not prevent re-proposing once an edit is undone, so the max only
    // covers attempts made after it. The 'type-removal' law: a removal reaping this
    // type's fields is the same step back as a learning reset.
    internal int LastLayoutReaderAttemptDocuments(string jobId)
    {
        using Guard _ = Enter();
        using var command = _connection.CreateCommand();
        // Only adopted, held and failed outcomes count. With no reset, the COALESCE to '' lets
        // every attempt qualify, and with no qualifying attempt the result is 0; e.g. 40 documents
        // before a reset and 12 after gives 12.
        command.CommandText =
            @"SELECT COALESCE(MAX(confirmed_documents), 0) FROM job_layout_reader_attempts
WHERE job_id=$job AND outcome IN ('adopted', 'held', 'failed')
  AND attempted_at > COALESCE((SELECT MAX(created_at) FROM learning_resets
      WHERE job_id=$job AND ((origin='reset' AND scope='field') OR (origin='type-removal' AND scope IN ('document-type','field')))), '');";
        command.Parameters.AddWithValue("$job", jobId);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    internal IReadOnlyList<DocumentTypeSchema> LayoutReaderSchemas(string jobId)
    {
        using Guard _ = Enter();
        // A missing job throws here rather than returning an empty list.
        var job = ReadJob(jobId) ?? throw new InvalidDataException("The job no longer exists.");
        var types = new List<DocumentTypeSchema>();
        types.AddRange(job.DocumentTypes
            .Where(type => type.Status != "removed")
            .Select(ToDocumentTypeSchema));
        return types;
    }

    internal HashSet<string> LayoutReaderModelDirectoriesInUse(string jobId)
    {
        using Guard _ = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT DISTINCT model_directory FROM job_layout_reader_models WHERE job_id=$job;";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        // Paths are normalised with GetFullPath and compared case-insensitively, so callers must
        // normalise a directory the same way before testing membership.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) result.Add(Path.GetFullPath(reader.GetString(0)));
        return result;
    }

    internal object LayoutReaderSplit(string jobId)
    {
        // No guard is taken here; LayoutReaderTrainingDocuments enters it itself for its reads.
        var documents = LayoutReaderTrainingDocuments(jobId);
        // Every document lands in exactly one list: held back if its id is in this set, otherwise
        // train.
        var heldBack = LayoutReaderTuning.HeldBack(documents);
        return new
        {
            train = documents.Where(d => !heldBack.Contains(d.Id)).Select(LayoutReaderDocumentSummary).ToList(),
            heldBack = documents.Where(d => heldBack.Contains(d.Id)).Select(LayoutReaderDocumentSummary).ToList()
        };
    }

    // One training document as the split shows it: which document, of what type, how many pages
    // and confirmed answers, and where it came from.
    private static object LayoutReaderDocumentSummary(ReaderTrainingDocument document) => new
    {
        id = document.Id, type = document.Type, pages = document.Pages.Count,
        answers = document.Answers.Count, source = document.Source
    };

    internal IReadOnlyList<string> DocumentSourceNames(
        string jobId, IEnumerable<string> documentIds)
    {
        using Guard _ = Enter();
        var names = new List<string>();
        // Ids are de-duplicated, and a document with no row or a null or empty source name adds
        // nothing, so the result can be shorter than the input and is not index-aligned with it.
        foreach (var id in documentIds.Distinct(StringComparer.Ordinal))
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT source_name FROM batch_documents WHERE job_id = $j AND document_id = $d LIMIT 1;";
            command.Parameters.AddWithValue("$j", jobId);
            command.Parameters.AddWithValue("$d", id);
            // A NULL column comes back as DBNull rather than string, so it is skipped like an
            // empty name.
            if (command.ExecuteScalar() is string name && name.Length > 0) names.Add(name);
        }
        return names;
    }

    // Nothing is copied into a separate training corpus. The source of truth stays
    // with the job and the verified observations; documents whose stored result is
    // missing or unreadable are skipped.
    internal IReadOnlyList<ReaderTrainingDocument> LayoutReaderTrainingDocuments(string jobId)
    {
        JobDefinition job;
        // Keyed by document and field; the query orders by verified_at, so a later verification of
        // the same field overwrites the earlier one.
        var snapshots = new Dictionary<(string Document, string Field), (string Type, string Value)>();
        // Documents keep the order of their earliest verification, and the result follows this
        // order.
        var documentIds = new List<string>();
        var seenDocuments = new HashSet<string>(StringComparer.Ordinal);
        var documents = new Dictionary<string, DocumentResult>(StringComparer.Ordinal);
        var rows = new List<(string DocumentId, string ResultJson)>();
        // source_name is the ONE processed-document reference persisted rounds were
        // keyed by (BatchDocumentSummary.SourceName); it gives the reader a
        // collision-free handle on the row the analyst saw answer that question.
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        // The guard covers only the two reads; JSON parsing and matching below run after it is
        // released.
        using (Enter())
        {
            job = ReadJob(jobId) ?? throw new InvalidDataException("The job no longer exists.");
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = $@"SELECT o.document_id, o.field_name, o.verified_value, t.verified_type
FROM field_value_observations o
{TypeByDocumentJoin}
WHERE o.job_id = $j AND o.verified_value IS NOT NULL AND t.verified_type IS NOT NULL AND {TeachesField("o", "$j")}
ORDER BY o.verified_at, o.document_id;";
                command.Parameters.AddWithValue("$j", jobId);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var type = reader.GetString(3);
                    var document = reader.GetString(0);
                    if (seenDocuments.Add(document)) documentIds.Add(document);
                    snapshots[(document, reader.GetString(1))] = (type, reader.GetString(2));
                }
            }
            using (var command = _connection.CreateCommand())
            {
                command.CommandText = @"SELECT document_id, document_json, source_name FROM batch_documents
WHERE job_id = $j AND document_id IN (SELECT value FROM json_each($ids));";
                command.Parameters.AddWithValue("$j", jobId);
                // The id list goes in as one JSON array expanded by json_each, so any number of
                // ids binds to a single parameter.
                command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(documentIds));
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    rows.Add((reader.GetString(0), reader.GetString(1)));
                    // A source is recorded only when it is non-null and non-empty; otherwise
                    // GetValueOrDefault later yields null.
                    if (!reader.IsDBNull(2) && reader.GetString(2) is { Length: > 0 } source)
                        sources[reader.GetString(0)] = source;
                }
            }
        }
        foreach (var row in rows)
        {
            try
            {
                // Malformed JSON is swallowed, and a result with no pages is not kept, so both
                // kinds of document are dropped from training.
                var parsed = JsonSerializer.Deserialize<DocumentResult>(row.ResultJson, _json);
                if (parsed is { Pages.Count: > 0 }) documents[row.DocumentId] = parsed;
            }
            catch (JsonException) { }
        }
        // Maps an upper-cased (type, field) pair to the first declared spelling and kind, leaving
        // out removed types and line-items fields; names differing only by case collapse to the
        // first.
        var kinds = job.DocumentTypes.Where(type => type.Status != "removed")
            .SelectMany(type => type.Fields.Where(field => !field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase))
                .Select(field => (Type: type.Name, Field: field.Name, field.Kind)))
            .GroupBy(item => (Type: item.Type.ToUpperInvariant(), Field: item.Field.ToUpperInvariant()))
            .ToDictionary(group => group.Key, group => group.First());
        var result = new List<ReaderTrainingDocument>();
        foreach (var id in documentIds)
        {
            if (!documents.TryGetValue(id, out var page)) continue;
            var by = snapshots
                .Where(item => item.Key.Document == id)
                .ToList();
            // The document's type is taken from the first snapshot found for it; answers recorded
            // under a different type (compared case-insensitively) are then dropped.
            var type = by.Select(item => item.Value.Type).FirstOrDefault();
            if (type is null) continue;
            // An answer needs a non-blank value and a field present in the schema, and it takes
            // the schema's field name and kind; e.g. "invoice total" under type "INVOICE" becomes
            // "Invoice Total" when the schema declares it that way.
            var answers = by
                .Where(item => item.Value.Type.Equals(type, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(item.Value.Value)
                    && kinds.ContainsKey((type.ToUpperInvariant(), item.Key.Field.ToUpperInvariant())))
                .Select(item =>
                {
                    var k = kinds[(type.ToUpperInvariant(), item.Key.Field.ToUpperInvariant())];
                    return new ReaderConfirmedAnswer(k.Field, k.Kind, item.Value.Value);
                })
                .ToList();
            // For a type with no fields in kinds, FirstOrDefault returns the default tuple, whose
            // Type is null, so the document is skipped; otherwise the schema's spelling of the
            // type name is used.
            var schemaType = kinds.Values.FirstOrDefault(k => k.Type.Equals(type, StringComparison.OrdinalIgnoreCase)).Type;
            if (answers.Count > 0 && schemaType is not null)
                result.Add(new ReaderTrainingDocument(
                    id,
                    schemaType,
                    page.Pages,
                    answers,
                    sources.GetValueOrDefault(id)));
        }
        return result;
    }
}
