using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Deletes the documents of a saved wave that a junk shape in force recognises on every page,
    /// as the engine's own "learned-junk" deletions under that shape, and returns the ids deleted.
    /// Nothing is deleted for a job with no shape in force; refused deletions stay as they were.
    /// </summary>
    internal IReadOnlyList<string> DeleteLearnedJunk(string jobId, string batchId, IReadOnlySet<string> waveDocumentIds)
    {
        using var guard = Enter(nameof(DeleteLearnedJunk));
        using var transaction = _connection.BeginTransaction();
        if (ReadJob(transaction, jobId) is not { } job) return [];
        var shapes = ReadJunkShapesInForce(_connection, transaction, jobId);
        if (shapes.Count == 0 || waveDocumentIds.Count == 0) return [];
        var byShape = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                SELECT document_id, json_extract(document_json, '$.pages') FROM batch_documents
                WHERE job_id = $job AND batch_id = $batch AND workflow_state = 'active'
                  AND document_id IN (SELECT value FROM json_each($ids)) AND json_valid(document_json);
                """;
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(waveDocumentIds.ToList()));
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                if (reader.IsDBNull(1)) continue;
                var pages = JsonSerializer.Deserialize<List<PageResult>>(reader.GetString(1), _json) ?? [];
                var marks = pages.Select(LayoutFingerprint.Marks).ToList();
                var shape = shapes.Values.FirstOrDefault(candidate =>
                    JunkShapeLearning.Deletes(JunkShapeLearning.IndexOf(candidate), candidate.Id, marks));
                if (shape is null) continue;
                (byShape.TryGetValue(shape.Id, out var ids) ? ids : byShape[shape.Id] = []).Add(reader.GetString(0));
            }
        }
        var swept = new List<string>();
        foreach (var (shapeId, ids) in byShape)
            swept.AddRange(DeleteInTransaction(transaction, job, batchId, ids, deletedBy: DocumentDeletion.ByLearnedJunk, shapeId: shapeId).Done);
        transaction.Commit();
        return swept;
    }
}
