/*
 * Reads a batch's stored index rows inside a read snapshot and returns them in ascending stored
 * position, without loading any document payloads.
 */
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>The batch's documents in reading order, from the stored index rows (no document payloads).</summary>
    public IReadOnlyList<BatchDocumentIndexItem> GetBatchDocumentIndex(string jobId, string batchId) =>
        ReadSnapshot((connection, transaction) =>
        {
            using var command = connection.CreateCommand();
            // The command joins the transaction that ReadSnapshot hands in, because
            // Microsoft.Data.Sqlite rejects a command on a connection that has an open transaction
            // unless the command is enlisted in it.
            command.Transaction = transaction;
            command.CommandText = """
                SELECT document_id, position, page_count, ready, needs_review, needs_teaching
                FROM batch_documents
                WHERE job_id = $job AND batch_id = $batch
                ORDER BY position;
                """;
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batchId);
            using var reader = command.ExecuteReader();
            var index = new List<BatchDocumentIndexItem>();
            // Any nonzero value in the three flag columns reads as true, not only 1. An unknown
            // job or batch gives an empty list.
            while (reader.Read())
                index.Add(new BatchDocumentIndexItem(reader.GetString(0), reader.GetInt32(1), reader.GetInt32(2),
                    reader.GetInt64(3) != 0, reader.GetInt64(4) != 0, reader.GetInt64(5) != 0));
            return (IReadOnlyList<BatchDocumentIndexItem>)index;
        });
}
