/*
 * Handles importing a job from a legacy store and checks learning reservations against what they
 * recorded. BeginLegacyImport creates a provisional job and a JSON manifest in legacy_job_imports,
 * both keyed by the import id. SaveLegacyReading then stores each fully read example, and
 * SaveLegacyManifest writes manifest changes and activates the job once the state becomes
 * "copied". LegacyLayoutRows and LegacyLayoutPages feed stored examples into layout replay.
 * EvaluateLegacyTypeTeaching compares two replays to decide whether training labels may answer
 * document types. Public and internal entry points take the Enter() guard, and the private helpers
 * run inside it.
 */
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml.Serialization;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// Returns true only when all of these hold: the session owns the experiment, an unfinished
    /// reservation row (result_json NULL) matches every key, its candidate JSON matches when
    /// candidateJson is given, and both its recorded final sources and its table pages equal the
    /// supplied sets exactly. The transaction is never committed, so disposing it rolls back and
    /// the check writes nothing.
    /// </summary>
    private bool OwnUnfinishedScalarReservation(string sessionId, string jobId, string fieldId,
        string evidenceKey, string reservation, string? candidateJson,
        IReadOnlyList<BarcodeFinalSource> finalSources,
        IReadOnlyDictionary<string, IReadOnlyList<string>> finalPages)
    {
        using var guard = Enter();
        using var transaction = _connection.BeginTransaction();
        // Only an ownership failure of this exception type becomes a false answer; any other
        // exception propagates.
        try { RequireLearningExperimentOwner(sessionId, jobId, transaction); }
        catch (InvalidOperationException) { return false; }
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
SELECT candidate_json FROM learning_barcode_reservations
WHERE reservation_id=$id AND session_id=$session AND job_id=$job AND field_id=$field AND evidence_key=$key
  AND result_json IS NULL;
""";
            command.Parameters.AddWithValue("$id", reservation);
            command.Parameters.AddWithValue("$session", sessionId);
            command.Parameters.AddWithValue("$job", jobId);
            command.Parameters.AddWithValue("$field", fieldId);
            command.Parameters.AddWithValue("$key", evidenceKey);
            // A missing row gives null, and a NULL candidate_json gives DBNull, so both fail the
            // string pattern and return false. A null candidateJson skips the content comparison.
            if (command.ExecuteScalar() is not string stored ||
                candidateJson is not null && stored != candidateJson) return false;
        }
        // Keys are "documentId:fingerprint" compared case-insensitively, so "Doc1:AB" and
        // "doc1:ab" count as one source.
        var ownedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT document_id,source_fingerprint FROM learning_barcode_final_sources WHERE reservation_id=$id;";
            command.Parameters.AddWithValue("$id", reservation);
            using var reader = command.ExecuteReader();
            while (reader.Read()) ownedSources.Add($"{reader.GetString(0)}:{reader.GetString(1)}");
        }
        // SetEquals ignores order and duplicates but needs the same members on both sides. Because
        // && short-circuits, the page query only runs when the sources already match.
        return ownedSources.SetEquals(finalSources.Select(source => source.DocumentId + ":" + source.SourceFingerprint)) &&
               ReservedTablePagesEqual(transaction, "repair_reservation_id", reservation, finalPages);
    }

    /// <summary>
    /// The owner column name is placed straight into the SQL text, and only the owner value is
    /// bound as a parameter. Returns true when the pages stored for that owner equal the expected
    /// set. For example, {"d1": ["p1","p2"]} expects exactly "d1:p1" and "d1:p2".
    /// </summary>
    private bool ReservedTablePagesEqual(SqliteTransaction transaction, string ownerColumn, string owner,
        IReadOnlyDictionary<string, IReadOnlyList<string>> pages)
    {
        var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = $"SELECT document_id,page_fingerprint FROM learning_table_final_pages WHERE {ownerColumn}=$owner;";
            command.Parameters.AddWithValue("$owner", owner);
            using var reader = command.ExecuteReader();
            while (reader.Read()) owned.Add($"{reader.GetString(0)}:{reader.GetString(1)}");
        }
        // A null dictionary counts as empty, so the result is then true only if the owner has no
        // stored pages.
        var expected = (pages ?? new Dictionary<string, IReadOnlyList<string>>()).SelectMany(pair =>
            pair.Value.Select(page => pair.Key + ":" + page));
        return owned.SetEquals(expected);
    }

    /// <summary>
    /// Walks LegacyCloudTables in order and drops each existing table that has no rows and no
    /// existing child table. Every other existing table is remembered as kept. Each table gets its
    /// own immediate transaction. Removing a dropped table from the existing set lets a parent
    /// listed after its children be dropped in the same pass. For example, if children C1 and C2
    /// are empty and come first, both are dropped, and then parent P, if empty, is dropped too.
    /// </summary>
    private void DropEmptyLegacyCloudTables()
    {
        var existing = new HashSet<string>(StringComparer.Ordinal);
        using (var command = _connection.CreateCommand())
        {
            command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table';";
            using var reader = command.ExecuteReader();
            while (reader.Read()) existing.Add(reader.GetString(0));
        }
        var kept = new List<string>();
        foreach (var table in LegacyCloudTables)
        {
            if (!existing.Contains(table)) continue;
            // This checks only whether a child table still exists, not whether it holds rows.
            var hasChildren = LegacyCloudTableChildren.TryGetValue(table, out var children) &&
                              children.Any(existing.Contains);
            // Audit rows outlive their job; a science parent's children cascade
            // with it, so dropping the parent first would erase them unnoticed.
            using var transaction = _connection.BeginTransaction(deferred: false);
            bool empty;
            using (var command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = $"SELECT EXISTS(SELECT 1 FROM {table});";
                // EXISTS yields 1 or 0, so 0 means the table is empty.
                empty = Convert.ToInt64(command.ExecuteScalar()) == 0;
            }
            if (!empty || hasChildren)
            {
                kept.Add(table);
                // Committing here ends the transaction even though nothing changed.
                transaction.Commit();
                continue;
            }
            using var drop = _connection.CreateCommand();
            drop.Transaction = transaction;
            drop.CommandText = $"DROP TABLE {table};";
            drop.ExecuteNonQuery();
            existing.Remove(table);
            transaction.Commit();
        }
        // The field is replaced on every run; LegacyCloudTablesDeletedWithJob filters this list,
        // so it reflects only the last run.
        _legacyCloudTablesKept = kept;
        if (kept.Count > 0)
            EngineLog.Write($"Store keeps {kept.Count} legacy cloud table(s) that still hold rows; nothing reads them.");
    }

    // Which legacy cloud tables die with their job.
    private IEnumerable<string> LegacyCloudTablesDeletedWithJob() =>
        _legacyCloudTablesKept.Where(table => table is
            "cloud_learning_operation_receipts" or "batch_document_cloud_routes" or
            "layout_learning_generation_routes" or "job_cloud_learning_consents" or
            "cloud_learning_routes" or "job_cloud_learning_enrollment");

    /// <summary>
    /// Returns null when no manifest row exists for the id. It sets no transaction, so callers use
    /// it before opening their own.
    /// </summary>
    private LegacyImportManifest? ReadLegacyManifest(string jobId)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT manifest_json FROM legacy_job_imports WHERE job_id=$job";
        command.Parameters.AddWithValue("$job", jobId);
        return command.ExecuteScalar() is string json ? JsonSerializer.Deserialize<LegacyImportManifest>(json, _json) : null;
    }

    internal LegacyImportManifest BeginLegacyImport(LegacyImportRequest request, LegacyPreparedSetup setup)
    {
        using var guard = Enter();
        // Calling again with the same request returns the stored manifest without creating another
        // job. The same id with a different source job, page count or connection source is
        // refused.
        var existing = ReadLegacyManifest(request.ImportId);
        if (existing is not null)
        {
            if (existing.SourceJobId != request.SourceJobId || existing.RecentPages != request.RecentPages ||
                existing.ConnectionSource != request.ConnectionSource)
                throw new InvalidDataException("That import identity already belongs to another selection.");
            return existing;
        }
        ValidateJob(setup.Job);
        using var transaction = _connection.BeginTransaction(deferred: false);
        // The import id becomes the new job's id, so an id that belongs to a live job or a deleted
        // job is rejected.
        if (JobExists(transaction, request.ImportId) || IsDeletedJob(transaction, request.ImportId))
            throw new InvalidOperationException("That import identity cannot be reused.");

        // Maps each source document type id to a fresh GUID; the map goes into the manifest and
        // the job's types are renamed with it. ToDictionary throws if two types share an id.
        var ids = setup.Job.DocumentTypes.ToDictionary(type => type.Id, _ => Guid.NewGuid().ToString());
        var root = FreeJobName(setup.Job.Name);
        var preparedJob = setup.Job with
        {
            Name = root.Name, Status = "provisional",
            DocumentTypes = setup.Job.DocumentTypes.Select(type => type with { Id = ids[type.Id] }).ToArray(),
            LearningStance = NewJobStance(setup.Job.LearningStance, setup.Job.ReviewPolicy, DateTimeOffset.UtcNow)
        };
        SaveJobCore(transaction, preparedJob);
        // The new manifest starts in state "copying" with no examples, the setup warnings, and a
        // unique "legacy-import-" name carrying 32 hex digits.
        var manifest = new LegacyImportManifest(request.SourceJobId, "legacy-import-" + Guid.NewGuid().ToString("N"),
            request.RecentPages, ids, [], "copying", setup.Warnings.ToList(),
            ConnectionSource: request.ConnectionSource);
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO legacy_job_imports(job_id,manifest_json) VALUES($job,$manifest)";
        command.Parameters.AddWithValue("$job", request.ImportId);
        command.Parameters.AddWithValue("$manifest", JsonSerializer.Serialize(manifest, _json));
        command.ExecuteNonQuery();
        // The job and its manifest commit together, so a failure before this point leaves neither.
        transaction.Commit(); return manifest;
    }

    internal string LegacyImportDirectory(string jobId)
    {
        using var guard = Enter();
        var manifest = ReadLegacyManifest(jobId) ?? throw new InvalidOperationException("That import was not found.");
        // The root name is validated before it is combined into a path under the data root's work
        // folder.
        ValidateJobWorkRootName(manifest.RootName);
        return Path.Combine(_dataRoot, "work", manifest.RootName);
    }

    internal LegacyImportManifest LegacyManifest(string jobId)
    {
        using var guard = Enter();
        return ReadLegacyManifest(jobId) ?? throw new InvalidOperationException("That import was not found.");
    }

    /// <summary>
    /// Performs the same identity check as BeginLegacyImport but creates nothing, returning null
    /// when the import was never started.
    /// </summary>
    internal LegacyImportManifest? FindLegacyImport(LegacyImportRequest request)
    {
        using var guard = Enter();
        var manifest = ReadLegacyManifest(request.ImportId);
        if (manifest is not null && (manifest.SourceJobId != request.SourceJobId ||
            manifest.RecentPages != request.RecentPages || manifest.ConnectionSource != request.ConnectionSource))
            throw new InvalidDataException("That import identity already belongs to another selection.");
        return manifest;
    }

    internal void SaveLegacyManifest(string jobId, LegacyImportManifest manifest)
    {
        using var guard = Enter();
        // The previous manifest is read before the transaction so its teaching fields can be
        // compared with the new ones.
        var previous = ReadLegacyManifest(jobId);
        using var transaction = _connection.BeginTransaction(deferred: false);
        if (!JobExists(transaction, jobId) || IsDeletedJob(transaction, jobId)) throw new InvalidOperationException("That imported job was removed.");
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE legacy_job_imports SET manifest_json=$manifest WHERE job_id=$job";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$manifest", JsonSerializer.Serialize(manifest, _json));
        // Any throw before Commit leaves the transaction to roll back on dispose, so the manifest
        // and job stay unchanged.
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("That import was not found.");
        // A changed teaching decision changes the evidence, so the job's
        // layout evidence is marked dirty for a fresh sweep.
        if (previous?.TypeTeachingAdmitted != manifest.TypeTeachingAdmitted ||
            previous?.TeachingDecision != manifest.TeachingDecision)
            MarkLayoutEvidenceDirty(transaction, jobId, "legacy-private",
                membership: true, maps: false);
        // Only the "copied" state promotes the provisional job to active; other states leave its
        // status alone.
        if (manifest.State == "copied")
        {
            var job = ReadJob(transaction, jobId);
            if (job is not null) SaveJobCore(transaction, job with { Status = "active" });
        }
        transaction.Commit();
    }

    public LegacyImportStatus GetLegacyImportStatus(string jobId)
    {
        using var guard = Enter();
        var manifest = ReadLegacyManifest(jobId) ?? throw new InvalidOperationException("That import was not found.");
        // Single throws when the job is missing from ListJobs or appears more than once.
        var job = ListJobs().Single(item => item.Id == jobId);
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM legacy_learning_examples WHERE job_id=$job";
        command.Parameters.AddWithValue("$job", jobId);
        // Examples are split into those with Origin "recent-example" and all others. The analysed
        // count comes from the stored readings table, not the manifest.
        return new LegacyImportStatus(job, manifest.State,
            manifest.Examples.Count(example => example.Origin != "recent-example"),
            manifest.Examples.Count(example => example.Origin == "recent-example"),
            Convert.ToInt32(command.ExecuteScalar()), manifest.Warnings, manifest.Error,
            manifest.SourceJobId, manifest.RecentPages, manifest.TypeTeachingAdmitted,
            manifest.TeachingDecision, manifest.ConnectionSource);
    }

    public IReadOnlyList<LegacyImportStatus> ListUnfinishedLegacyImports()
    {
        using var guard = Enter();
        var ids = new List<string>();
        using var command = _connection.CreateCommand();
        // Returns up to the 100 newest manifests, by rowid, whose state is not 'complete'. A
        // manifest with no state field gives NULL, fails the <> test and is left out.
        command.CommandText = "SELECT job_id FROM legacy_job_imports WHERE json_extract(manifest_json,'$.state') <> 'complete' ORDER BY rowid DESC LIMIT 100";
        using var reader = command.ExecuteReader(); while (reader.Read()) ids.Add(reader.GetString(0));
        return ids.Select(GetLegacyImportStatus).ToArray();
    }

    /// <summary>
    /// Returns, with ordinal comparison, the ids of examples that already have a stored reading for
    /// the job.
    /// </summary>
    internal HashSet<string> AnalyzedLegacyExamples(string jobId)
    {
        using var guard = Enter();
        using var command = _connection.CreateCommand();
        command.CommandText = "SELECT example_id FROM legacy_learning_examples WHERE job_id=$job";
        command.Parameters.AddWithValue("$job", jobId);
        using var reader = command.ExecuteReader();
        var result = new HashSet<string>(StringComparer.Ordinal);
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }

    internal void SaveLegacyReading(string jobId, LegacyExample example, ProcessResult reading)
    {
        // The reading is validated before the guard is taken. Only the first page of the first
        // document is stored as page_json, and the whole reading goes into result_json.
        var document = reading.Documents.FirstOrDefault();
        var page = document?.Pages.FirstOrDefault() ??
                   throw new InvalidDataException("An example produced no readable page.");
        // A not-read reason on any document or page rejects the whole reading.
        if (reading.Documents.Any(item =>
                !string.IsNullOrWhiteSpace(item.NotReadReason) || item.Pages.Any(page =>
                    !string.IsNullOrWhiteSpace(page.NotReadReason))))
            throw new InvalidDataException("An example could not be fully read. Resume to retry it; incomplete readings are not learning evidence.");
        using var guard = Enter();
        using var transaction = _connection.BeginTransaction(deferred: false);
        if (!JobExists(transaction, jobId) || IsDeletedJob(transaction, jobId)) throw new InvalidOperationException("That imported job was removed.");
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT OR IGNORE INTO legacy_learning_examples(job_id,example_id,training_type_id,document_type,page_json,result_json)
VALUES($job,$example,$training,$type,$page,$reading)
""";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$example", example.Id);
        // A missing training type is stored as NULL, so the later join finds no type and the row
        // is not flagged.
        command.Parameters.AddWithValue("$training", (object?)example.TrainingTypeId ?? DBNull.Value);
        // A null document type is stored as an empty string.
        command.Parameters.AddWithValue("$type", document.DocumentType ?? "");
        command.Parameters.AddWithValue("$page", JsonSerializer.Serialize(page, _json));
        command.Parameters.AddWithValue("$reading", JsonSerializer.Serialize(reading, _json));
        // A genuinely new example changes the evidence, so begin a sweep — but a
        // redelivered one inserts nothing and must not mutate job state.
        if (command.ExecuteNonQuery() > 0)
            MarkLayoutEvidenceDirty(transaction, jobId, "legacy-private",
                membership: true, maps: false);
        transaction.Commit();
    }

    internal void QueueLegacyLayoutLearning(string jobId) => QueueLayoutCatchUpForConfirmation(jobId);

    /// <summary>
    /// Turns stored rows into replay pages. Each id is prefixed "legacy:", which matches the
    /// document ids used in retired observations. The label grade follows the Untrained flag, and
    /// rows whose JSON deserializes to null are skipped.
    /// </summary>
    private List<(string ExampleId, string DocumentType, PageResult Page, bool Untrained, string LabelGrade)> LegacyLayoutPages(
        SqliteConnection connection, SqliteTransaction transaction, string jobId, bool includeLegacyCandidates = false)
    {
        var result = new List<(string ExampleId, string DocumentType, PageResult Page, bool Untrained, string LabelGrade)>();
        foreach (var row in LegacyLayoutRows(connection, transaction, jobId, includeLegacyCandidates))
        {
            var page = JsonSerializer.Deserialize<PageResult>(row.PageJson, _json);
            if (page is not null) result.Add(("legacy:" + row.ExampleId, row.DocumentType, page,
                row.Untrained, row.Untrained ? "legacy-operator-training" : "legacy-example-provisional"));
        }
        return result;
    }

    private static List<(string ExampleId, string DocumentType, string PageJson, bool Untrained)> LegacyLayoutRows(
        SqliteConnection connection, SqliteTransaction? transaction, string jobId, bool includeLegacyCandidates)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The type name falls back to the stored document_type when the training type is not in
        // the job. The fourth column holds a type id only when candidates are requested or the
        // manifest admits type teaching, and the example has no retired 'document-type'
        // observation. The inner join drops examples that have no import manifest.
        command.CommandText = """
SELECT e.example_id,COALESCE(t.name,e.document_type),e.page_json,
  CASE WHEN ($candidate=1 OR json_extract(i.manifest_json,'$.typeTeachingAdmitted')=1)
    AND NOT EXISTS (SELECT 1 FROM learning_retired_observations r
        WHERE r.job_id=e.job_id AND r.document_id='legacy:' || e.example_id AND r.scope='document-type')
    THEN t.type_id END
FROM legacy_learning_examples e LEFT JOIN job_document_types t
  ON t.job_id=e.job_id AND t.type_id=e.training_type_id
JOIN legacy_job_imports i ON i.job_id=e.job_id
WHERE e.job_id=$job ORDER BY e.example_id
""";
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$candidate", includeLegacyCandidates ? 1 : 0);
        using var reader = command.ExecuteReader();
        var result = new List<(string ExampleId, string DocumentType, string PageJson, bool Untrained)>();
        while (reader.Read())
            result.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2),
                !reader.IsDBNull(3)));
        return result;
    }

    /// <summary>
    /// Replays layout routing without and with legacy candidates and returns an updated manifest
    /// without saving it. SaveLegacyManifest persists the result, and a changed decision marks
    /// evidence dirty there.
    /// </summary>
    internal LegacyImportManifest EvaluateLegacyTypeTeaching(string jobId)
    {
        var manifest = LegacyManifest(jobId);
        var champion = ReplayLayoutRoute(jobId, null, default, includeLegacyCandidates: false);
        var candidate = ReplayLayoutRoute(jobId, null, default, includeLegacyCandidates: true);
        var admitted = LegacyTeachingQualifies(champion, candidate);
        return manifest with
        {
            TypeTeachingAdmitted = admitted,
            TeachingDecision = admitted
                ? $"Training labels qualified: {candidate.Right} right, {candidate.Wrong} wrong, {candidate.Declined} declined on {candidate.Labels} held-out examples."
                : $"Training labels remain examples, not automatic type answers: {candidate.Right} right, {candidate.Wrong} wrong, {candidate.Declined} declined on {candidate.Labels} held-out examples. Confirm document types in v6 to keep teaching it."
        };
    }

    /// <summary>
    /// Admission needs all of these: at least 8 labels across at least two kinds, no skips or notes
    /// in either replay, zero wrong and at least one right, and every example the champion got
    /// right also right in the candidate. For example, 10 right and 0 wrong over two kinds
    /// qualifies, but a single wrong answer fails it.
    /// </summary>
    internal static bool LegacyTeachingQualifies(LayoutReplayReport champion, LayoutReplayReport candidate) =>
        candidate.Labels >= 8 &&
        candidate.Kinds.Count(kind => kind.Labels > 0) >= 2 &&
        candidate.Skipped == 0 &&
        champion.Skipped == 0 && candidate.Wrong == 0 && candidate.Right > 0 &&
        string.IsNullOrWhiteSpace(candidate.Note) && string.IsNullOrWhiteSpace(champion.Note) &&
        candidate.Rights is not null && champion.Rights is not null &&
        champion.Rights.All(id => candidate.Rights.Contains(id));

    /// <summary>
    /// Builds split members from every evidence example, using "document:" plus the original id
    /// when no source is set and the first item of the key. It then measures agreement against the
    /// lookup snapshot plan, records the verdicts and returns them. The plan is disposed when the
    /// method ends.
    /// </summary>
    private IReadOnlyList<ListAgreementVerdict> MeasureAndRecordListAgreement(
        string jobId, BarrageEvidence evidence)
    {
        using var plan = OpenLookupSnapshotPlanQuietly(jobId);
        var split = LearningSplitFor(jobId, evidence.Examples.SelectMany(pair => pair.Value.Select(example =>
            new LearningSplit.Member(example.Original, example.Source ?? "document:" + example.Original, pair.Key.Item1))));
        var verdicts = MeasureListAgreement(evidence, plan, split);
        RecordListAgreement(jobId, verdicts);
        return verdicts;
    }
}
