namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    private JobTemplateImportResult ImportJobTemplateCore(
        JobTemplateFile template,
        string templatePath,
        IReadOnlyList<string> readerPacks,
        JobImportIdentity? importAs)
    {
        using var enter = Enter(nameof(ImportJobTemplateCore));
        // Schema versions above 10 are refused before anything is staged, so a newer file leaves
        // no partial job behind.
        if (template.TemplateSchemaVersion > 10)
            throw new InvalidDataException("This job setup was made by a newer version. Update, then import it again.");
        var tables = template.DataTables ?? [];
        var lookups = template.LookupRules ?? [];
        // Types are ordered by their stored position so the new job keeps the template's order
        // whatever order the file lists them in.
        var types = (template.Job.DocumentTypes ?? []).OrderBy(type => type.Position).ToList();
        var jobId = Guid.NewGuid().ToString();
        // Every carried id is swapped for a fresh one before anything is written, so importing the
        // same file twice never collides with rows from an earlier import.
        var tableIds = tables.ToDictionary(table => table.Id,
            _ => "table-" + Guid.NewGuid().ToString("N"), StringComparer.Ordinal);
        var ruleIds = lookups.ToDictionary(rule => rule.Id,
            _ => "lookup-" + Guid.NewGuid().ToString("N"), StringComparer.Ordinal);
        var fieldIds = new Dictionary<string, string>(StringComparer.Ordinal);
        // A field id that appears in more than one document type gets one new id, so lookup
        // returns and learned rows that point at it still resolve to a single field.
        foreach (var field in types.SelectMany(type => type.Fields ?? []))
            if (!fieldIds.ContainsKey(field.Id))
                fieldIds[field.Id] = Guid.NewGuid().ToString();
        var learned = template.Learned;
        var layoutIds = (learned?.Layouts ?? []).Select(layout => layout.Id)
            .Distinct(StringComparer.Ordinal)
            .ToDictionary(id => id, _ => "layout-" + Guid.NewGuid().ToString("N"), StringComparer.Ordinal);
        var familyIds = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var layout in learned?.Layouts ?? [])
            if (!string.IsNullOrEmpty(layout.Family) && !familyIds.ContainsKey(layout.Family))
                familyIds[layout.Family] = layoutIds.TryGetValue(layout.Family, out var mapped) ? mapped : "family-" + Guid.NewGuid().ToString("N");

        // A blank or whitespace-only name from importAs falls back to the template's own name.
        // Either name is trimmed before the uniqueness check.
        var requested = importAs?.Name is { } importedName && !string.IsNullOrWhiteSpace(importedName)
            ? importedName.Trim()
            : template.Job.Name.Trim();
        // FreeJobName may hand back a different name. When it does, the user is told which name
        // the job now has.
        var (finalName, renamed) = FreeJobName(requested);
        var warnings = new List<string>();
        if (renamed)
            warnings.Add($"A job named \"{requested}\" is already here, so this one is \"{finalName}\".");

        // Field lookup assignments that name a rule not carried in the template are reported here.
        // ImportedField is given the same rule map, and the warning text says these assignments
        // were dropped.
        var brokenLookupReferences = (from field in types.SelectMany(type => type.Fields ?? [])
                                      from assignment in field.Lookups ?? []
                                      where !ruleIds.ContainsKey(assignment.RuleId)
                                      select field.Name)
            .Distinct(StringComparer.Ordinal).ToList();
        if (brokenLookupReferences.Count > 0)
            warnings.Add($"{string.Join(", ", brokenLookupReferences.Select(field => $"\"{field}\""))} named a lookup this job setup does not carry, so that assignment was dropped.");

        var job = new JobDefinition(
            jobId, finalName, importAs?.Description?.Trim() ?? template.Job.Description ?? string.Empty,
            template.Job.Accent, template.Job.BootstrapMode, template.Job.Status,
            SchemaVersion: 0, default, default,
            DocumentTypes: types.Select(type => new JobDocumentTypeDefinition(
                Guid.NewGuid().ToString(), type.Name, type.SemanticId, type.Description, type.Status, SchemaVersion: 0,
                type.Position, (type.Fields ?? [])
                    .OrderBy(field => field.Position)
                    .Select(field => ImportedField(field, fieldIds, ruleIds))
                    .ToList())).ToList(),
            SeparationMode: template.Job.SeparationMode ?? "automatic",
            SeparationBarcodeText: template.Job.SeparationBarcodeText,
            BoundaryOpeningProfiles: (learned?.BoundaryOpenings ?? [])
                .Select(profile => new BoundaryOpeningProfile(
                    Guid.NewGuid().ToString(), profile.OpeningTerms ?? [],
                    profile.SupportCount, profile.StartsOnlyOnOpenings,
                    profile.StartsOnlyOnOpenings ? profile.CopyKeyLabel : null,
                    profile.PrintedStart))
                .ToList(),
            BoundaryContinuationProfiles: (learned?.BoundaryContinuations ?? [])
                .Select(profile => new BoundaryContinuationProfile(
                    Guid.NewGuid().ToString(), profile.ContinuationTerms ?? [],
                    profile.SupportCount,
                    profile.Pair is { } pair
                        ? new BoundaryContinuationPair(
                            pair.PageTerms ?? [], pair.PrecededByTerms ?? [])
                        : null))
                .ToList(),
            ReviewPolicy: template.Job.ReviewBars is { } bars
                ? new ReviewPolicy(
                    bars.DocumentType, bars.Fields, bars.Boundary,
                    bars.HoldForReview, bars.DocumentTypeEnabled, bars.FieldsEnabled,
                    bars.BoundaryEnabled, bars.LineItemArithmeticEnabled,
                    bars.ProcessingMode switch
                    {
                        // Job templates from the previous mode set carry
                        // the box's boolean and its old value, so a
                        // borrowed job lands in the same processing mode.
                        "straight-through" or "ai-reviewed" => "ai-reviewed",
                        "human-reviewed" => "human-reviewed",
                        _ => null
                    })
                : null,
            DateOrder: template.Job.DateOrder is { Length: > 0 } dateOrderText &&
                !char.IsAsciiDigit(dateOrderText[0]) &&
                dateOrderText[0] is not '-' and not '+' &&
                Enum.TryParse<DateOrder>(dateOrderText, ignoreCase: true, out var carriedDateOrder) &&
                Enum.IsDefined(carriedDateOrder)
                    ? carriedDateOrder
                    : null);
        // The learning stance is worked out after the review policy is built, because it depends
        // on that policy.
        job = job with { LearningStance = NewJobStance(job.LearningStance, job.ReviewPolicy, DateTimeOffset.UtcNow) };

        // Three writes, as the job importer's own comment earns them: the
        // staged job (hidden until it finishes), its own import row, and
        // every row the template carries. A crash between any two leaves a
        // staged job owned by an exited process, and the store's startup
        // list collects it. That kept one last gap: a crash between the
        // template rows and the import commit left a finished carrying row
        // whose owner was dead, and the collector reloads a carrying row as
        // the first restart finishes what its commit had already sealed
        // (LoadJob, then the import check). The gap is shut by importing
        // under the job's import row: that row is the job's owner while it
        // is held, so the startup collection skips the job, and a second
        // import of the same file while this one holds is refused outright.
        // The row comes with the job in the commit, alone or beside the
        // rows the template carries; both paths reach the collector in the
        // same state, as a retiring job ahead of a finishing one. Its
        // token is committed with the rows and handed to
        // CompleteImportedJob, which refuses a commit under a token it
        // does not hold; so a collector that read an all-dead owner before
        // the commit reached it leaves a row the commit's caller must
        // undo. The ordering on the other side of that window is the same
        // one the large-job importer's comments describe.
        var token = Guid.NewGuid().ToString("N");
        if (!_activeJobImports.Add(jobId))
            throw new InvalidOperationException("That job setup import is already active.");
        // Set only after CompleteImportedJob returns, so the catch filter below lets a failure
        // after the job became visible propagate without discarding a job that already committed.
        var sealed_ = false;
        try
        {
            // Validation runs inside the try block, so a rejected job still goes through the
            // cleanup below.
            ValidateJob(job);
            JobDefinition saved;
            using (var begin = _connection.BeginTransaction())
            {
                // The staged job and its import row commit together, so no staged job exists
                // without the row that names this process as its owner.
                saved = SaveJobCore(begin, job, "template-import-staged");
                using var claim = _connection.CreateCommand();
                claim.Transaction = begin;
                claim.CommandText = """
                    INSERT INTO job_imports(
                        job_id,import_token,owner_process_id,
                        owner_process_started_utc_ticks,started_at)
                    VALUES($jobId,$token,$pid,$started,$now);
                    """;
                claim.Parameters.AddWithValue("$jobId", jobId);
                claim.Parameters.AddWithValue("$token", token);
                // Process id and start ticks together identify the owner, so a later process that
                // reuses the same id is not taken for this one.
                claim.Parameters.AddWithValue("$pid", WorkOwnerProcessId);
                claim.Parameters.AddWithValue("$started", WorkOwnerProcessStartedUtcTicks);
                claim.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
                claim.ExecuteNonQuery();
                begin.Commit();
            }
            var tableColumns = 0;
            foreach (var table in tables)
            {
                var columns = (table.Columns ?? []).ToList();
                var rows = (table.Rows ?? []).Select(row =>
                {
                    var values = new string[columns.Count];
                    for (var column = 0; column < values.Length; column++)
                        values[column] = column < row.Count ? row[column] ?? string.Empty : string.Empty;
                    return values;
                }).ToList();
                tableColumns += rows.Count;
                WriteImportedDataTable(
                    jobId, table.Name.Trim(), table.SourceFileName ?? table.Name.Trim(),
                    tableIds[table.Id], replacingDataTableId: null, RowChecksum(columns, rows), DateTimeOffset.UtcNow,
                    new DelimitedTable(columns, rows, ',', []));
            }

            foreach (var rule in lookups)
            {
                // A lookup whose data table is missing fails the whole import, unlike a missing
                // rule on a field, which only adds a warning.
                if (!tableIds.TryGetValue(rule.DataTableId, out var mappedTable))
                    throw new InvalidDataException($"The lookup \"{rule.Name}\" names a data table this job setup does not carry.");
                SaveLookupRule(jobId, new LookupRuleDefinition(
                    ruleIds[rule.Id], jobId, rule.Name, mappedTable, rule.FindColumn,
                    (rule.Returns ?? []).Select(entry => new LookupReturn(
                        entry.Column, entry.FieldName,
                        entry.FieldId is { Length: > 0 } carried && fieldIds.TryGetValue(carried, out var mapped) ? mapped : null)).ToList(),
                    ImportedLadder(rule.MatchLadder),
                    default, default));
            }

            var learning = WriteInheritedLearning(jobId, template.Origin?.JobName, learned, layoutIds, familyIds);
            // This message is always added. Zero or fewer layouts gives the "nothing learned"
            // wording.
            warnings.Add(learning.Layouts <= 0
                ? "No documents were copied, and this job setup carried no learned patterns."
                : $"{learning.Layouts} learned {(learning.Layouts == 1 ? "pattern" : "patterns")} came with it, " +
                    $"and {learning.FieldMaps + learning.TableMaps + learning.NumericMaps} rules keyed to them. No documents were copied.");

            var adoption = WriteInheritedRules(jobId, saved, learned, layoutIds);
            if (adoption.Fields + adoption.Tables > 0)
                warnings.Add($"{adoption.Fields} adopted field {(adoption.Fields == 1 ? "rule set" : "rule sets")} and {adoption.Tables} line-item table {(adoption.Tables == 1 ? "rule set" : "rule sets")} came with it.");

            var (layoutReaderModels, adoptedReaderTypes, pendingReaderPacks)
                = WriteInheritedLayoutReaderModels(jobId, saved, learned, templatePath, readerPacks, warnings);
            var carriedReaderTypes = learned?.LayoutReaderModels
                    ?.Select(model => model.DocumentType).ToHashSet(StringComparer.OrdinalIgnoreCase)
                ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Packs that are still pending count as carried reader types, next to the models the
            // template listed.
            carriedReaderTypes.UnionWith(pendingReaderPacks.Select(model => model.DocumentType));
            foreach (var model in pendingReaderPacks)
                RecordPendingLayoutReaderModel(jobId, model, (learned?.FastReaderRecords ?? [])
                    .Where(record => string.Equals(
                        record.DocumentType, model.DocumentType, StringComparison.OrdinalIgnoreCase)).ToList());
            var fieldRecords = WriteInheritedFastReaderRecord(jobId, saved,
                learned is null
                    ? null
                    : learned with
                    {
                        FastReaderRecords = (learned.FastReaderRecords ?? [])
                            .Where(record => adoptedReaderTypes.Contains(record.DocumentType)).ToList()
                    });
            if (fieldRecords.KeptReadings > 0)
                warnings.Add($"The fast readers' record on {fieldRecords.KeptReadings} {(fieldRecords.KeptReadings == 1 ? "field" : "fields")} came with it: {fieldRecords.HeldBackAnswers} confirmed {(fieldRecords.HeldBackAnswers == 1 ? "reading" : "readings")}.");
            var comparisons = WriteInheritedReaderComparisons(
                jobId, saved, ReaderComparisonsCarried(learned));
            if (comparisons > 0)
                warnings.Add($"The two readers' measured record on {comparisons} {(comparisons == 1 ? "field" : "fields")} came with it.");
            var choiceFields = WriteInheritedChoiceFields(
                jobId, saved, learned, layoutIds);
            if (choiceFields > 0)
                warnings.Add($"{choiceFields} checkbox {(choiceFields == 1 ? "field" : "fields")} came with it, read from the marked box.");
            var junkShapes = WriteInheritedJunkShapes(jobId, learned);
            if (junkShapes > 0)
                warnings.Add($"{junkShapes} {(junkShapes == 1 ? "page shape" : "page shapes")} that aren't documents came with it: matching pages are deleted as they arrive.");
            using (var learningTransaction = _connection.BeginTransaction())
            {
                // Own rows are kept (the job is new, so there are none yet), and these rows commit in
                // their own transaction apart from the staged job.
                var adopted = WriteInheritedLearnedRows(learningTransaction, jobId, learned, keepOwn: true);
                learningTransaction.Commit();
                if (adopted > 0)
                    warnings.Add($"{adopted} adopted {(adopted == 1 ? "lesson" : "lessons")} about the job's own name, its lists, its type evidence, page breaks and settings came with it.");
            }
            WriteInheritedCaseRoute(jobId, learned, templatePath, warnings);

            var result = new JobTemplateImportResult(
                saved, template.Origin?.JobName ?? template.Job.Name.Trim(), renamed, saved.DocumentTypes.Count,
                saved.DocumentTypes.Sum(type => type.Fields.Count), lookups.Count, tables.Count,
                tableColumns, warnings, learning.Layouts,
                learning.FieldMaps, learning.TableMaps,
                (learned?.BoundaryOpenings?.Count ?? 0) +
                (learned?.BoundaryContinuations?.Count ?? 0),
                learning.NumericMaps,
                layoutReaderModels,
                pendingReaderPacks.Count);
            // The test hook runs just before sealing, so a test can act in the window between the
            // last template row and the visibility commit.
            BeforeCompleteJobImportForTests?.Invoke(jobId);
            // The sealing commit refuses unless this import still holds
            // its row under the token that started it: the job is
            // visible only past that commit, so a held row has to exist
            // first or the job stays hidden.
            CompleteImportedJob(jobId, token);
            sealed_ = true;
            return result;
        }
        catch (Exception ex) when (!sealed_)
        {
            try
            {
                try
                {
                    // Discarding goes through the same token, so it removes only the staged job
                    // this import started.
                    DiscardImportedJob(jobId, token);
                }
                catch (Exception cleanup)
                {
                    // Both the original failure and the cleanup failure are kept, because the
                    // caller otherwise could not tell that a hidden job may still be on disk.
                    throw new AggregateException("The job setup import failed and its hidden staged job could not be removed.", ex, cleanup);
                }
            }
            finally
            {
                // Nothing else ever deletes these folders: a validation
                // failure, a reader-path refusal, or a crash's startup
                // collection would each leave a folder behind for the
                // commit record that never arrived. The folders are cache
                // next to no record that could find them, so the failure
                // path is where they are removed.
                RemoveLayoutReaderFolderQuietly(LayoutReaderModelsRoot(jobId));
                RemoveCaseRouteFiles(jobId);
            }
            // The original exception is rethrown after cleanup, so callers see why the import
            // failed rather than a cleanup side effect.
            throw;
        }
        finally
        {
            // Released on every path, including success and a failed discard, so the id never
            // stays marked as importing.
            _activeJobImports.Remove(jobId);
        }
    }
}
