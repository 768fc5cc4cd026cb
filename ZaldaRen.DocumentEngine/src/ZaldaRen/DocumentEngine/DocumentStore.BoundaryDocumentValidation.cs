/*
 * Completes a boundary document validation. The submitted result is round-tripped through JSON,
 * checked for completeness and checked as an allowed change from the champion. The source is
 * snapshotted and the deterministic experiment is rerun, and the replay's serialized output must
 * equal the submitted one. During the replay, the reservation callback only looks up the stored
 * reservation through BoundaryReservationStands. Then, under an exclusive guard and one SQLite
 * transaction, the code matches the reservation's owner JSON, compares the reserved final sources
 * with the plan's and writes result_json once; a reservation already completed yields false.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    private async Task<bool> CompleteBoundaryDocumentValidationCoreAsync(
        string jobId, string sessionId, string evidenceKey,
        BoundaryReplayConfiguration champion, BoundaryDocumentExperimentResult result,
        BoundaryExperimentSource source, BoundaryRefusals refusals,
        Action<SqliteTransaction>? onCompleted, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Reject non-canonical mutations before rerunning the expensive
        // deterministic experiment or touching the learning reservation.
        var serialized = JsonSerializer.Serialize(result, _json);
        // The serialized string is reused twice: as the target the replay must reproduce and as
        // the value stored in result_json.
        var replayed = JsonSerializer.Deserialize<BoundaryDocumentExperimentResult>(serialized, _json)
            ?? throw new InvalidDataException("Boundary document result is unavailable.");
        // Later checks read the deserialized copy, so only what survives serialization can affect
        // validation.
        result = replayed;
        // Any null Winner, Validation or Plan, an Outcome outside the three listed values or a
        // route outside the three listed routes throws.
        if (result.Winner is null || result.Validation is null || result.Plan is null
            || result.Outcome is not ("validated" or "validation-held" or "collateral-held")
            || result.Validation.Route is not ("text-cascade" or "image-cascade"
                or "deterministic-grouping"))
            throw new InvalidDataException("Boundary document result is incomplete.");
        BoundaryBarcodeCandidates.ValidateChange(champion, result.Winner);

        // Copies the page, fingerprint and start collections into new arrays, a set and a
        // dictionary, so the owner JSON, the final sources and the replay all read the same
        // copies.
        source = source with
        {
            PageFingerprints = Array.AsReadOnly(source.PageFingerprints.ToArray()),
            Stream = source.Stream with
            {
                Pages = Array.AsReadOnly(source.Stream.Pages.ToArray()),
                ImageEvidence = source.Stream.ImageEvidence?.Freeze(),
                SourceStarts = source.Stream.SourceStarts.ToHashSet(),
                ConfirmedStarts = source.Stream.ConfirmedStarts.ToDictionary(
                    static pair => pair.Key,
                    static pair => pair.Value)
            }
        };
        // The owner JSON must match the stored candidate_json byte for byte, so it is built by the
        // same helper the reservation used.
        var owner = BoundaryReservationOwner(champion, result.Winner, source, result.Plan);
        var winnerJson = JsonSerializer.Serialize(result.Winner, _json);
        var finalJson = JsonSerializer.Serialize(result.Plan.Final, _json);
        // The reserved final sources, as the reservation stored them: identity and fingerprint.
        var originals = BoundaryFinalSources(source, result.Plan)
            .Select(final => (final.DocumentId, final.SourceFingerprint)).ToHashSet();
        // The replay reserves nothing: the reservation made for the winner stands, so the
        // experiment's reservation step holds only for the candidate it was made for.
        var replay = await BoundaryDocumentExperiment.RunAsync(
            champion, source,
            (engine, documents, task) => Task.FromResult(BoundaryReservationStands(
                sessionId, jobId, evidenceKey, BoundaryReservationOwner(champion, engine, source, result.Plan))),
            token,
            useCascade: result.Validation.Route is "text-cascade" or "image-cascade",
            refusals: refusals);
        // The comparison is ordinal on the whole string, so any differing field in the replayed
        // Plan, Winner or Outcome throws before the database is touched.
        if (JsonSerializer.Serialize(replay, _json) != serialized)
            throw new InvalidDataException(
                "Boundary document receipt does not reproduce its frozen evidence.");

        // This is the last cancellation check before the exclusive guard; everything after it is
        // synchronous database work.
        token.ThrowIfCancellationRequested();
        using var exclusive = EnterBesideConfirmations(
            jobId, null, nameof(CompleteBoundaryDocumentValidationCoreAsync));
        // Reading, comparing and updating share one transaction; any throw or early return
        // disposes it without Commit, so nothing is written.
        using var transaction = _connection.BeginTransaction();
        RequireLearningExperimentOwner(sessionId, jobId, transaction);

        using var find = _connection.CreateCommand();
        find.Transaction = transaction;
        find.CommandText = """
            SELECT reservation_id,candidate_json,result_json FROM learning_barcode_reservations
            WHERE session_id=$session AND job_id=$job AND field_id=$scope AND evidence_key=$key;
            """;
        find.Parameters.AddWithValue("$session", sessionId);
        find.Parameters.AddWithValue("$job", jobId);
        find.Parameters.AddWithValue("$scope", BoundaryValidationScope);
        find.Parameters.AddWithValue("$key", evidenceKey);
        using var row = find.ExecuteReader();
        // A missing row or a candidate_json that is not exactly the owner string throws.
        if (!row.Read() || row.GetString(1) != owner)
            throw new InvalidDataException("Boundary document result does not match its reservation.");
        // A non-null result_json means an earlier call completed this reservation, so false is
        // returned without writing.
        if (!row.IsDBNull(2)) return false;
        var reservation = row.GetString(0);

        // Set comparison ignores row order and duplicate rows.
        var bound = new HashSet<(string DocumentId, string SourceFingerprint)>();
        using var finals = _connection.CreateCommand();
        finals.Transaction = transaction;
        finals.CommandText = """
            SELECT document_id,source_fingerprint FROM learning_barcode_final_sources
            WHERE reservation_id=$id;
            """;
        finals.Parameters.AddWithValue("$id", reservation);
        using var ownerRows = finals.ExecuteReader();
        while (ownerRows.Read()) bound.Add((ownerRows.GetString(0), ownerRows.GetString(1)));
        // An extra pair, a missing pair or a changed fingerprint on either side throws.
        if (!originals.SetEquals(bound))
            throw new InvalidDataException("Boundary document originals differ from the reserved final evidence.");

        using var complete = _connection.CreateCommand();
        complete.Transaction = transaction;
        // The IS NULL condition makes the write single-shot: ExecuteNonQuery returns 1 only when
        // this call set the result.
        complete.CommandText = """
            UPDATE learning_barcode_reservations SET result_json=$result,completed_at=$at
            WHERE reservation_id=$id AND result_json IS NULL;
            """;
        complete.Parameters.AddWithValue("$result", serialized);
        // Stores UTC time in the round-trip "O" format.
        complete.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        complete.Parameters.AddWithValue("$id", reservation);
        token.ThrowIfCancellationRequested();
        var completed = complete.ExecuteNonQuery() is 1;
        // onCompleted runs only when a row changed, and it runs inside the same transaction, so
        // its writes commit or are discarded together with the result.
        if (completed) onCompleted?.Invoke(transaction);
        // Cancelling here discards both the update and the callback's writes.
        token.ThrowIfCancellationRequested();
        transaction.Commit();
        return completed;
    }
    /// <summary>Whether the boundary reservation under this evidence key is held for this owner.</summary>
    private bool BoundaryReservationStands(string sessionId, string jobId, string evidenceKey, string owner)
    {
        // This runs under the plain Enter guard with no transaction, as the callback made during
        // the replay.
        using var guard = Enter(nameof(BoundaryReservationStands));
        using var find = _connection.CreateCommand();
        find.CommandText = """
            SELECT candidate_json FROM learning_barcode_reservations
            WHERE session_id=$session AND job_id=$job AND field_id=$scope AND evidence_key=$key;
            """;
        find.Parameters.AddWithValue("$session", sessionId);
        find.Parameters.AddWithValue("$job", jobId);
        find.Parameters.AddWithValue("$scope", BoundaryValidationScope);
        find.Parameters.AddWithValue("$key", evidenceKey);
        // A missing row makes ExecuteScalar return null, so the check yields false; otherwise the
        // stored candidate_json must equal owner exactly.
        return find.ExecuteScalar() is string stored && stored == owner;
    }
}
