/*
 * Merges a job setup file into an existing job in stages. First, the setup's table, rule and field
 * ids are mapped onto the job's own by trimmed, case-insensitive name, with a fresh GUID wherever
 * nothing matches. Next, the document type list, boundary profiles and date order are rebuilt and
 * the job is saved once. Then data tables and lookup rules are written through those id maps, and
 * the setup's learned material follows, minus whatever the job already adopted on its own
 * evidence. Along the way three lists of operator sentences (replaced, kept, notes) are filled and
 * returned with the counts, and the new layout ids go back through the out parameter.
 */
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// Applying a job setup file to an existing job: the setup's document types, fields, lookups and
/// learned patterns join the job's own, while the job keeps its identity, its settings and
/// everything it learned from its own documents.
/// </summary>
internal sealed partial class DocumentStore
{
    /// <summary>
    /// Merges <paramref name="template"/> into the job and reports, in three lists, what the setup
    /// replaced, what the job kept and what else the operator should know.
    /// </summary>
    private JobTemplateApplyResult ApplyJobTemplateCore(
        string jobId,
        JobTemplateFile template,
        string templatePath,
        IReadOnlyList<string> readerPacks,
        out IReadOnlyDictionary<string, string> carriedLayoutIds)
    {
        using var guard = Enter(nameof(ApplyJobTemplateCore));

        // A setup with schema version above 10 is refused before anything is read or written.
        if (template.TemplateSchemaVersion > 10)
        {
            throw new InvalidDataException("This job setup was made by a newer version. Update, then apply it again.");
        }

        if (IsImportingJob(null, jobId))
        {
            throw new InvalidOperationException("That job is still being imported and cannot take a setup yet.");
        }

        // A missing job throws instead of returning an empty result, so every later step can rely
        // on job being non-null.
        var job = ReadJob((SqliteTransaction?)null, jobId) ?? throw new KeyNotFoundException("That job does not exist.");
        // This is true only when a binding exists and its authority is exactly "destination". A
        // job with no binding counts as owning its own schema.
        var destinationOwned = ReadJobDestinationBinding(null, jobId)?.SchemaAuthority == "destination";
        // Sorting by Position makes new document types get appended in the setup's own order.
        var templateTypes = (template.Job.DocumentTypes ?? []).OrderBy(type => type.Position).ToList();
        IReadOnlyList<JobTemplateDataTable> dataTables = template.DataTables ?? [];
        IReadOnlyList<JobTemplateLookupRule> lookupRules = template.LookupRules ?? [];
        var replaced = new List<string>();
        var kept = new List<string>
        {
            "The job's name and identity, its status, description and colour.",
            "Its processing mode (Autopilot), review thresholds and how pages are separated.",
            "Its watched folder, export settings and export destination, including a Content Central binding.",
            "Its documents, batches and confirmations, and everything it learned from them itself.",
        };
        var notes = new List<string>();

        var jobTables = ListDataTables(jobId).Tables;
        var jobRules = ListLookupRules(jobId);
        // Each setup table id maps to the job table whose name equals the setup's trimmed name,
        // ignoring case, or else to a new GUID. For example, setup table "Vendors " with id t1 and
        // job table "vendors" with id j9 give t1→j9. Two setup tables sharing an id make
        // ToDictionary throw.
        var tableIds = dataTables.ToDictionary(
            table => table.Id,
            table => jobTables.FirstOrDefault(own => own.Name.Equals(table.Name.Trim(), StringComparison.OrdinalIgnoreCase))?.Id ?? Guid.NewGuid().ToString(),
            StringComparer.Ordinal);
        // Lookup rules are paired the same way, by trimmed name against the job's rules. An
        // unmatched rule gets a fresh id and is later saved as a new one.
        var ruleIds = lookupRules.ToDictionary(
            rule => rule.Id,
            rule => jobRules.FirstOrDefault(own => own.Name.Equals(rule.Name.Trim(), StringComparison.OrdinalIgnoreCase))?.Id ?? Guid.NewGuid().ToString(),
            StringComparer.Ordinal);
        // These are the names of types the operator deleted from the job. They are compared
        // ignoring case so a setup cannot bring them back under different casing.
        var removedNames = (job.RemovedDocumentTypes ?? []).Select(entry => entry.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fieldIds = new Dictionary<string, string>(StringComparer.Ordinal);
        var matched = new List<(JobTemplateDocumentType Template, JobDocumentTypeDefinition? Own)>();
        var removedByOperator = new List<string>();
        var notAdded = new List<string>();

        // Each setup type ends up in one of three places: skipped as removed by the operator,
        // listed as not added, or matched (with or without an existing job type).
        foreach (var type in templateTypes)
        {
            var own = job.DocumentTypes.FirstOrDefault(item => item.Name.Equals(type.Name.Trim(), StringComparison.OrdinalIgnoreCase));
            // A type counts as operator-removed only when the job has no type of that name. A live
            // type with the same name is matched even if it also appears in the removed list.
            if (own is null && removedNames.Contains(type.Name.Trim()))
            {
                removedByOperator.Add(type.Name.Trim());
            }
            else if (own is null && destinationOwned)
            {
                notAdded.Add(type.Name.Trim());
            }
            else
            {
                matched.Add((type, own));
                foreach (var field in type.Fields ?? [])
                {
                    var ownField = own is null ? null : OwnField(own, field);
                    // In a destination-owned job, a setup field with no counterpart in an existing
                    // type gets no id mapping. Because it has none, the append loop further down
                    // never adds it.
                    if (ownField is null && own is not null && destinationOwned)
                    {
                        notAdded.Add(type.Name.Trim() + " › " + field.Name.Trim());
                    }
                    else if (!fieldIds.ContainsKey(field.Id))
                    {
                        fieldIds[field.Id] = ownField?.Id ?? Guid.NewGuid().ToString();
                    }
                }
            }
        }

        var addedTypes = 0;
        var addedFields = 0;
        var mergedFields = 0;
        var documentTypes = new List<JobDocumentTypeDefinition>();

        // The list is rebuilt in the job's existing order. Job types the setup does not name are
        // copied through unchanged.
        foreach (var own in job.DocumentTypes)
        {
            // The exact instance is found by reference. With no match the default tuple comes
            // back, whose Template is null.
            var match = matched.FirstOrDefault(entry => ReferenceEquals(entry.Own, own));
            if (match.Template is null)
            {
                documentTypes.Add(own);
                continue;
            }

            var fields = new List<JobFieldDefinition>();
            var takenIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var field in own.Fields)
            {
                // A job field is merged when some setup field of the matched type pairs with it
                // through OwnField. Otherwise it is kept as it is.
                var carried = (match.Template.Fields ?? []).FirstOrDefault(candidate => OwnField(own, candidate)?.Id == field.Id);
                if (carried is null)
                {
                    fields.Add(field);
                }
                else
                {
                    // The consumed setup field ids are remembered so the append loop below does
                    // not add those fields a second time.
                    takenIds.Add(carried.Id);
                    fields.Add(MergedField(field, carried, fieldIds, ruleIds, destinationOwned));
                    mergedFields++;
                }
            }

            // Only a job that owns its schema gains fields. Unconsumed setup fields with a mapped
            // id are appended in setup Position order and numbered after the existing ones. For
            // example, a type with 3 fields that gains 2 gives them positions 3 and 4.
            if (!destinationOwned)
            {
                foreach (var carried in (match.Template.Fields ?? []).OrderBy(field => field.Position))
                {
                    if (!takenIds.Contains(carried.Id) && fieldIds.ContainsKey(carried.Id))
                    {
                        fields.Add(ImportedField(carried, fieldIds, ruleIds) with { Position = fields.Count });
                        addedFields++;
                    }
                }
            }

            // The job's own SemanticId and Description win. The setup's values only fill a null id
            // or a blank description.
            documentTypes.Add(own with
            {
                SemanticId = own.SemanticId ?? match.Template.SemanticId,
                Description = string.IsNullOrWhiteSpace(own.Description) ? match.Template.Description : own.Description,
                Fields = fields,
            });
        }

        // Setup types with no job counterpart become new types at the end of the list, each with a
        // fresh id and its position set to the list count at that moment.
        foreach (var (carriedType, _) in matched.Where(entry => entry.Own is null))
        {
            documentTypes.Add(new JobDocumentTypeDefinition(
                Guid.NewGuid().ToString(),
                carriedType.Name.Trim(),
                carriedType.SemanticId,
                carriedType.Description,
                carriedType.Status,
                0,
                documentTypes.Count,
                [.. (carriedType.Fields ?? []).OrderBy(field => field.Position).Select(field => ImportedField(field, fieldIds, ruleIds))]));
            addedTypes++;
            // Every setup field of a new type is counted as added.
            addedFields += carriedType.Fields?.Count ?? 0;
        }

        var learned = template.Learned;
        var openings = (job.BoundaryOpeningProfiles ?? []).ToList();
        var continuations = (job.BoundaryContinuationProfiles ?? []).ToList();
        var learnedProfiles = 0;

        // An opening profile joins only when no existing profile has the same TermsKey. A null
        // term list is treated as empty, and each new profile gets a fresh id.
        foreach (var profile in learned?.BoundaryOpenings ?? [])
        {
            if (!openings.Any(own => TermsKey(own.OpeningTerms) == TermsKey(profile.OpeningTerms ?? [])))
            {
                openings.Add(new BoundaryOpeningProfile(Guid.NewGuid().ToString(), profile.OpeningTerms ?? [], profile.SupportCount, false, null, null));
                learnedProfiles++;
            }
        }

        foreach (var continuation in learned?.BoundaryContinuations ?? [])
        {
            // The continuation is built before the check because ShapeKey is computed on the built
            // profile, both for the job's own profiles and for the carried one.
            var carried = new BoundaryContinuationProfile(
                Guid.NewGuid().ToString(),
                continuation.ContinuationTerms ?? [],
                continuation.SupportCount,
                continuation.Pair is { } pair ? new BoundaryContinuationPair(pair.PageTerms ?? [], pair.PrecededByTerms ?? []) : null,
                null);
            if (!continuations.Any(own => own.ShapeKey() == carried.ShapeKey()))
            {
                continuations.Add(carried);
                learnedProfiles++;
            }
        }

        var templateOrder = template.Job.DateOrder;
        // Numeric text is refused by the first-character checks, because Enum.TryParse would
        // otherwise accept a string such as "5" as a raw value. A name is accepted in any casing,
        // but only if it names a defined member.
        DateOrder? dateOrder =
            !string.IsNullOrEmpty(templateOrder) &&
            !char.IsAsciiDigit(templateOrder[0]) &&
            templateOrder[0] is not ('+' or '-') &&
            Enum.TryParse<DateOrder>(templateOrder, true, out var parsedOrder) &&
            Enum.IsDefined(parsedOrder)
                ? parsedOrder
                : null;

        // The job is saved here, before tables, rules and learning are written, and those later
        // writers receive savedJob. An existing date order on the job is never overwritten.
        var savedJob = SaveJob(job with
        {
            DocumentTypes = documentTypes,
            BoundaryOpeningProfiles = openings,
            BoundaryContinuationProfiles = continuations,
            DateOrder = job.DateOrder ?? dateOrder,
            UpdatedAt = DateTimeOffset.UtcNow,
        });

        // This sentence is added even when mergedFields is 0, in which case it reads "0 matching
        // fields take".
        replaced.Add($"{mergedFields} matching {(mergedFields == 1 ? "field takes" : "fields take")} the setup's reading settings " +
            "(format, example, reading instruction, line-item repairs, lookups) and keeps its identity.");
        if (addedTypes + addedFields > 0)
        {
            notes.Add($"{addedTypes} document {(addedTypes == 1 ? "type" : "types")} and {addedFields} {(addedFields == 1 ? "field" : "fields")} came from the setup.");
        }

        kept.Add("Document types and fields the setup does not name.");
        if (destinationOwned)
        {
            kept.Add("Content Central owns this job's document types and fields, so none was added and each field keeps its name, kind, required and multiple.");
        }

        if (notAdded.Count > 0)
        {
            // Only the first 20 names are listed here. The list of operator-removed names below is
            // not capped.
            notes.Add("Not added, because Content Central owns this job's schema: " + string.Join(", ", notAdded.Take(20)) + ".");
        }

        if (removedByOperator.Count > 0)
        {
            notes.Add($"Not brought back, because this job's operator removed {(removedByOperator.Count == 1 ? "it" : "them")}: {string.Join(", ", removedByOperator)}.");
        }

        if (learnedProfiles > 0)
        {
            notes.Add($"{learnedProfiles} learned document-start {(learnedProfiles == 1 ? "profile" : "profiles")} joined the job's own.");
        }

        // The note appears only when the job had no date order and the setup supplied a valid one,
        // which is exactly when the save above changed it.
        if (!job.DateOrder.HasValue && dateOrder.HasValue)
        {
            notes.Add($"The job's date order is now {dateOrder}, as the setup's.");
        }

        var tableRows = 0;
        foreach (var table in dataTables)
        {
            // Every row is fitted to the column count: short rows are padded, longer rows are cut,
            // and null cells become empty strings. For example, 3 columns and row ["a"] give
            // ["a","",""].
            var columns = (table.Columns ?? []).ToList();
            var rows = (table.Rows ?? []).Select(row =>
            {
                var cells = new string[columns.Count];
                for (var index = 0; index < cells.Length; index++)
                {
                    cells[index] = index < row.Count ? row[index] ?? string.Empty : string.Empty;
                }

                return cells;
            }).ToList();
            tableRows += rows.Count;

            var id = tableIds[table.Id];
            // The existing id is passed only when the mapped id belongs to one of the job's
            // tables. A freshly minted id gives null, and the table is written as new and
            // comma-delimited.
            var existingId = jobTables.Any(own => own.Id == id) ? id : null;
            WriteImportedDataTable(
                jobId,
                table.Name.Trim(),
                table.SourceFileName ?? table.Name.Trim(),
                id,
                existingId,
                RowChecksum(columns, rows),
                DateTimeOffset.UtcNow,
                new DelimitedTable(columns, rows, ',', []));
        }

        foreach (var rule in lookupRules)
        {
            // A rule whose table id is not among the setup's own tables stops the apply with an
            // error.
            if (!tableIds.TryGetValue(rule.DataTableId, out var tableId))
            {
                throw new InvalidDataException("The lookup \"" + rule.Name + "\" names a data table this setup does not carry.");
            }

            SaveLookupRule(jobId, new LookupRuleDefinition(
                ruleIds[rule.Id],
                jobId,
                rule.Name,
                tableId,
                rule.FindColumn,
                [.. (rule.Returns ?? []).Select(item => new LookupReturn(item.Column, fieldIds.GetValueOrDefault(item.FieldId, item.FieldId)))],
                ImportedLadder(rule.MatchLadder),
                default,
                default));
        }

        if (dataTables.Count + lookupRules.Count > 0)
        {
            replaced.Add($"{lookupRules.Count} {(lookupRules.Count == 1 ? "lookup" : "lookups")} and {dataTables.Count} " +
                $"lookup {(dataTables.Count == 1 ? "table" : "tables")} of the same name ({tableRows} rows); others are added.");
        }

        kept.Add("Lookups and lookup tables the setup does not name.");

        // Each distinct setup layout id receives a new "layout-" id, so carried layouts never
        // collide with the job's own ids.
        var layoutIds = (learned?.Layouts ?? [])
            .Select(layout => layout.Id)
            .Distinct(StringComparer.Ordinal)
            .ToDictionary(id => id, _ => $"layout-{Guid.NewGuid():N}", StringComparer.Ordinal);
        var familyIds = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var layout in learned?.Layouts ?? [])
        {
            var family = layout.Family;
            if (!string.IsNullOrEmpty(family) && !familyIds.ContainsKey(family))
            {
                // A family name that is itself a setup layout id reuses that layout's new id. Any
                // other family gets its own "family-" id, and the first occurrence sets it.
                familyIds[family] = layoutIds.TryGetValue(family, out var mapped) ? mapped : $"family-{Guid.NewGuid():N}";
            }
        }

        // This runs before WriteInheritedLearning. The replaced sentence below reports the result
        // as the earlier setup's patterns giving way to this one's.
        ForgetInheritance(jobId);
        var carriedLearning = WriteInheritedLearning(jobId, template.Origin?.JobName, learned, layoutIds, familyIds);
        replaced.Add($"Learned patterns from an earlier setup file are replaced by this one's: {carriedLearning.Layouts} {(carriedLearning.Layouts == 1 ? "pattern" : "patterns")} and {carriedLearning.FieldMaps + carriedLearning.TableMaps + carriedLearning.NumericMaps} rules keyed to them.");
        kept.Add("The patterns and maps this job learned from its own documents.");

        // These are the keys of the field rules, table rules and reader types the job already
        // adopted itself. Setup entries with the same keys are filtered out, so the job's own stay
        // in force.
        var (ownFields, ownTables) = OwnAdoptedRuleKeys(jobId, savedJob);
        var ownReaders = OwnLayoutReaderTypes(jobId);
        var adoptable = learned is null
            ? null
            : learned with
            {
                FieldRules = [.. (learned.FieldRules ?? []).Where(rules => !ownFields.Contains(RuleKey(rules.DocumentType, rules.Field)))],
                TableRules = [.. (learned.TableRules ?? []).Where(rules => !ownTables.Contains(rules.DocumentType))],
                LayoutReaderModels = learned.LayoutReaderModels is null
                    ? null
                    : [.. learned.LayoutReaderModels.Where(model => !ownReaders.Contains(model.DocumentType))],
            };

        // These count the setup entries dropped by that filter. With no learned section every
        // count is 0.
        var ownFieldRules = (learned?.FieldRules?.Count ?? 0) - (adoptable?.FieldRules?.Count ?? 0);
        var ownTableRules = (learned?.TableRules?.Count ?? 0) - (adoptable?.TableRules?.Count ?? 0);
        var ownReaderModels = (learned?.LayoutReaderModels?.Count ?? 0) - (adoptable?.LayoutReaderModels?.Count ?? 0);

        var (fieldRuleSets, tableRuleSets) = WriteInheritedRules(jobId, savedJob, adoptable, layoutIds);
        // The notes list is handed over, so this writer can add its own notes to what the operator
        // sees.
        var (adoptedModels, adoptedReaderTypes, pendingModels) = WriteInheritedLayoutReaderModels(jobId, savedJob, adoptable, templatePath, readerPacks, notes);
        var pendingTypes = pendingModels.Select(model => model.DocumentType).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // This collects every document type whose layout reader model the setup carries and that
        // survived the filter, whether it was adopted now or is still pending.
        var carriedReaderTypes = (adoptable?.LayoutReaderModels ?? [])
            .Select(model => model.DocumentType)
            .Concat(pendingTypes)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Each pending model is recorded together with the setup's fast-reader records for the
        // same type, compared ignoring case.
        foreach (var model in pendingModels)
        {
            RecordPendingLayoutReaderModel(
                jobId,
                model,
                [.. (learned?.FastReaderRecords ?? []).Where(record => string.Equals(record.DocumentType, model.DocumentType, StringComparison.OrdinalIgnoreCase))]);
        }

        // Fast-reader records are written only for types whose model was adopted, or types that
        // carried no model at all. For example, A adopted is written, B pending is held back (it
        // was stored with the pending model above), and C with no model is written.
        var (fastReaderFields, fastReaderReadings) = WriteInheritedFastReaderRecord(
            jobId,
            savedJob,
            learned is null
                ? null
                : learned with
                {
                    FastReaderRecords = [.. (learned.FastReaderRecords ?? []).Where(record =>
                        adoptedReaderTypes.Contains(record.DocumentType) || !carriedReaderTypes.Contains(record.DocumentType))],
                });
        var comparisons = WriteInheritedReaderComparisons(jobId, savedJob, ReaderComparisonsCarried(learned));
        var choiceFields = WriteInheritedChoiceFields(jobId, savedJob, learned, layoutIds);
        var junkShapes = WriteInheritedJunkShapes(jobId, learned);

        int lessons;
        // The lessons are written inside their own transaction and committed before the counts are
        // reported.
        using (var transaction = _connection.BeginTransaction(false))
        {
            lessons = WriteInheritedLearnedRows(transaction, jobId, learned, true);
            transaction.Commit();
        }

        replaced.Add($"Lessons carried by an earlier setup file: {lessons} adopted {(lessons == 1 ? "lesson" : "lessons")} " +
            "about the job's own name, its lists, its type evidence, page breaks and settings now come from this one.");
        kept.Add("Every lesson this job measured on its own answers: the setup's lesson on the same field or setting is not written.");

        // The notes list is passed in, and the returned flag picks which of the two sentences
        // describes the route.
        var routeReplaced = ReplaceInheritedCaseRoute(jobId, learned, templatePath, notes);
        replaced.Add(routeReplaced
            ? "The trained Learning Engine route an earlier setup file brought is replaced by this one's; the job's own retrains over it."
            : "The trained Learning Engine route an earlier setup file brought, if any: this setup brought none in its place.");
        kept.Add("The job's own Learning Engine route parts, wherever they measure at least as well on its answers.");

        // The junk-shape sentence is always added, even when the count is 0.
        replaced.Add($"Page shapes that aren't documents from an earlier setup file are replaced by this one's: {junkShapes} {(junkShapes == 1 ? "shape" : "shapes")}.");
        if (comparisons > 0)
        {
            replaced.Add($"The two readers' measured record on {comparisons} {(comparisons == 1 ? "field" : "fields")}.");
        }

        replaced.Add($"Rule sets carried by an earlier setup file: {fieldRuleSets} field and {tableRuleSets} line-item " +
            $"rule {(fieldRuleSets + tableRuleSets == 1 ? "set" : "sets")} now come from this one.");
        replaced.Add($"The fast readers' inherited record ({fastReaderFields} {(fastReaderFields == 1 ? "field" : "fields")}, {fastReaderReadings} confirmed readings) and {choiceFields} inherited checkbox {(choiceFields == 1 ? "field" : "fields")}.");
        // The fine-tune sentence appears only when at least one model was adopted or is pending.
        // The download clause is added only for pending models.
        if (adoptedModels + pendingModels.Count > 0)
        {
            replaced.Add($"{adoptedModels} layout reader {(adoptedModels == 1 ? "fine-tune is" : "fine-tunes are")} in force from the setup" +
                (pendingModels.Count > 0 ? $", {pendingModels.Count} waiting for its download." : "."));
        }

        // This reports what the filter above kept back, so the operator sees the job's own
        // adoptions survived.
        if (ownFieldRules + ownTableRules + ownReaderModels > 0)
        {
            kept.Add($"What this job adopted on its own evidence: {ownFieldRules} field rule {(ownFieldRules == 1 ? "set" : "sets")}, {ownTableRules} line-item rule {(ownTableRules == 1 ? "set" : "sets")} and {ownReaderModels} layout reader {(ownReaderModels == 1 ? "fine-tune" : "fine-tunes")} the setup also carried stay the job's own.");
        }

        // This note is added on every successful apply, after all the others.
        notes.Add(NoDocumentsCopied);
        // The out value is assigned only on this success path. Any exception above leaves the
        // caller without it.
        carriedLayoutIds = layoutIds;

        // The job is read again so the result reflects every write made after SaveJob, with
        // savedJob as the fallback. The source name prefers the origin job name and falls back to
        // the setup job's trimmed name.
        return new JobTemplateApplyResult(
            ReadJob((SqliteTransaction?)null, jobId) ?? savedJob,
            template.Origin?.JobName ?? template.Job.Name.Trim(),
            addedTypes,
            addedFields,
            mergedFields,
            lookupRules.Count,
            dataTables.Count,
            tableRows,
            carriedLearning.Layouts,
            carriedLearning.FieldMaps,
            carriedLearning.TableMaps,
            carriedLearning.NumericMaps,
            learnedProfiles,
            fieldRuleSets,
            tableRuleSets,
            adoptedModels,
            pendingModels.Count,
            fastReaderFields,
            choiceFields,
            replaced,
            kept,
            notes,
            null,
            null);
    }
}
