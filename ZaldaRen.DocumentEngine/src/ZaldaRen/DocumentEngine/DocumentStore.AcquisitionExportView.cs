/*
 * Works out, for one job, how far each acquisition has got through export, reading SQLite tables
 * through an optional transaction. It also holds small helpers for the store: key builders and a
 * change mark over several ledger tables. AcquisitionExportView keeps its connection, transaction
 * and job for its whole life and caches what it reads. The per-document export summary is read
 * once for all acquisitions, and each batch's source map, workflow states and learning-evidence
 * flag are read once per batch. StateOf is the entry point: it resolves the commit batch and
 * sources, then combines the cached batch and export data into a state with counts.
 */
using System.Data;
using System.Text;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Joins counts and latest timestamps from several tables into one string, so any change to
    /// those rows changes the result. With all tables empty and withConfirmations false it yields
    /// "0::|0|0:"; setting withConfirmations appends a fourth "|count:latest" part over verified
    /// observations.
    /// </summary>
    internal static string LedgerMarkSql(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string jobId,
        bool withConfirmations)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The deletion part only counts rows deleted by "person", but its restore timestamp takes
        // every deletion row of the job. COALESCE turns a missing MAX into '' so the concatenation
        // never becomes NULL.
        command.CommandText = """
            SELECT (SELECT COUNT(*) || ':' || COALESCE(MAX(deleted_at), '')
                    FROM document_deletions WHERE job_id = $job AND deleted_by = $person)
                || ':' || (SELECT COALESCE(MAX(restored_at), '') FROM document_deletions WHERE job_id = $job)
                || '|' || (SELECT COUNT(*) FROM ai_review_attempts WHERE job_id = $job AND outcome = $outcome)
                || '|' || (SELECT COUNT(*) || ':' || COALESCE(MAX(adopted_at), '') FROM job_junk_shape_tuning WHERE job_id = $job)
                || CASE WHEN $confirmations = 0 THEN '' ELSE '|' || (SELECT COUNT(*) || ':' || COALESCE(MAX(verified_at), '')
                    FROM document_type_observations WHERE job_id = $job AND verified_at IS NOT NULL) END;
            """;
        command.Parameters.AddWithValue("$job", jobId);
        command.Parameters.AddWithValue("$person", "person");
        command.Parameters.AddWithValue("$outcome", "not-a-document");
        command.Parameters.AddWithValue("$confirmations", withConfirmations ? 1 : 0);
        // A null scalar becomes an empty string, so callers always get a non-null mark.
        return Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Creates the set for a key the first time it is seen. Because it is a HashSet, adding the
    /// same document twice leaves it stored once.
    /// </summary>
    internal static void Associate<TKey>(Dictionary<TKey, HashSet<string>> target, TKey key, string document)
    {
        if (!target.TryGetValue(key, out HashSet<string>? documents))
        {
            target[key] = documents = new HashSet<string>();
        }
        documents.Add(document);
    }

    /// <summary>
    /// Returns the result of EnterRead only when the given connection is the shared read
    /// connection, and null for any other connection. A using statement therefore disposes the
    /// returned value only in the shared case.
    /// </summary>
    private IDisposable? SaturationTenureIfSharedConnection(SqliteConnection connection)
    {
        if (!ReferenceEquals(connection, _readConnection))
        {
            return null;
        }
        IDisposable tenure = EnterRead();
        return tenure;
    }

    /// <summary>
    /// True only on the reader side, when a kept derivation exists for the same context and the
    /// cursor is strictly older than that derivation's cursor. Any missing condition gives false.
    /// </summary>
    private static bool SaturationAvert(LedgerCursor cursor, bool writerSide, DocumentDerivation? kept, string context)
    {
        return !writerSide && kept != null && kept.Context == context &&
            cursor.Sequence < kept.Cursor.Sequence;
    }

    /// <summary>
    /// Joins the evidence key and the schema key with a colon, for example "ev:schema".
    /// </summary>
    internal static string ForbiddenHold(DedicatedFieldPlan candidate) => candidate.EvidenceKey + ":" + candidate.SchemaKey;

    /// <summary>
    /// Pages with a blank teaching hash are skipped. The others yield "UPPERHASH:pageNumber", and
    /// the hash is not checked for length or hex.
    /// </summary>
    internal static IEnumerable<string> SourcePageKeys(DocumentResult document) => document.Pages
        .Where(page => !string.IsNullOrWhiteSpace(page.TeachingSourceHash))
        .Select(page => page.TeachingSourceHash.ToUpperInvariant() + ":" +
            page.SourcePageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Returns the six fields as a boxed value tuple. Tuples compare and hash by value, so two
    /// scores with equal fields count as the same identity.
    /// </summary>
    internal static object ScoreIdentity(TableRepairReplay.PipelineScore score) => (
        score.Table.DocumentId,
        score.Table.BeforeRight,
        score.Table.BeforeCorrectCells,
        score.Table.TruthCells,
        score.BeforeCorrectFields,
        score.UnconfirmedFields);

    /// <summary>
    /// Accepts only a 64-character hex hash and a frame of 1 or more, and returns null otherwise. A
    /// null hash also gives null, because null?.Length is not 64. For a valid lowercase hash and
    /// frame 3 it returns the uppercased hash followed by ":3".
    /// </summary>
    internal static string? PageKey(string? hash, int frame) => hash?.Length != 64 || frame < 1 || !hash.All(Uri.IsHexDigit)
        ? null
        : $"{hash.ToUpperInvariant()}:{frame.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Same check and same "HASH:frame" format as PageKey.
    /// </summary>
    internal static string? CleanupDesignKey(string? hash, int frame) => hash?.Length != 64 || frame < 1 || !hash.All(Uri.IsHexDigit)
        ? null
        : $"{hash.ToUpperInvariant()}:{frame.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

    private sealed record TableWork(
        DedicatedTablePlan Plan,
        long Generation,
        JobDocumentTypeDefinition Type,
        IReadOnlyDictionary<string, DocumentResult> Documents);

    private sealed record TableSourceShape(
        string Type,
        int PageCount,
        int? PageNumber,
        IReadOnlyList<string> SourceKeys);

    private sealed record TableCohort(
        DocumentStore.LayoutSnapshotEntry Layout,
        JobDocumentTypeDefinition Type,
        string[] Documents,
        string HoldReason);

    private sealed partial class AcquisitionExportView
    {
        /// <summary>
        /// The connection, transaction and job are set once in the constructor and shared by every
        /// command the view builds.
        /// </summary>
        private SqliteConnection _connection;
        private SqliteTransaction? _transaction;
        private string _jobId;

        private sealed partial record BatchView(
            Dictionary<string, List<string>> DocumentsOfSource,
            Dictionary<string, string> Workflow)
        {
            /// <summary>
            /// Null means the learning-evidence check has not run for this batch. StateOf fills it
            /// only when an acquisition of the batch first reaches "exported".
            /// </summary>
            public bool? HoldsLearningEvidence { get; set; }
        }

        /// <summary>
        /// Batch views keyed by batch id with ordinal comparison, and filled lazily by Batch.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, BatchView> _batches;

        public AcquisitionExportView(SqliteConnection connection, SqliteTransaction? transaction, string jobId)
        {
            _connection = connection;
            _transaction = transaction;
            _jobId = jobId;
            _batches = new Dictionary<string, BatchView>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Each command already has $job bound, and the caller adds any other parameter and
        /// disposes the command.
        /// </summary>
        private SqliteCommand Command(string sql)
        {
            SqliteCommand command = _connection.CreateCommand();
            command.Transaction = _transaction;
            command.CommandText = sql;
            command.Parameters.AddWithValue("$job", _jobId);
            return command;
        }

        // Cached per view: one export summary per document, read once for all sources.
        private Dictionary<string, (bool HasHandoff, bool HasInFlight, string? VerifiedAt)>? _exports;

        /// <summary>
        /// Builds a per-document summary of export rows. HasHandoff is true when any exported or
        /// purged row has verified_at. HasInFlight is true when any row is in frozen, building,
        /// delivering, failed or uncertain. VerifiedAt is the greatest verified_at of exported or
        /// purged rows, compared as text.
        /// </summary>
        private Dictionary<string, (bool HasHandoff, bool HasInFlight, string? VerifiedAt)> Exports()
        {
            if (_exports != null) return _exports;
            _exports = new Dictionary<string, (bool, bool, string?)>(StringComparer.Ordinal);
            using SqliteCommand command = Command("""
                SELECT document_id,
                    MAX(CASE WHEN state IN ('exported','purged') AND verified_at IS NOT NULL THEN 1 ELSE 0 END),
                    MAX(CASE WHEN state IN ('frozen','building','delivering','failed','uncertain') THEN 1 ELSE 0 END),
                    MAX(CASE WHEN state IN ('exported','purged') THEN verified_at END)
                FROM document_exports WHERE job_id=$job GROUP BY document_id;
                """);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Column 3 is NULL when no exported or purged row carries verified_at.
                _exports[reader.GetString(0)] =
                    (reader.GetInt64(1) == 1, reader.GetInt64(2) == 1, reader.IsDBNull(3) ? null : reader.GetString(3));
            }
            return _exports;
        }

        // Cached per batch: the source-to-document map and workflow states are read once.
        private BatchView Batch(string batchId)
        {
            if (_batches.TryGetValue(batchId, out BatchView? existing)) return existing;
            // Source paths map to the documents of that batch's pages, and rows with a null
            // source_path are excluded by the query.
            var sources = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            using (SqliteCommand command = Command("""
                SELECT DISTINCT source_path, document_id FROM batch_pages WHERE batch_id=$batch AND source_path IS NOT NULL;
                """))
            {
                command.Parameters.AddWithValue("$batch", batchId);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // The list for a source is created on its first row, and DISTINCT in the query
                    // stops repeated pairs.
                    if (!sources.TryGetValue(reader.GetString(0), out var documents)) sources[reader.GetString(0)] = documents = [];
                    documents.Add(reader.GetString(1));
                }
            }
            var workflow = new Dictionary<string, string>(StringComparer.Ordinal);
            using (SqliteCommand command = Command("SELECT document_id, workflow_state FROM batch_documents WHERE batch_id=$batch AND job_id=$job;"))
            {
                command.Parameters.AddWithValue("$batch", batchId);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read()) workflow[reader.GetString(0)] = reader.GetString(1);
            }
            // Stores the view before returning, so later calls for the same batch run no queries.
            return _batches[batchId] = new BatchView(sources, workflow);
        }

        public AcquisitionExportState StateOf(string acquisitionId)
        {
            string? batchId;
            using (SqliteCommand command = Command("SELECT batch_id FROM acquisition_commits WHERE acquisition_id=$acquisition AND job_id=$job;"))
            {
                command.Parameters.AddWithValue("$acquisition", acquisitionId);
                batchId = command.ExecuteScalar() as string;
            }
            // Without a commit row there is no batch to inspect, so the result is "not-committed"
            // with zero counts.
            if (batchId == null) return new AcquisitionExportState(acquisitionId, "not-committed", 0, 0, null);
            var sources = new List<string>();
            using (SqliteCommand command = Command("SELECT source_path FROM acquisition_sources WHERE acquisition_id=$acquisition AND job_id=$job;"))
            {
                command.Parameters.AddWithValue("$acquisition", acquisitionId);
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read()) sources.Add(reader.GetString(0));
            }
            // A commit with no recorded sources gives "unknown" rather than "no-documents".
            if (sources.Count == 0) return new AcquisitionExportState(acquisitionId, "unknown", 0, 0, null);
            BatchView batch = Batch(batchId);
            var exports = Exports();
            // Collects the union of documents across all sources, so a document reached from two
            // sources is counted once. Sources absent from the batch add nothing.
            var documents = sources.SelectMany(source =>
                batch.DocumentsOfSource.GetValueOrDefault(source) ?? []).ToHashSet(StringComparer.Ordinal);
            int count = 0, handed = 0;
            DateTimeOffset? newestHandoff = null;
            foreach (var document in documents)
            {
                // Documents with no workflow row in this batch are left out of both counts.
                if (!batch.Workflow.TryGetValue(document, out string? workflow)) continue;
                count++;
                // A document with no export rows gets the default tuple (false, false, null). So a
                // deleted document with no exports still counts as handed.
                var record = exports.GetValueOrDefault(document);
                // Any in-flight export blocks the hand-off. Otherwise a deleted document counts as
                // handed, and so does a document that is not active and has a verified export.
                if (!record.HasInFlight && (workflow == DeletedState || (workflow != "active" && record.HasHandoff)))
                {
                    handed++;
                    if (record.VerifiedAt is string instant && DateTimeOffset.TryParse(
                        instant, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset time))
                    {
                        // Keeps the latest verified instant, parsed as UTC when it has no offset.
                        if (!newestHandoff.HasValue || time > newestHandoff.Value) newestHandoff = time.ToUniversalTime();
                    }
                }
            }
            // For example, 3 counted documents with 2 handed give "waiting", and 3 of 3 give
            // "exported".
            string state = count == 0 ? "no-documents" : handed == count ? "exported" : "waiting";
            if (state == "exported")
            {
                if (!batch.HoldsLearningEvidence.HasValue)
                {
                    using SqliteCommand command = Command("""
                        SELECT COUNT(*) FROM document_type_observations
                        WHERE job_id=$job AND batch_id=$batch AND (
                            source_path IN (SELECT source_path FROM acquisition_sources WHERE acquisition_id=$acquisition AND job_id=$job)
                            OR document_id IN (SELECT document_id FROM batch_documents WHERE batch_id=$batch AND job_id=$job)
                        ) AND (operator_protected=1
                            OR (json_type(adapted_tags,'$.answerConfirmation')='array'
                                AND json_array_length(adapted_tags,'$.answerConfirmation')>0));
                        """);
                    // The result is cached on the batch, so other acquisitions in the same batch
                    // reuse it without querying again.
                    batch.HoldsLearningEvidence = DocumentStore.BatchHoldsLearningEvidence(command, _jobId, batchId);
                }
                // When learning evidence is found, "exported" is replaced by "learning-evidence".
                // The counts and newest hand-off stay unchanged.
                if (batch.HoldsLearningEvidence == true) state = "learning-evidence";
            }
            return new AcquisitionExportState(acquisitionId, state, count, handed, newestHandoff);
        }
    }
}
