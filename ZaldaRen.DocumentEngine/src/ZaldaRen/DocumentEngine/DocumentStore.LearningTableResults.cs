/*
 * Reads a job's saved table-learning measurements and acceptance scores from the SQLite store.
 * GetLearningTableResults reads three sources inside one deferred read transaction: table
 * searches, table checks, and completed table-repair reservations. It merges them into one list,
 * newest first. The scorecard methods all go through ScoreAcceptance, which fills caller-owned
 * document, gap and field collections as a side effect. Those collections are then passed to the
 * LearnedToday computation or to NeighbourStudy. The instance method uses the store's snapshot
 * reader and lookup plan; the static read-only variants take a caller's connection and pass no
 * transaction or lookups.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Each of the three queries is capped at the clamped limit on its own, so up to three times
    /// that many rows can be read before the merged list is cut back to the limit at the end.
    /// </summary>
    public IReadOnlyList<LearningTableMeasurement> GetLearningTableResults(string jobId, int limit = 50)
    {
        using var guard = EnterRead();
        // A single deferred transaction makes all three queries read the same database snapshot,
        // so searches, checks and repairs stay consistent with each other.
        using var transaction = _readConnection.BeginTransaction(deferred: true);
        var measurements = new List<LearningTableMeasurement>();
        using (var command = _readConnection.CreateCommand())
        {
            command.Transaction = transaction;
            // Each search row can join a validated experiment with matching keys, the job's layout
            // learning state, and the route for that experiment at the current generation. It
            // joins the job definition only when the job is active and has no imports. Any of
            // these can be missing, leaving its columns null.
            command.CommandText = """
                SELECT s.session_id,s.document_type,s.layout_id,s.evidence_key,s.recorded_at,s.outcome,s.result_json,
                       r.schema_key,r.rule_json,j.definition_json,
                       l.generation,l.membership_requested_generation,l.membership_published_generation,
                       l.maps_requested_generation,l.maps_published_generation,l.last_error,
                       CASE WHEN s.outcome='validated' AND e.completed_at IS NOT NULL THEN e.rule_json END
                FROM learning_table_searches s
                LEFT JOIN learning_table_experiments e ON e.session_id=s.session_id AND e.job_id=s.job_id
                  AND e.document_type=s.document_type AND e.layout_id=s.layout_id AND e.evidence_key=s.evidence_key
                  AND e.schema_key=s.schema_key AND e.source_key=s.source_key AND e.outcome='validated'
                LEFT JOIN layout_learning_state l ON l.job_id=s.job_id
                LEFT JOIN learning_table_routes r ON r.job_id=s.job_id AND r.layout_id=s.layout_id
                  AND r.experiment_id=e.experiment_id AND r.generation=l.generation AND r.renderer_version=$renderer
                LEFT JOIN jobs j ON j.job_id=s.job_id AND j.status='active'
                  AND NOT EXISTS (SELECT 1 FROM job_imports i WHERE i.job_id=j.job_id)
                WHERE s.job_id=$job ORDER BY s.recorded_at DESC,s.layout_id LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$job", jobId);
            // Out-of-range limits are pulled into 1..100; for example, 0 becomes 1 and 500 becomes
            // 100.
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 100));
            // Only routes stored with renderer version 3 satisfy the join; routes of any other
            // version leave columns 7 and 8 null, so those searches cannot count as shipped.
            command.Parameters.AddWithValue("$renderer", 3);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A null deserialization result is treated as corrupt data and aborts the whole
                // read rather than skipping the row.
                var result = JsonSerializer.Deserialize<DedicatedTableExperiment.Result>(reader.GetString(6), _json)
                    ?? throw new InvalidDataException("A saved table measurement could not be read.");
                var shipped = false;
                // Shipped is checked only when the search passed and the route schema key, job
                // definition and learning generation were all joined; otherwise it stays false.
                if (result.Passed && !reader.IsDBNull(7) && !reader.IsDBNull(9) && !reader.IsDBNull(10))
                {
                    var state = new LayoutLearningState(reader.GetInt64(10),reader.GetInt64(11),reader.GetInt64(12)
                        ,reader.GetInt64(13),reader.GetInt64(14),reader.IsDBNull(15)?null:reader.GetString(15));
                    // If the job definition deserializes to null, the empty fallback makes the
                    // single-type check below fail.
                    var schemaType = JsonSerializer.Deserialize<JobDefinition>(reader.GetString(9), _json)?.DocumentTypes
                        .Where(type=>type.Status=="active"&&type.Name.Equals(reader.GetString(1),StringComparison.OrdinalIgnoreCase)).ToArray()
                        ?? [];
                    // A search counts as shipped only when learning is caught up with no recorded
                    // error, and exactly one active document type matches the name
                    // case-insensitively. That type's dedicated schema key must equal the route's
                    // key, and the candidate serialized with _json must equal the route's rule
                    // text. Two active types with the same name give Length 2, so the search is
                    // not shipped.
                    shipped = state.IsCaughtUp&&state.LastError==null&&schemaType.Length==1
                        &&DedicatedSchemaKey(schemaType[0])==reader.GetString(7)
                        &&JsonSerializer.Serialize(result.Candidate,_json)==reader.GetString(8);
                }
                // Column 16 holds the experiment rule only for validated searches whose experiment
                // completed; the projection is told whether the passed candidate serializes to
                // exactly that rule.
                measurements.Add(new LearningTableMeasurement(reader.GetString(0), reader.GetString(1),
                    reader.GetString(2), reader.GetString(3),
                    DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture),
                    reader.GetString(5), result.ReaderInvocations,result.Validation.Count,
                    result.Validation.Count(x=>x.ChampionRight),result.Validation.Count(x=>x.CandidateRight),
                    result.Validation.Count(x=>x.ChampionRight&&!x.CandidateRight),shipped,null,0,
                    LearningAttemptProjection.Tables(result,result.Passed&&!reader.IsDBNull(16)
                        &&JsonSerializer.Serialize(result.Candidate,_json)==reader.GetString(16))));
            }
            // The search reader is closed before the next command runs on the same connection and
            // transaction.
            reader.Close();
            using var checks = _readConnection.CreateCommand();
            checks.Transaction = transaction;
            checks.CommandText = """
                SELECT session_id,document_type,evidence_key,recorded_at,outcome,stage,documents_read,reader_calls,trials_json
                FROM learning_table_checks WHERE job_id=$job ORDER BY recorded_at DESC LIMIT $limit;
                """;
            checks.Parameters.AddWithValue("$job", jobId);
            checks.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 100));
            using var checkReader = checks.ExecuteReader();
            while (checkReader.Read())
            {
                // A null trials column yields no attempts; otherwise the trials are projected with
                // a flag that is true when the stage equals TrainingState.
                var attempts=checkReader.IsDBNull(8)?new LearningAttemptMeasurement[0]
                    :LearningAttemptProjection.HeldTableRepairs(
                        JsonSerializer.Deserialize<TableRepairExperiment.Measurement[]>(checkReader.GetString(8),_json)
                        ??throw new InvalidDataException("A saved table check could not be read."),
                        checkReader.GetString(5)==TrainingState);
                // Check rows have no layout and no validation counts, so those fields are blank or
                // zero, and shipped is always false.
                measurements.Add(new(
                    checkReader.GetString(0), checkReader.GetString(1), "", checkReader.GetString(2),
                    DateTimeOffset.Parse(checkReader.GetString(3), CultureInfo.InvariantCulture),
                    checkReader.GetString(4), checkReader.GetInt32(7), 0, 0, 0, 0, false,checkReader.GetString(5),
                    checkReader.GetInt32(6), attempts));
            }
            checkReader.Close();
            using var repairs = _readConnection.CreateCommand();
            repairs.Transaction = transaction;
            // Only completed table-repair reservations that have a result are read. Column 6
            // reports whether an applied table-reading suggestion exists for the same field and
            // evidence key.
            repairs.CommandText = """
                SELECT r.session_id,r.field_id,r.evidence_key,r.completed_at,r.result_json,j.definition_json,
                    EXISTS(SELECT 1 FROM suggestion_candidates c WHERE c.job_id=r.job_id
                        AND c.target_field_id=r.field_id AND c.kind='table-reading' AND c.status='applied'
                        AND json_extract(c.evidence_json,'$.evidenceKey')=r.evidence_key)
                FROM learning_barcode_reservations r JOIN jobs j ON j.job_id=r.job_id
                WHERE r.job_id=$job AND json_extract(r.candidate_json,'$.kind')='table-repair'
                  AND r.completed_at IS NOT NULL AND r.result_json IS NOT NULL
                ORDER BY r.completed_at DESC LIMIT $limit;
                """;
            repairs.Parameters.AddWithValue("$job", jobId);
            repairs.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 100));
            using var repairReader = repairs.ExecuteReader();
            while (repairReader.Read())
            {
                var result = JsonSerializer.Deserialize<TableRepairExperiment.Result>(repairReader.GetString(4), _json)
                    ?? throw new InvalidDataException("A saved table-reading comparison could not be read.");
                // The document type is found by which active or inactive types declare the
                // repaired field id; unless exactly one does, the row is labelled "Line items".
                var schemaType = JsonSerializer.Deserialize<JobDefinition>(repairReader.GetString(5), _json)?.DocumentTypes
                    .Where(type=>type.Fields.Any(field=>field.Id==repairReader.GetString(1))).ToArray() ?? [];
                // Reader invocations add the comparison's reader calls to the training and
                // collateral counts, with null lists counting as zero. Validation counts come from
                // the final table comparisons.
                measurements.Add(new(repairReader.GetString(0), schemaType.Length==1?schemaType[0].Name:"Line items", "",
                    repairReader.GetString(2), DateTimeOffset.Parse(repairReader.GetString(3),CultureInfo.InvariantCulture), result.Outcome,
                    result.ReaderCalls+(result.Training?.Count??0)+(result.Collateral?.Count??0),result.Final.Count,
                    result.Final.Count(x=>x.Table.BeforeRight),result.Final.Count(x=>x.Table.AfterRight),
                    result.Final.Count(x=>x.Table.BeforeRight&&!x.Table.AfterRight),false,"final-repair",result.Final.Count,
                    LearningAttemptProjection.TableRepairs(result,result.Outcome=="validated"
                        &&(result.Adopted??repairReader.GetInt32(6)==1))));
            }
            // The ordinal evidence-key tiebreak keeps the order stable for rows recorded at the
            // same instant.
            return measurements.OrderByDescending(x=>x.RecordedAt).ThenBy(x=>x.EvidenceKey,StringComparer.Ordinal)
                .Take(Math.Clamp(limit,1,100)).ToArray();
        }
    }

    /// <summary>
    /// The three collections start empty, are filled by ScoreAcceptance inside the snapshot, and
    /// are only read afterwards, so LearnedToday must be computed after the card.
    /// </summary>
    internal AcceptanceScorecard GetAcceptanceScorecard(string jobId)
    {
        using var lookups = OpenLookupSnapshotPlanQuietly(jobId);
        var documents = new Dictionary<string, (string JobId, bool ServerOutboundOptIn)>(StringComparer.Ordinal);
        var gaps = new List<CaseConfirmedGap>();
        var fields = new List<CaseFieldEvidence>();
        // ReadSnapshot supplies the connection and transaction, so evidence loading and scoring
        // share one snapshot.
        var card = ReadSnapshot((connection, transaction) => ScoreAcceptance(connection, transaction,
            LoadBarrageEvidence(connection, transaction, jobId), lookups, documents, gaps, fields));
        return card with
        {
            LearnedToday = CaseLearnedToday(jobId, documents, gaps, fields)
        };
    }

    /// <summary>
    /// Unlike the instance method, this runs ScoreAcceptance with no transaction and no lookup plan
    /// on the caller's connection.
    /// </summary>
    internal static AcceptanceScorecard ScoreAcceptanceReadOnly(SqliteConnection connection, string jobId, JsonSerializerOptions json)
    {
        var documents = new Dictionary<string, (string JobId, bool ServerOutboundOptIn)>(StringComparer.Ordinal);
        var gaps = new List<CaseConfirmedGap>();
        var fields = new List<CaseFieldEvidence>();
        var card = ScoreAcceptance(connection, null, ReadBarrageEvidenceReadOnly(connection,jobId,json), null,
            documents, gaps, fields);
        // Case documents are read lazily through this callback, which opens its own deferred
        // transaction on each call.
        return card with{LearnedToday=CaseLearnedToday(documents,gaps,fields,(needed,asked)=>
        {
            using var transaction=connection.BeginTransaction(true);
            return ReadCaseDocuments(connection,transaction,jobId,needed,asked,null,true);
        })};
    }

    internal static IReadOnlyList<string> NeighbourStudyReadOnly(SqliteConnection connection, string jobId, JsonSerializerOptions json)
    {
        var fields = new List<CaseFieldEvidence>();
        // Only the side effect on fields is used; the scorecard is discarded, and null documents
        // and gaps are passed in.
        ScoreAcceptance(connection,null,ReadBarrageEvidenceReadOnly(connection,jobId,json),null,null,null,fields);
        return NeighbourStudy(fields);
    }

    /// <summary>
    /// Fresh reads are scored only against the job part of the barrage evidence and the given truth
    /// file.
    /// </summary>
    internal static FreshReadScore FreshReadsReadOnly(SqliteConnection connection, string jobId,
        string truthFile, JsonSerializerOptions json) =>
        ScoreFreshReads(connection,null,ReadBarrageEvidenceReadOnly(connection,jobId,json).Job,truthFile);
}
