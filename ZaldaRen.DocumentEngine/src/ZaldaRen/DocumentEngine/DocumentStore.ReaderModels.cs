/*
 * Moves what a job has learned into and out of saved job setups: fast reader readings with their
 * confirmed shapes, layout reader models, layout maps and adopted field rules. The read methods
 * gather the job's learned data for saving. The write methods store a saved setup's learned data
 * for a job, keeping only entries whose document type and field the job still has, looked up
 * through TemplateFieldPlace. Layout reader model weights are checked against their SHA-256 before
 * adoption, and models whose pack weights are not present yet are handed back as deferred.
 * AdoptPendingLayoutReaderModels later adopts parked models once their weights arrive, then writes
 * their waiting readings through WriteInheritedFastReaderRecord.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    // Groups the job's fast reader readings by source, document type and field,
    // and its confirmed shapes by document type and field, for a saved setup.
    private (List<JobTemplateFastReaderRecord> FastReaderRecords, List<JobTemplateConfirmedShapes> ConfirmedShapes)
        ReadFastReaderRecordForTemplate(JobDefinition job)
    {
        // The job's learned track record is flattened into evidence first, so both groupings below
        // work over the same snapshot of readings and confirmed shapes.
        var learned = FastReaderTrackRecordFor(null, job).ToEvidence(job);
        // Each (source, type, field) key becomes one record holding every shape seen under it. For
        // example, two readings for one source and field with shapes "A" and "B" give one record
        // with two shapes.
        var fastReaderRecords = learned.Readings
            .GroupBy(count => (count.Source, count.DocumentType, count.Field))
            .Select(group => new JobTemplateFastReaderRecord(
                group.Key.Source,
                group.Key.DocumentType,
                group.Key.Field,
                new List<JobTemplateFastReaderShape>(
                    group.Select(count => new JobTemplateFastReaderShape(count.Shape, count.Right, count.Answers)))))
            .ToList();
        // Confirmed shapes carry no source, so they are grouped only by type and field; the same
        // shape can appear more than once in a group's list.
        var confirmedShapes = learned.ConfirmedShapes
            .GroupBy(shape => (shape.DocumentType, shape.Field))
            .Select(group => new JobTemplateConfirmedShapes(
                group.Key.DocumentType,
                group.Key.Field,
                new List<string>(group.Select(shape => shape.Shape))))
            .ToList();
        return (fastReaderRecords, confirmedShapes);
    }

    // The saved job's own spelling of a type and one of its fields, matched without regard to case
    // or surrounding spaces; null when the job no longer has that field.
    private static (string Type, string Field)? TemplateFieldPlace(JobDefinition saved, string documentType, string field)
    {
        // Types marked "removed" never match, and the first matching type wins when several names
        // differ only in case or spacing.
        var type = saved.DocumentTypes.FirstOrDefault(candidate => candidate.Status != "removed"
            && candidate.Name.Trim().Equals(documentType.Trim(), StringComparison.OrdinalIgnoreCase));
        // Field lookup runs only on the matched type, so a field of the same name under another
        // type is not found.
        var match = type?.Fields.FirstOrDefault(candidate => candidate.Name.Trim().Equals(field.Trim(), StringComparison.OrdinalIgnoreCase));
        // The names handed back are the saved job's own spelling, so rows are stored under names
        // the job recognises even when the setup spelled them differently. The type cannot be null
        // here because a field was matched on it.
        return match is null ? null : (type!.Name, match.Name);
    }

    // Returns how many readings were kept and how many held-back answers they
    // stand for. Only fast reader sources for fields the saved job still has
    // count, and a shape is kept only with plausible counts; an update that
    // would push a shape past the cap is skipped.
    private (int KeptReadings, int HeldBackAnswers) WriteInheritedFastReaderRecord(string jobId, JobDefinition saved, JobTemplateLearned learned)
    {
        // An absent learned block, or one with neither readings nor confirmed shapes, writes
        // nothing and opens no transaction.
        if (learned is null || ((learned.FastReaderRecords?.Count ?? 0) == 0 && (learned.ConfirmedShapes?.Count ?? 0) == 0))
        {
            return (0, 0);
        }

        var readings = 0;
        var heldBackAnswers = 0;
        // All inserts share one transaction and become visible together at Commit. If an exception
        // escapes first, disposing the uncommitted SQLite transaction rolls every write back.
        using var transaction = _connection.BeginTransaction();
        foreach (var record in learned.FastReaderRecords ?? [])
        {
            // Readings from sources that are not fast reader sources are dropped without counting.
            if (!FastReaderTrackRecord.IsFastReaderSource(record.Source))
            {
                continue;
            }

            // Rows are keyed by the saved job's spelling from TemplateFieldPlace, not the setup's,
            // so later lookups by the job's names find them.
            var place = TemplateFieldPlace(saved, record.DocumentType, record.Field);
            if (place is null)
            {
                continue;
            }

            var keptShapes = false;
            // Shapes with an empty name, zero or more than a million answers, or a right count
            // outside 0..answers are skipped before touching the database.
            foreach (var shape in (record.Shapes ?? []).Where(shape =>
                         !string.IsNullOrEmpty(shape.Shape) && shape.Answers > 0 && shape.Answers <= 1_000_000
                         && shape.Right >= 0 && shape.Right <= shape.Answers))
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                // A new shape is inserted as is. An existing shape has both counts added, but only
                // while the summed answers stay at or under $cap. For example, 900,000 stored plus
                // 200,000 incoming is 1,100,000, so the row is left unchanged.
                command.CommandText = """
                                      INSERT INTO inherited_fast_reader_readings(job_id, source, document_type, field_name, shape, right_count, answers)
                                      VALUES ($j, $s, $t, $f, $shape, $right, $answers)
                                      ON CONFLICT(job_id, source, document_type, field_name, shape)
                                      DO UPDATE SET right_count = right_count + excluded.right_count, answers = answers + excluded.answers
                                      WHERE answers + excluded.answers <= $cap;
                                      """;
                command.Parameters.AddWithValue("$cap", 1_000_000);
                command.Parameters.AddWithValue("$j", jobId);
                command.Parameters.AddWithValue("$s", record.Source);
                command.Parameters.AddWithValue("$t", place.Value.Type);
                command.Parameters.AddWithValue("$f", place.Value.Field);
                command.Parameters.AddWithValue("$shape", shape.Shape);
                command.Parameters.AddWithValue("$right", shape.Right);
                command.Parameters.AddWithValue("$answers", shape.Answers);
                // When the cap's WHERE rejects the update, no row changes and ExecuteNonQuery
                // returns 0, so the shape adds nothing to the totals.
                if (command.ExecuteNonQuery() == 0)
                {
                    continue;
                }

                // The total is summed in long and clamped, so a run of large counts stops at
                // int.MaxValue instead of wrapping negative.
                heldBackAnswers = (int)Math.Min((long)heldBackAnswers + shape.Answers, int.MaxValue);
                keptShapes = true;
            }

            // A record counts as one kept reading only if at least one of its shapes was actually
            // written.
            if (keptShapes)
            {
                readings++;
            }
        }

        // Confirmed shapes are written even for non fast reader sources, since they carry no
        // source; only the field must still exist.
        foreach (var record in learned.ConfirmedShapes ?? [])
        {
            var place = TemplateFieldPlace(saved, record.DocumentType, record.Field);
            if (place is null)
            {
                continue;
            }

            foreach (var shape in (record.Shapes ?? []).Where(shape => !string.IsNullOrEmpty(shape)))
            {
                using var command = _connection.CreateCommand();
                command.Transaction = transaction;
                // INSERT OR IGNORE makes a repeated shape for the same job, type and field a
                // no-op, so writing the same setup twice adds no duplicates.
                command.CommandText = """
                                      INSERT OR IGNORE INTO inherited_confirmed_shapes(job_id, document_type, field_name, shape)
                                      VALUES ($j, $t, $f, $shape);
                                      """;
                command.Parameters.AddWithValue("$j", jobId);
                command.Parameters.AddWithValue("$t", place.Value.Type);
                command.Parameters.AddWithValue("$f", place.Value.Field);
                command.Parameters.AddWithValue("$shape", shape);
                command.ExecuteNonQuery();
            }
        }

        transaction.Commit();
        return (readings, heldBackAnswers);
    }

    // Copies each taken-over layout's maps under the local layout that took it
    // over, skipping map names the local layout already holds.
    private static List<T> TemplateMapsWithTakenOver<T>(
        List<T> maps, IReadOnlyDictionary<string, string> takenOver,
        Func<T, string> layoutOf, Func<T, string, T> rekey, Func<T, string> nameOf)
    {
        // With nothing taken over, the caller's own list instance comes back rather than a copy.
        if (takenOver.Count == 0)
        {
            return maps;
        }

        // Results go into a copy, so the caller's list is never changed and the inherited layout
        // keeps its own maps as well.
        var withTakenOver = new List<T>(maps);
        foreach (var (local, inheritedId) in takenOver)
        {
            // Layout ids are compared exactly, while map names are compared ignoring case. For
            // example, if local "A" took over "B", and B holds "x" and "y" while A already holds
            // "X", only "y" is copied and rekeyed to A.
            var own = maps.Where(map => layoutOf(map) == local).Select(nameOf).ToHashSet(StringComparer.OrdinalIgnoreCase);
            withTakenOver.AddRange(maps
                .Where(map => layoutOf(map) == inheritedId && !own.Contains(nameOf(map)))
                .Select(map => rekey(map, local)));
        }

        return withTakenOver;
    }

    /// <summary>
    /// For each live document type, picks the first stored model whose folder holds its weights
    /// file, for carrying into a setup. It also maps each carried hash to that weights file's path.
    /// </summary>
    private (List<JobTemplateLayoutReaderModel> Carried, Dictionary<string, string> ByCarriedHash) ReadLayoutReaderModelsForTemplate(string jobId, JobDefinition job)
    {
        var carried = new List<JobTemplateLayoutReaderModel>();
        var byCarriedHash = new Dictionary<string, string>(StringComparer.Ordinal);
        var models = LayoutReaderModels(jobId);
        foreach (var type in job.DocumentTypes.Where(type => type.Status != "removed"))
        {
            // Rows are matched to the type ignoring case, and a row whose weights file is missing
            // on disk is passed over in favour of a later one.
            var row = models.Where(r => r.DocumentType.Equals(type.Name, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(r => File.Exists(Path.Combine(r.ModelDirectory, "model.int8.onnx")));
            // A type without such a row, or whose stored hash is not a valid SHA-256, carries no
            // model.
            if (row is null || !JobTemplates.IsSha256(row.ModelSha256))
            {
                continue;
            }

            carried.Add(new JobTemplateLayoutReaderModel(
                type.Name,
                row.ModelSha256,
                JobTemplates.ModelFileName(row.ModelSha256),
                row.TrainingDocuments,
                row.HeldBackDocuments,
                row.Before.Right, row.Before.Wrong, row.Before.Declined,
                row.After.Right, row.After.Wrong, row.After.Declined,
                row.AdoptedAt,
                null,
                null));
            // When two types carry the same hash, the later type's path replaces the earlier
            // entry.
            byCarriedHash[row.ModelSha256] = Path.Combine(row.ModelDirectory, "model.int8.onnx");
        }

        return (carried, byCarriedHash);
    }

    // Returns how many models were adopted, which document types they cover,
    // and the models deferred until their pack's weights arrive. Models for a
    // type the job no longer has, or whose file or hash does not check out, are
    // dropped: the base model reads those types, every other adopted model
    // keeps its place. Weights beside the setup file come first, then the
    // installed reader packs.
    private (int Adopted, HashSet<string> Covered, List<JobTemplateLayoutReaderModel> Deferred) WriteInheritedLayoutReaderModels(
        string jobId, JobDefinition saved, JobTemplateLearned learned, string templatePath,
        IReadOnlyList<string> readerPacks, List<string> notes)
    {
        var declared = learned?.LayoutReaderModels ?? [];
        var deferred = new List<JobTemplateLayoutReaderModel>();
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (declared.Count == 0)
        {
            return (0, covered, deferred);
        }

        // Models naming a pack are handled separately from models without one, because only pack
        // models can wait for weights.
        var packDirectory = LayoutReaderTuner.PackDirectory();
        var withPack = declared.Where(model => model.Pack is { Length: > 0 }).ToList();
        var noPack = declared.Where(model => model.Pack is not { Length: > 0 }).ToList();
        // Models without a pack can only be checked when the setup's own file path and the pack
        // folder are both known. Otherwise they are cleared after one note and are not counted as
        // invalid.
        if (noPack.Count > 0 && (templatePath is null || packDirectory is null))
        {
            // The fine tune came with the setup but cannot be checked out here,
            // so the base model keeps the type.
            notes.Add(
                $"{noPack.Count} layout reader {(noPack.Count == 1 ? "model" : "models")} came with this setup but " +
                $"{(packDirectory is null ? "the layout-field-reader pack is not installed here" : "the file was not read from disk")}, " +
                "so the base model reads until this job learns its own.");
            noPack.Clear();
        }

        var weightsPacks = SampleReaderPacks.Read(readerPacks);
        var adoptedCount = 0;
        var invalid = 0;
        var downloading = 0;
        // Models without a pack are processed before pack models.
        foreach (var model in noPack.Concat(withPack))
        {
            // The variable here holds the matched document type, found ignoring case.
            var field = saved.DocumentTypes.FirstOrDefault(type => type.Name.Equals(model.DocumentType, StringComparison.OrdinalIgnoreCase));
            // A model is also rejected when its declared file name differs from the name derived
            // from its hash, so a renamed or swapped file is never used.
            if (field is null || !JobTemplates.IsSha256(model.ModelSha256)
                              || model.File != JobTemplates.ModelFileName(model.ModelSha256))
            {
                invalid++;
                continue;
            }

            // Weights beside the setup file are preferred; the installed reader packs are searched
            // only when that file is absent.
            var source = templatePath is null ? null : Path.Combine(JobTemplates.ModelFolder(templatePath), model.File);
            var weights = source is not null && File.Exists(source)
                ? source
                : SampleReaderPacks.WeightsFor(model, weightsPacks);
            if (model.Pack is { Length: > 0 } && (weights is null || packDirectory is null))
            {
                // The pack behind the weights has not arrived here yet, so the
                // model waits for it under the job's own type name.
                deferred.Add(model with { DocumentType = field.Name });
                continue;
            }

            // Adoption is attempted only when both a pack folder and weights exist; otherwise the
            // && short-circuits to false.
            var importedDirectory = packDirectory is not null && weights is not null
                && AdoptCarriedLayoutReaderModel(jobId, field.Name, model, weights, packDirectory);
            // Each adopted model adds its type, under the job's spelling, to the covered set.
            if (importedDirectory)
            {
                adoptedCount++;
                covered.Add(field.Name);
            }
            else if (model.Pack is { Length: > 0 })
            {
                // The downloaded weights did not match the model; it waits for a
                // matching download.
                downloading++;
                deferred.Add(model with { DocumentType = field.Name });
            }
            else
            {
                // Without weights there is nothing to adopt: the base model keeps
                // reading the type.
                invalid++;
            }
        }

        // Notes are appended only for outcomes that occurred, so a clean import with nothing
        // adopted adds no note.
        if (adoptedCount > 0)
        {
            notes.Add($"{adoptedCount} layout reader {(adoptedCount == 1 ? "model" : "models")} came with it and read those types from the first document.");
        }

        if (invalid > 0)
        {
            notes.Add(
                $"{invalid} layout reader {(invalid == 1 ? "model was" : "models were")} left behind: missing beside the file, " +
                "altered, or for a type this job no longer has. The base model reads those types.");
        }

        // The deferred list holds both models whose pack has not arrived and models whose
        // downloaded weights failed the check. Subtracting the second group gives the models still
        // downloading; for example, 3 deferred with 1 mismatch leaves 2.
        var carriedDownloading = deferred.Count - downloading;
        if (carriedDownloading > 0)
        {
            notes.Add(
                $"{carriedDownloading} layout reader {(carriedDownloading == 1 ? "model is" : "models are")} still downloading. " +
                "The base model reads those types until the download arrives, then they take over by themselves.");
        }

        if (downloading > 0)
        {
            notes.Add(
                $"{downloading} downloaded layout reader {(downloading == 1 ? "model does" : "models do")} not match this setup, so it was not used. " +
                "The base model reads those types until a matching download arrives.");
        }

        return (adoptedCount, covered, deferred);
    }

    /// <summary>
    /// Copies checked weights and the pack's tokenizer files into the job's imported folder and
    /// records the model as adopted for the type. It returns false when the source or the copy
    /// fails the hash check.
    /// </summary>
    private bool AdoptCarriedLayoutReaderModel(string jobId, string typeName, JobTemplateLayoutReaderModel model, string source, string pack)
    {
        // The source is hashed before any copy, so a wrong file never creates a folder.
        if (!File.Exists(source) || JobTemplates.Sha256Of(source) != model.ModelSha256)
        {
            return false;
        }

        // The folder name uses the first 16 hex characters of the hash, so the same model always
        // lands in the same folder and a re-import overwrites it.
        var directory = Path.Combine(LayoutReaderModelsRoot(jobId), "imported-" + model.ModelSha256[..16]);
        // Only a folder this call created is removed on failure; an existing folder from an
        // earlier adoption is left in place.
        var fresh = !Directory.Exists(directory);
        var adopted = false;
        try
        {
            Directory.CreateDirectory(directory);
            File.Copy(source, Path.Combine(directory, "model.int8.onnx"), true);
            foreach (var fileName in LayoutReaderTuner.TokenizerFiles)
            {
                File.Copy(Path.Combine(pack, fileName), Path.Combine(directory, fileName), true);
            }

            // The copy is hashed again so a truncated or altered copy is caught before anything is
            // recorded.
            if (JobTemplates.Sha256Of(Path.Combine(directory, "model.int8.onnx")) != model.ModelSha256)
            {
                return false;
            }

            var verdict = new ReaderTypeVerdict(
                typeName,
                model.HeldBackDocuments,
                new RuleTally(model.BeforeRight, model.BeforeWrong, model.BeforeDeclined),
                new RuleTally(model.AfterRight, model.AfterWrong, model.AfterDeclined),
                0,
                true,
                $"carried in a job setup file (adopted there: right {model.AfterRight}, wrong {model.AfterWrong} of the held-back answers)");
            // The stored JSON marks the model as imported and keeps its adoption time, pack and
            // fine tune id alongside the folder name and hash.
            AdoptLayoutReaderModel(jobId, verdict, "imported-" + model.ModelSha256[..16], new LayoutQaModel(directory, model.ModelSha256), model.TrainingDocuments,
                JsonSerializer.Serialize(new { Imported = true, model.AdoptedAt, model.Pack, model.FineTuneId }, _json), null, null);
            adopted = true;
            return true;
        }
        finally
        {
            // Runs on a false return and on any exception from copying or adopting, so a
            // half-filled new folder does not stay behind.
            if (!adopted && fresh)
            {
                RemoveLayoutReaderFolderQuietly(directory);
            }
        }
    }

    private static void RemoveLayoutReaderFolderQuietly(string directory)
    {
        try
        {
            // Only IO and access errors are swallowed and logged; any other exception still
            // propagates to the caller.
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            EngineLog.Write($"Copied layout reader weights that were not adopted could not be removed: {EngineLogTerm.Kind(exception)}.");
        }
    }

    // Adopts parked models whose weights have since arrived. A parked row whose
    // job or type is gone is dropped, as is one whose type already holds a model;
    // a row whose weights are still missing stays for a later call.
    public PendingLayoutReaderAdoption AdoptPendingLayoutReaderModels(IReadOnlyList<string> readerPacks)
    {
        // The pack folder and the installed packs are read once and shared by every pending row.
        var packDirectory = LayoutReaderTuner.PackDirectory();
        var weightsPacks = SampleReaderPacks.Read(readerPacks);
        // The pending rows are read once up front; each row is checked again inside the Enter
        // scope before adoption.
        var pending = PendingLayoutReaderModels(null);
        var adopted = 0;
        var remaining = 0;
        var jobs = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var row in pending)
        {
            JobDefinition job;
            using (Enter(nameof(AdoptPendingLayoutReaderModels)))
            {
                // The job is read inside the Enter scope.
                job = ReadJob(row.JobId);
            }

            var type = job is { } fromDatabase
                ? fromDatabase.DocumentTypes.FirstOrDefault(t => t.Status != "removed"
                    && t.Name.Equals(row.Model.DocumentType, StringComparison.OrdinalIgnoreCase))
                : null;
            // A missing job or a removed or renamed type will never be served, so its parked row
            // is deleted instead of kept.
            if (job is null || type is null)
            {
                DeletePendingLayoutReaderModel(row.JobId, row.Model.DocumentType);
                continue;
            }

            var weights = SampleReaderPacks.WeightsFor(row.Model, weightsPacks);
            // A row whose weights or pack folder are still absent stays parked and counts as
            // remaining.
            if (weights is null || packDirectory is null)
            {
                remaining++;
                continue;
            }

            using (Enter(nameof(AdoptPendingLayoutReaderModels)))
            {
                // A row that no longer exists for this type since the snapshot is skipped without
                // being counted.
                if (!PendingLayoutReaderModels(row.JobId).Any(other => other.Model.DocumentType
                        .Equals(type.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // When the type already holds a model, the parked row is deleted and nothing is
                // adopted over it.
                if (LayoutReaderModelFor(row.JobId, type.Name) is not null)
                {
                    DeletePendingLayoutReaderModel(row.JobId, type.Name);
                    continue;
                }

                // A failed adoption leaves the parked row in place for a later call.
                if (!AdoptCarriedLayoutReaderModel(row.JobId, type.Name, row.Model, weights, packDirectory))
                {
                    remaining++;
                    continue;
                }

                // Readings that waited with the model are written now; the
                // parked row goes either way.
                if (row.Records.Count > 0)
                {
                    // Only the readings slot of the learned block is filled, so the writer stores
                    // just the waiting readings and skips confirmed shapes. It commits in its own
                    // transaction.
                    WriteInheritedFastReaderRecord(row.JobId, job, new JobTemplateLearned(
                        [],
                        [],
                        [],
                        [],
                        [],
                        null,
                        null,
                        null,
                        null,
                        row.Records,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null));
                }

                DeletePendingLayoutReaderModel(row.JobId, type.Name);
            }

            // A job is listed once in the result however many of its models were adopted.
            adopted++;
            jobs.Add(row.JobId);
        }

        // The SortedSet returns job ids deduplicated and in ordinal order.
        return new PendingLayoutReaderAdoption(adopted, remaining, [.. jobs]);
    }

    // Adopted field rules travel for fields the job still has, under the job's
    // own spelling of the type and field names, in a stable order.
    private List<JobTemplateFieldRules> ReadAdoptedFieldRulesForTemplate(string jobId, JobDefinition job)
    {
        var rules = new List<JobTemplateFieldRules>();
        // Each entry pairs a (type, field) key with its adopted rule evidence.
        foreach (var ((typeName, fieldName), evidence) in ReadAdoptedFieldRules(null, jobId))
        {
            // Names are matched ignoring case, and an entry whose type or field is no longer found
            // is left out.
            var type = job.DocumentTypes.FirstOrDefault(item => item.Name.Equals(typeName, StringComparison.OrdinalIgnoreCase));
            var field = type?.Fields.FirstOrDefault(item => item.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
            if (type is not null && field is not null)
            {
                // The evidence is stored as JSON text built with the store's shared serializer
                // options.
                rules.Add(new JobTemplateFieldRules(type.Name, field.Name, JsonSerializer.Serialize(evidence, _json)));
            }
        }

        // Ordinal ordering by type, then field, keeps the output the same whatever order the
        // source entries come in.
        return rules.OrderBy(item => item.DocumentType, StringComparer.Ordinal).ThenBy(item => item.Field, StringComparer.Ordinal).ToList();
    }
}
