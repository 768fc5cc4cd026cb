/*
 * Serves a paged view of a stored batch's active documents together with the whole batch's
 * overview, all read through the connection and transaction that ReadSnapshot supplies. The
 * overview is read first, and a missing batch ends the read with null. Next come one window of
 * document rows in position order, then each document's pages in a separate query.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// One window of a batch's active documents in reading order, as index rows with their pages,
    /// beside the overview of the whole batch. Null when the batch is not stored. The offset is
    /// floored at 0 and the limit held between 1 and 500.
    /// </summary>
    public BatchDocumentWindow? GetBatchDocumentWindow(string jobId, string batchId, int offset, int limit)
    {
        // Bounds are clamped rather than rejected: an offset of -10 becomes 0, and a limit of 0
        // becomes 1 while 1000 becomes 500. The window reports the clamped values.
        offset = Math.Max(0, offset);
        limit = Math.Clamp(limit, 1, 500);
        return ReadSnapshot((connection, transaction) =>
        {
            // A missing overview returns null before any document query runs.
            if (ReadBatchOverview(connection, transaction, jobId, batchId) is not { } overview) return null;
            var documents = new List<BatchDocumentSummary>();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // LIMIT and OFFSET apply after the active filter, so the offset counts only active
                // documents in position order.
                command.CommandText = """
                    SELECT document_id, position, source_name, document_type, document_type_id,
                           document_type_schema_version, field_contract_signature, document_type_confidence,
                           document_type_verified, needs_review, ready, line_item_count, validation_error_count,
                           needs_teaching
                    FROM batch_documents
                    WHERE job_id = $job AND batch_id = $batch AND workflow_state = 'active'
                    ORDER BY position
                    LIMIT $limit OFFSET $offset;
                    """;
                command.Parameters.AddWithValue("$job", jobId);
                command.Parameters.AddWithValue("$batch", batchId);
                command.Parameters.AddWithValue("$limit", limit);
                command.Parameters.AddWithValue("$offset", offset);
                using var reader = command.ExecuteReader();
                // Null columns become empty strings, zeros or false. Flags are stored as integers,
                // and any nonzero value reads as true. Pages start empty and are filled below.
                while (reader.Read())
                    documents.Add(new BatchDocumentSummary(
                        reader.GetString(0), reader.GetInt32(1),
                        reader.IsDBNull(2) ? "" : reader.GetString(2),
                        reader.IsDBNull(3) ? "" : reader.GetString(3),
                        reader.IsDBNull(4) ? "" : reader.GetString(4),
                        reader.IsDBNull(5) ? 0 : reader.GetInt32(5),
                        reader.IsDBNull(6) ? "" : reader.GetString(6),
                        reader.IsDBNull(7) ? 0 : reader.GetDouble(7),
                        !reader.IsDBNull(8) && reader.GetInt64(8) != 0,
                        !reader.IsDBNull(9) && reader.GetInt64(9) != 0,
                        !reader.IsDBNull(10) && reader.GetInt64(10) != 0,
                        reader.IsDBNull(11) ? 0 : reader.GetInt32(11),
                        reader.IsDBNull(12) ? 0 : reader.GetInt32(12),
                        [],
                        !reader.IsDBNull(13) && reader.GetInt64(13) != 0));
            }
            // Pages are read only after the document reader's block has ended, with one page query
            // per document, so up to 500 queries for a full window.
            for (var index = 0; index < documents.Count; index++)
                documents[index] = documents[index] with { Pages = ReadBatchPageSummaries(connection, transaction, batchId, documents[index].Id) };
            return new BatchDocumentWindow(overview, offset, limit, documents);
        });
    }

    /// <summary>
    /// Filters by batch and document only, not by job. Pages are ordered by page_position, with
    /// page_number breaking ties.
    /// </summary>
    private IReadOnlyList<BatchPageSummary> ReadBatchPageSummaries(
        SqliteConnection connection, SqliteTransaction? transaction, string batchId, string documentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT page_number, preview_path, starts_new_document, boundary_confidence, boundary_reasons_json
            FROM batch_pages
            WHERE batch_id = $batch AND document_id = $document
            ORDER BY page_position, page_number;
            """;
        command.Parameters.AddWithValue("$batch", batchId);
        command.Parameters.AddWithValue("$document", documentId);
        using var reader = command.ExecuteReader();
        var pages = new List<BatchPageSummary>();
        // A null reasons column, or JSON that deserializes to null, yields an empty reason list.
        // Null confidence reads as 0.
        while (reader.Read())
            pages.Add(new BatchPageSummary(
                reader.GetInt32(0),
                reader.IsDBNull(1) ? "" : reader.GetString(1),
                !reader.IsDBNull(2) && reader.GetInt64(2) != 0,
                reader.IsDBNull(3) ? 0 : reader.GetDouble(3),
                reader.IsDBNull(4) ? [] : JsonSerializer.Deserialize<IReadOnlyList<string>>(reader.GetString(4), _json) ?? []));
        return pages;
    }
}
