using System.Text.Json;
using Microsoft.Data.Sqlite;
using ZaldaRen.SemanticReader;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Rows come back grouped by type with the newest adoption first in each group, so the first
    /// row of a type is its current model. The rollback relies on the same rule of latest
    /// adopted_at wins.
    /// </summary>
    internal IReadOnlyList<LayoutReaderModelRow> LayoutReaderModels(string jobId)
    {
        using Guard _ = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText =
            @"SELECT document_type, adopted_at, version, model_directory, model_sha256, training_documents, held_back_documents,
       before_right, before_wrong, before_declined, after_right, after_wrong, after_declined, summary
FROM job_layout_reader_models WHERE job_id=$job ORDER BY document_type, adopted_at DESC;";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var result = new List<LayoutReaderModelRow>();
        while (reader.Read())
            result.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetInt32(5), reader.GetInt32(6), new(reader.GetInt32(7), reader.GetInt32(8), reader.GetInt32(9)), new(reader.GetInt32(10), reader.GetInt32(11), reader.GetInt32(12)), reader.GetString(13)));
        return result;
    }

    /// <summary>
    /// True only when the adoption went through. Callers that need to know why it was refused use
    /// the OrRefuse form.
    /// </summary>
    internal bool AdoptLayoutReaderModel(
        string jobId, ReaderTypeVerdict verdict, string version, LayoutQaModel model,
        int trainingDocuments, string receiptJson, string? attemptStartedAt = null,
        JudgedIncumbent? judgedAgainst = null)
        => AdoptLayoutReaderModelOrRefuse(jobId, verdict, version, model, trainingDocuments, receiptJson, attemptStartedAt, judgedAgainst) is null;

    /// <summary>
    /// Returns null on success, or a refusal reason of "reset" or "incumbent-changed". Both checks
    /// and the insert run under one guard, so no other store call can land between them.
    /// </summary>
    internal string? AdoptLayoutReaderModelOrRefuse(
        string jobId, ReaderTypeVerdict verdict, string version, LayoutQaModel model,
        int trainingDocuments, string receiptJson, string? attemptStartedAt = null,
        JudgedIncumbent? judgedAgainst = null)
    {
        // A held verdict is a caller error, not a refusal, so it throws instead of returning a
        // reason.
        if (!verdict.Adopt) throw new InvalidOperationException("A held candidate cannot be adopted.");
        using Guard _ = Enter();
        // A reset, or a removal that erased a field this type reads, that landed
        // while we were training inside the health gate aborts the adoption: it
        // would otherwise smuggle a model for the removed field back into use.
        if (attemptStartedAt is not null && LearningResetSince(jobId, verdict.Type, attemptStartedAt))
            return "reset";
        // Another session may have adopted or rolled back a different incumbent
        // while this candidate trained. Judging a candidate against the baseline
        // it was judged against is the whole point of the receipt; adopting it
        // against a model the test never saw silently overwrites someone else's
        // work - it can replace a model this field just rejected.
        if (judgedAgainst is not null
            && LayoutReaderModelFor(jobId, verdict.Type) != judgedAgainst.Model)
            return "incumbent-changed";
        using var command = _connection.CreateCommand();
        command.CommandText =
            @"INSERT INTO job_layout_reader_models(job_id, document_type, adopted_at, version, model_directory, model_sha256,
    training_documents, held_back_documents, before_right, before_wrong, before_declined,
    after_right, after_wrong, after_declined, receipt_json, summary)
VALUES($job, $type, $at, $version, $directory, $sha, $training, $held, $br, $bw, $bd, $ar, $aw, $ad, $receipt, $summary);";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", verdict.Type);
        // Round-trip UTC text sorts in time order, which the MAX(adopted_at) rollback and the DESC
        // listing depend on.
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$version", version);
        command.Parameters.AddWithValue("$directory", model.Directory);
        command.Parameters.AddWithValue("$sha", model.Sha256);
        command.Parameters.AddWithValue("$training", trainingDocuments);
        command.Parameters.AddWithValue("$held", verdict.HeldBackDocuments);
        command.Parameters.AddWithValue("$br", verdict.Incumbent.Right);
        command.Parameters.AddWithValue("$bw", verdict.Incumbent.Wrong);
        command.Parameters.AddWithValue("$bd", verdict.Incumbent.Declined);
        command.Parameters.AddWithValue("$ar", verdict.Candidate.Right);
        command.Parameters.AddWithValue("$aw", verdict.Candidate.Wrong);
        command.Parameters.AddWithValue("$ad", verdict.Candidate.Declined);
        command.Parameters.AddWithValue("$receipt", receiptJson);
        command.Parameters.AddWithValue("$summary", verdict.Reason);
        command.ExecuteNonQuery();
        return null;
    }

    // documentType is a TYPE NAME, exactly as the job records it - the same key
    // the training reader filters on. Stored reset rows carry type ids:
    // resolve before comparing, so this reads the same as the training reader.
    private bool LearningResetSince(string jobId, string documentType, string since)
    {
        // A missing job gives an empty id list. The match can then still come from scope_name.
        var job = ReadJob(jobId);
        var typeIds = (job?.DocumentTypes ?? [])
            .Where(type => type.Name.Equals(documentType, StringComparison.OrdinalIgnoreCase))
            .Select(type => type.Id).ToList();
        // scope_name matches the bare type name or a "Type: field" prefix. With type "Invoice" the
        // prefix is "Invoice: ", 9 characters, which is length + 2.
        using var command = _connection.CreateCommand();
        // Origin-tagged: a 'type-removal' reset that reaped this type's fields
        // is the same access-rule catch as a stored-model reset.
        command.CommandText =
            @"SELECT EXISTS(SELECT 1 FROM learning_resets
    WHERE job_id=$job AND ((origin='reset' AND scope='field') OR (origin='type-removal' AND scope IN ('document-type','field')))
      AND created_at >= $since
      AND (type_id IN (SELECT value FROM json_each($ids))
           OR scope_name = $type COLLATE NOCASE
           OR substr(scope_name, 1, length($type) + 2) = ($type || ': ') COLLATE NOCASE));";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$since", since);
        command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(typeIds));
        command.Parameters.AddWithValue("$type", documentType);
        // The cutoff is inclusive. A reset stamped at the same instant the attempt started still
        // aborts the adoption.
        return Convert.ToInt64(command.ExecuteScalar()) != 0;
    }

    internal bool RollBackLayoutReaderModel(string jobId, string documentType)
    {
        using Guard _ = Enter();
        // Removes only the current adopted version. Every previously adopted baseline
        // remains in the job history; the latest remaining one becomes current.
        using var command = _connection.CreateCommand();
        // If two adoptions of a type share the same adopted_at, both rows are deleted together.
        command.CommandText =
            @"DELETE FROM job_layout_reader_models WHERE job_id=$job AND document_type=$type
  AND adopted_at=(SELECT MAX(adopted_at) FROM job_layout_reader_models WHERE job_id=$job AND document_type=$type);";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", documentType);
        // False when the type has no adopted model, so there was nothing to roll back.
        return command.ExecuteNonQuery() > 0;
    }

    internal void RecordLayoutReaderAttempt(
        string jobId, int confirmedDocuments, string outcome, object report)
    {
        using Guard _ = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText =
            @"INSERT INTO job_layout_reader_attempts(job_id, attempted_at, confirmed_documents, outcome, report_json)
VALUES($job, $at, $documents, $outcome, $report);";
        command.Parameters.AddWithValue("$job", jobId);
        // Latest-attempt reads and the post-reset watermark both compare this text, so it must
        // stay in the same sortable UTC format.
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$documents", confirmedDocuments);
        command.Parameters.AddWithValue("$outcome", outcome);
        command.Parameters.AddWithValue("$report", JsonSerializer.Serialize(report, _json));
        command.ExecuteNonQuery();
    }
}
