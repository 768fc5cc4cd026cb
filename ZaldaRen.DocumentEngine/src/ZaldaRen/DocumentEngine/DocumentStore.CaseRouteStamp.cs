using Microsoft.Data.Sqlite;
using System.Globalization;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// The answers a job's case route is trained on, as TrainCaseRoutesDue stamps every job:
    /// verified types, verified starts, who teaches, and the learning resets since.
    /// </summary>
    private static string CaseRouteStamp(SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            SELECT (SELECT COUNT(*) FROM document_type_observations o WHERE o.job_id=$jobId AND verified_type IS NOT NULL),
                (SELECT COUNT(*) FROM boundary_observations b WHERE b.job_id=$jobId AND verified_start IS NOT NULL),
                {AiReviewTeachingStamp("$jobId")} || {CaseRouteRetirementStamp("$jobId")};
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        reader.Read();
        return string.Create(CultureInfo.InvariantCulture, $"{reader.GetInt64(0)}:{reader.GetInt64(1)}:{reader.GetString(2)}");
    }

    /// <summary>
    /// A reset retires answers the route was trained on, so each reset of the job moves the stamp.
    /// </summary>
    private static string CaseRouteRetirementStamp(string job) =>
        $"(':' || (SELECT COUNT(*) FROM learning_resets r WHERE r.job_id={job}))";
}
