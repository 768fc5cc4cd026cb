/*
 * Reconciles a carried template's fields with a destination job's own fields, clears a job's
 * inherited learned rows, and exports a job's confirmed documents as a training set. The export
 * reads training truth, boundary confirmations and restored provenance through snapshot reads. It
 * copies each page image and a normalized OCR reading into files named by their SHA-256 hash. It
 * drops documents whose identity repeats, gives each remaining one a split slice, and writes one
 * JSON file per document plus a manifest. Everything is written to a staging folder, which
 * replaces the target folder only after the manifest is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Looks for the destination field that answers a carried field. A match on the trimmed name,
    /// ignoring case, wins first. Only when no name matches and the carried field has a non-empty
    /// SemanticId is a semantic match tried. Only the carried name is trimmed; destination names
    /// are compared as stored.
    /// </summary>
    private static JobFieldDefinition OwnField(JobDocumentTypeDefinition own, JobTemplateField field)
    {
        var named = own.Fields.FirstOrDefault(item => item.Name.Equals(field.Name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (named != null)
        {
            return named;
        }
        if (field.SemanticId is not { Length: > 0 } semantic)
        {
            return null;
        }
        // A semantic match counts only when it is unique: if two destination fields both carry
        // semantic "total", the result is null rather than a guess.
        var matches = own.Fields.Where(item => string.Equals(item.SemanticId, semantic, StringComparison.OrdinalIgnoreCase)).ToList();
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Builds on the fully imported carried field, with its field and rule ids remapped through the
    /// two maps. It then overlays the destination's id, name, position and review threshold, so the
    /// merged field keeps its place and identity in the destination job.
    /// </summary>
    private static JobFieldDefinition MergedField(JobFieldDefinition own, JobTemplateField carried,
        IReadOnlyDictionary<string, string> fieldIds, IReadOnlyDictionary<string, string> ruleIds, bool destinationOwned)
    {
        var imported = ImportedField(carried, fieldIds, ruleIds);
        return imported with
        {
            Id = own.Id,
            Name = own.Name,
            Position = own.Position,
            // Adopt the destination's SemanticId; fall back to the carried id when the
            // destination has none.
            SemanticId = own.SemanticId ?? imported.SemanticId,
            // When the destination owns the field, its own kind, requirement and
            // multiplicity are kept; otherwise the carried ones stand in.
            Kind = destinationOwned ? own.Kind : imported.Kind,
            Required = destinationOwned ? own.Required : imported.Required,
            Multiple = destinationOwned ? own.Multiple : imported.Multiple,
            ReviewBelow = own.ReviewBelow,
            ReviewBelowSource = own.ReviewBelowSource
        };
    }

    private void ForgetInheritance(string jobId)
    {
        // The schema has to exist before its rows can be deleted.
        EnsureTableRuleSchema();
        EnsureChoiceSchema();
        // All deletes share one transaction, so if any statement throws before Commit, none of the
        // removals are committed.
        using var transaction = _connection.BeginTransaction();
        foreach (var (table, suffix) in new[]
        {
            ("inherited_layout_field_maps", ""),
            ("inherited_layout_table_maps", ""),
            ("inherited_layout_numeric_table_maps", ""),
            ("inherited_layouts", ""),
            ("inherited_fast_reader_readings", ""),
            ("inherited_reader_comparisons", ""),
            ("inherited_confirmed_shapes", ""),
            ("inherited_choice_fields", ""),
            ("job_layout_reader_pending", ""),
            ("searched_rules", " AND ledger_version = 'imported'"),
            ("table_barrage_rules", " AND evidence_key = 'imported'")
        })
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // The table names and suffixes come only from the fixed list above, and jobId is bound
            // as a parameter. The suffix narrows the two rule tables to imported rows, so rules
            // the job learned itself survive.
            command.CommandText = $"DELETE FROM {table} WHERE job_id = $jobId{suffix};";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.ExecuteNonQuery();
        }
        // The core-table surfaces keep their origin in their summary text, so only
        // rows whose summary carries the inherited prefix are taken away.
        foreach (var (table, _, _) in JobTemplates.CarriedLearnedTables)
        {
            using var command = _connection.CreateCommand();
            command.Transaction = transaction;
            // Compares the summary's leading characters with the prefix. COALESCE turns a null
            // summary into an empty string, which cannot equal the non-empty prefix, so such rows
            // are kept.
            command.CommandText = $"DELETE FROM {table} WHERE job_id = $jobId AND substr(COALESCE(summary, ''), 1, length($prefix)) = $prefix;";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$prefix", "Inherited from a job setup file: ");
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    private static string RuleKey(string type, string field)
        => type.Trim().ToUpperInvariant() + "\u001F" + field.Trim().ToUpperInvariant();

    // The keys the destination's OWN past work already answers for: field rules that
    // were not imported, and the document types of table rules that were not carried,
    // so this only ever protects rows the job made for itself.
    private (HashSet<string> Fields, HashSet<string> TableTypes) OwnAdoptedRuleKeys(string jobId, JobDefinition job)
    {
        // Ordinal comparison is enough here because every key is already upper-cased before it is
        // added.
        var fields = new HashSet<string>(StringComparer.Ordinal);
        var tableTypes = new HashSet<string>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            // The <> test also drops rows whose ledger_version is NULL, because SQL comparisons
            // with NULL are never true.
            command.CommandText = "SELECT document_type, field_name FROM searched_rules WHERE job_id = $j AND ledger_version <> 'imported';";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                fields.Add(RuleKey(reader.GetString(0), reader.GetString(1)));
            }
        }
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = "SELECT type_id FROM table_barrage_rules WHERE job_id = $j AND evidence_key <> $k;";
            command.Parameters.AddWithValue("$j", jobId);
            command.Parameters.AddWithValue("$k", CarriedTableRulesKey);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Table rules store a type id, but the result holds upper-cased type names. Ids
                // that no longer match a document type of the job are skipped.
                var type = job.DocumentTypes.FirstOrDefault(type => type.Id == reader.GetString(0));
                if (type != null)
                {
                    tableTypes.Add(type.Name.Trim().ToUpperInvariant());
                }
            }
        }
        return (fields, tableTypes);
    }

    // The document types whose layout reader is this job's own: the first model per
    // type that is on disk, unless it was imported.
    private HashSet<string> OwnLayoutReaderTypes(string jobId)
        => LayoutReaderModels(jobId)
            .GroupBy(row => row.DocumentType, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.FirstOrDefault(row => File.Exists(Path.Combine(row.ModelDirectory, "model.int8.onnx"))))
            .Where(row => row != null && !row.Version.StartsWith("imported-", StringComparison.Ordinal))
            .Select(row => row.DocumentType)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Collects the documents that have a boundary-verified correction event. A target id is cut at
    /// its first colon, so "doc42:3" yields "doc42" and "doc42" stays whole. NULL results are
    /// skipped.
    /// </summary>
    private static HashSet<string> ReadBoundaryConfirmed(SqliteConnection connection, SqliteTransaction transaction, string jobId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT DISTINCT CASE WHEN instr(target_id, ':') > 0 THEN substr(target_id, 1, instr(target_id, ':') - 1) ELSE target_id END\n"
            + "FROM correction_events WHERE job_id = $j AND kind = 'boundary-verified';";
        command.Parameters.AddWithValue("$j", jobId);
        using var reader = command.ExecuteReader();
        var confirmed = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read())
        {
            if (!reader.IsDBNull(0))
            {
                confirmed.Add(reader.GetString(0));
            }
        }
        return confirmed;
    }

    // Writes the job's confirmed documents into a staging folder beside the template
    // and swaps it in whole; a failure removes the staging folder.
    internal JobTrainingSetExportResult ExportTrainingSet(string jobId, string templatePath, JobTemplateOrigin templateOrigin)
    {
        var job = GetJob(jobId) ?? throw new InvalidDataException("That job no longer exists.");
        var folder = JobTrainingSets.Folder(templatePath);
        var parent = Path.GetDirectoryName(folder);
        Directory.CreateDirectory(parent);
        // The staging folder is created in the same parent as the final folder, so the closing
        // Directory.Move is a move within one directory.
        var staging = Path.Combine(parent, "training-set.tmp-" + Guid.NewGuid().ToString("N"));
        // The trailing separator keeps the prefix test exact: with a data root of "C:\data\", a
        // page under "C:\data2\" is refused.
        var dataRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_dataRoot)) + Path.DirectorySeparatorChar;
        var notes = new List<string>();
        try
        {
            Directory.CreateDirectory(Path.Combine(staging, "pages"));
            Directory.CreateDirectory(Path.Combine(staging, "ocr"));
            Directory.CreateDirectory(Path.Combine(staging, "documents"));
            // Truth, boundary confirmations and restored provenance are each read through their
            // own ReadSnapshot call.
            var (types, answers, documentMarks, documents) = ReadSnapshot((connection, transaction) => ReadTrainingTruth(connection, transaction, jobId));
            var boundaryConfirmed = ReadSnapshot((connection, transaction) => ReadBoundaryConfirmed(connection, transaction, jobId));
            long imageBytes = 0, ocrBytes = 0, documentBytes = 0;
            var images = new HashSet<string>(StringComparer.Ordinal);
            var readings = new HashSet<string>(StringComparer.Ordinal);
            var kept = new List<(DocumentResult Document, string SplitKey, string SourceKey, string Identity, IReadOnlyList<JobTrainingSetOrigin> Origins, List<JobTrainingSetPage> Pages)>();
            var restored = ReadRestoredProvenance(jobId);
            var leftBehind = new Dictionary<string, int>(StringComparer.Ordinal);
            // Counts skipped documents per reason; the counts feed both the notes and the
            // left-behind total in the result.
            void LeaveOut(string reason) => leftBehind[reason] = leftBehind.GetValueOrDefault(reason) + 1;

            foreach (var (batchId, documentId) in documents)
            {
                var document = ReadTrainingDocument(jobId, batchId, documentId);
                if (document == null)
                {
                    LeaveOut("its stored row could not be read");
                    continue;
                }
                if (document.Pages.Count == 0)
                {
                    LeaveOut("it has no pages");
                    continue;
                }
                var pages = new List<JobTrainingSetPage>(document.Pages.Count);
                string refused = null;
                // Pages are handled in page-number order. The first page that is refused empties
                // the list and stops the loop, so the whole document is left out rather than
                // exported with gaps.
                foreach (var page in document.Pages.OrderBy(page => page.Number))
                {
                    var image = string.IsNullOrWhiteSpace(page.PreviewPath) ? null : Path.GetFullPath(page.PreviewPath);
                    refused = image == null ? "a page has no image"
                        : !image.StartsWith(dataRoot, StringComparison.OrdinalIgnoreCase) ? "a page image is outside this store's data folder"
                        : !File.Exists(image) ? "a page image is no longer on disk"
                        : null;
                    if (refused != null)
                    {
                        pages.Clear();
                        break;
                    }
                    var extension = Path.GetExtension(image).TrimStart('.').ToLowerInvariant();
                    // Keeps extensions of one to five lowercase letters or digits; anything else,
                    // such as an empty or longer extension, is stored as "img".
                    if (!Regex.IsMatch(extension, "^[a-z0-9]{1,5}$"))
                    {
                        extension = "img";
                    }
                    var bytes = File.ReadAllBytes(image);
                    var sha = JobTrainingSets.Hex(SHA256.HashData(bytes));
                    var imagePath = "pages/" + sha + "." + extension;
                    // Image files are named by content hash, so an image shared by several pages
                    // or documents is written and counted in imageBytes once.
                    if (images.Add(imagePath))
                    {
                        File.WriteAllBytes(Path.Combine(staging, imagePath), bytes);
                        imageBytes += bytes.Length;
                    }
                    // The reading is serialized with page number, paths and boundary fields reset.
                    // Identical OCR content then hashes the same wherever it appears, and no local
                    // paths are written into the set.
                    var reading = JsonSerializer.SerializeToUtf8Bytes(page with
                    {
                        Number = 1,
                        PreviewPath = "",
                        SourcePath = null,
                        StartsNewDocument = false,
                        BoundaryConfidence = 0d,
                        BoundaryReasons = Array.Empty<string>()
                    }, _json);
                    var readingPath = "ocr/" + JobTrainingSets.Hex(SHA256.HashData(reading)) + ".json";
                    if (readings.Add(readingPath))
                    {
                        File.WriteAllBytes(Path.Combine(staging, readingPath), reading);
                        ocrBytes += reading.Length;
                    }
                    // The manifest entry keeps the page's real number even though the stored
                    // reading says 1.
                    pages.Add(new JobTrainingSetPage(page.Number, imagePath, sha, readingPath));
                }
                if (pages.Count == 0)
                {
                    // Reports the reason of the page that stopped the document.
                    LeaveOut(refused ?? "it has no pages");
                    continue;
                }
                var splitKey = LearningSplit.SourceKey(document);
                if (restored.TryGetValue(document.Id, out var provenance))
                {
                    // Pages are stripped from the stored document because they are written
                    // separately. A restored document keeps its recorded identity and origins;
                    // without a recorded source key, its source key becomes "carried:" plus its
                    // identity.
                    kept.Add((document with { Pages = Array.Empty<PageResult>() }, splitKey, provenance.SourceKey ?? "carried:" + provenance.Identity, provenance.Identity, provenance.Origins, pages));
                }
                else
                {
                    kept.Add((document with { Pages = Array.Empty<PageResult>() }, splitKey, splitKey, null, null, pages));
                }
            }

            // Reasons are sorted ordinally so the notes come out in a fixed order. One document
            // with no pages gives "1 confirmed document was left out because it has no pages."
            foreach (var (reason, count) in leftBehind.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                notes.Add($"{count} confirmed {(count == 1 ? "document was" : "documents were")} left out because {reason}.");
            }

            // Split membership is computed over the kept documents from their split keys and
            // document type names.
            var slices = LearningSplitFor(jobId, kept.Select(entry => new LearningSplit.Member(entry.Document.Id, entry.SplitKey, types[entry.Document.Id].Name)));
            var written = new List<JobTrainingSetSlice>(kept.Count);
            var identities = new HashSet<string>(StringComparer.Ordinal);
            var number = 0;
            var pageCount = 0;
            foreach (var (document, splitKey, sourceKey, identity, origins, pages) in kept)
            {
                var hashes = pages.Select(page => page.ImageSha256).ToList();
                // A recorded identity is reused only when the source key has the "carried:" form.
                // Otherwise the identity is derived from the source key and the ordered page image
                // hashes.
                var documentIdentity = identity != null && sourceKey.StartsWith("carried:", StringComparison.Ordinal)
                    ? identity
                    : JobTrainingSets.Identity(sourceKey, hashes);
                // The first document with a given identity wins. Later duplicates are skipped
                // before the counter moves, so file numbers stay contiguous.
                if (!identities.Add(documentIdentity))
                {
                    continue;
                }
                // Numbers are zero-padded to five digits: the third document written goes to
                // documents/00003.json.
                var path = $"documents/{++number:00000}.json";
                // Falls back to LearningSplit.Assign on the split key when the computed split has
                // no entry for the document.
                var slice = LearningSplit.Name(slices.TryGetValue(document.Id, out var assigned) ? assigned : LearningSplit.Assign(splitKey));
                var marks = documentMarks.GetValueOrDefault(document.Id);
                // The final flag is true when the document is confirmed as a whole or has a
                // boundary-verified event.
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new JobTrainingSetDocument(
                    1,
                    documentIdentity,
                    sourceKey,
                    hashes,
                    slice,
                    types[document.Id],
                    answers.GetValueOrDefault(document.Id) ?? new List<JobTrainingSetAnswer>(),
                    document.ConfirmedAsWhole,
                    marks.Item1,
                    pages,
                    document,
                    marks.Item2,
                    origins is { Count: > 0 } ? origins : null,
                    document.ConfirmedAsWhole || boundaryConfirmed.Contains(document.Id)), _json);
                File.WriteAllBytes(Path.Combine(staging, path), bytes);
                documentBytes += bytes.Length;
                written.Add(new JobTrainingSetSlice(path, slice));
                pageCount += pages.Count;
            }

            // Any missing product name or engine commit in the template origin is filled from the
            // engine's own values.
            var origin = new JobTrainingSetOrigin(
                jobId,
                job.Name,
                templateOrigin.Product ?? EngineText.ProductName,
                templateOrigin.AppVersion,
                templateOrigin.EngineCommit ?? JobTrainingSets.EngineCommit(),
                templateOrigin.ExportedAt);
            var totalBytes = imageBytes + ocrBytes + documentBytes;
            var manifest = new JobTrainingSetManifest(1, LearnerContract.Current, written.Count, pageCount, totalBytes, written, origin);
            File.WriteAllBytes(Path.Combine(staging, "manifest.json"), JsonSerializer.SerializeToUtf8Bytes(manifest, _json));
            // The old folder is removed only after staging is complete, so an export that fails
            // earlier leaves the previous training set untouched.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
            Directory.Move(staging, folder);
            return new JobTrainingSetExportResult(
                folder,
                written.Count,
                pageCount,
                totalBytes,
                imageBytes,
                ocrBytes,
                documentBytes,
                written.Count == 0 ? 0L : totalBytes * 100L / written.Count,
                leftBehind.Values.Sum(),
                notes);
        }
        catch
        {
            // Removes the staging folder on any failure. IO and access errors during cleanup are
            // swallowed, so the bare throw rethrows the original exception.
            try
            {
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, true);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
            throw;
        }
    }

    // The active document, its job, its confirmation fingerprint and its capture, read from one
    // snapshot; null when the document or its job is gone.
    private (JobDefinition, DocumentResult, string, DocumentCapture)? ReadTrainingCapture(
        string jobId, string batchId, string documentId) =>
        new DocumentSnapshotScope { store = this, jobId = jobId, batchId = batchId, documentId = documentId }.Read();

    // A document counts as confirmed as a whole only when its confirmation proof still
    // matches the stored document and seals the recorded capture.
    private DocumentResult ReadTrainingDocument(string jobId, string batchId, string documentId)
    {
        // A missing document or job makes the whole document unreadable for export.
        if (ReadTrainingCapture(jobId, batchId, documentId) is not { } read)
        {
            return null;
        }
        var (job, document, seal, capture) = read;
        // A proof is only attempted when a seal was recorded; the proof is disposed when the
        // method returns.
        using var proof = string.IsNullOrWhiteSpace(seal) ? null : TryCaptureDocumentConfirmationProof(job, document, false);
        // All three checks must hold: a proof exists, it matches the current job and document, and
        // it seals the recorded fingerprint. Otherwise the document is marked not confirmed as a
        // whole.
        var confirmed = proof != null && proof.Matches(job, document, _json) && proof.Seals(seal);
        return document with { ConfirmedAsWhole = confirmed, Capture = capture };
    }

    /// <summary>
    /// Reads provenance for imported documents whose state is 'done', keyed by document id.
    /// </summary>
    private Dictionary<string, RestoredProvenance> ReadRestoredProvenance(string jobId)
        => ReadSnapshot((connection, transaction) =>
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT document_id, identity, source_key, origin_json, origins_json FROM job_imported_truth\n"
                + "WHERE job_id = $j AND state = 'done';";
            command.Parameters.AddWithValue("$j", jobId);
            using var reader = command.ExecuteReader();
            var restored = new Dictionary<string, RestoredProvenance>(StringComparer.Ordinal);
            while (reader.Read())
            {
                IReadOnlyList<JobTrainingSetOrigin> origins = null;
                try
                {
                    // The origins list column is preferred. The single-origin column is used only
                    // when the list column is NULL, and only if that origin names a source job.
                    if (!reader.IsDBNull(4))
                    {
                        origins = JsonSerializer.Deserialize<List<JobTrainingSetOrigin>>(reader.GetString(4), _json);
                    }
                    else if (JsonSerializer.Deserialize<JobTrainingSetOrigin>(reader.GetString(3), _json) is { SourceJobId: { Length: > 0 } } single)
                    {
                        origins = [single];
                    }
                }
                catch (JsonException)
                {
                    // Malformed JSON leaves origins null, which drops the row below rather than
                    // failing the export.
                    origins = null;
                }
                // A row is kept only when it has at least one origin and every origin names its
                // source job.
                if (origins is { Count: > 0 } && !origins.Any(origin => string.IsNullOrEmpty(origin.SourceJobId)))
                {
                    restored[reader.GetString(0)] = new RestoredProvenance(
                        reader.GetString(1),
                        reader.IsDBNull(2) ? null : reader.GetString(2),
                        origins);
                }
            }
            return restored;
        });
}
