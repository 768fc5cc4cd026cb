using System.Globalization;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// A job's newest boundary examples, newest first: each adjacent-page edge the lexical reading
    /// judged, its prediction, and the verified answer where one was given. The limit is held
    /// between 1 and 5,000.
    /// </summary>
    public IReadOnlyList<BoundaryExample> GetBoundaryExamples(string jobId, int limit) =>
        ReadSnapshot((connection, transaction) =>
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // SQLite sorts NULL below every value, so in this descending order the unverified
            // observations come after every verified one.
            command.CommandText = """
                SELECT batch_id, left_page_number, right_page_number, predicted_start, predicted_confidence,
                       verified_start, verification_source, verified_at, features_json
                FROM boundary_observations
                WHERE job_id = $jobId
                ORDER BY verified_at DESC, batch_id DESC, right_page_number DESC
                LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$jobId", jobId);
            // For example, a limit of 0 reads 1 row and a limit of 10,000 reads 5,000.
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 5000));
            using var reader = command.ExecuteReader();
            var examples = new List<BoundaryExample>();
            // An unanswered edge keeps a null verified start rather than false. Missing features
            // become an empty JSON object.
            while (reader.Read())
                examples.Add(new BoundaryExample(
                    reader.GetString(0),
                    reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                    reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                    !reader.IsDBNull(3) && reader.GetInt64(3) != 0,
                    reader.IsDBNull(4) ? 0 : reader.GetDouble(4),
                    reader.IsDBNull(5) ? null : reader.GetInt64(5) != 0,
                    reader.IsDBNull(6) ? "" : reader.GetString(6),
                    reader.IsDBNull(7) ? null : DateTimeOffset.Parse(reader.GetString(7), CultureInfo.InvariantCulture),
                    reader.IsDBNull(8) ? "{}" : reader.GetString(8)));
            return (IReadOnlyList<BoundaryExample>)examples;
        });
}
