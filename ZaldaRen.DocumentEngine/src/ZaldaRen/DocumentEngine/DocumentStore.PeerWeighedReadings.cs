/*
 * Supports peer weighing of field readings: it finds printed date ranges for end-date fields,
 * builds and caches per-document label anchors, decides whether a value was read from a different
 * box than the label most peer documents used, checks whether a value is printed on the page in
 * one piece or across lines, and recomputes field confidence from peer evidence. It also tracks
 * which documents of a job have been peer-considered. That record lives in memory in
 * `_peerWeighed`, `_peerConsideredRead` and `_peerWeighedUnsaved`, all guarded by the
 * `_peerWeighed` lock, and is persisted to the `field_peer_considered` table.
 * `EnsurePeerConsidered` creates and seeds that table. `MarkPeerWeighed` records marks in memory,
 * `SavePeerWeighed` flushes them, and `PeerWeighedOf` loads a job's rows once and merges them with
 * marks made in memory.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Returns null when no field holds a slash date or no page prints a matching range. Otherwise
    /// each key is an end-date value and each value is the full printed range text.
    /// </summary>
    internal static IReadOnlyDictionary<string, string>? RangeStartsOf(IReadOnlyList<FieldResult> fields, IEnumerable<string> pageTexts)
    {
        // Collects trimmed slash-date values such as " 3/31/24 " → "3/31/24" from fields whose
        // names do not match AsksForStart. The pattern allows 1–2 digit parts and a 2–4 digit
        // year, and the comparison is ordinal, so "03/31/24" and "3/31/24" are different keys.
        HashSet<string> ends = fields
            .Where(field => !string.IsNullOrWhiteSpace(field.Value)
                && !AsksForStart.IsMatch(field.Name)
                && Regex.IsMatch(field.Value.Trim(), @"^\d{1,2}/\d{1,2}/\d{2,4}$"))
            .Select(field => field.Value.Trim())
            .ToHashSet(StringComparer.Ordinal);
        if (ends.Count == 0)
        {
            return null;
        }

        Dictionary<string, string>? ranges = null;
        foreach (string text in pageTexts)
        {
            foreach (Match match in PrintedDateRange.Matches(text))
            {
                // A range counts only when its group 1 equals one of the collected end values
                // exactly.
                if (ends.Contains(match.Groups[1].Value))
                {
                    ranges ??= new Dictionary<string, string>(StringComparer.Ordinal);
                    // TryAdd keeps the first range found for an end date across all pages. Later
                    // matches for the same date are ignored.
                    ranges.TryAdd(match.Groups[1].Value, match.Value);
                }
            }
        }
        return ranges;
    }

    /// <summary>
    /// True when words is a single all-letter word of two or more letters that equals the first
    /// letters of the leading words of longer. For example, "ABC" against
    /// ["Alpha","Beta","Corp","Ltd"] gives "ABC" and matches. The comparison is case-sensitive, so
    /// "abc" would not match.
    /// </summary>
    private static bool InitialsOf(string[] words, string[] longer)
    {
        if (words is { Length: 1 })
        {
            string initials = words[0];
            if (initials.Length >= 2
                && initials.All(char.IsLetter)
                && longer.Length >= initials.Length
                && longer.Take(initials.Length).All(word => word.Length > 1 && char.IsLetter(word[0])))
            {
                return string.Concat(longer.Take(initials.Length).Select(word => word[0])) == initials;
            }
        }
        return false;
    }

    private static string AnchorStamp(IReadOnlyList<FieldResult> fields) =>
        string.Join("\u001F", fields
            .Where(field => !string.IsNullOrWhiteSpace(field.Value) && field.EvidenceLineIndexes is { Count: > 0 })
            .Select(field => $"{field.Name}\u001E{field.Value}\u001E{field.EvidencePageNumber}\u001E{field.EvidenceLineIndexes[0]}"));

    /// <summary>
    /// Returns the cached anchors for this job and document when the stamp is unchanged. Otherwise
    /// it rebuilds them and replaces the cache entry. documentJson is invoked only on a cache miss
    /// with a non-empty stamp, so the document is not serialized for nothing.
    /// </summary>
    private DocumentAnchors AnchorsOf(string jobId, string documentId, IReadOnlyList<FieldResult> fields, Func<string> documentJson)
    {
        string stamp = AnchorStamp(fields);
        lock (_anchors)
        {
            // The lock is released before the rebuild, so two callers may both rebuild; the later
            // store wins.
            if (_anchors.TryGetValue(jobId, out var job) && job.TryGetValue(documentId, out var cached) && cached.Stamp == stamp)
            {
                return cached;
            }
        }

        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var printed = new Dictionary<int, IReadOnlyList<FieldPlacement.PrintedLabel>>();
        var unlabelled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (stamp.Length > 0)
        {
            // Pages are keyed by number, and only the first page is kept when a number repeats.
            Dictionary<int, AnchorPageView> pages = (JsonSerializer.Deserialize<AnchorDocumentView>(documentJson(), _json)?.Pages ?? Array.Empty<AnchorPageView>())
                .GroupBy(page => page.Number)
                .ToDictionary(group => group.Key, group => group.First());
            var results = new Dictionary<int, PageResult>();
            foreach (FieldResult field in fields.Where(field => !string.IsNullOrWhiteSpace(field.Value) && field.EvidenceLineIndexes is { Count: > 0 }))
            {
                if (!results.TryGetValue(field.EvidencePageNumber, out var page))
                {
                    // The page lookup result is cached per page number even when it is null, so a
                    // page without lines is looked up only once.
                    results[field.EvidencePageNumber] = page = StoredTextPage(field.EvidencePageNumber, pages)!;
                }
                // A page stored without lines gives no anchor.
                if (page is null) continue;
                // TryAdd keeps the first anchor for a field name, compared case-insensitively.
                // Only that first add can mark the field unlabelled, and only when its anchor is
                // null and the box looks unlabelled.
                if (labels.TryAdd(field.Name, FieldPlacement.AnchorLabel(page, field.EvidenceLineIndexes, field.Value))
                    && OtherBoxUnlabelled
                    && labels[field.Name] == null
                    && FieldPlacement.UnlabelledBox(page, field.EvidenceLineIndexes, field.Value))
                {
                    unlabelled.Add(field.Name);
                }
                // Printed labels are collected once per page that holds evidence for some field.
                if (!printed.ContainsKey(field.EvidencePageNumber))
                {
                    printed[field.EvidencePageNumber] = FieldPlacement.PrintedLabels(page);
                }
            }
        }

        var anchors = new DocumentAnchors(stamp, labels, printed, unlabelled);
        lock (_anchors)
        {
            if (!_anchors.TryGetValue(jobId, out var job))
            {
                _anchors[jobId] = job = new Dictionary<string, DocumentAnchors>(StringComparer.Ordinal);
            }
            job[documentId] = anchors;
        }
        return anchors;
    }

    /// <summary>
    /// Same test as OtherBoxOf, limited to fields that have a label anchor.
    /// </summary>
    internal static bool IsOtherBox(string anchor, IReadOnlyList<string> peerAnchors, IReadOnlyList<FieldPlacement.PrintedLabel> labelsHere, string value) =>
        OtherBoxOf(anchor, peerAnchors, labelsHere, value, unlabelled: false) is not null;

    /// <summary>
    /// Returns a finding when this field's anchor differs from the label most peers used and that
    /// label's box on this page does not hold the value. The finding carries the majority's answer
    /// when exactly one distinct answer exists. An unlabelled field qualifies only when unlabelled
    /// and OtherBoxUnlabelled are both set and exactly one answer exists.
    /// </summary>
    internal static OtherBoxFinding? OtherBoxOf(string anchor, IReadOnlyList<string> peerAnchors, IReadOnlyList<FieldPlacement.PrintedLabel> labelsHere, string value, bool unlabelled = false)
    {
        bool labelled = !string.IsNullOrEmpty(anchor);
        // Fewer than three peer anchors can never make a majority of three.
        if (!labelled && (!unlabelled || !OtherBoxUnlabelled) || peerAnchors.Count < 3)
        {
            return null;
        }

        string? majority = null;
        int majorityCount = 0;
        // Each distinct anchor counts the peers with the same label. Ties keep the first anchor
        // seen.
        foreach (string candidate in peerAnchors.Distinct(StringComparer.Ordinal))
        {
            int count = peerAnchors.Count(other => FieldPlacement.SameLabel(candidate, other));
            if (count > majorityCount)
            {
                majority = candidate;
                majorityCount = count;
            }
        }
        // The majority needs at least three peers and at least 60% of them. For example, 3 of 5
        // passes because 3 ≥ 3.0, but 3 of 6 fails because 3 < 3.6.
        if (majority == null || majorityCount < 3 || majorityCount < 0.6 * peerAnchors.Count || FieldPlacement.SameLabel(anchor, majority))
        {
            return null;
        }

        // The majority's label must be printed on this page, or there is no other box to point to.
        List<FieldPlacement.PrintedLabel> majorityHere = labelsHere.Where(label => IsMajorityLabel(label, majority)).ToList();
        if (majorityHere.Count == 0)
        {
            return null;
        }
        string key = FieldPlacement.ValueKey(value);
        if (key.Length == 0)
        {
            return null;
        }
        // Only with numbered labels, checks whether some label other than this field's holds
        // exactly this value.
        bool wholeOtherBox = FieldPlacement.NumberedLabels && labelsHere.Any(label => IsWholeOtherBox(label, anchor, key));
        // If the majority's box already holds the value, the reading is consistent with peers and
        // no finding is made.
        if (majorityHere.Any(label => HoldsOwnValue(label, key, wholeOtherBox)))
        {
            return null;
        }

        // Answers from the majority's boxes are de-duplicated by value key, so repeated identical
        // answers still count as one.
        List<FieldPlacement.LabelAnswer> answers = majorityHere
            .Select(label => label.Answer)
            .OfType<FieldPlacement.LabelAnswer>()
            .DistinctBy(answer => FieldPlacement.ValueKey(answer.Value))
            .ToList();
        if (!labelled && answers.Count != 1)
        {
            return null;
        }
        return new OtherBoxFinding(majority, answers.Count == 1 ? answers[0] : null);

        static bool IsMajorityLabel(FieldPlacement.PrintedLabel label, string majority) => FieldPlacement.SameLabel(label.Text, majority);
        // Another box on the page holds the value and nothing else.
        static bool IsWholeOtherBox(FieldPlacement.PrintedLabel label, string anchor, string key) =>
            !FieldPlacement.SameLabel(label.Text, anchor) && label.Answer is { } answer && FieldPlacement.ValueKey(answer.Value) == key;
        // Where the value is a whole other box, the majority's box holds it only whole too.
        static bool HoldsOwnValue(FieldPlacement.PrintedLabel label, string key, bool whole) =>
            label.Answer is { } answer && (whole ? FieldPlacement.ValueKey(answer.Value) == key
                : FieldPlacement.ValueKey(answer.Value).Contains(key, StringComparison.Ordinal));
    }

    /// <summary>
    /// A field is weighable only when it is unverified, not a confirmed copy, has a value, is not
    /// "Document type" or line items, and has no answer-based confidence. Its route must also be
    /// reader or one of the three layout-map routes.
    /// </summary>
    internal static bool IsPeerWeighable(FieldResult field)
    {
        bool weighable = !field.Verified
            && field.Source != ConfirmedCopySource
            && !string.IsNullOrWhiteSpace(field.Value)
            && !field.Name.Equals("Document type", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(field.FieldKind, "line-items", StringComparison.OrdinalIgnoreCase)
            && !(field.ConfidenceBasis is { Answers: > 0 });
        if (weighable)
        {
            string route = AnswerComparison.FieldRoute(
                field.Source,
                field.LearnedScalarRouteUse is not null,
                field.LookupEvidence is not null,
                field.BarcodeEvidence is not null);
            weighable = route is "reader" or "layout-map" or "map-agreed" or "map-disputed";
        }
        return weighable;
    }

    /// <summary>
    /// Classifies by source alone; the learned, lookup and barcode flags are passed as false.
    /// </summary>
    internal static bool IsMapReading(FieldResult field) =>
        AnswerComparison.FieldRoute(field.Source, false, false, false) is "layout-map" or "map-agreed" or "map-disputed";

    /// <summary>
    /// Compares collapsed forms, so collapsedText must already be collapsed with
    /// CollapseForAgreement. An empty collapsed value returns false.
    /// </summary>
    internal static bool PrintedIn(string collapsedText, string value)
    {
        string collapsed = DocumentPipeline.CollapseForAgreement(value);
        if (collapsed.Length == 0 || collapsedText.Contains(collapsed, StringComparison.Ordinal))
        {
            return collapsed.Length > 0;
        }

        // When the whole value is not found in one piece, a value of two or three words also
        // matches if the words appear concatenated in any order that Orderings yields.
        string[] words = value
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(DocumentPipeline.CollapseForAgreement)
            .Where(word => word.Length > 0)
            .ToArray();
        if (words.Length is < 2 or > 3)
        {
            return false;
        }
        return Orderings(words).Any(order => collapsedText.Contains(string.Concat(order), StringComparison.Ordinal));
    }

    internal static bool GroundAcrossLines { get; set; }

    /// <summary>
    /// Needs a collapsed target of at least eight characters. Pages are searched one at a time, so
    /// a chain never spans two pages.
    /// </summary>
    internal static bool PrintedAcrossLines(IReadOnlyList<IReadOnlyList<OcrLine>>? pages, string value)
    {
        string target = DocumentPipeline.CollapseForAgreement(value);
        if (pages == null || target.Length < 8)
        {
            return false;
        }

        foreach (IReadOnlyList<OcrLine> lines in pages)
        {
            if (lines == null || lines.Count <= 1)
            {
                continue;
            }
            // Keeps each line with non-empty collapsed text and a polygon, reduced to its bounding
            // box from the polygon's minimum and maximum X and Y.
            var placed = new List<(string Text, double Left, double Top, double Right, double Bottom)>();
            foreach (OcrLine line in lines)
            {
                string text = DocumentPipeline.CollapseForAgreement(line.Text ?? "");
                if (text.Length == 0 || line.Polygon is not { Count: > 0 })
                {
                    continue;
                }
                placed.Add((
                    text,
                    line.Polygon.Min(point => point.X),
                    line.Polygon.Min(point => point.Y),
                    line.Polygon.Max(point => point.X),
                    line.Polygon.Max(point => point.Y)));
            }
            bool[] used = new bool[placed.Count];
            if (ChainsAcross(target, placed, used, 0, null, 0))
            {
                return true;
            }
        }
        return false;
    }

    // Whether the rest of the target, from matched on, reads on as unused lines in reading order
    // after previous: the first line ends with the target's opening, lines between are wholly
    // inside it, and the last begins with what remains. Two lines at least make a chain.
    private static bool ChainsAcross(string target,
        List<(string Text, double Left, double Top, double Right, double Bottom)> placed, bool[] used, int matched,
        (string Text, double Left, double Top, double Right, double Bottom)? previous, int lines)
    {
        for (var index = 0; index < placed.Count; index++)
        {
            if (used[index]) continue;
            var line = placed[index];
            // A later line sits below the previous one, or beside it to the right on its band.
            if (previous is { } before && !(line.Top >= before.Bottom - (before.Bottom - before.Top) / 2
                || line.Left >= before.Right && line.Top < before.Bottom)) continue;
            used[index] = true;
            var found = false;
            if (matched == 0)
            {
                // Tries the longest target prefix that the line ends with first. The cap at target
                // length minus one means the first line can never hold the whole target.
                for (var length = Math.Min(line.Text.Length, target.Length - 1); length > 0 && !found; length--)
                    found = line.Text.EndsWith(target[..length], StringComparison.Ordinal)
                        && ChainsAcross(target, placed, used, length, line, lines + 1);
            }
            else
            {
                var remaining = target[matched..];
                // The last line may run past the target's end. A middle line must be a strict
                // prefix of what remains and then hand the rest on recursively.
                found = line.Text.StartsWith(remaining, StringComparison.Ordinal)
                    || remaining.StartsWith(line.Text, StringComparison.Ordinal) && line.Text.Length < remaining.Length
                        && ChainsAcross(target, placed, used, matched + line.Text.Length, line, lines + 1);
            }
            used[index] = false;
            if (found) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null when nothing changes, and also when the value was already replaced once.
    /// readerConfidence keeps the confidence from before any peer weighing, so repeated passes
    /// start from the same base.
    /// </summary>
    private static FieldResult? Reweighed(FieldResult field, FieldPeerEvidence? measured, FieldPlacement.LabelAnswer? replacement = null, FieldSchema? schema = null)
    {
        if (field.PeerEvidence?.ReplacedValue != null)
        {
            return null;
        }

        double readerConfidence = field.PeerEvidence?.ReaderConfidence ?? field.Confidence;
        // Replacement takes the other box's value and reinterprets it under the field kind, else
        // the schema kind, else "text". Confidence is capped at OtherBoxReplacementCeiling, and
        // the original value is kept as ReplacedValue.
        if (replacement is not null && measured is not null && (measured.OtherBox || measured.OwnBoxCompleted))
        {
            FieldInterpretation interpretation = FieldValueInterpreter.Interpret(field.FieldKind ?? schema?.Kind ?? "text", replacement.Value);
            if (schema is not null)
            {
                interpretation = DocumentPipeline.ApplyExpectedFormat(interpretation, replacement.Value, schema);
            }
            return field with
            {
                Value = replacement.Value,
                CanonicalValue = interpretation.CanonicalValue,
                ValidationStatus = interpretation.Status,
                ValidationMessage = interpretation.Message,
                EvidenceLineIndexes = replacement.LineIndexes,
                Confidence = Math.Min(replacement.Confidence, OtherBoxReplacementCeiling),
                PeerEvidence = measured with { ReaderConfidence = readerConfidence, ReplacedValue = field.Value },
            };
        }

        // Evidence is kept only when it lowers confidence. Otherwise the reader confidence is
        // restored. For example, a field at 0.5 whose earlier evidence held ReaderConfidence 0.9
        // returns to 0.9 with its evidence cleared.
        FieldPeerEvidence? evidence = measured is null || !EvidenceLowers(measured with { ReaderConfidence = readerConfidence }, field.Value)
            ? null
            : measured with { ReaderConfidence = readerConfidence };
        double confidence = evidence is null ? readerConfidence : PeerWeighedConfidence(evidence, field.Value);
        // No change means evidence is still present or absent as before and confidence moved by no
        // more than 1e-9.
        if ((evidence is null) == (field.PeerEvidence is null) && Math.Abs(confidence - field.Confidence) <= 1e-9)
        {
            return null;
        }
        return field with { Confidence = confidence, PeerEvidence = evidence };
    }

    /// <summary>
    /// Rows are deleted with their job through the cascade. The one-time seed marks every existing
    /// batch document of a live job as considered.
    /// </summary>
    private void EnsurePeerConsidered()
    {
        using (SqliteCommand command = _connection.CreateCommand())
        {
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS field_peer_considered (
                    job_id TEXT NOT NULL REFERENCES jobs(job_id) ON DELETE CASCADE,
                    document_id TEXT NOT NULL,
                    PRIMARY KEY(job_id, document_id)
                ) WITHOUT ROWID;
                """;
            command.ExecuteNonQuery();
        }
        // The seed and its migration key are committed in one transaction, so the seed cannot be
        // recorded as done without its rows.
        if (MigrationCompleted(PeerConsideredSeedKey))
        {
            return;
        }

        using SqliteTransaction transaction = _connection.BeginTransaction(false);
        using (SqliteCommand command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT OR IGNORE INTO field_peer_considered(job_id, document_id)
                SELECT d.job_id, d.document_id FROM batch_documents d
                WHERE EXISTS (SELECT 1 FROM jobs j WHERE j.job_id = d.job_id);
                INSERT OR IGNORE INTO engine_migrations(migration_key, completed_at) VALUES($key, $at);
                """;
            command.Parameters.AddWithValue("$key", PeerConsideredSeedKey);
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// The in-memory set is trusted only after this job's rows have been read once.
    /// </summary>
    private HashSet<string> PeerWeighedOf(string jobId)
    {
        lock (_peerWeighed)
        {
            if (_peerWeighed.TryGetValue(jobId, out var known) && _peerConsideredRead.Contains(jobId))
            {
                return known;
            }
        }

        var weighed = new HashSet<string>(StringComparer.Ordinal);
        using (EnterRead())
        using (SqliteCommand command = _readConnection.CreateCommand())
        {
            command.CommandText = "SELECT document_id FROM field_peer_considered WHERE job_id = $jobId;";
            command.Parameters.AddWithValue("$jobId", jobId);
            // On a SqliteException, the rows read so far are used.
            try
            {
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    weighed.Add(reader.GetString(0));
                }
            }
            catch (SqliteException)
            {
            }
        }

        lock (_peerWeighed)
        {
            // Merges marks made in memory while the read was running, so they are not lost when
            // the set is replaced.
            if (_peerWeighed.TryGetValue(jobId, out var marked))
            {
                weighed.UnionWith(marked);
            }
            _peerWeighed[jobId] = weighed;
            _peerConsideredRead.Add(jobId);
            return weighed;
        }
    }

    /// <summary>
    /// Copy-on-write: a new set replaces the old one, so sets already returned by PeerWeighedOf are
    /// not changed under their callers. Only ids that are new to the set are queued for saving.
    /// </summary>
    private void MarkPeerWeighed(string jobId, IEnumerable<string> documentIds)
    {
        List<string> ids = documentIds.ToList();
        lock (_peerWeighed)
        {
            bool known = _peerWeighed.TryGetValue(jobId, out var current);
            if (known && ids.All(current!.Contains))
            {
                return;
            }
            HashSet<string> next = known
                ? new HashSet<string>(current!, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
            List<string> added = ids.Where(id => !next.Contains(id)).ToList();
            next.UnionWith(ids);
            _peerWeighed[jobId] = next;
            if (!_peerWeighedUnsaved.TryGetValue(jobId, out var unsaved))
            {
                _peerWeighedUnsaved[jobId] = unsaved = new HashSet<string>(StringComparer.Ordinal);
            }
            unsaved.UnionWith(added);
        }
    }

    /// <summary>
    /// Takes and clears the queued ids under the lock, then writes them outside it. Marks made
    /// meanwhile go into a fresh queue.
    /// </summary>
    private void SavePeerWeighed(string jobId)
    {
        List<string> ids;
        lock (_peerWeighed)
        {
            if (!_peerWeighedUnsaved.Remove(jobId, out var unsaved) || unsaved.Count == 0)
            {
                return;
            }
            ids = unsaved.ToList();
        }

        try
        {
            using (Enter("SavePeerWeighed"))
            using (SqliteTransaction transaction = _connection.BeginTransaction(false))
            using (SqliteCommand command = _connection.CreateCommand())
            {
                command.Transaction = transaction;
                // json_each expands the serialized id array into rows. Nothing is written when the
                // job no longer exists, and existing pairs are ignored.
                command.CommandText = """
                    INSERT OR IGNORE INTO field_peer_considered(job_id, document_id)
                    SELECT $jobId, value FROM json_each($ids) WHERE EXISTS (SELECT 1 FROM jobs WHERE job_id = $jobId);
                    """;
                command.Parameters.AddWithValue("$jobId", jobId);
                command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(ids, (JsonSerializerOptions?)null));
                command.ExecuteNonQuery();
                transaction.Commit();
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // On failure the ids are queued again, merging with any marks made since, so the next
            // call retries them.
            lock (_peerWeighed)
            {
                if (!_peerWeighedUnsaved.TryGetValue(jobId, out var unsaved))
                {
                    _peerWeighedUnsaved[jobId] = unsaved = new HashSet<string>(StringComparer.Ordinal);
                }
                unsaved.UnionWith(ids);
            }
            EngineLog.Write($"WARN: the field evidence pass's weighed marks were not saved; kept for its next pass. documents={ids.Count} error={EngineLogTerm.Kind(error)}");
        }
    }

    internal Action<string>? AfterPeerPlanForTests { get; set; }

    /// <summary>
    /// Checks in-memory marks only, without reading the table.
    /// </summary>
    internal bool PeerWeighedForTests(string jobId, string documentId)
    {
        lock (_peerWeighed)
        {
            return _peerWeighed.TryGetValue(jobId, out var weighed) && weighed.Contains(documentId);
        }
    }

    /// <summary>
    /// Groups readings by the pair of Item2 and Item3 and yields how many have Item4 set and how
    /// many there are. For example, three readings with two flagged give (2, 3).
    /// </summary>
    private Dictionary<(string, string), (int, int)> ReaderFieldRecord(string jobId) =>
        ReaderFieldReadings(jobId)
            .GroupBy(reading => (reading.Item2, reading.Item3))
            .ToDictionary(
                group => group.Key,
                group => (group.Count(reading => reading.Item4), group.Count()));
}
