/*
 * Weighs each extracted field of a stored document against same-type peer documents from the same
 * job, turning the result into evidence counts and queued value replacements. PeerDocumentQuery
 * reads the job's active and training documents from SQLite into peer entries grouped by document
 * id. PeerWeighing then takes a window of peers for each entry, counts agreeing answers and peers
 * whose text prints the value, and attaches record counts, label findings, leading words and shape
 * mismatches. Any replacement it chooses goes into its shared replacements map, keyed by document
 * id and field name. Removed fields, keyed by document type id and field id, are left out of every
 * peer lookup, and the small probe classes carry the state their LINQ predicates need. CoverSearch
 * separately tests whether the rest of a target string can be stitched from two to four placed
 * text pieces whose boxes adjoin.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Whether the rest of <c>target</c> can be put together from two to four of the placed pieces, each
    /// read from its start or its end, every piece's box adjoining the one before it.
    /// </summary>
    private sealed partial class CoverSearch
    {
        /// <summary>
        /// The string being covered; Covers and Fits both index into it, so it must be set before
        /// either is called.
        /// </summary>
        public string target = null!;

        /// <summary>
        /// Two boxes adjoin when they share a line and the gap between them is no wider than the
        /// taller box, or share a column and sit at most that far apart from one line to the next.
        /// </summary>
        private static bool Adjoins((double Left, double Top, double Right, double Bottom) before,
            (double Left, double Top, double Right, double Bottom) box)
        {
            // The gap allowed is the taller of the two box heights. The overlap tests are strict,
            // so boxes that only touch at an edge share neither a line nor a column.
            var height = Math.Max(before.Bottom - before.Top, box.Bottom - box.Top);
            var sameLine = before.Top < box.Bottom && box.Top < before.Bottom;
            var sameColumn = before.Left < box.Right && box.Left < before.Right;
            // A negative result from Max means the boxes overlap along that axis, which always
            // passes. Example: before (0,0,50,10) and box (55,2,80,12) overlap vertically, and
            // their horizontal gap is Max(5, -80) = 5 <= 10, so they adjoin.
            return sameLine && Math.Max(box.Left - before.Right, before.Left - box.Right) <= height
                || sameColumn && Math.Max(box.Top - before.Bottom, before.Top - box.Bottom) <= height;
        }

        /// <summary>
        /// Depth-first search with backtracking. from is the next uncovered index of target,
        /// previous is the box of the last piece taken (null before the first), parts counts the
        /// pieces taken, and pieces.used marks pieces already in the current chain. The search
        /// stops at the first complete chain.
        /// </summary>
        internal bool Covers(int from, (double, double, double, double)? previous, int parts, ref PlacedPieces pieces)
        {
            // Reaching the end counts only with at least two pieces, so a single piece covering
            // the whole rest fails.
            if (from == target.Length)
                return parts >= 2;
            // No fit is shorter than two characters, so one leftover character can never be
            // covered, and a chain may not grow past four pieces.
            if (parts == 4 || target.Length - from < 2)
                return false;
            for (int index = 0; index < pieces.placed.Count; index++)
            {
                if (pieces.used[index])
                    continue;
                var (text, left, top, right, bottom) = pieces.placed[index];
                // Fits yields a whole two- or three-character match first, then lengths from
                // longest down to four, so longer matches are tried before shorter ones.
                foreach (var (length, fromStart) in Fits(text, from))
                {
                    // The matched part's box is cut from the piece's box in proportion to
                    // characters. A piece 120 wide with 12 characters, matched for 4, gives a box
                    // 40 wide, at its left edge when read from the start and at its right edge
                    // when read from the end.
                    double width = (right - left) * length / text.Length;
                    (double, double, double, double) box = fromStart
                        ? (left, top, left + width, bottom)
                        : (right - width, top, right, bottom);
                    // The first piece of a chain has no neighbour to check against.
                    if (previous is { } before && !Adjoins(before, box))
                        continue;
                    // The piece is marked used only for the recursive call and then cleared. This
                    // keeps it out of the rest of this chain but free for other branches.
                    pieces.used[index] = true;
                    bool covered = Covers(from + length, box, parts + 1, ref pieces);
                    pieces.used[index] = false;
                    if (covered)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Yields each way a piece can match target at from: as a prefix of the piece (fromStart
        /// true) or as a suffix (fromStart false). Example: target "ABCDEFG" at 0 and piece
        /// "ABCDXY" share 4 characters, lengths 6 and 5 fail the suffix test, and (4, true) is
        /// yielded.
        /// </summary>
        internal IEnumerable<(int length, bool fromStart)> Fits(string text, int from)
        {
            // Length of the common prefix of the piece and target starting at from.
            int common = 0;
            while (common < text.Length && from + common < target.Length && text[common] == target[from + common])
                common++;
            // A piece of two or three characters matches only whole and only as written.
            if (common == text.Length && text.Length >= 2 && text.Length < 4)
                yield return (text.Length, true);
            for (int length = Math.Min(text.Length, target.Length - from); length >= 4; length--)
            {
                // A length within the common prefix is yielded as a prefix without testing the
                // suffix, so each length is yielded at most once.
                if (length <= common)
                    yield return (length, true);
                else if (string.CompareOrdinal(text, text.Length - length, target, from, length) == 0)
                    yield return (length, false);
            }
        }
    }

    /// <summary>
    /// Loads peer entries for one job through the store's read connection; store and jobId must be
    /// set before Load.
    /// </summary>
    private sealed class PeerDocumentQuery
    {
        public DocumentStore store = null!;
        public string jobId = null!;

        /// <summary>
        /// Returns entries grouped by document id, each with its batch rowid and position. A
        /// document stored in several rows gets one item per row. Only active or training documents
        /// whose batch belongs to the same job and whose JSON is valid are read.
        /// </summary>
        internal Dictionary<string, List<(long batchRow, long position, PeerCorpusEntry entry)>> Load(IReadOnlyCollection<string> documents)
        {
            var byDocument = new Dictionary<string, List<(long batchRow, long position, PeerCorpusEntry entry)>>(StringComparer.Ordinal);
            using var cmd = store._readConnection.CreateCommand();
            cmd.CommandText = $"""
                SELECT d.batch_id, d.document_json, (SELECT b.rowid FROM batches AS b WHERE b.batch_id = d.batch_id), d.position
                FROM {DrivenBy(documents)} batch_documents AS d {IndexedBy(documents, "ix_batch_documents_document_key")}
                WHERE d.job_id = $jobId AND d.workflow_state IN ('active', 'training') AND {DrivenMatch(documents, "d.document_id")}
                  AND d.batch_id IN (SELECT batch_id FROM batches WHERE job_id = $jobId) AND json_valid(d.document_json);
                """;
            cmd.Parameters.AddWithValue("$jobId", jobId);
            // A null filter is bound as a database null rather than left unbound.
            cmd.Parameters.AddWithValue("$documents", DocumentFilter(documents) ?? (object)DBNull.Value);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                PeerDocumentView? view;
                // A row that fails to deserialize is logged by exception kind and skipped, so one
                // bad document does not stop the load. Cancellation and out-of-memory exceptions
                // still propagate.
                try
                {
                    view = JsonSerializer.Deserialize<PeerDocumentView>(reader.GetString(1), store.KeptJson);
                }
                catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
                {
                    EngineLog.Write($"Field evidence: a stored document was left out after {EngineLogTerm.Kind(e)}; the job's other documents are still weighed.");
                    continue;
                }
                if (view is null)
                    continue;
                string type = (view.DocumentType ?? "").Trim();
                // The type is trimmed and compared ignoring case, so blank types and any casing of
                // "Unclassified document" are both skipped.
                if (type.Length == 0 || type.Equals("Unclassified document", StringComparison.OrdinalIgnoreCase))
                    continue;

                IReadOnlyList<FieldResult> fields = view.Fields ?? [];
                // Case-insensitive by name. TryAdd keeps the first non-blank value for each name,
                // collapsed for agreement, and removed fields are included here too.
                var answers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var field in fields)
                {
                    if (!string.IsNullOrWhiteSpace(field.Value))
                        answers.TryAdd(field.Name, DocumentPipeline.CollapseForAgreement(field.Value));
                }
                string json = reader.GetString(1);
                // Page texts are joined with single spaces, with missing texts as empty, then
                // collapsed. The entry keeps this as UTF-8 bytes, and Weigh also encodes values to
                // UTF-8 before asking a peer whether it prints them.
                string joinedText = DocumentPipeline.CollapseForAgreement(string.Join(" ", (view.Pages ?? []).Select(page => page.Text ?? "")));
                // The type is upper-cased, so entries whose types differ only in case share a
                // type. Anchors, joined printed text and range starts are built only when their
                // switches are on, and the JSON is handed over lazily through a lambda.
                var entry = new PeerCorpusEntry(view.Id, reader.GetString(0), type.ToUpperInvariant(), Encoding.UTF8.GetBytes(joinedText), answers, fields,
                    view.ConfirmedAsWhole, view.NeedsReview,
                    WeighOtherBox ? store.AnchorsOf(jobId, view.Id, fields, () => json) : null,
                    GroundAcrossLines ? store.JoinedPrintedOf(fields, joinedText, () => json) : null,
                    WeighLeadingWords ? RangeStartsOf(fields, (view.Pages ?? []).Select(page => page.Text ?? "")) : null,
                    view.DocumentTypeId);
                if (!byDocument.TryGetValue(view.Id, out var list))
                    byDocument[view.Id] = list = [];
                // Column 2 is the batch rowid from the correlated subquery, and column 3 is the
                // position.
                list.Add((reader.GetInt64(2), reader.GetInt64(3), entry));
            }
            return byDocument;
        }
    }

    private sealed partial class PeerWeighing
    {
        /// <summary>
        /// When null, Phase does nothing.
        /// </summary>
        public System.Diagnostics.Stopwatch? phaseClock;
        /// <summary>
        /// Keys are (document type id, field id), not names.
        /// </summary>
        public HashSet<(string, string)> removedFields = null!;
        /// <summary>
        /// Maps a document id to its shape number. When this is null, WithShapeRecord leaves
        /// evidence unchanged.
        /// </summary>
        public Dictionary<string, int>? shapeOf;
        public Dictionary<string, List<PeerCorpusEntry>> byType = null!;
        /// <summary>
        /// Read by PeersOf as the document's index in its byType list, which centres the peer
        /// window.
        /// </summary>
        public Dictionary<string, int> positionOf = null!;
        /// <summary>
        /// Documents weighed before. MayReplace refuses replacements for them, and AlreadyMeasured
        /// does not treat them as measured.
        /// </summary>
        public HashSet<string> weighedBefore = null!;
        public DocumentStore store = null!;
        public string jobId = null!;
        /// <summary>
        /// Keyed by (type, trimmed upper-cased field name) and holding (right, answers) counts; a
        /// missing key reads as (0, 0).
        /// </summary>
        public Dictionary<(string, string), (int, int)> fieldRecord = null!;
        /// <summary>
        /// The output of Weigh, keyed by (document id, field name); a later write for the same key
        /// overwrites the earlier one.
        /// </summary>
        public Dictionary<(string, string), FieldPlacement.LabelAnswer> replacements = null!;
        public JobDefinition? job;
        public Dictionary<string, IReadOnlyList<FieldSchema>> schemas = null!;
        public Dictionary<(string, string, int), (int, int)>? shapeRecord;
        public IReadOnlySet<string>? scope;
        /// <summary>
        /// Keyed by document id; only its keys are read here.
        /// </summary>
        public Dictionary<string, Dictionary<string, FieldPeerEvidence>> measured = null!;
        public List<PeerCorpusEntry> corpus = null!;
        public List<string> deferredOpen = null!;

        /// <summary>
        /// Logs the milliseconds since the clock was last restarted, then restarts it so the next
        /// call times only the next phase. count is -1 when none is given.
        /// </summary>
        internal void Phase(string area, int count = -1)
        {
            if (phaseClock is null) return;
            EngineLog.Write($"@@PEER-PHASE@@ area={EngineLogTerm.Word(area)} count={count} duration_ms={phaseClock.ElapsedMilliseconds}");
            phaseClock.Restart();
        }

        internal bool IsRemovedField(PeerCorpusEntry entry, FieldResult field)
        {
            // Only a field with an id on an entry with a document type id can match, so fields
            // lacking either never count as removed.
            if (removedFields.Count > 0 && field.FieldId is { Length: > 0 } fieldId && entry.DocumentTypeId is { Length: > 0 } typeId)
                return removedFields.Contains((typeId, fieldId));
            return false;
        }

        internal bool IsWeighable(PeerCorpusEntry entry, FieldResult field)
        {
            return IsPeerWeighable(field) && !IsRemovedField(entry, field);
        }

        internal bool HasRemovedFieldNamed(PeerCorpusEntry entry, string name)
        {
            var probe = new RemovedNameProbe { outer = this, name = name, entry = entry };
            return removedFields.Count > 0 && probe.entry.Fields.Any(probe.IsRemovedNamed);
        }

        /// <summary>
        /// The prebuilt Answers map is used unless a removed field shares the name, because that
        /// map was filled from every field, removed ones included. Otherwise the first non-removed
        /// field of that name is taken and collapsed, and null is returned when it has no value.
        /// </summary>
        internal string? PeerAnswer(PeerCorpusEntry other, string name)
        {
            var probe = new NamedFieldProbe { outer = this, name = name, other = other };
            if (!HasRemovedFieldNamed(probe.other, probe.name))
                return probe.other.Answers.GetValueOrDefault(probe.name);
            string? value = probe.other.Fields.FirstOrDefault(probe.IsNamed)?.Value;
            return value is null ? null : DocumentPipeline.CollapseForAgreement(value);
        }

        /// <summary>
        /// Returns the label anchored for the field name. When a removed field shares the name, the
        /// label is kept only if the first field of that name with a value and evidence lines is
        /// not itself removed.
        /// </summary>
        internal string? OwnLabel(PeerCorpusEntry other, string name)
        {
            string? label = other.Anchors?.Anchor.GetValueOrDefault(name);
            if (label is null)
                return null;
            if (!HasRemovedFieldNamed(other, name))
                return label;
            var own = other.Fields.FirstOrDefault(item =>
                item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(item.Value)
                && item.EvidenceLineIndexes is { Count: > 0 });
            return own is not null && !IsRemovedField(other, own) ? label : null;
        }

        internal bool HasShape((string, string, string, bool) reading)
        {
            // Item1 of the reading is the key into shapeOf, which must not be null here.
            return shapeOf!.ContainsKey(reading.Item1);
        }

        internal (string, string, int) ShapeKey((string, string, string, bool) reading)
        {
            // Call only after HasShape is true; a missing key makes the dictionary indexer throw
            // KeyNotFoundException.
            return (reading.Item2, reading.Item3, shapeOf![reading.Item1]);
        }

        internal List<PeerCorpusEntry> PeersOf(PeerCorpusEntry self)
        {
            var sameType = byType[self.Type];
            // Takes a window of up to 101 same-type documents starting 50
            // before this one, clamped so the window stays inside the list. Dropping this document
            // leaves at most 100 peers.
            int skip = Math.Clamp(positionOf[self.DocumentId] - 50, 0, Math.Max(0, sameType.Count - 100 - 1));
            return sameType.Skip(skip).Take(101).Where(other => other.DocumentId != self.DocumentId).Take(100).ToList();
        }

        internal bool MayReplace(string documentId)
        {
            // Replacements are allowed only for documents not weighed before and not open for
            // review.
            return !weighedBefore.Contains(documentId) && !store.IsOpenForReview(jobId, documentId);
        }

        /// <summary>
        /// Returns null for a value that collapses to empty. Otherwise it gathers peer agreement,
        /// print counts, record counts, an other-box finding, leading words and a shape mismatch
        /// into evidence, and may record one replacement for the field.
        /// </summary>
        internal FieldPeerEvidence? Weigh(PeerCorpusEntry self, List<PeerCorpusEntry> peers, FieldResult field)
        {
            var probe = new PeerFieldProbe { outer = this, field = field, peers = peers };
            probe.value = DocumentPipeline.CollapseForAgreement(probe.field.Value);
            if (probe.value.Length == 0)
                return null;
            int agreeing = probe.peers.Count(probe.Agrees);
            int printing = 0;
            // Print counting runs only for doubtful worded values: at least 3 peers, fewer than
            // half agreeing, and 5 or more characters with a letter. The loop stops once more than
            // half miss, so with 10 peers it breaks at the sixth miss, and printing is exact only
            // when it does not break.
            if (probe.peers.Count >= 3 && agreeing < 0.5 * probe.peers.Count && probe.value.Length >= 5 && probe.value.Any(char.IsLetter))
            {
                int missing = 0;
                byte[] bytes = Encoding.UTF8.GetBytes(probe.value);
                foreach (var peer in probe.peers)
                {
                    if (peer.Prints(bytes))
                        printing++;
                    else if (++missing > 0.5 * probe.peers.Count)
                        break;
                }
            }
            var (recordRight, recordAnswers) = fieldRecord.GetValueOrDefault((self.Type, probe.field.Name.Trim().ToUpperInvariant()));
            bool identifier = string.Equals(probe.field.FieldKind, "identifier", StringComparison.OrdinalIgnoreCase);
            var anchors = self.Anchors;
            OtherBoxFinding? finding = null;
            // A finding needs this document's anchors. The last argument is true only for
            // identifier fields listed as unlabelled.
            if (anchors is not null)
            {
                string? ownLabel = OwnLabel(self, probe.field.Name);
                var peerLabels = probe.peers.Select(probe.PeerLabel).OfType<string>().ToList();
                finding = OtherBoxOf(ownLabel, peerLabels,
                    anchors.Labels.GetValueOrDefault(probe.field.EvidencePageNumber) ?? [],
                    probe.field.Value,
                    identifier && anchors.Unlabelled.Contains(probe.field.Name));
            }
            // A finding is dropped entirely when the field's own value is rejected for its kind,
            // and only its answer is dropped when that answer is rejected.
            if (finding is not null && probe.Rejects(probe.field.Value))
                finding = null;
            if (finding?.Answer is { } answer && probe.Rejects(answer.Value))
                finding = finding with { Answer = null };

            // Leading words come from peers only for text fields (a null kind counts as text) with
            // the switch on. Otherwise, or when none are found, the document's own range start for
            // the trimmed value is used, unless the field name matches AsksForStart.
            string? leading = !WeighLeadingWords || !string.Equals(probe.field.FieldKind ?? "text", "text", StringComparison.OrdinalIgnoreCase)
                ? null
                : LeadingWordsOfPeers(probe.field.Value, probe.PeerFields().Select(peer => peer.Item2?.Value), self.Text);
            leading ??= self.RangeStarts is { } starts && !AsksForStart.IsMatch(probe.field.Name) && starts.TryGetValue(probe.field.Value.Trim(), out var start)
                ? start
                : null;

            // Map readings return bare counts with the value treated as printed, with no record,
            // finding, leading words or replacement, even though those were worked out above.
            if (IsMapReading(probe.field))
                return new FieldPeerEvidence(probe.peers.Count, printing, agreeing, 0d, true, 0, 0, false, null, null, null, null, false);

            string? unlike = WeighShapeUnlike
                ? ShapeUnlikePeers(probe.field.Value, probe.PeerFields().Where(probe.IsComparable).Select(peer => peer.Item2.Value), probe.field.FieldKind)
                : null;
            var evidence = new FieldPeerEvidence(probe.peers.Count, printing, agreeing, 0d, self.PrintsValue(probe.field.Value),
                recordRight, recordAnswers, finding is not null, null, finding?.PeerLabel, leading, unlike, false);

            // Completing the field's own box is tried only when no other-box finding exists. On
            // success it returns early, so the other-box replacement below is never reached.
            if (finding is null && ReplaceOtherBox && CompleteOwnBox && MayReplace(self.DocumentId)
                && string.Equals(probe.field.FieldKind ?? "text", "text", StringComparison.OrdinalIgnoreCase)
                && self.Anchors is { } own)
            {
                probe.ownLabel = OwnLabel(self, probe.field.Name);
                if (probe.ownLabel is not null)
                {
                    // Only labels on the field's evidence page whose text matches this document's
                    // own label offer their answers.
                    var whole = OwnBoxWhole(probe.field.Value,
                        (own.Labels.GetValueOrDefault(probe.field.EvidencePageNumber) ?? []).Where(probe.IsOwnLabel).Select(label => label.Answer).ToList());
                    if (whole is not null)
                    {
                        replacements[(self.DocumentId, probe.field.Name)] = whole;
                        return evidence with { OwnBoxCompleted = true };
                    }
                }
            }

            // Text fields take the other box's answer whenever replacement is allowed. Identifier
            // fields also need their own switch, and take it only when that answer is written like
            // the peers' values and their own value is not.
            if (finding?.Answer is { } other && ReplaceOtherBox && MayReplace(self.DocumentId)
                && (string.Equals(probe.field.FieldKind ?? "text", "text", StringComparison.OrdinalIgnoreCase)
                    || ReplaceOtherBoxIdentifiers && identifier
                        && WrittenLikePeers(other.Value, probe.PeerValues())
                        && !WrittenLikePeers(probe.field.Value, probe.PeerValues())))
                replacements[(self.DocumentId, probe.field.Name)] = other;
            return evidence;
        }

        internal double ReviewThreshold(PeerCorpusEntry self, FieldResult field)
        {
            // The type match ignores case, so it still finds the upper-cased entry type.
            double? below = job?.DocumentTypes.FirstOrDefault(type => type.Name.Equals(self.Type, StringComparison.OrdinalIgnoreCase))
                ?.Fields.FirstOrDefault(item => item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase))?.ReviewBelow;
            // The per-field ReviewBelow wins, then the job's field review policy, then 0.5.
            return below ?? job?.ReviewPolicy?.Fields ?? 0.5;
        }

        internal FieldSchema? SchemaOf(string? typeName, FieldResult field)
        {
            if (typeName is null || !schemas.TryGetValue(typeName.Trim(), out var typeSchemas))
                return null;
            // A match on field id is preferred, and the match by name, ignoring case, is the
            // fallback.
            return typeSchemas.FirstOrDefault(item => field.FieldId is { Length: > 0 } fieldId && item.Id == fieldId)
                ?? typeSchemas.FirstOrDefault(item => item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase));
        }

        internal FieldPeerEvidence? WithShapeRecord(PeerCorpusEntry self, FieldResult field)
        {
            if (IsMapReading(field) || shapeOf is null || shapeRecord is null || !shapeOf.TryGetValue(self.DocumentId, out int shape))
                return field.PeerEvidence;
            var (right, answers) = shapeRecord.GetValueOrDefault((self.Type, field.Name.Trim().ToUpperInvariant(), shape));
            // The evidence is left as is when there are no answers, when every answer was right,
            // or when the error bound for right out of answers is not below the field's review
            // threshold.
            if (answers == 0 || right >= answers || RuleSearch.ErrorBound(right, answers) >= ReviewThreshold(self, field))
                return field.PeerEvidence;
            // A field without evidence gets a fresh one carrying its confidence, then the shape
            // record counts are set on it.
            return (field.PeerEvidence ?? new FieldPeerEvidence(0, 0, 0, field.Confidence, true, 0, 0, false, null, null, null, null, false))
                with { RecordRight = right, RecordAnswers = answers };
        }

        internal bool NeedsWeighing(PeerCorpusEntry entry)
        {
            var probe = new WeighableProbe { outer = this, entry = entry };
            // Documents confirmed as a whole are skipped, and so are documents with no weighable
            // field or lying outside scope.
            return !probe.entry.ConfirmedAsWhole
                && probe.entry.Fields.Any(probe.IsWeighableField)
                && (scope is null || scope.Contains(probe.entry.DocumentId));
        }

        internal bool AlreadyMeasured(string documentId)
        {
            // A document weighed before is never treated as measured, even when it has an entry.
            return measured.ContainsKey(documentId) && !weighedBefore.Contains(documentId);
        }

        internal bool InScope(string id)
        {
            // A null scope admits every document.
            return (scope is null || scope.Contains(id)) && !AlreadyMeasured(id);
        }
    }

    /// <summary>Whether a field of one entry, by name, is one of the removed fields.</summary>
    private sealed class RemovedNameProbe
    {
        public PeerWeighing outer = null!;
        public string name = null!;
        public PeerCorpusEntry entry = null!;

        internal bool IsRemovedNamed(FieldResult field) =>
            field.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && outer.IsRemovedField(entry, field);
    }

    /// <summary>A peer's own field by name, leaving out a removed one.</summary>
    private sealed class NamedFieldProbe
    {
        public PeerWeighing outer = null!;
        public string name = null!;
        public PeerCorpusEntry other = null!;

        internal bool IsNamed(FieldResult field) =>
            field.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && !outer.IsRemovedField(other, field);
    }

    /// <summary>Whether one entry's field is weighed.</summary>
    private sealed class WeighableProbe
    {
        public PeerWeighing outer = null!;
        public PeerCorpusEntry entry = null!;

        internal bool IsWeighableField(FieldResult field) => outer.IsWeighable(entry, field);
    }

    /// <summary>One field weighed against its peers: their answers, labels and values for it.</summary>
    private sealed class PeerFieldProbe
    {
        public PeerWeighing outer = null!;
        public FieldResult field = null!;
        public List<PeerCorpusEntry> peers = null!;
        /// <summary>
        /// The collapsed field value; Weigh sets it before Agrees is used.
        /// </summary>
        public string value = null!;
        public string? ownLabel;

        // A peer agrees when its answer for the field collapses to the same value.
        internal bool Agrees(PeerCorpusEntry peer) =>
            outer.PeerAnswer(peer, field.Name) is { } answer && answer == value;

        /// <summary>
        /// Null when the peer has no label for the field or its label is withheld.
        /// </summary>
        internal string? PeerLabel(PeerCorpusEntry peer) => outer.OwnLabel(peer, field.Name);

        // A value the field's kind does not admit is rejected.
        internal bool Rejects(string? candidate) => AnswerComparison.HeldForForm(candidate, field.FieldKind);

        // Each peer with its own field of this name, when it has one that is not removed.
        internal IEnumerable<(PeerCorpusEntry, FieldResult?)> PeerFields() => peers.Select(peer =>
            (peer, peer.Fields.FirstOrDefault(item => item.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase)
                && !outer.IsRemovedField(peer, item))));

        /// <summary>
        /// Peers lacking the field, or holding a blank value for it, are not compared.
        /// </summary>
        internal bool IsComparable((PeerCorpusEntry, FieldResult?) pair) =>
            !string.IsNullOrWhiteSpace(pair.Item2?.Value);

        /// <summary>
        /// Rescans the peers on each call.
        /// </summary>
        internal IReadOnlyList<string> PeerValues() =>
            [.. PeerFields().Where(IsComparable).Select(pair => pair.Item2!.Value!)];

        /// <summary>
        /// Compares against ownLabel, which Weigh sets before this is used.
        /// </summary>
        internal bool IsOwnLabel(FieldPlacement.PrintedLabel label) => FieldPlacement.SameLabel(label.Text, ownLabel);
    }
}
