using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// The batch's open review pages that carry no wait reason yet (limited to
    /// <paramref name="documents"/> when given), read on the caller's connection and view.
    /// </summary>
    private static HashSet<string> WithoutWaitReasons(SqliteConnection connection, SqliteTransaction? view,
        string jobId, string batchId, IReadOnlyCollection<string>? documents)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        using var command = connection.CreateCommand();
        command.Transaction = view;
        command.CommandText =
            @"SELECT document_id FROM batch_documents
WHERE job_id=$jobId AND batch_id=$batchId AND needs_review=1 AND workflow_state='active'
  AND json_type(document_json, '$.waitReasons') IS NULL AND " + OnlyDocuments(documents, "document_id") + ";";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        if (documents is not null) command.Parameters.AddWithValue("$documents", DocumentFilter(documents));
        using var reader = command.ExecuteReader();
        while (reader.Read()) found.Add(reader.GetString(0));
        return found;
    }
}
