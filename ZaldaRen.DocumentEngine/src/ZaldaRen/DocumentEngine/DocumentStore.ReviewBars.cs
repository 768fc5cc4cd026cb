using System.Globalization;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>Whether a lower boundary bar keeps the boundaries it would let through precise.</summary>
internal static class SnapPolicy
{
    /// <summary>
    /// True when the verified boundaries predicted at or above <paramref name="candidate"/>
    /// (101 confidence buckets of settled and corrected outcomes) were right at least
    /// <see cref="DocumentStore.PrecisionFloor"/> of the time; none verified there does not qualify.
    /// </summary>
    internal static bool Qualified(int total, IReadOnlyList<int> settled, IReadOnlyList<int> corrected, double candidate)
    {
        var from = Math.Clamp((int)Math.Round(candidate * 100d), 0, 100);
        int right = 0, wrong = 0;
        for (var bucket = from; bucket < Math.Min(settled.Count, corrected.Count); bucket++)
        {
            right += settled[bucket];
            wrong += corrected[bucket];
        }
        return total > 0 && right + wrong > 0 && right / (double)(right + wrong) >= DocumentStore.PrecisionFloor;
    }
}

internal sealed partial class DocumentStore
{
    /// <summary>
    /// The job's verified boundary observations by predicted confidence bucket: those whose
    /// predicted start the operator's answer kept, and those it corrected.
    /// </summary>
    private (int[] Settled, int[] Corrected) ReadBoundaryOutcomes(SqliteTransaction transaction, string jobId)
    {
        var settled = new int[101];
        var corrected = new int[101];
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT predicted_confidence, predicted_start, verified_start FROM boundary_observations
            WHERE job_id = $jobId AND verified_start IS NOT NULL AND predicted_confidence IS NOT NULL;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var bucket = ReviewImpactBucket(reader.GetDouble(0));
            if (Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture) == Convert.ToInt64(reader.GetValue(2), CultureInfo.InvariantCulture))
                settled[bucket]++;
            else corrected[bucket]++;
        }
        return (settled, corrected);
    }

    /// <summary>How many of the field's values the operator confirmed as read.</summary>
    private int UserConfirms(SqliteTransaction transaction, string jobId, string fieldName)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT COUNT(*) FROM learning_field_value_observations
            WHERE job_id = $jobId AND field_name = $field COLLATE NOCASE AND verification_source = 'field-value-verified';
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$field", fieldName);
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
}
