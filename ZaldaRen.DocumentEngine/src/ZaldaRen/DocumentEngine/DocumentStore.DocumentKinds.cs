using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// How many document kinds the job has confirmed examples of: documents whose type was
    /// confirmed, that teach this job and whose type observation was not retired, counted by type
    /// name without regard to case.
    /// </summary>
    private static int CountConfirmedDocumentKinds(SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT COUNT(DISTINCT lower(trim(d.document_type))) FROM batch_documents d\n"
            + "WHERE d.job_id = $jobId AND d.document_type_verified = 1 AND d.document_type <> ''\n"
            + "  AND " + TeachesType("d", "$jobId") + "\n"
            + "  AND NOT EXISTS (SELECT 1 FROM learning_retired_observations r\n"
            + "      WHERE r.job_id=d.job_id AND r.document_id=d.document_id AND r.scope='document-type');";
        command.Parameters.AddWithValue("$jobId", jobId);
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>Whether the job has confirmed examples of at least <paramref name="kinds"/> document kinds.</summary>
    private static bool HasConfirmedDocumentKinds(SqliteConnection connection, SqliteTransaction? transaction, string jobId, int kinds) =>
        CountConfirmedDocumentKinds(connection, transaction, jobId) >= kinds;

    /// <summary>
    /// The job's layout type answers that still stand, under the writer gate the caller holds: an
    /// answer whose type name was reset after it was given no longer counts.
    /// </summary>
    private IReadOnlyList<LayoutTypeAnswerRow> ReadLayoutTypeAnswersUnlocked(string jobId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = """
            SELECT a.layout_key, a.answered_name, a.member_ids_json FROM layout_type_answers a
            WHERE a.job_id = $jobId
              AND NOT EXISTS (
                SELECT 1 FROM learning_resets r
                WHERE r.job_id=a.job_id AND r.scope='document-type' AND r.origin<>'withdrawal'
                  AND r.scope_name=a.answered_name COLLATE NOCASE
                  AND r.created_at>=a.answered_at)
            ORDER BY a.layout_key;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        var answers = new List<LayoutTypeAnswerRow>();
        while (reader.Read())
            answers.Add(new LayoutTypeAnswerRow(reader.GetString(0), reader.GetString(1),
                System.Text.Json.JsonSerializer.Deserialize<string[]>(reader.GetString(2)) ?? []));
        return answers;
    }
}
