/*
 * Works with operator-given names for a job's learned layouts, stored in the layout_names table,
 * and adds them and example preview pages to layout summaries. A layout's identity is a hash of
 * its member document ids. A rename must send back that anchor and is refused if the stored
 * layout's members no longer hash to it. AssignLayoutNames matches stored name rows to current
 * layouts by member overlap, so a name keeps following a layout whose membership drifts. It is
 * used both when summaries are decorated (WithLayoutNames) and inside the rename transaction, so
 * both sides pick the same row. Example pages come from a document's lowest-positioned preview
 * page, and only when PageImageExists confirms the file.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore
{
    /// <summary>
    /// The first page of every stored document, with its type and whether that type is verified,
    /// followed by the legacy layout pages. A document's first page is taken to carry its type.
    /// </summary>
    private List<(string ArtifactDocumentId, string Type, PageResult Page, bool Verified)> FirstPagesWithVerdictOf(string jobId)
    {
        // Documents in this set keep their type but are reported unverified, even when the batch
        // marks the type verified.
        var untaught = ReadUntaughtTypeDocuments(jobId, null, _connection);
        // Resolves each document's type label from its stored type text and type id; a null type
        // text is passed as empty.
        var learnedTypeNames = LearnedTypeNamesOf(jobId, _connection);
        var pages = new List<(string ArtifactDocumentId, string Type, PageResult Page, bool Verified)>();
        foreach (var batchId in BatchIdsOfCore(jobId))
        {
            // A listed batch that reads back as null is skipped instead of failing the whole
            // listing.
            var batch = ReadBatchCore(jobId, batchId);
            if (batch is null) continue;
            foreach (var document in batch.Documents)
            {
                // Only the first page is used, so a document with no pages contributes no entry.
                if (document.Pages.Count == 0) continue;
                pages.Add((
                    document.Id,
                    learnedTypeNames.For(document.DocumentType ?? "", document.DocumentTypeId),
                    document.Pages[0],
                    document.DocumentTypeVerified && !untaught.Contains(document.Id)));
            }
        }
        // Legacy layout pages are appended after all batch documents, keeping only the first four
        // tuple items.
        pages.AddRange(LegacyLayoutPages(_connection, null, jobId, false).Select(page => (page.Item1, page.Item2, page.Item3, page.Item4)));
        return pages;
    }

    /// <summary>The preview's image file still exists where the stored path points. Old jobs
    /// survive their data root being moved; an example page that pointed at a deleted file would
    /// render as a broken image.</summary>
    internal Func<string, bool> PageImageExists { get; set; } = File.Exists;

    /// <summary>
    /// The canonical identity of a layout: the hash of its distinct member ids in ordinal order.
    /// </summary>
    internal static string LayoutNameAnchor(IEnumerable<string> members)
    {
        // Removing duplicates and sorting ordinally makes the anchor independent of member order
        // and repeats: ["b","a","a"] and ["a","b"] both hash the text "a\nb".
        var canonical = string.Join('\n', members.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal));
        // The hex digest is cut to 24 characters and lowercased. RenameLayout compares
        // anchors with ordinal equality, so the client must send back exactly this form.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical)))[..24].ToLowerInvariant();
    }

    /// <summary>
    /// Match operator names to the current vendors. A name belongs to one vendor only;
    /// when several compete, the largest overlap wins.
    /// </summary>
    internal static IReadOnlyDictionary<string, LayoutNameRow> AssignLayoutNames(
        IReadOnlyList<LayoutMembership> layouts,
        IReadOnlyList<LayoutNameRow> rows)
    {
        // Collects every qualifying layout-row pairing first, so conflicts are settled by score
        // across all layouts.
        var candidates = new List<(LayoutMembership Layout, LayoutNameRow Name, int Overlap)>();
        foreach (var layout in layouts)
        {
            // A layout with no members can never reach a positive overlap, so it is skipped.
            var members = layout.Members.ToHashSet(StringComparer.Ordinal);
            if (members.Count == 0) continue;
            foreach (var row in rows)
            {
                // A row's anchors are deduplicated so a repeated id cannot inflate its overlap.
                var anchors = row.Anchors.Distinct(StringComparer.Ordinal).ToList();
                if (anchors.Count == 0) continue;

                // Example: a row with 10 anchors and a layout with 4 members. The smaller set is
                // 4, so an overlap of 2 qualifies (2*2 >= 4), while an overlap of 1 does not.
                var overlap = anchors.Count(members.Contains);
                // An exact layout match must not require the layout itself to be exact. Real vendors
                // grow one document at a time, so require an overlap of at least half of the smaller
                // set instead. One huge partial vendor must not claim every small stored vendor.
                if (overlap > 0
                    && overlap * 2 >= Math.Min(anchors.Count, members.Count))
                    candidates.Add((layout, row, overlap));
            }
        }

        // Keyed by layout id. Together with usedNames this keeps the result one-to-one: one name
        // per layout and one layout per name row.
        var assigned = new Dictionary<string, LayoutNameRow>(StringComparer.Ordinal);
        var usedNames = new HashSet<string>(StringComparer.Ordinal);

        // Resolve the confident pairings by global score, not by layout order.
        foreach (var candidate in candidates
                     .OrderByDescending(candidate => candidate.Overlap)
                     .ThenByDescending(candidate => candidate.Name.NamedAt, StringComparer.Ordinal)
                     .ThenBy(candidate => candidate.Layout.LayoutId, StringComparer.Ordinal))
        {
            // Greedy pass in score order. If layouts A and B both qualify for row N with overlaps
            // 5 and 3, A takes N, and B is named only if another unused row also qualifies for it.
            // Ties on overlap are broken by NamedAt compared as text, which for the UTC round-trip
            // timestamps RenameLayout writes puts the latest naming first, and then by layout id.
            if (assigned.ContainsKey(candidate.Layout.LayoutId) || usedNames.Contains(candidate.Name.NameId))
                continue;
            assigned[candidate.Layout.LayoutId] = candidate.Name;
            usedNames.Add(candidate.Name.NameId);
        }
        return assigned;
    }

    /// <summary>
    /// Splitting on null separators splits on whitespace and drops empty pieces. Rejoining with
    /// single spaces trims the name and collapses inner runs, so "  Acme \t Ltd " becomes "Acme
    /// Ltd". Null or all-whitespace input gives null, which RenameLayout treats as clearing the
    /// name. Control characters and length are checked on the collapsed text.
    /// </summary>
    internal static string? NormalizeLayoutName(string? name)
    {
        var normalized = string.Join(' ', (name ?? "").Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));
        if (normalized.Length == 0) return null;
        if (normalized.Any(char.IsControl)) throw new InvalidDataException("A layout name cannot contain control characters.");
        if (normalized.Length > LayoutNameMaxLength) throw new InvalidDataException($"A layout name can be at most {LayoutNameMaxLength} characters.");
        return normalized;
    }

    private LearnedLayouts WithLayoutNames(string jobId, LearnedLayouts layouts, bool forSetup = false)
    {
        // With no memberships or no top layouts there is nothing to match, and the input is
        // returned unchanged.
        if (layouts.Memberships is not { Count: > 0 } memberships || layouts.Top.Count == 0) return layouts;
        IReadOnlyDictionary<string, LayoutExamplePage> examples = new Dictionary<string, LayoutExamplePage>(StringComparer.Ordinal);
        IReadOnlyList<LayoutNameRow> rows;
        // Name rows and, for setup, example pages are read under one read lock. Matching then runs
        // in memory after the lock is released.
        using (EnterRead())
        {
            rows = ReadLayoutNameRows(_readConnection, null, jobId);
            if (forSetup) examples = ReadLayoutExamplePages(jobId, layouts.Top, memberships);
        }
        // With no stored rows the assignment step is skipped, and every layout keeps the name it
        // already had.
        var assigned = rows.Count == 0 ? new Dictionary<string, LayoutNameRow>(StringComparer.Ordinal) : AssignLayoutNames(memberships, rows);
        var top = new List<LearnedLayoutSummary>();
        // Only matched layouts get the stored name and its source; unmatched ones pass through
        // unchanged.
        top.AddRange(layouts.Top.Select(layout => assigned.TryGetValue(layout.Id, out var named)
            ? layout with { Name = named.Name, NameSource = named.Source }
            : layout));
        var named_layouts = top;
        // Example pages are attached only in setup mode and only for layouts that found an
        // existing image.
        if (examples.Count > 0)
        {
            var examplePages = new List<LearnedLayoutSummary>();
            examplePages.AddRange(named_layouts.Select(layout => examples.TryGetValue(layout.Id, out var example)
                ? layout with { ExamplePage = example }
                : layout));
            named_layouts = examplePages;
        }
        return layouts with { Top = named_layouts };
    }

    /// <summary>
    /// For each top layout, ranks up to six confirmed members and then up to six unconfirmed ones.
    /// Each group is taken from the end of the member list backwards. One query fetches pages for
    /// all candidates, and each layout gets the first ranked candidate whose preview file exists. A
    /// layout with no usable candidate gets no entry.
    /// </summary>
    private Dictionary<string, LayoutExamplePage> ReadLayoutExamplePages(
        string jobId,
        IReadOnlyList<LearnedLayoutSummary> top,
        IReadOnlyList<LayoutMembership> memberships)
    {
        var membersByLayout = memberships.ToDictionary(layout => layout.LayoutId, StringComparer.Ordinal);
        var candidates = new Dictionary<string, List<(string DocumentId, bool Confirmed)>>(StringComparer.Ordinal);
        foreach (var layout in top)
        {
            if (!membersByLayout.TryGetValue(layout.Id, out var membership)) continue;
            // A null confirmed list counts as empty, so every member is ranked as unconfirmed.
            var confirmed = (membership.Confirmed ?? []).ToHashSet(StringComparer.Ordinal);
            candidates[layout.Id] = membership.Members
                .Where(confirmed.Contains)
                .Reverse()
                .Take(6)
                .Select(id => (id, true))
                .Concat(membership.Members.Where(id => !confirmed.Contains(id))
                    .Reverse()
                    .Take(6)
                    .Select(id => (id, false)))
                .ToList();
        }

        var candidateIds = candidates.Values
            .SelectMany(list => list.Select(item => item.DocumentId))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Returning early avoids building a query whose IN list would have no parameters.
        if (candidateIds.Count == 0) return new(StringComparer.Ordinal);

        var pagesByDocument = new Dictionary<string, (string Path, int Width, int Height)>(StringComparer.Ordinal);
        using (var command = _readConnection.CreateCommand())
        {
            // One named parameter per candidate id keeps ids out of the SQL text.
            var documentParameters = candidateIds.Select((_, index) => $"$document{index}").ToList();
            command.CommandText = $@"
SELECT d.document_id, p.preview_path, p.pixel_width, p.pixel_height
FROM batch_documents d
JOIN batch_pages p ON p.batch_id = d.batch_id AND p.document_id = d.document_id
WHERE d.job_id = $jobId AND d.document_id IN ({string.Join(',', documentParameters)})
ORDER BY d.document_id, p.page_position;";
            command.Parameters.AddWithValue("$jobId", jobId);
            for (var index = 0; index < candidateIds.Count; index++)
                command.Parameters.AddWithValue(documentParameters[index], candidateIds[index]);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var documentId = reader.GetString(0);
                // Rows arrive ordered by page position, so the first row kept per document is its
                // lowest-positioned page. A null preview path is stored as empty and rejected in
                // the loop below.
                if (!pagesByDocument.ContainsKey(documentId))
                    pagesByDocument[documentId] = (reader.IsDBNull(1) ? "" : reader.GetString(1), reader.GetInt32(2), reader.GetInt32(3));
            }
        }

        var examples = new Dictionary<string, LayoutExamplePage>(StringComparer.Ordinal);
        foreach (var (layoutId, ranked) in candidates)
        {
            foreach (var (documentId, confirmed) in ranked)
            {
                if (!pagesByDocument.TryGetValue(documentId, out var page)
                    || string.IsNullOrWhiteSpace(page.Path)
                    || !PageImageExists(page.Path))
                    continue;
                examples[layoutId] = new LayoutExamplePage(documentId, page.Path, page.Width, page.Height, confirmed);
                break;
            }
        }
        return examples;
    }

    /// <summary>
    /// Picks one example page per document type. SQL ranks each type's documents, grouped by
    /// trimmed lowercase type: verified first, then higher confidence, then the most recent rowid,
    /// keeping at most six. The first ranked document with an existing preview image wins.
    /// </summary>
    private Dictionary<string, LayoutExamplePage> ReadTypeExamplePages(string jobId)
    {
        var candidates = new List<(string Type, string BatchId, string DocumentId, bool Confirmed)>();
        using (var command = _readConnection.CreateCommand())
        {
            command.CommandText = @"SELECT document_type, batch_id, document_id, confirmed FROM (
    SELECT TRIM(document_type) AS document_type, batch_id, document_id,
           COALESCE(document_type_verified, 0) AS confirmed,
           ROW_NUMBER() OVER (
               PARTITION BY LOWER(TRIM(document_type))
               ORDER BY COALESCE(document_type_verified, 0) DESC,
                        COALESCE(document_type_confidence, 0) DESC,
                        rowid DESC) AS rank
    FROM batch_documents
    WHERE job_id = $jobId AND TRIM(COALESCE(document_type, '')) <> '')
WHERE rank <= $candidates
ORDER BY LOWER(document_type), rank;";
            command.Parameters.AddWithValue("$jobId", jobId);
            command.Parameters.AddWithValue("$candidates", 6);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                candidates.Add((reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt64(3) != 0));
        }

        // Case-insensitive keys match the SQL grouping, so types differing only in case share one
        // example.
        var examples = new Dictionary<string, LayoutExamplePage>(StringComparer.OrdinalIgnoreCase);
        // No typed documents means no page query is issued.
        if (candidates.Count == 0) return examples;

        // Pages are keyed by batch and document, so each candidate gets pages from its own batch.
        var pagesByDocument = new Dictionary<(string BatchId, string DocumentId), (string Path, int Width, int Height)>();
        using (var command = _readConnection.CreateCommand())
        {
            var documentParameters = candidates.Select((_, index) => $"$document{index}").ToList();
            command.CommandText = $@"
SELECT p.batch_id, p.document_id, p.preview_path, p.pixel_width, p.pixel_height
FROM batch_pages p
JOIN batch_documents d ON d.batch_id = p.batch_id AND d.document_id = p.document_id
WHERE d.job_id = $jobId AND p.document_id IN ({string.Join(',', documentParameters)})
ORDER BY p.batch_id, p.document_id, p.page_position;";
            command.Parameters.AddWithValue("$jobId", jobId);
            for (var index = 0; index < candidates.Count; index++)
                command.Parameters.AddWithValue(documentParameters[index], candidates[index].DocumentId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var key = (reader.GetString(0), reader.GetString(1));
                // Pages without a preview path are skipped, so a later page of the same document
                // can still supply one.
                if (!pagesByDocument.ContainsKey(key) && !reader.IsDBNull(2))
                    pagesByDocument[key] = (reader.GetString(2), reader.GetInt32(3), reader.GetInt32(4));
            }
        }

        // Candidates are in rank order within each type, so the first usable one claims the type
        // and later ones are ignored.
        foreach (var (type, batchId, documentId, confirmed) in candidates)
        {
            if (examples.ContainsKey(type)
                || !pagesByDocument.TryGetValue((batchId, documentId), out var page)
                || string.IsNullOrWhiteSpace(page.Path) || !PageImageExists(page.Path))
                continue;
            examples[type] = new LayoutExamplePage(documentId, page.Path, page.Width, page.Height, confirmed);
        }
        return examples;
    }

    public LayoutNameResult RenameLayout(string jobId, LayoutNameRequest request)
    {
        // Normalizing before taking the lock means an invalid name throws InvalidDataException
        // before any transaction starts.
        var name = NormalizeLayoutName(request.Name);
        // The anchor the editor saw must still match the stored layout, or the rename is refused.
        using (var guard = Enter(nameof(RenameLayout))) using (var transaction = _connection.BeginTransaction(false))
        {
        // The layout index is read inside the same transaction as the name write, so the anchor
        // check and the write see one state.
        var snapshot = ReadStoredLayoutIndex(_connection, transaction, jobId, LayoutIndexParts.List)?.Snapshot;
        // Layouts without members are left out and cannot be renamed; a request for one is refused
        // as changed.
        var layouts = (snapshot?.Layouts ?? []).Where(layout => layout.Members is { Count: > 0 })
            .Select(layout => new LayoutMembership(layout.Id, layout.Members!, null)).ToList<LayoutMembership>();
        var current = layouts.FirstOrDefault(layout => layout.LayoutId.Equals(request.LayoutId, StringComparison.Ordinal));
        if (current is null || !LayoutNameAnchor(current.Members).Equals(request.Anchor, StringComparison.Ordinal))
            return new LayoutNameResult(false, null, "These layouts just changed. Look at them again, then rename.");
        var rows = ReadLayoutNameRows(_connection, transaction, jobId);
        // Uses the same overlap matching as WithLayoutNames to find the row this layout currently
        // shows. A rename then updates that row instead of adding a second name for the same
        // layout.
        var assigned = AssignLayoutNames(layouts, rows).GetValueOrDefault(current.LayoutId);
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        if (name is null)
        {
            // Clearing a layout that has no matched name succeeds without writing anything.
            if (assigned is null) return new LayoutNameResult(true, null, null);
            command.CommandText = "DELETE FROM layout_names WHERE job_id = $jobId AND name_id = $nameId;";
            command.Parameters.AddWithValue("$nameId", assigned.NameId);
        }
        else
        {
            command.CommandText = """
INSERT INTO layout_names (job_id, name_id, name, member_ids_json, named_at, source)
VALUES ($jobId, $nameId, $name, $members, $at, 'operator')
ON CONFLICT(job_id, name_id) DO UPDATE SET
    name = excluded.name,
    member_ids_json = excluded.member_ids_json,
    named_at = excluded.named_at,
    source = 'operator';
""";
            // When no row is matched, a new id is generated, and the upsert inserts a fresh row.
            command.Parameters.AddWithValue("$nameId", assigned?.NameId ?? Guid.NewGuid().ToString("N"));
            command.Parameters.AddWithValue("$name", name);
            // The stored members become the row's anchors for future matching: deduplicated,
            // ordinally sorted and capped at 2000 ids.
            command.Parameters.AddWithValue("$members", JsonSerializer.Serialize(current.Members.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).Take(2000).ToList(), _json));
            // Stored as round-trip UTC text, which AssignLayoutNames compares as a tie-breaker.
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }
        // The job parameter is added here because both the delete and the upsert need it.
        command.Parameters.AddWithValue("$jobId", jobId); command.ExecuteNonQuery(); transaction.Commit();
        // Returns the normalized name, which may differ from the text the client sent.
        return new(true, name, null);
        }
    }

    /// <summary>
    /// Takes a connection and an optional transaction, so it serves both the read connection and
    /// RenameLayout's write transaction. A member JSON of null becomes an empty list, and
    /// AssignLayoutNames then skips that row.
    /// </summary>
    private IReadOnlyList<LayoutNameRow> ReadLayoutNameRows(SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        var rows = new List<LayoutNameRow>();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "SELECT name_id, name, member_ids_json, named_at, source FROM layout_names WHERE job_id = $jobId;";
            command.Parameters.AddWithValue("$jobId", jobId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) rows.Add(new(reader.GetString(0), reader.GetString(1),
                JsonSerializer.Deserialize<List<string>>(reader.GetString(2), _json) ?? new(), reader.GetString(3), reader.GetString(4)));
            return rows;
        }
    }

    /// <summary>Jobs whose stored layout answer is still present and that are not deleted.
    /// One catalog read, so setup's library view can say per job instead of guessing from the
    /// word "complete".</summary>
    internal IReadOnlyList<string> ListJobsWithLayoutIndex()
    {
        using var guard = EnterRead();
        using var command = _readConnection.CreateCommand();
        // Joining jobs leaves out cache rows whose job no longer exists. Results are sorted by job
        // id.
        command.CommandText = """
SELECT c.job_id FROM layout_index_cache c JOIN jobs j ON j.job_id = c.job_id
WHERE NOT EXISTS (SELECT 1 FROM deleted_jobs d WHERE d.job_id = c.job_id)
ORDER BY c.job_id;
""";
        using var reader = command.ExecuteReader();
        var jobIds = new List<string>();
        while (reader.Read()) jobIds.Add(reader.GetString(0));
        return jobIds;
    }
}
