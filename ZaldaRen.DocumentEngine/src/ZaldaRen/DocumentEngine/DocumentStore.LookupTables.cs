/*
 * Keeps lookup rules and data tables in the SQLite store consistent with the fields they serve. It
 * checks whether a field's readings are the same kind of value (codes or names) as a table column.
 * It measures, rung by rung, how many recent readings a match ladder fills and how many land on a
 * row other than the one an operator's correction points to. It also refuses to delete or rename a
 * lookup or table while something still depends on it. Rule resolution and normalisation check the
 * table's job, the column names, the return count and which matching each value kind allows before
 * any matching runs. Each public method opens an Enter scope.
 */
using ZaldaRen.DocumentEngine;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore:IDisposable
{
    // Compares what a column holds with what the field has actually read. A column that
    // holds codes cannot be matched against field readings that are names. Reported here
    // rather than discovered after a pack has gone out.
    public LookupFitVerdict FieldCanMatchColumn(string jobId,string dataTableId,string column,
        string? sourceFieldName,IReadOnlyList<string>? sourceValues)
    {using var _=Enter(nameof(FieldCanMatchColumn));
     // Throws before any column work if the table belongs to another job.
     EnsureTableBelongsTo(jobId,dataTableId);
     var resolvedColumn=ResolveColumn(ReadDataTableColumns(dataTableId).Columns,column,"matched against");
     // The value kind from ColumnValueKind replaces whatever ReadColumnShape put in the shape, so
     // that result alone decides the comparison below.
     var shape=ReadColumnShape(dataTableId,resolvedColumn) with{ValueKind=ColumnValueKind(dataTableId,resolvedColumn)};
     // Supplied values win, with blank ones dropped. Stored readings are read only when
     // sourceValues is null, so an empty supplied list stays empty. No values and no field name
     // also give an empty list.
     var fieldReadings=(sourceValues?.Where(value=>!string.IsNullOrWhiteSpace(value)).ToList())
         ?? (string.IsNullOrWhiteSpace(sourceFieldName)?new List<string>():ReadFieldReadings(jobId,sourceFieldName));
     // With no readings the profile stays null, and that alone leads to the "unknown" verdict.
     var profile=fieldReadings.Count==0?null:LookupColumnProfiler.Profile(sourceFieldName??"the source field",fieldReadings);

     var sourceLabel=NullIfWhiteSpace(sourceFieldName)??"That field";
     string verdict,note,why;
     if(profile is not null)
     {
         // Value kinds are compared as plain strings, so a field profiled as "name" against a
         // "code" column is a mismatch.
         if(profile.ProposedValueKind!=shape.ValueKind)
         {
             note=$"{sourceLabel} reads as {Describe(profile.ProposedValueKind)} and \"{resolvedColumn}\" holds {Describe(shape.ValueKind)}, so no reading of that field will match a row.";
             // On a mismatch the reason comes from the column's profile. On a fit it comes from
             // the field's profile.
             why=shape.Profile.Reasons.FirstOrDefault();
             verdict="mismatch";
         }
         else
         {
             note=$"{sourceLabel} reads as {Describe(profile.ProposedValueKind)}, and so does \"{resolvedColumn}\".";
             why=profile.Reasons.FirstOrDefault();
             verdict="fits";
         }
     }
     else
     {
         note=$"Nothing has been read into {sourceLabel} yet, so there is nothing to compare \"{resolvedColumn}\" against.";
         why="Run a batch, or type a reading, and this answers.";
         verdict="unknown";
     }

     // Examples are up to four distinct readings ignoring case, so "ab12" and "AB12" count once.
     // The count is all readings, duplicates included.
     return new LookupFitVerdict(verdict,note,why,dataTableId,resolvedColumn,
         NullIfWhiteSpace(sourceFieldName),profile?.ProposedValueKind,shape.ValueKind,
         [..fieldReadings.Distinct(StringComparer.OrdinalIgnoreCase).Take(4)],
         shape.Examples,fieldReadings.Count);

     // Any kind other than "code" is described as names and text.
     static string Describe(string valueKind)=>valueKind=="code"?"codes and identifiers":"names and text";
    }

    // The most recent readings of this field across the whole job, not one batch.
    // readingCount bounds how many are read back: 40 by default, 2,000 at most.
    public LookupCostReport MeasureRecentReadings(string jobId,string sourceFieldName,
        string? ruleId,LookupRuleDefinition? inlineRule,int? readingCount)
    {LookupRuleDefinition rule;
     LookupTableSnapshot snapshot;
     List<(string Value,string? Alternative)> recent;
     // Only resolving the rule, reading the snapshot and reading the recent readings happen inside
     // the Enter scope. All matching below runs after it closes.
     using(Enter(nameof(MeasureRecentReadings)))
     {rule=ResolveLookupRule(jobId,ruleId,inlineRule);
      snapshot=ReadLookupSnapshot(rule);
      // A null count reads 40, 0 reads 1, and 5000 reads 2000.
      recent=ReadRecentReadings(jobId,sourceFieldName,Math.Clamp(readingCount??40,1,2000));
     }

     // Honest about empty. The cost of a ladder on readings that do not exist yet is
     // not zero, it is unknown, so the table is measured against itself instead.
     if(recent.Count==0)
     {var simulated=LookupSelfValidation.Validate(snapshot,rule.DataTableId,rule.FindColumn,
         [..rule.Returns.Select(entry=>entry.Column)],rule.MatchLadder);
      // Each simulated rung becomes one cost row. Its total is the simulated reading count, and it
      // is enabled when IsRunning says the rung runs under this rule's ladder.
      var fullCost=simulated.Rungs.Select(rung=>new LookupRungCost(rung.Rung,
          LookupSelfValidation.IsRunning(rung.Rung,rule.MatchLadder),rung.Recovered,
          simulated.SimulatedReadingCount,rung.WrongMatch,
          $"{MatchingLabel(rung.Rung)} recovers {rung.RecoveryRate:P0} of the table's own values read back with glyphs misread.")).ToList();
      // The last enabled rung in list order supplies the headline totals. With no enabled rung,
      // filled and wrong rows are 0 and unfilled equals the whole simulated count.
      var costOfSearch=fullCost.LastOrDefault(rung=>rung.Enabled);
      return new LookupCostReport(NullIfWhiteSpace(rule.Id),sourceFieldName,"table-simulation",
          simulated.SimulatedReadingCount,costOfSearch?.Filled??0,
          simulated.SimulatedReadingCount-(costOfSearch?.Filled??0),
          costOfSearch?.WrongRows??0,fullCost,
          [$"This job has not read \"{sourceFieldName}\" yet, so the table was measured against itself instead.",
              ..(simulated.Sentences??simulated.Notes)]);
     }

     // Each entry pairs a rung with the ladder to match with and whether that rung is running.
     // Every rung is measured below, running or not.
     var ladders=LookupSelfValidation.CumulativeLadders(snapshot.ValueKind,rule.MatchLadder);
     var costs=new List<LookupRungCost>();

     // Which row a reading should land on is known only where an operator corrected it.
     var corrected=recent.Count(reading=>reading.Alternative is not null);

     foreach(var (rung,ladder,running) in ladders)
     {
         int filled=0,wrongRows=0;
         foreach(var (value,alternative) in recent)
         {
             var chosen=LookupMatcher.Match(snapshot,value,ladder);
             // Any outcome other than "matched" leaves the reading unfilled and uncounted.
             if(chosen.Outcome is not "matched")continue;
             filled++;
             if(alternative is null)continue;
             // The correction is matched with the same ladder, so "right row" means the row this
             // rung would choose for the corrected text.
             var shouldHave=LookupMatcher.Match(snapshot,alternative,ladder);
             // A reading is wrong only if its correction also matches, on a different row,
             // returning different values. Reading "AB-12" on row 3 with correction "AB-13" on row
             // 7 is still not wrong if both rows return the same values. A correction that matches
             // nothing is never counted.
             if(shouldHave.Outcome=="matched"
                 && shouldHave.RowNumber!=chosen.RowNumber && !SameAnswer(shouldHave,chosen))
             {
                 wrongRows++;
             }
         }

         costs.Add(new LookupRungCost(rung,running,filled,recent.Count,wrongRows,
             $"{MatchingLabel(rung)} fills {filled} of {recent.Count}"
             +(wrongRows switch{1=>" · 1 wrong row.",0=>" · no wrong rows.",_=>$" · {wrongRows} wrong rows."})));
     }

     // As in the simulation branch, the last enabled rung supplies the report's filled, unfilled
     // and wrong-row totals.
     var costOfSearch2=costs.LastOrDefault(cost=>cost.Enabled);
     return new LookupCostReport(NullIfWhiteSpace(rule.Id),sourceFieldName,"field-readings",
         recent.Count,costOfSearch2?.Filled??0,recent.Count-(costOfSearch2?.Filled??0),
         costOfSearch2?.WrongRows??0,costs,
         [$"Measured on the last {recent.Count} readings of \"{sourceFieldName}\" across this job, not on one batch.",
             corrected==0
                 ?"None of them have been corrected yet, so no reading can be shown to have matched the wrong row."
                 :$"{corrected} of them have been corrected by an operator, which is where a wrong row can be counted at all."]);

     // Two matches give the same answer when both carry returns and their projection keys are
     // equal ignoring case. A null Returns on either side means "not the same", so a different row
     // counts as wrong.
     static bool SameAnswer(LookupMatch left,LookupMatch right)
     {
         if(left.Returns is null||right.Returns is null)return false;
         return string.Equals(LookupMatcher.ProjectionKey([..left.Returns.Select(entry=>entry.Value)]),
             LookupMatcher.ProjectionKey([..right.Returns.Select(entry=>entry.Value)]),
             StringComparison.OrdinalIgnoreCase);
     }
    }

    // Values recorded for a field, the operator's correction where one was made, up to 20,000 rows.
    List<string> ReadFieldReadings(string jobId,string fieldName)
    {var result=new List<string>();
     using var command=_connection.CreateCommand();
     // The verified value is used unless it is NULL or empty, then the predicted value. There is
     // no ORDER BY, so which rows fall under the 20,000 cap is not fixed.
     command.CommandText="""
SELECT COALESCE(NULLIF(verified_value, ''), predicted_value)
FROM field_value_observations
WHERE job_id = $jobId AND field_name = $fieldName
LIMIT $limit;
""";
     command.Parameters.AddWithValue("$jobId",jobId);
     command.Parameters.AddWithValue("$fieldName",fieldName);
     command.Parameters.AddWithValue("$limit",20000);
     using var reader=command.ExecuteReader();
     while(reader.Read())
     {var value=reader.IsDBNull(0)?null:reader.GetString(0);
      // Blank and whitespace-only values are dropped after reading, so the list can be shorter
      // than the rows returned.
      if(!string.IsNullOrWhiteSpace(value))result.Add(value);
     }
     return result;}

    // The most recent readings of a field across the whole job, paired with what an
    // operator put in their place where one was made. The pairing is what makes a count
    // of "wrong" possible at all: a reading on its own has no known right answer, so
    // nothing here invents one. Corrections that recorded the same text as the reading
    // have learned nothing and are reported as having no alternative.
    List<(string Value,string? Alternative)> ReadRecentReadings(string jobId,string fieldName,int limit)
    {using var command=_connection.CreateCommand();
     // Rows with a NULL predicted value fail the TRIM comparison too, which is why column 0 is
     // read without a null check. Rows come back highest rowid first.
     command.CommandText="""
SELECT predicted_value, verified_value
FROM field_value_observations
WHERE job_id = $jobId AND field_name = $fieldName AND TRIM(predicted_value) <> ''
ORDER BY rowid DESC
LIMIT $limit;
""";
     command.Parameters.AddWithValue("$jobId",jobId);
     command.Parameters.AddWithValue("$fieldName",fieldName);
     command.Parameters.AddWithValue("$limit",limit);
     using var reader=command.ExecuteReader();
     var result=new List<(string,string?)>();
     while(reader.Read())
     {var value=reader.GetString(0);
      var corrected=reader.IsDBNull(1)?null:reader.GetString(1);
      // A correction equal to the reading is dropped case-sensitively: predicted "AB12" with
      // verified "AB12" gives null, but verified "ab12" is kept.
      result.Add((value,string.IsNullOrWhiteSpace(corrected)
          ||string.Equals(corrected,value,StringComparison.Ordinal)?null:corrected));
     }
     return result;
    }

    /// <summary>
    /// Returns true on success and throws InvalidDataException otherwise.
    /// </summary>
    public bool DeleteLookupRule(string jobId,string ruleId)
    {using var _=Enter(nameof(DeleteLookupRule));
     // A lookup cannot be removed while a field still draws from it. The same walk names
     // the field, so the operator is pointed straight at the place to change first.
     var job=ReadJob(null,jobId);
     // An unknown job yields no users, so the DELETE still runs and then finds nothing to remove.
     // Rule ids are compared ordinally against every field's assignments.
     var users=job is null?new List<(JobDocumentTypeDefinition Type,JobFieldDefinition Field)>()
         :job.DocumentTypes.SelectMany(type=>type.Fields.Select(field=>(Type:type,Field:field)))
             .Where(entry=>LookupApplication.Assignments(entry.Field)
                 .Any(assignment=>ruleId.Equals(assignment.RuleId,StringComparison.Ordinal)))
             .ToList();
     if(users.Count>0)
         throw new InvalidDataException($"This lookup is still used by {string.Join(", ",users.Select(entry=>$"\"{entry.Type.Name} · {entry.Field.Name}\""))}. Change {(users.Count==1?"that field":"those fields")} first.");
     using var command=_connection.CreateCommand();
     command.CommandText="DELETE FROM lookup_rules WHERE rule_id = $ruleId AND job_id = $jobId;";
     command.Parameters.AddWithValue("$ruleId",ruleId);
     command.Parameters.AddWithValue("$jobId",jobId);
     // Zero rows means the rule is missing or belongs to another job. Both give the same message.
     if(command.ExecuteNonQuery()!=1)throw new InvalidDataException("That lookup no longer exists.");
     return true;
    }

    public bool DeleteDataTable(string jobId,string dataTableId)
    {using var _=Enter(nameof(DeleteDataTable));
     // Lookups take their columns from here, so the table cannot be removed under one.
     // This says so first, in language somebody can act on.
     EnsureTableBelongsTo(jobId,dataTableId);
     // The message names each lookup that uses this table. All of them must go before the table
     // can be removed.
     var using_=ReadRuleNamesUsing(dataTableId);
     if(using_.Count>0)
         throw new InvalidDataException($"This table is still used by {string.Join(", ",using_.Select(name=>$"\"{name}\""))}. Remove {(using_.Count==1?"that lookup":"those lookups")} first.");
     using var command=_connection.CreateCommand();
     command.CommandText="DELETE FROM data_tables WHERE data_table_id = $id AND job_id = $jobId;";
     command.Parameters.AddWithValue("$id",dataTableId);
     command.Parameters.AddWithValue("$jobId",jobId);
     // Zero rows affected covers a table removed since the job check above.
     if(command.ExecuteNonQuery()!=1)throw new InvalidDataException("That data table no longer exists.");
     return true;
    }

    // A list's name is the only thing about it that can be wrong without the rows being so.
    public bool RenameDataTable(string jobId,string dataTableId,string name)
    {var trimmed=NullIfWhiteSpace(name)??throw new InvalidDataException("The list needs a name.");
     if(trimmed.Length>160)throw new InvalidDataException("The list name must be 160 characters or fewer.");
     using var _=Enter(nameof(RenameDataTable));
     // The duplicate check and the update share one transaction. Any throw disposes it
     // uncommitted, rolling back.
     using var transaction=_connection.BeginTransaction();
     using(var duplicate=_connection.CreateCommand())
     {duplicate.Transaction=transaction;
      // The table's own row is excluded and the compare is NOCASE. Renaming "Parts" to "PARTS" is
      // allowed, but another table named "parts" blocks it.
      duplicate.CommandText="""
SELECT 1 FROM data_tables
WHERE job_id = $jobId AND data_table_id <> $id AND name = $name COLLATE NOCASE LIMIT 1;
""";
      duplicate.Parameters.AddWithValue("$jobId",jobId);
      duplicate.Parameters.AddWithValue("$id",dataTableId);
      duplicate.Parameters.AddWithValue("$name",trimmed);
      if(duplicate.ExecuteScalar()is not null)
          throw new InvalidDataException("This job already has a list named \""+trimmed+"\".");
     }
     using(var command=_connection.CreateCommand())
     {command.Transaction=transaction;
      command.CommandText="UPDATE data_tables SET name = $name WHERE data_table_id = $id AND job_id = $jobId;";
      command.Parameters.AddWithValue("$name",trimmed);
      command.Parameters.AddWithValue("$id",dataTableId);
      command.Parameters.AddWithValue("$jobId",jobId);
      if(command.ExecuteNonQuery()!=1)throw new InvalidDataException("That data table no longer exists.");
     }
     transaction.Commit();
     return true;
    }

    LookupRuleDefinition ResolveLookupRule(string jobId,string? ruleId,LookupRuleDefinition? inlineRule)
    {
        // An inline rule takes precedence over ruleId. It is normalised without requiring a name,
        // so an unsaved rule can be measured.
        if(inlineRule is not null)
        {
            var normalised=NormalizeLookupRule(jobId,inlineRule,false);
            EnsureRuleColumnIndexes(normalised);
            return normalised;
        }
        // The stored rule is found by exact ordinal id. A null or unknown id with no inline rule
        // throws.
        var stored=ListLookupRules(jobId).FirstOrDefault(rule=>rule.Id.Equals(ruleId,StringComparison.Ordinal))
            ?? throw new InvalidDataException("That lookup no longer exists.");
        EnsureRuleColumnIndexes(stored);
        return stored;
    }

    void EnsureRuleColumnIndexes(LookupRuleDefinition rule)
    {
        EnsureTableBelongsTo(rule.JobId,rule.DataTableId);
        EnsureColumnIndex(rule.DataTableId,rule.FindColumn);
    }
    /// <summary>
    /// The owning job comes from ReadDataTableColumns and is compared ordinally.
    /// </summary>
    void EnsureTableBelongsTo(string jobId,string dataTableId)
    {if(!ReadDataTableColumns(dataTableId).JobId.Equals(jobId,StringComparison.Ordinal))
         throw new InvalidDataException("That data table belongs to a different job.");
    }
    LookupRuleDefinition NormalizeLookupRule(string jobId,LookupRuleDefinition requested,bool requireName=true)
    {
        // When requireName is false a blank name becomes an empty string.
        var name=NullIfWhiteSpace(requested.Name)??(requireName?throw new InvalidDataException("The lookup needs a name."):string.Empty);
        if(name.Length>160)throw new InvalidDataException("The lookup name must be 160 characters or fewer.");
        var table=ReadDataTableColumns(requested.DataTableId);
        if(!table.JobId.Equals(jobId,StringComparison.Ordinal))throw new InvalidDataException("That data table belongs to a different job.");
        var findColumn=ResolveColumn(table.Columns,requested.FindColumn,"matched against");
        // The is-not pattern covers both a null and an empty Returns list.
        if(requested.Returns?.Count is not > 0)throw new InvalidDataException("The lookup needs at least one column to return.");
        if(requested.Returns.Count>MaxRuleReturns)
            throw new InvalidDataException($"A lookup can fill at most {MaxRuleReturns} fields from one row.");
        // Field names are trimmed, null becomes empty, and empty names are left out of the
        // duplicate-field check.
        var returns=requested.Returns.Select(entry=>new LookupReturn(
            ResolveColumn(table.Columns,entry.Column,"returned"),
            entry.FieldName?.Trim()??string.Empty,
            NullIfWhiteSpace(entry.FieldId))).ToList();
        var duplicateField=returns.Where(entry=>entry.FieldName.Length>0)
            .GroupBy(entry=>entry.FieldName,StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group=>group.Count()>1);
        if(duplicateField is not null)
            throw new InvalidDataException($"This lookup fills \"{duplicateField.Key}\" from two different columns. Choose one.");
        var valueKind=ColumnValueKind(requested.DataTableId,findColumn);
        var requestedLadder=requested.MatchLadder
            ?? new MatchLadderSettings(true,false,false,0.92,0.05,null);
        // Code columns refuse fuzzy matching and name columns refuse character confusion. Any
        // other kind passes both checks.
        if(valueKind=="code"&&requestedLadder.Fuzzy)
            throw new InvalidDataException($"\"{findColumn}\" holds codes and identifiers, and fuzzy matching is not available for those. One character apart usually means both codes exist, and nothing in the value says which was meant.");
        if(valueKind=="name"&&requestedLadder.CharacterConfusion)
            throw new InvalidDataException($"\"{findColumn}\" holds names and text. Character-confusion matching applies to codes and identifiers, not to names.");
        // Exact is forced on whatever was requested. A minimum score of 0.3 becomes 0.5, and a
        // runner-up margin of 0.8 becomes 0.5.
        var ladder=requestedLadder with{
            Exact=true,
            MinimumScore=Math.Clamp(requestedLadder.MinimumScore,0.5,1),
            RunnerUpMargin=Math.Clamp(requestedLadder.RunnerUpMargin,0,0.5),
            Normalisation=NormalizeSpellingSwitches(requestedLadder.Normalisation,valueKind,findColumn)};
        var now=DateTimeOffset.UtcNow;
        // A blank id gets "lookup-" plus a 32-digit hex Guid. The creation time is kept unless
        // unset, and the last field is always now.
        return new LookupRuleDefinition(NullIfWhiteSpace(requested.Id)??$"lookup-{Guid.NewGuid():N}",jobId,name,
            requested.DataTableId,findColumn,returns,ladder,requested.CreatedAt==default?now:requested.CreatedAt,now);
    }
    /// <summary>
    /// Rechecks a rule inside the caller's transaction. The job, the find column and every returned
    /// column must still hold, and the value kind is profiled again from the table's current rows,
    /// not taken from ColumnValueKind.
    /// </summary>
    void EnsureLookupRuleStillValid(SqliteTransaction transaction,string jobId,LookupRuleDefinition rule)
    {
        var table=ReadDataTableVersion(transaction,rule.DataTableId);
        if(!table.JobId.Equals(jobId,StringComparison.Ordinal))throw new InvalidDataException("That data table no longer belongs to this job.");
        var findColumn=ResolveColumn(table.Columns,rule.FindColumn,"matched against");
        foreach(var entry in rule.Returns)ResolveColumn(table.Columns,entry.Column,"returned");
        // ResolveColumn returned the table's own name for the column, so this case-insensitive
        // First finds its position.
        var findIndex=table.Columns.Select((column,index)=>(column,index))
            .First(entry=>entry.column.Equals(findColumn,StringComparison.OrdinalIgnoreCase)).index;
        var findValues=new List<string>();
        using(var command=_connection.CreateCommand())
        {command.Transaction=transaction;
         command.CommandText="""
SELECT values_json FROM data_table_rows
WHERE data_table_id=$id ORDER BY row_number LIMIT $limit;
""";
         command.Parameters.AddWithValue("$id",rule.DataTableId);
         // Only the first 20,000 rows by row_number feed the profile.
         command.Parameters.AddWithValue("$limit",20000);
         using var reader=command.ExecuteReader();
         while(reader.Read())
         {var values=JsonSerializer.Deserialize<string[]>(reader.GetString(0),_json)??Array.Empty<string>();
          // Short rows and null cells add an empty string, so the list keeps one entry per row.
          findValues.Add(findIndex<values.Length?values[findIndex]??string.Empty:string.Empty);
         }
        }
        var valueKind=LookupColumnProfiler.Profile(findColumn,findValues).ProposedValueKind;
        if(valueKind=="code"&&rule.MatchLadder.Fuzzy)
            throw new InvalidDataException($"\"{findColumn}\" now holds codes and identifiers, and fuzzy matching is not available for those. Review this lookup against the replacement table.");
        if(valueKind=="name"&&rule.MatchLadder.CharacterConfusion)
            throw new InvalidDataException($"\"{findColumn}\" now holds names and text. Character-confusion matching applies to codes and identifiers, not to names. Review this lookup against the replacement table.");
        // The returned value is discarded, so only an exception raised by this call has any
        // effect.
        NormalizeSpellingSwitches(rule.MatchLadder.Normalisation,valueKind,findColumn);
    }
}
