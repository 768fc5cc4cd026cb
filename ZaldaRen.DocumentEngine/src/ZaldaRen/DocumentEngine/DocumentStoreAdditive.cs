/*
 * Builds a per-job work summary from one read: a single SQL statement counts documents still
 * needing work, those awaiting review and those exported, and fetches the configured export
 * destination and its kind. The C# side then shortens a filesystem destination to its last folder
 * name before packing the three counts and the destination label into a JobWorkSummary.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    public JobWorkSummary GetJobWorkSummary(string jobId)
    {
        return ReadSnapshot(
            (connection, transaction) =>
            {
                using var command = connection.CreateCommand();
                // The command must carry the transaction handed to the callback, because
                // Microsoft.Data.Sqlite rejects a command without it while that transaction is
                // open on the connection.
                command.Transaction = transaction;
                // The first column adds latest-revision active documents with no non-canceled
                // export row to export rows that are unfinished and never verified as exported. A
                // document with any such export row is counted only on the export side, and one
                // whose rows are neither unfinished nor exported, such as an exceptions-routed
                // export, falls out of all three counts.
                command.CommandText = """
                WITH ranked_documents AS (
                    -- Older batches can retain a copy of the same stable document.
                    -- Rank before filtering workflow/review state so an old active
                    -- copy cannot resurrect a newer frozen or exported revision.
                    SELECT d.document_id,d.workflow_state,d.needs_review,
                        ROW_NUMBER() OVER (PARTITION BY d.document_id
                            ORDER BY b.completed_at DESC,b.rowid DESC) AS revision
                    FROM batch_documents d
                    JOIN batches b ON b.batch_id=d.batch_id AND b.job_id=d.job_id
                    WHERE d.job_id=$job
                ), export_documents AS (
                    -- Export history survives batch removal. Canceled attempts have
                    -- returned their document to work and confer no terminal ownership.
                    -- A document sent to the exceptions folder (ADR-0096) has left the
                    -- job's work but was not exported: it never counts as exported.
                    SELECT document_id,
                        MAX(CASE WHEN state IN ('frozen','building','delivering','failed','uncertain') THEN 1 ELSE 0 END) AS unfinished,
                        MAX(CASE WHEN state IN ('exported','purged') AND verified_at IS NOT NULL
                            AND route IS NOT 'exceptions' THEN 1 ELSE 0 END) AS exported
                    FROM document_exports
                    WHERE job_id=$job AND state<>'canceled'
                    GROUP BY document_id
                ), active_documents AS (
                    SELECT d.needs_review FROM ranked_documents d
                    LEFT JOIN export_documents e ON e.document_id=d.document_id
                    WHERE d.revision=1 AND d.workflow_state='active' AND e.document_id IS NULL
                )
                SELECT
                  (SELECT COUNT(*) FROM active_documents) +
                  (SELECT COUNT(*) FROM export_documents WHERE unfinished=1 AND exported=0),
                  (SELECT COUNT(*) FROM active_documents WHERE needs_review=1),
                  (SELECT COUNT(*) FROM export_documents WHERE exported=1),
                  (SELECT CASE WHEN s.destination_kind='content-central' THEN b.remote_catalog_name_snapshot ELSE s.destination_root END
                    FROM job_export_settings s LEFT JOIN job_destination_bindings b ON b.binding_id=s.destination_binding_id
                      AND b.job_id=s.job_id AND b.destination_kind=s.destination_kind
                    WHERE s.job_id=$job LIMIT 1),
                  (SELECT destination_kind FROM job_export_settings WHERE job_id=$job);
                """;
                command.Parameters.AddWithValue("$job", jobId);
                using var reader=command.ExecuteReader();
                // The statement is a bare SELECT of scalar subqueries, so it yields exactly one
                // row: empty tables give counts of 0 and NULL in the destination columns.
                reader.Read();
                // Column 3 is the binding's catalog snapshot for the content-central kind, else
                // the settings' root. It is NULL when the job has no settings or the binding join
                // finds no row.
                string? destination=reader.IsDBNull(3)?null:reader.GetString(3).Trim();
                if(!string.IsNullOrWhiteSpace(destination)
                    &&!reader.IsDBNull(4)&&reader.GetString(4)=="filesystem"){
                    // Leave Content Central names intact; abbreviate only local paths.
                    string trimmed=destination.TrimEnd('\\','/');
                    string name=Path.GetFileName(trimmed);
                    // When no segment remains, the trimmed text is kept, or the original if
                    // trimming left nothing: "/" trims to empty, so "/" itself is shown.
                    destination=string.IsNullOrEmpty(name)?
                        (trimmed.Length==0?destination:trimmed):name;
                }
                // A destination that is still blank after abbreviation is reported as null rather
                // than as an empty label.
                return new JobWorkSummary(
                    reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2),
                    string.IsNullOrWhiteSpace(destination)?null:destination);
            });
    }
}
