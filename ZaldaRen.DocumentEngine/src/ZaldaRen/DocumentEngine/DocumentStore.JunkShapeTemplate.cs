using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>The learned junk page shapes a job setup file carries out and brings in.</summary>
internal sealed partial class DocumentStore
{
    /// <summary>The job's shapes in force, by id, each mark set sorted so the file repeats.</summary>
    private List<JobTemplateJunkShape> ReadJunkShapesForTemplate(string jobId)
    {
        using var guard = Enter(nameof(ReadJunkShapesForTemplate));
        return [.. ReadJunkShapesInForce(_connection, null!, jobId).Values
            .OrderBy(shape => shape.Id, StringComparer.Ordinal)
            .Select(shape => new JobTemplateJunkShape(shape.Id,
                [.. shape.Members.Select(marks => (IReadOnlyList<string>)[.. marks.Order(StringComparer.Ordinal)])]))];
    }

    /// <summary>
    /// Adopts the shapes a setup file carries, one tuning row each; a shape the job already has in
    /// force, measured on its own answers, is kept. Returns how many shapes were adopted.
    /// </summary>
    private int WriteInheritedJunkShapes(string jobId, JobTemplateLearned? learned)
    {
        var carried = (learned?.JunkShapes ?? [])
            .Where(shape => !string.IsNullOrWhiteSpace(shape.Id) && shape.Members is { Count: > 0 })
            .ToList();
        if (carried.Count == 0) return 0;
        using var guard = Enter(nameof(WriteInheritedJunkShapes));
        using var transaction = _connection.BeginTransaction();
        var inForce = ReadJunkShapesInForce(_connection, transaction, jobId);
        var at = DateTimeOffset.UtcNow.ToString("O");
        var adopted = 0;
        foreach (var shape in carried.Where(shape => !inForce.ContainsKey(shape.Id)))
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO job_junk_shape_tuning(job_id, shape_id, adopted_at, state, marks_json, answers_measured,
                    search_before, search_after, held_back_before, held_back_after, summary, evidence_json)
                VALUES ($job, $shape, $at, 'adopted', $marks, 0, 0, 0, 0, 0, $summary, $evidence);
                """;
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$shape", shape.Id);
            command.Parameters.AddWithValue("$at", at);
            command.Parameters.AddWithValue("$marks", JsonSerializer.Serialize(
                shape.Members.Select(marks => marks.Order(StringComparer.Ordinal).ToList()).ToList(), _json));
            command.Parameters.AddWithValue("$summary", "Carried by a job setup file.");
            command.Parameters.AddWithValue("$evidence", JsonSerializer.Serialize(new { inherited = true }, _json));
            command.ExecuteNonQuery();
            adopted++;
        }
        transaction.Commit();
        return adopted;
    }
}
