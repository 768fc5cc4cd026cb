using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Whether a document of the batch is still sealed: stored as confirmed as a whole, the same
    /// test <see cref="SealedDocuments"/> counts by. Read once for the batch's documents.
    /// </summary>
    internal Func<string, bool> SealsHoldOnStoredPages(string jobId, ProcessResult batch)
    {
        var ids = batch.Documents.Select(document => document.Id).Distinct(StringComparer.Ordinal).ToList();
        var sealedIds = ReadSnapshot((connection, transaction) =>
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "SELECT DISTINCT d.document_id FROM batch_documents d\n" +
                "WHERE d.job_id = $j AND d.batch_id = $b AND d.document_id IN (SELECT value FROM json_each($ids))\n" +
                "  AND json_valid(d.document_json) AND json_extract(d.document_json, '$.confirmedAsWhole') = 1;";
            command.Parameters.AddWithValue("$j", jobId);
            command.Parameters.AddWithValue("$b", batch.BatchId);
            command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(ids));
            using var reader = command.ExecuteReader();
            var found = new HashSet<string>(StringComparer.Ordinal);
            while (reader.Read()) found.Add(reader.GetString(0));
            return found;
        });
        return sealedIds.Contains;
    }
}
