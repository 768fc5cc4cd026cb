/*
 * Holds the job-definition rules and page bookkeeping of the document store. A job definition is
 * fingerprinted by serializing a normalized copy, validated by throwing InvalidDataException with
 * user-facing messages, and guarded against newly duplicated type names. Small normalizers map
 * free-text settings onto fixed vocabularies with defaults. The boundary code gathers page numbers
 * of deleted documents from stored document JSON and repoints boundary observations that still
 * name a deleted page at the visible page before.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// The fingerprint is the JSON of a copy with schema versions and timestamps zeroed and an
    /// empty suppressed-suggestions list turned into null, so empty and absent match. Types and
    /// their fields are sorted by Position, so storage order alone does not change it, but Position
    /// values are still serialized, so moving an item does.
    /// </summary>
    private string JobFingerprint(JobDefinition job)
    {
        // Identity and bookkeeping are not pattern definition — hashing them
        // would reopen a job for no change.
        JobDefinition identity=job with{SchemaVersion=0,CreatedAt=default,
            UpdatedAt=default,
            SuppressedSuggestions=job.SuppressedSuggestions is {Count:>0}
                ?job.SuppressedSuggestions:null,
            // Only pattern definition belongs in the fingerprint.
            DocumentTypes=job.DocumentTypes.OrderBy(type=>type.Position)
                .Select(type=>type with
                {
                    SchemaVersion=0,
                    Fields=type.Fields.OrderBy(field=>field.Position).ToList()
                }).ToList()};
        return JsonSerializer.Serialize(identity,_json);
    }

    /// <summary>
    /// Groups requested types by trimmed name ignoring case, collects the ids of existing types
    /// with that name for each group of two or more, and throws if any member is missing from them.
    /// Example: existing types a and b, both named Invoice, may stay, but a new c named "invoice "
    /// is refused. With no existing job, every duplicate is refused.
    /// </summary>
    private static void RefuseNewSharedTypeName(JobDefinition? existing,
        JobDefinition requested)
    {
        foreach(var group in requested.DocumentTypes.GroupBy(
            type=>type.Name.Trim(),StringComparer.OrdinalIgnoreCase))
        {
            if(group.Count()<2)continue;
            var before=(existing?.DocumentTypes??[])
                .Where(type=>SameTypeName(type.Name,group.Key))
                .Select(type=>type.Id)
                .ToHashSet(StringComparer.Ordinal);
            // Only names that just became shared are refused; a job that
            // already had the collision is not trapped by an unrelated edit.
            if(!group.All(type=>before.Contains(type.Id)))
                throw new InvalidDataException(
                    $"Another document type in this job is already called \"{group.Key}\". Give this one a different name.");
        }
    }

    /// <summary>
    /// Unlike RefuseNewSharedTypeName, this returns the message instead of throwing, and null when
    /// no type with another id shares the name. It does not ask whether the collision is new.
    /// </summary>
    private static string? SharedTypeNameReason(JobDefinition job,
        JobDocumentTypeDefinition type)
    {
        if(!job.DocumentTypes.Any(other=>other.Id!=type.Id
            &&SameTypeName(other.Name,type.Name)))return null;
        return $"Another document type in this job is also called \"{type.Name.Trim()}\", and the two share what they learned. Give this one a different name first.";
    }

    private static void ValidateJob(JobDefinition job)
    {
        // Id length is checked untrimmed, while the 160-character name limit applies after
        // trimming, so padding around a name does not count.
        if(string.IsNullOrWhiteSpace(job.Id)||job.Id.Length>128)
            throw new InvalidDataException("Job identity is required.");
        if(string.IsNullOrWhiteSpace(job.Name)||job.Name.Trim().Length>160)
            throw new InvalidDataException("Job name must contain 1 to 160 characters.");
        // Type ids are compared ordinally, so ids differing only in case are distinct.
        if(job.DocumentTypes.Select(type=>type.Id).Distinct(StringComparer.Ordinal).Count()
            !=job.DocumentTypes.Count)
            throw new InvalidDataException("Document type identities must be unique within a job.");
        foreach(JobDocumentTypeDefinition type in job.DocumentTypes)
        {
            if(string.IsNullOrWhiteSpace(type.Id)||string.IsNullOrWhiteSpace(type.Name))
                throw new InvalidDataException("Every document type requires an identity and name.");
            if(type.Fields.Select(field=>field.Id).Distinct(StringComparer.Ordinal).Count()
                !=type.Fields.Count)
                throw new InvalidDataException($"Field identities must be unique within document type \"{type.Name}\".");
            if(type.Fields.Any(field=>string.IsNullOrWhiteSpace(field.Id)
                ||string.IsNullOrWhiteSpace(field.Name)))
                throw new InvalidDataException($"Every field in document type \"{type.Name}\" requires an identity and name.");
            foreach(JobFieldDefinition field in type.Fields.Where(
                field=>!string.IsNullOrWhiteSpace(field.ValuePattern)))
            {
                if(field.ValuePattern.Length>256)
                    throw new InvalidDataException(
                        $"The expected format for \"{field.Name}\" is too long.");
                try
                {
                    // The pattern is compiled only to prove it parses and the Regex is then
                    // discarded. A syntax error surfaces as ArgumentException and is rewrapped
                    // below with the field name.
                    _=new System.Text.RegularExpressions.Regex(
                        field.ValuePattern,
                        System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                        TimeSpan.FromMilliseconds(100));
                }
                catch(ArgumentException ex)
                {
                    throw new InvalidDataException(
                        $"The expected format for \"{field.Name}\" is invalid.",ex);
                }
                if((field.FormatExample?.Length??0)>128)
                    throw new InvalidDataException(
                        $"The format example for \"{field.Name}\" is too long.");
            }
            foreach(JobFieldDefinition field in type.Fields)
            {
                // A table plan is allowed only on a line-items field, which then has the plan
                // validate itself.
                if(field.TableReadingPlan is{} plan)
                {
                    if(field.Kind!="line-items")
                        throw new InvalidDataException("Table plans belong only to tables.");
                    plan.Validate();
                }
                if((field.DefaultValue?.Length??0)>4096)
                    throw new InvalidDataException(
                        $"The default value for \"{field.Name}\" is too long.");
                // Length is checked before kind, so an oversized default on a table reports its
                // length first.
                if(!string.IsNullOrWhiteSpace(field.DefaultValue)
                    &&field.Kind is "line-items" or "document-type")
                    throw new InvalidDataException(
                        "Default values apply to individual fields, not tables or document types.");
                // Every entry point (job save, AI suggestions) funnels
                // through here, so a request outside what the feature may
                // express fails the same way everywhere.
                if(AskAi.Refusal(field) is {} aiRefusal)
                    throw new InvalidDataException(aiRefusal);
            }
            // Lookups are checked per type, so a lookup source must be a field of the same
            // document type.
            ValidateLookupAssignments(type);
        }
    }

    private static void ValidateLookupAssignments(JobDocumentTypeDefinition type)
    {
        // ToDictionary would throw ArgumentException on a repeated id, and ValidateJob has already
        // refused those before calling here.
        var fields=type.Fields.ToDictionary(
            field=>field.Id,StringComparer.Ordinal);
        // Collects fields that take their value from another field, meaning those with an
        // assignment whose source is set and is not the field itself. These may not serve as a
        // source.
        HashSet<string> lookedUpFields=type.Fields.Where(field=>
                LookupApplication.Assignments(field).Any(assignment=>
                    !string.IsNullOrWhiteSpace(assignment.SourceFieldId)
                    &&!assignment.SourceFieldId.Equals(field.Id,
                        StringComparison.Ordinal)))
            .Select(field=>field.Id)
            .ToHashSet(StringComparer.Ordinal);
        foreach(JobFieldDefinition field in type.Fields)
        {
            foreach(FieldLookupAssignment assignment in
                LookupApplication.Assignments(field))
            {
                string behaviour=NormalizeNoMatchBehaviour(
                    assignment.NoMatchBehaviour);
                // The raw behaviour, trimmed and lowercased with null read as keep, must equal
                // what NormalizeNoMatchBehaviour returns, so text the normalizer would rewrite is
                // rejected rather than silently replaced.
                if(behaviour!=(assignment.NoMatchBehaviour?.Trim().ToLowerInvariant()??"keep"))
                    throw new InvalidDataException($"\"{field.Name}\" has an unrecognized no-match behaviour. Use keep, blank, or review.");
                string? lookupField=assignment.SourceFieldId;
                // A blank or self-referencing source needs no further checks.
                if(string.IsNullOrWhiteSpace(lookupField)||lookupField.Equals(field.Id,
                    StringComparison.Ordinal))continue;
                if(!fields.ContainsKey(lookupField))
                    throw new InvalidDataException($"The field \"{field.Name}\" looks up is not part of document type \"{type.Name}\".");
                // Example: if B looks up from A and C looks up from B, B is in the set and C is
                // refused, while C looking up from A is allowed.
                if(lookedUpFields.Contains(lookupField))
                    throw new InvalidDataException($"\"{field.Name}\" would look up a value that another lookup fills in. Chained lookups are not supported.");
            }
        }
    }

    private static string? NullIfWhiteSpace(string? value)
        => string.IsNullOrWhiteSpace(value)?null:value.Trim();

    /// <summary>
    /// Returns the trimmed lowercase value when it is one of the three statuses, else the fallback:
    /// " Active " gives active, while null or paused gives the fallback.
    /// </summary>
    private static string NormalizeStatus(string? value,string fallback)
    {
        string? normalized=value?.Trim().ToLowerInvariant();
        return normalized is "provisional" or "active" or "archived"?
            value!.Trim().ToLowerInvariant():fallback;
    }

    /// <summary>
    /// Same shape as NormalizeStatus, with scan returned for null, blank or unknown input.
    /// </summary>
    private static string NormalizeBootstrapMode(string? value)
    {
        string? normalized=value?.Trim().ToLowerInvariant();
        return normalized is "scan" or "folder" or "sample-scan"
            or "manual" or "import" or "content-central"?
            value!.Trim().ToLowerInvariant():"scan";
    }

    /// <summary>
    /// Same shape as NormalizeStatus, with automatic returned for null, blank or unknown input.
    /// </summary>
    private static string NormalizeSeparationMode(string? value)
    {
        string? normalized=value?.Trim().ToLowerInvariant();
        return normalized is "automatic" or "automatic-barcode"
            or "existing-barcode" or "zaldaren-separator"
            or "file-per-document"?value!.Trim().ToLowerInvariant():"automatic";
    }

    /// <summary>
    /// A value of exactly a hash and six hex digits is returned unchanged, case included. Anything
    /// else, including null or a three-digit form, becomes the default colour.
    /// </summary>
    private static string NormalizeAccent(string? value) =>
        System.Text.RegularExpressions.Regex.IsMatch(value??"",
            "^#[0-9a-fA-F]{6}$")?value!:"#167a8b";

    /// <summary>
    /// Returns the right-hand page numbers of the boundary observations it rewrote. A read outside
    /// any transaction returns an empty list when the batch has no deleted documents; otherwise the
    /// deleted set is read again inside the transaction that performs the updates.
    /// </summary>
    private IReadOnlyList<int> RecordVisiblePagesBefore(string jobId,string batchId,
        IReadOnlyList<DocumentResult> documents)
    {
        using var guard=Enter(nameof(RecordVisiblePagesBefore));
        var record=new List<int>();
        if(DeletedPageNumbers(_connection,null,batchId).Count==0)return record;

        using var transaction=_connection.BeginTransaction();
        var deleted=DeletedPageNumbers(_connection,transaction,batchId);
        foreach(DocumentResult document in documents)
        {
            // Walks adjacent page pairs from index 1, so a one-page document has no boundary to
            // check.
            for(int index=1;index<document.Pages.Count;index++)
            {
                var before=document.Pages[index-1];
                var boundary=document.Pages[index];
                using var command=_connection.CreateCommand();
                command.Transaction=transaction;
                command.CommandText="""
                SELECT left_page_number, features_json FROM boundary_observations
                WHERE job_id = $job AND batch_id = $batch AND right_page_number = $right;
                """;
                command.Parameters.AddWithValue("$job",jobId);
                command.Parameters.AddWithValue("$batch",batchId);
                command.Parameters.AddWithValue("$right",boundary.Number);
                int recordedLeft;string recordedFeatures;
                using(SqliteDataReader reader=command.ExecuteReader())
                {
                    // No observation for this right page means there is nothing to rewrite.
                    if(!reader.Read())continue;
                    recordedLeft=reader.GetInt32(0);
                    recordedFeatures=reader.GetString(1);
                }
                // Only an observation whose left page was deleted and differs from the visible
                // page before is rewritten. Example: a document with pages 2 and 5, next to a
                // deleted document that held 3 and 4, has an observation with right 5 and left 4;
                // 4 is deleted, so it becomes left 2 and 5 is recorded.
                if(recordedLeft==before.Number||!deleted.Contains(recordedLeft))continue;
                // Features that are not a JSON object throw here, leaving the transaction
                // uncommitted, so disposing it rolls back rows already rewritten.
                var features=JsonNode.Parse(recordedFeatures) as JsonObject
                    ?? throw new InvalidDataException("A boundary observation's features are not an object.");
                features["left"]=JsonSerializer.SerializeToNode(BoundaryObservationLeft(document,before),_json);
                // The right side's beforeHeaderTerms is replaced only when that side is itself an
                // object; otherwise only the left side changes.
                if(features["right"] is JsonObject joinSide)
                    joinSide["beforeHeaderTerms"]
                        =JsonSerializer.SerializeToNode(PageBeforeHeaderTerms(
                            document.Pages,index),_json);
                // The update keys on the same job, batch and right page as the lookup and moves
                // left_page_number and features together.
                using(var update=_connection.CreateCommand())
                {
                    update.Transaction=transaction;
                    update.CommandText="""
                    UPDATE boundary_observations SET left_page_number = $left, features_json = $features
                    WHERE job_id = $job AND batch_id = $batch AND right_page_number = $right;
                    """;
                    update.Parameters.AddWithValue("$left",before.Number);
                    update.Parameters.AddWithValue("$features",features.ToJsonString());
                    update.Parameters.AddWithValue("$job",jobId);
                    update.Parameters.AddWithValue("$batch",batchId);
                    update.Parameters.AddWithValue("$right",boundary.Number);
                    update.ExecuteNonQuery();
                }
                record.Add(boundary.Number);
            }
        }
        // Commits even when nothing was rewritten. The log line is written only for a non-empty
        // record.
        transaction.Commit();
        if(record.Count>0)
            EngineLog.Write($"Boundary: a join across a deleted document records the page before as the visible one pages={record.Count}");
        return record;
    }

    /// <summary>
    /// Unlike DeletedPageNumbers, which reads the current workflow_state, this takes the pages of
    /// every document with a row in document_deletions, whatever its state now.
    /// </summary>
    private HashSet<int> EverDeletedPageNumbers(SqliteConnection connection,
        SqliteTransaction? transaction,string batchId)
    {
        using var command=connection.CreateCommand();
        command.Transaction=transaction;
        command.CommandText="""
        SELECT d.document_json FROM batch_documents AS d
        WHERE d.batch_id = $batch AND EXISTS (SELECT 1 FROM document_deletions AS x
            WHERE x.batch_id = d.batch_id AND x.document_id = d.document_id);
        """;
        command.Parameters.AddWithValue("$batch",batchId);
        var pages=new HashSet<int>();
        using var reader=command.ExecuteReader();
        while(reader.Read())
        {
            var document=JsonSerializer.Deserialize<DocumentResult>(reader.GetString(0),_json);
            if(document is not null)pages.UnionWith(document.Pages.Select(page=>page.Number));
        }
        return pages;
    }

    private HashSet<int> DeletedPageNumbers(SqliteConnection connection,
        SqliteTransaction? transaction,string batchId)
        => PageNumbersOf(connection,transaction,batchId,
            "SELECT document_json FROM batch_documents WHERE batch_id = $batch AND workflow_state = 'deleted';");

    /// <summary>
    /// The SQL must select document_json as its first column and use the $batch parameter. Page
    /// numbers are unioned, so a page held by several documents appears once, and rows that
    /// deserialize to null add nothing.
    /// </summary>
    private HashSet<int> PageNumbersOf(SqliteConnection connection,
        SqliteTransaction? transaction,string batchId,string sql)
    {
        using var command=connection.CreateCommand();
        command.Transaction=transaction;
        command.CommandText=sql;
        command.Parameters.AddWithValue("$batch",batchId);
        var pages=new HashSet<int>();
        using var reader=command.ExecuteReader();
        while(reader.Read())
        {
            var document=JsonSerializer.Deserialize<DocumentResult>(reader.GetString(0),_json);
            if(document is not null)pages.UnionWith(document.Pages.Select(page=>page.Number));
        }
        return pages;
    }
}
