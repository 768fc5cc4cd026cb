using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>The job's document-type tuning in force, read from one snapshot.</summary>
    internal TypeProfileTuning TypeTuningFor(string jobId) =>
        ReadSnapshot((connection, transaction) => ReadTypeTuning(connection, transaction, jobId));

    /// <summary>The job's boundary tuning in force, read from one snapshot.</summary>
    internal BoundaryTuning BoundaryTuningFor(string jobId) =>
        ReadSnapshot((connection, transaction) => ReadBoundaryTuning(connection, transaction, jobId));

    /// <summary>The job's boundary tuning in force, read inside the caller's transaction.</summary>
    private static BoundaryTuning BoundaryTuningFor(string jobId, SqliteTransaction transaction) =>
        ReadBoundaryTuning(transaction.Connection!, transaction, jobId);

    // Like the boundary tuning, the newest adopted row speaks for this job only; with none, the
    // product-wide settings apply.
    private static TypeProfileTuning ReadTypeTuning(
        SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT examples_needed, stability_share, distinguishing_share, matching_cues_needed,
                   coverage_floor, winning_margin
            FROM job_type_tuning
            WHERE job_id = $jobId
            ORDER BY adopted_at DESC
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$jobId", jobId);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return TypeProfileTuning.InForce;
        return new TypeProfileTuning(
            reader.GetInt32(0), reader.GetDouble(1), reader.GetDouble(2),
            reader.GetInt32(3), reader.GetDouble(4), reader.GetDouble(5));
    }

    /// <summary>A retirement that changed nothing, with the reason it was refused.</summary>
    private static DocumentTruthRetirement RetirementRefused(string documentId, string? batchId, string reason) =>
        new(documentId, batchId!, Array.Empty<string>(), false, 0, false, 0, reason);

    /// <summary>
    /// The revision of a document's stored truth as a settlement decided on it: a digest of the whole
    /// stored document, so any confirmation or edit that lands after the decision makes it stale.
    /// </summary>
    private string GroundTruthRevision(DocumentResult document) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(document, _json)));
}
