using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// The boundaries the batch's base record carried at 100% that its saved draft no longer
    /// starts a document at, besides the marked page, and how many other 100% boundaries the draft
    /// still keeps. Pages are 0-indexed. A batch with no base record has none.
    /// </summary>
    private BoundaryLookalikes ReadBoundaryLookalikes(SqliteConnection connection, SqliteTransaction? transaction,
        string jobId, string batchId, int pageNumber)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT result_json FROM batches WHERE job_id = $jobId AND batch_id = $batchId;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$batchId", batchId);
        if (command.ExecuteScalar() is not string json || JsonSerializer.Deserialize<ProcessResult>(json, _json) is not { } signed)
            return new([], 0);
        // The first document's opening is no boundary.
        var certain = signed.Documents.Skip(1).Where(document => document.Pages.Count > 0)
            .Select(document => document.Pages[0]).Where(page => page.BoundaryConfidence >= 1.0)
            .Select(page => page.Number).Where(number => number != pageNumber).ToList();
        var starts = new HashSet<int>();
        using (var draft = connection.CreateCommand())
        {
            draft.Transaction = transaction;
            draft.CommandText = "SELECT page_number FROM batch_pages WHERE batch_id = $batchId AND page_position = 0 AND document_position > 0;";
            draft.Parameters.AddWithValue("$batchId", batchId);
            using var reader = draft.ExecuteReader();
            while (reader.Read()) starts.Add(reader.GetInt32(0));
        }
        return new([.. certain.Where(number => !starts.Contains(number)).Select(number => number - 1)],
            certain.Count(starts.Contains));
    }
}
