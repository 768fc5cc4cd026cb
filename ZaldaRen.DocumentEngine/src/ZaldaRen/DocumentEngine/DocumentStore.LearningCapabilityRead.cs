/*
 * Builds a job's learning-capability report and caches it in SQLite under an evidence key hashed
 * from the job's current learning state. A read-locked pass takes a snapshot of that state,
 * compares the key with the stored report and loads the document-type and field areas. While
 * learning work is pending, it returns a report marked "checking" instead of measuring. Otherwise
 * it measures a fresh report and stores it under the write lock only if the snapshot still matches
 * the database. ReadLayoutImprovementUse and LearnerFailures are separate helpers.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>Count users and exact uses atomically. The compound FK binds the use to the adopted-map state.</summary>
    (int laws,int uses)ReadLayoutImprovementUse(string jobId)
    {
        // A use counts only if its tuning measured labels and did not lower fitness, was adopted
        // after the latest document-type reset, and its document still has that type and layout.
        // With no reset, the COALESCE compares against '', so any non-empty adopted_at passes.
        using var cmd=_readConnection.CreateCommand(); cmd.CommandText="""
            SELECT COUNT(DISTINCT u.adopted_at), COUNT(*)
            FROM learning_layout_improvement_uses u
            JOIN job_layout_tuning t ON t.job_id=u.job_id AND t.adopted_at=u.adopted_at
            JOIN batch_documents d ON d.job_id=u.job_id AND d.batch_id=u.batch_id AND d.document_id=u.document_id
            WHERE u.job_id=$job AND t.labels_measured>0 AND t.fitness_after>=t.fitness_before
              AND t.adopted_at > COALESCE((SELECT MAX(created_at) FROM learning_resets
                  WHERE job_id=$job AND scope='document-type' AND origin='reset'),'')
              AND d.document_type=u.document_type COLLATE NOCASE
              AND COALESCE(d.document_type_source,json_extract(d.document_json,'$.documentTypeSource'))='layout '||u.layout_id
              AND json_extract(d.document_json,'$.recognisedLayoutId')=u.layout_id;
            """; cmd.Parameters.AddWithValue("$job",jobId);
        // An aggregate without GROUP BY always yields one row, so a job with no matching uses
        // returns (0,0).
        using var r=cmd.ExecuteReader(); r.Read(); return (r.GetInt32(0),r.GetInt32(1));
    }
    /// <summary>
    /// Each session gets one ledger, made on its first request and returned on later calls.
    /// </summary>
    internal LearnerFailureLedger LearnerFailures(string sessionId) => _learnerFailures.GetOrAdd(sessionId,_=>new());
    public LearningCapabilityReport GetLearningCapability(string jobId)=>ReadLearningCapability(jobId);
    LearningCapabilityReport ReadLearningCapability(string jobId)
    {
        // The route proof comes from an earned status only when the case route is trained.
        // Otherwise it is built from null, and its Key still goes into the cache key.
        var route=RouteProof(CaseRouteStatusOf(jobId,null)is{Trained:true,Earned:not null}status?status.Earned:null);
        string key,definition,corrections;LearningCapabilityReport? cached;bool checking;long generation,published;
        var areas=new List<(string Type,string Field,string Kind)>();
        using(EnterRead()){
            // A single query takes every input to the evidence key at once. The last column is
            // true while membership or map generations lag their requests or an error is recorded.
            using(var state=_readConnection.CreateCommand()){state.CommandText="""
                SELECT COALESCE((SELECT definition_json FROM jobs WHERE job_id=$j), ''),
                    COALESCE((SELECT MAX(occurred_at) FROM correction_events WHERE job_id=$j), ''),
                    COALESCE((SELECT generation FROM layout_learning_state WHERE job_id=$j),0),
                    COALESCE((SELECT maps_published_generation FROM layout_learning_state WHERE job_id=$j),0),
                    (SELECT COUNT(*)||':'||IFNULL(MAX(searched_at),'') FROM searched_rules WHERE job_id=$j),
                    EXISTS(SELECT 1 FROM layout_learning_state WHERE job_id=$j AND
                        (membership_requested_generation > membership_published_generation
                         OR maps_requested_generation > maps_published_generation OR last_error IS NOT NULL));
                """;state.Parameters.AddWithValue("$j",jobId);
                using var row=state.ExecuteReader();row.Read();definition=row.GetString(0);corrections=row.GetString(1);generation=row.GetInt64(2);published=row.GetInt64(3);
                // Any change to the definition, latest correction, generations, searched-rule
                // count or time, algorithm version or route changes the SHA-256 key and so
                // invalidates the cache.
                key=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"capability-v9-route-proof|{LayoutAlgorithmVersion}|{definition}|{corrections}|{generation}|{published}|{row.GetString(4)}|{route.Key}")));checking=row.GetBoolean(5);}
            using(var cache=_readConnection.CreateCommand()){cache.CommandText="SELECT evidence_key, report_json FROM job_learning_capability WHERE job_id=$j";cache.Parameters.AddWithValue("$j",jobId);
                // A stored report is returned only if its key matches and nothing is pending.
                // Otherwise it is kept as a fallback for the checking paths.
                using var row=cache.ExecuteReader();cached=null;if(row.Read()){cached=JsonSerializer.Deserialize<LearningCapabilityReport>(row.GetString(1),_json);if(cached!=null&&row.GetString(0)==key&&!checking)return cached;}}
            using var fields=_readConnection.CreateCommand();
            fields.CommandText="""
                SELECT t.name, COALESCE(f.name,''), COALESCE(f.kind,'')
                FROM job_document_types t LEFT JOIN job_fields f
                  ON f.job_id=t.job_id AND f.type_id=t.type_id
                WHERE t.job_id=$j;
                """;fields.Parameters.AddWithValue("$j",jobId);
            // The LEFT JOIN gives a type with no fields one row with empty Field and Kind. That
            // row counts toward document types but not toward fields.
            using var f=fields.ExecuteReader();while(f.Read())areas.Add((f.GetString(0),f.GetString(1),f.GetString(2)));
        }
        // The areas query still runs before this, but the previous report is reused here,
        // relabelled.
        if(checking&&cached!=null)return cached with{EvaluationState="checking"};
        if(checking)
        {
            var waiting=new List<LearningCapabilityArea>();
            // Areas with a zero count are skipped. Because the count fills both count slots, two
            // types give ("Document type",20,2,2,0,0). Document breaks are always added with count
            // 1.
            void Waiting(string name,int weight,int count){if(count>0)waiting.Add(new LearningCapabilityArea(name,weight,count,count,0,0));}
            Waiting("Document type",20,areas.Select(f=>f.Type).Distinct().Count());
            Waiting("Field values",35,areas.Count(f=>f.Field!=""&&!f.Kind.Equals("line-items",StringComparison.OrdinalIgnoreCase)&&!f.Kind.Equals("document-type",StringComparison.OrdinalIgnoreCase)));
            Waiting("Line items",35,areas.Count(f=>f.Kind.Equals("line-items",StringComparison.OrdinalIgnoreCase)));Waiting("Document breaks",10,1);
            return MeasureLearningCapability(waiting,"checking");
        }
        // checking is always false here.
        var report=MeasureLearningCapabilityOf(jobId,areas,route,checking,true);
        // The insert runs only if the definition, corrections and generations still equal the
        // snapshot and nothing is pending, so a change made during measurement stores nothing.
        if(!checking)using(Enter("ReadLearningCapability"))using(var write=_connection.CreateCommand()){
            write.CommandText="""
                INSERT INTO job_learning_capability(job_id,evidence_key,report_json)
                SELECT $j,$k,$r
                WHERE COALESCE((SELECT definition_json FROM jobs WHERE job_id=$j),'')=$definition
                  AND COALESCE((SELECT MAX(occurred_at) FROM correction_events WHERE job_id=$j),'')=$corrections
                  AND COALESCE((SELECT generation FROM layout_learning_state WHERE job_id=$j),0)=$generation
                  AND COALESCE((SELECT maps_published_generation FROM layout_learning_state WHERE job_id=$j),0)=$published
                  AND NOT EXISTS(SELECT 1 FROM layout_learning_state WHERE job_id=$j AND
                    (membership_requested_generation>membership_published_generation
                     OR maps_requested_generation>maps_published_generation OR last_error IS NOT NULL))
                ON CONFLICT(job_id) DO UPDATE SET evidence_key=excluded.evidence_key,report_json=excluded.report_json;
                """;
            write.Parameters.AddWithValue("$j",jobId);write.Parameters.AddWithValue("$k",key);write.Parameters.AddWithValue("$r",JsonSerializer.Serialize(report,_json));write.Parameters.AddWithValue("$definition",definition);write.Parameters.AddWithValue("$corrections",corrections);write.Parameters.AddWithValue("$generation",generation);write.Parameters.AddWithValue("$published",published);
            // Zero rows written means the state moved. The caller gets the older cached report, or
            // else this one, marked "checking".
            if(write.ExecuteNonQuery()==0)return(cached??report)with{EvaluationState="checking"};
        }
        return report;
    }
}
