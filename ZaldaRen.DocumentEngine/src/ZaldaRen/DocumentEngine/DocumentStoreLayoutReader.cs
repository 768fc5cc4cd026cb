/*
 * Reads and writes a job's layout-naming and layout-reader learning data in SQLite. Naming runs as
 * a round: ReadUnnamedLayouts gathers the multi-member layouts still lacking a name, with text
 * samples and the stored own organization, and SaveAutomaticLayoutNames writes the chosen names
 * back only after re-checking each layout inside a transaction. Reader trainings are parked per
 * document type in a pending table, listed and deleted from there, and LayoutReaderLearningState
 * joins adopted model versions, attempt reports and the model in force into one view. Read paths
 * use _readConnection under EnterRead, and the other members use _connection under Enter.
 */
namespace ZaldaRen.DocumentEngine;

using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SkiaSharp;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Round input for automatic layout naming: layouts that still deserve names (≥ 2 members, no
    /// name yet), the names already assigned, and the stored own organization.
    /// </summary>
    internal LayoutNamingRound ReadUnnamedLayouts(string jobId)
    {
        // The layout list comes from the cached index, and a missing index yields an empty round
        // with no own organization.
        var snapshot = LoadLayoutIndexCacheUnlocked(jobId, LayoutIndexParts.List)?.Snapshot;
        if (snapshot is null)
            return new LayoutNamingRound([], null, []);
        // Only layouts with two or more members take part, and SaveAutomaticLayoutNames applies
        // the same filter so layout ids line up between the two calls.
        var groups = snapshot.Layouts.Where(layout => layout.Members is { Count: >= 2 }).ToList();
        var memberships = groups.Select(layout => new LayoutMembership(layout.Id, layout.Members, null)).ToList();
        using var read = EnterRead();
        // Stored name rows are matched against the current memberships, and the result is keyed by
        // layout id. A layout found in it is treated as named and drops out of the candidates.
        var assigned = AssignLayoutNames(memberships, ReadLayoutNameRows(_readConnection, null, jobId));
        var assignedNames = groups.Where(layout => assigned.ContainsKey(layout.Id))
            .Select(layout => (Type: LayoutTypeOf(layout), Name: assigned[layout.Id].Name)).ToList();
        string? ownOrganization;
        using (var ownCommand = _readConnection.CreateCommand())
        {
            ownCommand.CommandText = "SELECT own_organization FROM layout_naming_state WHERE job_id = $jobId;";
            ownCommand.Parameters.AddWithValue("$jobId", jobId);
            // ExecuteScalar gives null when there is no row and DBNull for a NULL column, and the
            // "as string" cast turns both into a null own organization.
            ownOrganization = ownCommand.ExecuteScalar() as string;
        }
        var candidates = new List<UnnamedLayout>();
        // Layouts with the most distinct members come first, and ties are broken by ordinal id.
        // For example, members [x, x, y] count as 2 and [p, q, r] as 3, so the second layout is
        // listed first.
        foreach (var layout in groups.Where(layout => !assigned.ContainsKey(layout.Id))
            .OrderByDescending(layout => layout.Members.Distinct(StringComparer.Ordinal).Count()).ThenBy(layout => layout.Id, StringComparer.Ordinal))
        {
            // Duplicates are removed once here, so the anchor, the count and the sample lookup all
            // see the same distinct member list.
            var members = layout.Members.Distinct(StringComparer.Ordinal).ToList();
            candidates.Add(new UnnamedLayout(layout.Id, LayoutNameAnchor(members), LayoutTypeOf(layout),
                members.Count, ReadLayoutNameSamples(jobId, members)));
        }
        return new LayoutNamingRound(candidates, ownOrganization, assignedNames);
    }

    /// <summary>
    /// The opening page text of up to two members with distinct source files (the same page often repeats
    /// on re-uploads), taken in upload order.
    /// </summary>
    private IReadOnlyList<LayoutNameSample> ReadLayoutNameSamples(string jobId,
        IReadOnlyList<string> members)
    {
        var found = new List<(string Id, string Name, string At, int Position)>();
        // Members are queried in chunks of 500, which keeps each statement at no more than 501
        // bound parameters, counting $jobId.
        foreach (var chunk in members.Chunk(500))
        {
            using var select = _readConnection.CreateCommand();
            var memberParameters = chunk.Select((_, index) => $"$member{index}").ToList();
            // The sort key falls back from started_at to completed_at to the batch id itself. The
            // LEFT JOIN keeps documents whose batch row is missing, and a null source name becomes
            // the empty string.
            select.CommandText = "SELECT d.document_id, COALESCE(d.source_name, ''), COALESCE(b.started_at, b.completed_at, d.batch_id), d.position\n" +
                                 $"FROM batch_documents d LEFT JOIN batches b ON b.batch_id = d.batch_id\nWHERE d.job_id = $jobId AND d.document_id IN ({string.Join(',', memberParameters)});";
            select.Parameters.AddWithValue("$jobId", jobId);
            for (var index = 0; index < chunk.Length; index++)
                select.Parameters.AddWithValue(memberParameters[index], chunk[index]);
            using var reader = select.ExecuteReader();
            while (reader.Read()) found.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3)));
        }
        var ids = new List<string>();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Rows are sorted by the ordinal string order of that key and then by position within the
        // batch, which gives the upload order used for picking samples.
        foreach (var item in found.OrderBy(item => item.At, StringComparer.Ordinal).ThenBy(item => item.Position))
        {
            // Documents are deduplicated by source name, ignoring case, or by document id when the
            // name is empty. For example, "Invoice.pdf" followed by "INVOICE.PDF" keeps only the
            // first, while two nameless documents both count.
            if (!seenNames.Add(item.Name.Length > 0 ? item.Name : item.Id)) continue;
            ids.Add(item.Id);
            // Only the first two distinct documents are kept.
            if (ids.Count == 2) break;
        }
        var samples = new List<LayoutNameSample>();
        foreach (var id in ids)
        {
            using var select = _readConnection.CreateCommand();
            select.CommandText = "SELECT document_json FROM batch_documents WHERE job_id = $jobId AND document_id = $documentId LIMIT 1;";
            select.Parameters.AddWithValue("$jobId", jobId);
            select.Parameters.AddWithValue("$documentId", id);
            // A missing row or a non-string value is skipped, so a layout can end up with fewer
            // than two samples or none.
            if (select.ExecuteScalar() is not string json) continue;
            using var document = JsonDocument.Parse(json);
            // Only the first page's text is used, and only when "pages" is a non-empty array whose
            // first entry has a string "text". Any other shape yields "".
            var text = document.RootElement.TryGetProperty("pages", out var pages) && pages.ValueKind == JsonValueKind.Array && pages.GetArrayLength() > 0 && pages[0].TryGetProperty("text", out var first) && first.ValueKind == JsonValueKind.String
                ? first.GetString() ?? ""
                : "";
            // Whitespace-only text adds no sample.
            if (text.Trim().Length > 0) samples.Add(new LayoutNameSample(id, text));
        }
        return samples;
    }

    /// <summary>
    /// Records the automatic names. Wanted names are applied only while their exact group is current and
    /// still unnamed, so a re-upload, a merge, or a human that beat the automatic naming keeps its word.
    /// </summary>
    internal int SaveAutomaticLayoutNames(string jobId,
        IReadOnlyList<(string Id, string Anchor, string Name)> names, string? ownOrganization)
    {
        // With no names and no own organization there is nothing to write, so the call returns
        // before taking the write guard.
        if (names.Count == 0 && ownOrganization is null) return 0;
        using var guard = Enter();
        using var transaction = _connection.BeginTransaction();
        // Returning here without Commit leaves the transaction to be rolled back on dispose, and
        // the result is 0.
        if (!JobExists(transaction, jobId) || IsDeletedJob(transaction, jobId)) return 0;
        // The stored index is read inside the transaction rather than from the cache, so the
        // checks below reflect what is committed at this moment.
        var snapshot = ReadStoredLayoutIndex(_connection, transaction, jobId, LayoutIndexParts.List)?.Snapshot;
        var byId = snapshot?.Layouts.Where(layout => layout.Members is { Count: >= 2 })
            .Select(layout => new LayoutMembership(layout.Id, layout.Members, null))
            .ToDictionary(layout => layout.LayoutId, StringComparer.Ordinal) ?? new Dictionary<string, LayoutMembership>(StringComparer.Ordinal);
        // Assignments are recomputed inside the transaction, so a name saved by a person or an
        // earlier run after the round was read blocks the automatic one.
        var assigned = AssignLayoutNames([.. byId.Values], ReadLayoutNameRows(_connection, transaction, jobId));
        // All rows written by one call share this single timestamp.
        var timestamp = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        var applied = 0;
        foreach (var (id, anchor, name) in names)
        {
            // A name is skipped when its layout has gone, is already named, or has an anchor that
            // no longer matches the anchor sent with the name, meaning its membership changed
            // since the round was read.
            if (!byId.TryGetValue(id, out var layout) || assigned.ContainsKey(id)
                || !LayoutNameAnchor(layout.Members).Equals(anchor, StringComparison.Ordinal)) continue;
            string normalized;
            // A name that normalization rejects, by throwing InvalidDataException or returning
            // null, skips only that entry, and the other names still apply.
            try { normalized = NormalizeLayoutName(name); } catch (InvalidDataException) { continue; }
            if (normalized is null) continue;
            using var insert = _connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO layout_names (job_id, name_id, name, member_ids_json, named_at, source)\n" +
                                 "VALUES ($jobId, $nameId, $name, $members, $at, 'automatic');";
            insert.Parameters.AddWithValue("$jobId", jobId);
            insert.Parameters.AddWithValue("$nameId", Guid.NewGuid().ToString("N"));
            insert.Parameters.AddWithValue("$name", normalized);
            // The stored member list is distinct, sorted in ordinal order and capped at 2000 ids.
            insert.Parameters.AddWithValue("$members", JsonSerializer.Serialize(layout.Members.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(2000).ToList(), _json));
            insert.Parameters.AddWithValue("$at", timestamp);
            insert.ExecuteNonQuery();
            applied++;
        }
        if (ownOrganization is not null)
        {
            using var own = _connection.CreateCommand();
            own.Transaction = transaction;
            // ON CONFLICT DO NOTHING keeps the first own organization stored for a job, and later
            // values are ignored.
            own.CommandText = "INSERT INTO layout_naming_state (job_id, own_organization, updated_at)\n" +
                              "VALUES ($jobId, $own, $at)\nON CONFLICT(job_id) DO NOTHING;";
            own.Parameters.AddWithValue("$jobId", jobId);
            own.Parameters.AddWithValue("$own", ownOrganization);
            own.Parameters.AddWithValue("$at", timestamp);
            own.ExecuteNonQuery();
        }
        // Nothing is visible to readers until this commit. The returned count covers inserted
        // names only, not the own-organization row.
        transaction.Commit();
        return applied;
    }

    /// <summary>
    /// Parks a finished reader training per document type, replacing an earlier pending one for that type.
    /// </summary>
    internal void RecordPendingLayoutReaderModel(string jobId, JobTemplateLayoutReaderModel model,
        IReadOnlyList<JobTemplateFastReaderRecord> records)
    {
        using var guard = Enter();
        using var command = _connection.CreateCommand();
        // The upsert on (job_id, document_type) keeps at most one pending training per type, and a
        // newer one overwrites every stored column.
        command.CommandText = "INSERT INTO job_layout_reader_pending(job_id, document_type, pack_id, fine_tune_id, model_json, records_json, recorded_at)\n" +
                              "VALUES($job, $type, $pack, $tune, $model, $records, $at)\n" +
                              "ON CONFLICT(job_id, document_type) DO UPDATE SET pack_id=excluded.pack_id, fine_tune_id=excluded.fine_tune_id,\n" +
                              "    model_json=excluded.model_json, records_json=excluded.records_json, recorded_at=excluded.recorded_at;";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", model.DocumentType);
        // A null pack or fine-tune id is stored as the empty string.
        command.Parameters.AddWithValue("$pack", model.Pack ?? "");
        command.Parameters.AddWithValue("$tune", model.FineTuneId ?? "");
        command.Parameters.AddWithValue("$model", JsonSerializer.Serialize(model, _json));
        command.Parameters.AddWithValue("$records", JsonSerializer.Serialize(records, _json));
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Lists pending trainings, for all jobs when jobId is null, ordered by job and then by
    /// document type. Rows whose JSON fails to parse, or whose model deserializes to null, are
    /// silently left out, and a null record list becomes empty.
    /// </summary>
    internal IReadOnlyList<PendingLayoutReaderModel> PendingLayoutReaderModels(string? jobId = null)
    {
        using var guard = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT job_id, model_json, records_json FROM job_layout_reader_pending" + (jobId is null ? "" : " WHERE job_id=$job") + " ORDER BY job_id, document_type;";
        if (jobId is not null) command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var result = new List<PendingLayoutReaderModel>();
        while (reader.Read())
        {
            try
            {
                var model = JsonSerializer.Deserialize<JobTemplateLayoutReaderModel>(reader.GetString(1), _json);
                if (model is null) continue;
                result.Add(new PendingLayoutReaderModel(reader.GetString(0), model,
                    JsonSerializer.Deserialize<List<JobTemplateFastReaderRecord>>(reader.GetString(2), _json) ?? []));
            }
            catch (JsonException) { }
        }
        return result;
    }

    /// <summary>
    /// Removes the pending training for one job and type, and does nothing when no such row exists.
    /// </summary>
    internal void DeletePendingLayoutReaderModel(string jobId, string documentType)
    {
        using var guard = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText = "DELETE FROM job_layout_reader_pending WHERE job_id=$job AND document_type=$type;";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", documentType);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The job's full learning picture across every document type: the fine-tuned model in force per type
    /// (else the base model) with its earlier versions, the last attempt's report with its per-type verdicts,
    /// and the current standing before the next attempt. Pending trainings stay out (see
    /// <see cref="DocumentStore.PendingLayoutReaderModels(string?)"/>).
    /// </summary>
    internal LayoutReaderLearningState LayoutReaderLearningState(string jobId)
    {
        // These four lookups are gathered before the guarded attempts query below.
        var versions = LayoutReaderModels(jobId);
        var schemas = LayoutReaderSchemas(jobId);
        var confirmed = LayoutReaderConfirmedDocumentCount(jobId);
        var nextAttemptAt = LayoutReaderTuning.NextAttemptAt(LastLayoutReaderAttemptDocuments(jobId));
        LayoutReaderAttemptState? last = null;
        var lastVerdicts = new Dictionary<string, LayoutReaderTypeVerdict>(StringComparer.OrdinalIgnoreCase);
        using (var guard = Enter())
        {
            using var attempts = _connection.CreateCommand();
            // Attempts are read newest first, so the first row read becomes the last-attempt
            // summary.
            attempts.CommandText = "SELECT attempted_at, outcome, confirmed_documents, report_json FROM job_layout_reader_attempts WHERE job_id=$job ORDER BY attempted_at DESC;";
            attempts.Parameters.AddWithValue("$job", jobId);
            using var reader = attempts.ExecuteReader();
            var latestDecided = false;
            while (reader.Read())
            {
                // Every row's report is parsed, even after the summary is set, because the search
                // for verdicts continues past it.
                using var json = JsonDocument.Parse(reader.GetString(3));
                var report = json.RootElement;
                // The ??= assignment fills the summary only from the newest attempt, whatever its
                // outcome. Missing summary text becomes "".
                last ??= new LayoutReaderAttemptState(reader.GetString(0), reader.GetString(1), reader.GetInt32(2),
                    LayoutTextProperty(report, "summary") ?? "", LayoutTextProperty(report, "device"),
                    (int)LayoutNumberProperty(report, "steps"), LayoutNumberProperty(report, "trainSeconds"));
                if (!latestDecided)
                {
                    // Verdicts come from the newest attempt that actually decided — an early 'skipped' result
                    // (too few documents) must not hide a later attempt's adoption or hold verdicts.
                    var outcome = reader.GetString(1);
                    if (outcome != "adopted" && outcome != "held") continue;
                    latestDecided = true;
                    // Once the newest decided attempt is found, no older row supplies verdicts,
                    // even when that attempt's report has no verdicts array.
                    if (!report.TryGetProperty("verdicts", out var verdicts) || verdicts.ValueKind != JsonValueKind.Array) continue;
                    foreach (var element in verdicts.EnumerateArray())
                    {
                        var verdict = JsonSerializer.Deserialize<ReaderTypeVerdict>(element, _json);
                        if (verdict is not null)
                            lastVerdicts[verdict.Type] = new LayoutReaderTypeVerdict(verdict.Adopt, verdict.Reason,
                                verdict.HeldBackDocuments, HeldBackScore(verdict.Incumbent), HeldBackScore(verdict.Candidate), verdict.Regressions);
                    }
                }
            }
        }
        var types = schemas.Select(schema =>
        {
            // This schema's adopted versions, matched by type name ignoring case.
            var rows = versions.Where(r => r.DocumentType.Equals(schema.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            var served = LayoutReaderModelFor(jobId, schema.Name);
            // The served model counts as fine-tuned only when a version row matches both its hash
            // and its directory. Otherwise the type is reported as running the base model.
            var tuned = served is null ? null : rows.FirstOrDefault(r => r.ModelSha256 == served.Sha256 && r.ModelDirectory == served.Directory);
            var source = tuned is null ? "base" : "fine-tuned";
            var current = tuned is null ? null : ModelVersionOf(tuned);
            // Every other version adopted before the one in force (all of them when none is in force).
            var previous = new List<LayoutReaderModelVersion>();
            // Previous versions are those adopted before the one in force, compared as ordinal
            // strings. For example, with versions adopted at t1, t2 and t3 and t2 in force, only
            // t1 is listed. With none in force, all three are listed.
            previous.AddRange(rows.Where(r => r != tuned && (tuned is null || string.CompareOrdinal(r.AdoptedAt, tuned.AdoptedAt) < 0)).Select(ModelVersionOf));
            return new LayoutReaderTypeState(schema.Name, source, current, previous, lastVerdicts.GetValueOrDefault(schema.Name));
        }).ToList();
        // The trainer's own unavailable reason takes precedence, and the last attempt's summary is
        // used only when that attempt's outcome was "unavailable".
        LayoutReaderTuner.Trainer(out var unavailableReason);
        unavailableReason ??= last?.Outcome == "unavailable" ? last.Summary : null;
        // Training is reported as available only when neither source gave a reason.
        return new LayoutReaderLearningState(jobId, LayoutFieldReader.IsEnabled, unavailableReason is null,
            unavailableReason, confirmed, nextAttemptAt, last, types,
            LayoutReaderTuningProgress.For(jobId));
    }

    /// <summary>
    /// Models live under the data root in learning/layout-reader, in a folder named from the
    /// cleaned job id.
    /// </summary>
    internal string LayoutReaderModelsRoot(string jobId) =>
        Path.Combine(_dataRoot, "learning", "layout-reader", SafeSegment(jobId));
    private static string SafeSegment(string value)
    {
        // Only ASCII letters, digits, '-' and '_' are kept. For example, "job 42/a" becomes
        // "job42a".
        var clean = new string(value.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').ToArray());
        // An id that cleans to nothing, or to more than 100 characters, throws instead of
        // producing a folder name.
        return clean.Length is > 0 and <= 100 ? clean : throw new ArgumentException("Invalid job id for a model folder.");
    }

    /// <summary>
    /// The reader model in force for a type: the newest adopted fine-tuned model still on disk, else null
    /// (the caller falls back to the original model).
    /// </summary>
    internal LayoutQaModel? LayoutReaderModelFor(string jobId, string documentType)
    {
        using var guard = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT model_directory, model_sha256 FROM job_layout_reader_models\n" +
                              "WHERE job_id=$job AND document_type=$type ORDER BY adopted_at DESC;";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", documentType);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var directory = reader.GetString(0);
            // A record whose model.int8.onnx file is gone is passed over, and the next older
            // adopted model is tried.
            if (File.Exists(Path.Combine(directory, "model.int8.onnx")))
                return new LayoutQaModel(directory, reader.GetString(1));
        }
        return null;
    }

    /// <summary>
    /// The newest adopted reader model record regardless of whether its files still exist.
    /// </summary>
    internal LayoutQaModel? NewestLayoutReaderModel(string jobId, string documentType)
    {
        using var guard = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT model_directory, model_sha256 FROM job_layout_reader_models\n" +
                              "WHERE job_id=$job AND document_type=$type ORDER BY adopted_at DESC LIMIT 1;";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$type", documentType);
        using var reader = command.ExecuteReader();
        // Unlike LayoutReaderModelFor, this takes only the newest row and does not check the disk.
        return reader.Read() ? new LayoutQaModel(reader.GetString(0), reader.GetString(1)) : null;
    }
}
