/*
 * Keeps the per-job answers that pair a discovered page layout with a document type, and finds the
 * layouts still worth asking the operator about. BuildDoubtedLayoutsUnlocked learns layouts over a
 * job's first-page corpus outside the gate. It keeps groups of four or more unconfirmed pages and
 * memoises them in _doubtedLayouts under a counter check. NameLayoutsFromConfirmations learns from
 * a lock-free snapshot, then re-enters the gate and records answers only if the evidence revision
 * and tuning are unchanged. Every write goes through RecordLayoutTypeAnswerCore, which upserts one
 * row per job and layout key and bumps the evidence revision in the same transaction.
 */
using System.Globalization;
using System.Text.Json;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
    /// Builds the doubted-layout candidates for one job, outside the gate. A remembered memo that still
    /// stands is reused as is; otherwise the corpus is read and learned again, and the result is stored
    /// only if no invalidation happened while it ran.
    private (IReadOnlyList<DoubtedLayoutCandidate> Candidates, IReadOnlyDictionary<string, (string Name, string Head)> Members) BuildDoubtedLayoutsUnlocked(
        string jobId, DoubtedLayoutMemo? memo, long forgets, long jobForgets)
    {
        LayoutTuning? knownTuning = null;
        if (memo is not null)
        {
            // DoubtedLayoutMemoStands yields a memo to reuse, or null plus the tuning it already
            // checked. That tuning is then handed to the corpus read so it need not be worked out
            // again.
            var standing = DoubtedLayoutMemoStands(jobId, memo, out var checkedTuning);
            if (standing is not null)
            {
                lock (_doubtedLayouts)
                {
                    // The memo is swapped only if the entry is still the instance this build
                    // started from, so a memo stored or dropped by another thread meanwhile is
                    // left as it is.
                    if (_doubtedLayouts.TryGetValue(jobId, out var remembered) && ReferenceEquals(remembered, memo))
                        _doubtedLayouts[jobId] = standing;
                }
                return (standing.Candidates, standing.Members);
            }
            knownTuning = checkedTuning;
        }
        // Counts full rebuilds, as opposed to memo reuses.
        Interlocked.Increment(ref _doubtedLayoutBuilds);
        var candidates = new List<DoubtedLayoutCandidate>();
        // Every member of a proposed layout, with the name it carries and its document head.
        var memberships = new Dictionary<string, (string Name, string Head)>(StringComparer.Ordinal);
        var (cursor, tuning, corpusRows, corpusSignature, stored, corpusPrints, legacyDigest) = ReadDoubtedLayoutCorpus(jobId, knownTuning);
        var keyed = new CorpusForLearn(corpusRows, corpusSignature);
        var rows = keyed.Rows;
        // With fewer than four rows nothing is learned, and an empty candidate list is still
        // memoised below.
        if (rows.Count >= 4)
        {
            // Confirmations are the free half of the grading signal: an accepted page is the operator's
            // own per-page answer.
            var confirmed = rows.Where(p => p.Accepted).Select(p => p.DocumentId).ToList();
            var heldCorpus = keyed.Slim();
            var wholeJob = LearnWholeJob(
                jobId,
                "DoubtedLayouts", heldCorpus, () => heldCorpus, () => keyed,
                _ => confirmed, tuning, CloseToken, false);
            var by = wholeJob.Result.Layouts;
            // Page texts come from the rows read here, keyed by document id, and every row of the
            // learned corpus is looked up in this map.
            var pageOf = rows.ToDictionary(r => r.DocumentId, r => r.Page, StringComparer.Ordinal);
            var byId = wholeJob.Corpus.Rows.ToDictionary(
                r => r.DocumentId,
                r => (DocumentId: r.DocumentId, Cr: r.Cr, Page: pageOf[r.DocumentId], Accepted: r.Accepted, Head: r.Head),
                StringComparer.Ordinal);
            foreach (var layout in by)
            {
                if (layout.Shared.Count == 0) continue;
                // Ids missing from byId give the default tuple, whose null DocumentId drops them.
                // Kept members are pages not yet accepted, whose head does not start with "layout"
                // and whose name is answerable.
                var members = layout.Members.Select(m => byId.GetValueOrDefault(m.DocumentId))
                    .Where(p => p.DocumentId is not null)
                    .Where(p => !p.Accepted && !p.Head.StartsWith("layout", StringComparison.Ordinal) && !IsNonAnswerTypeName(p.Cr))
                    .ToList();
                // The four-member floor applies after filtering, so a ten-page layout with seven
                // accepted pages is skipped.
                if (members.Count < 4) continue;
                // The name most members carry is the one put to the operator.
                var majorityName = members.GroupBy(p => p.Cr, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count())
                    .First().Key;
                // The candidate carries the layout key, the majority name, all member ids and the
                // texts of its first three members as samples. In the name count a tie keeps
                // encounter order, so names Invoice, invoice, Receipt, Receipt give Invoice, the
                // first spelling seen.
                candidates.Add(new DoubtedLayoutCandidate(LayoutKeyOf(layout.Shared), majorityName, members.Select(p => p.DocumentId).ToList(), members.Take(3).Select(p => p.Page.Text).ToList()));
                // A document listed by several layouts ends up with the name and head from the
                // last of them.
                foreach (var member in members)
                    memberships[member.DocumentId] = (member.Cr, HeadTextOf(member.Page.Text));
            }
        }
        // Largest layouts first.
        var results = new List<DoubtedLayoutCandidate>(candidates.OrderByDescending(candidate => candidate.MemberDocumentIds.Count));
        lock (_doubtedLayouts)
        {
            // Never store a result built across an invalidation.
            if (_doubtedLayoutForgets == forgets && _doubtedLayoutInFlight.GetValueOrDefault(jobId).Item2 == jobForgets)
            {
                // The cursor, tuning, stored state, corpus prints and digest read with the corpus
                // are kept beside the result for the next DoubtedLayoutMemoStands check.
                _doubtedLayouts[jobId] = new DoubtedLayoutMemo
                {
                    Cursor = cursor,
                    Tuning = tuning,
                    Stored = stored,
                    Corpus = corpusPrints,
                    LegacyDigest = legacyDigest,
                    Candidates = results,
                    Members = memberships
                };
            }
        }
        // The fresh result is returned whether or not it was memoised.
        return (results, memberships);
    }

    /// The one canonical write key for a discovered layout: up to eight shared marks, in ordinal order,
    /// joined by "+".
    private static string LayoutKeyOf(IEnumerable<string> shared)
    {
        // Example: marks c, a, b give "a+b+c". Only the first eight marks after sorting count, so
        // layouts that agree on those eight share one key.
        return string.Join("+", shared.OrderBy(mark => mark, StringComparer.Ordinal).Take(8));
    }

    /// Positional sampling needs only the document head: its first 12 lines.
    private static string HeadTextOf(string text) =>
        string.Join("\n", text.Split('\n').Take(12));

    /// Test seam: fires after the naming recount's lock-free snapshot, before the decisive gated read —
    /// the exact window the TOCTOU fix must close (a verdict change mid-build). Unset in production.
    internal Action<string>? AfterLayoutNamingSnapshotForTests { get; set; }

    /// NAMING FROM CONFIRMATIONS: the documents the OPERATOR confirmed, and only those the recounted
    /// corpus groups into one layout (every confirmed member carrying the same answerable name, three or
    /// more members). Layouts that already have an answer are left alone.
    internal int NameLayoutsFromConfirmations(string jobId)
    {
        // Answers are gathered here outside the gate and written only in the second gated block.
        var recorded = new List<(string LayoutKey, string AnsweredName, int Count, IReadOnlyList<string> Members)>();
        long revision;
        LayoutTuning tuning;
        {
            // The first gated block only captures the evidence revision and layout tuning that the
            // second block compares against.
            using var guard = Enter(nameof(NameLayoutsFromConfirmations));
            revision = ReadSuggestionEvidenceRevision(null, jobId);
            tuning = LayoutTuningFor(jobId);
        }
        // Layouts whose keys are already answered are not considered. The set is read again under
        // the gate before writing.
        var answered = ReadLayoutTypeAnswersUnlocked(jobId).Select(r => r.LayoutKey).ToHashSet(StringComparer.Ordinal);
        // A recount reaches its recording below only if revision and tuning both held over it.
        var snapshot = FirstPagesWithVerdictSlimKeyedOfUnlocked(jobId, false);
        var ages = snapshot.Rows;
        AfterLayoutNamingSnapshotForTests?.Invoke(jobId);
        // Fewer than three accepted pages in the whole job can never give a layout with three
        // accepted members, so learning is skipped.
        if (ages.Where(p => p.Accepted).Select(p => p.DocumentId).ToList().Count < 3) return 0;
        var naming = LearnWholeJob(jobId, "NameLayoutsFromConfirmations", snapshot, tuning, CloseToken, false);
        var byId = naming.Corpus.Rows.ToDictionary(p => p.DocumentId, p => p, StringComparer.Ordinal);
        foreach (var layout in naming.Result.Layouts)
        {
            var key = LayoutKeyOf(layout.Shared);
            if (answered.Contains(key)) continue;
            // Members are accepted pages with a non-blank, answerable name.
            var members = layout.Members.Select(m => byId.GetValueOrDefault(m.DocumentId)).Where(p => p.DocumentId is not null)
                .Where(p => p.Accepted && !string.IsNullOrWhiteSpace(p.Cr) && !IsNonAnswerTypeName(p.Cr)).ToList();
            if (members.Count < 3) continue;
            // Names are trimmed and compared case-insensitively. "Invoice" and " invoice" count as
            // one name, recorded with the first spelling, while "Invoice" beside "Receipt" blocks
            // the layout.
            var names = members.Select(p => p.Cr.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count != 1) continue;
            recorded.Add((key, names[0], members.Count, members.Select(p => p.DocumentId).ToList()));
        }
        {
            using var guard = EnterBesideConfirmations(jobId, null, nameof(NameLayoutsFromConfirmations));
            // Any change to the evidence revision or tuning since the first block discards every
            // recount result and returns 0.
            if (ReadSuggestionEvidenceRevision(null, jobId) != revision || LayoutTuningFor(jobId) != tuning) return 0;
            // Read again under the gate, so a key answered while the recount ran is not
            // overwritten.
            var now = ReadLayoutTypeAnswersUnlocked(jobId).Select(r => r.LayoutKey).ToHashSet(StringComparer.Ordinal);
            var count = 0;
            foreach (var r in recorded)
            {
                if (now.Contains(r.LayoutKey)) continue;
                // Each layout is recorded with its member count as both the answered and the asked
                // count.
                RecordLayoutTypeAnswerCore(jobId, r.LayoutKey, r.AnsweredName, r.Count, r.Count, r.Members, "operator-confirmations");
                // The count includes answers the core may still decline to write, as when the job
                // may not be written.
                count++;
            }
            return count;
        }
    }

    /// The layouts ready to put in front of the operator, largest first — derived, never stored.
    public IReadOnlyList<DoubtedLayoutCandidate> DoubtedLayoutsToAsk(string jobId, int limit = 3) =>
        DoubtedLayoutsToAsk(jobId, null, limit);

    /// <summary>
    /// Public entry for semantic-kind answers, which must first pass the protection check in the
    /// core; confirmation answers skip that check.
    /// </summary>
    public void RecordLayoutTypeAnswer(string jobId, string layoutKey, string answeredName, int answeredCount, int askedCount, IReadOnlyList<string> memberDocumentIds) =>
        RecordLayoutTypeAnswerCore(jobId, layoutKey, answeredName, answeredCount, askedCount, memberDocumentIds, "semantic-kind");

    private void RecordLayoutTypeAnswerCore(string jobId, string layoutKey, string answeredName, int answeredCount, int askedCount, IReadOnlyList<string> memberDocumentIds, string origin)
    {
        // Blank names are refused before the gate is taken or any transaction is opened.
        if (string.IsNullOrWhiteSpace(answeredName))
            throw new InvalidDataException("A layout answer with no name is silence, and silence is not an answer.");
        using var guard = EnterBesideConfirmations(jobId, null, nameof(RecordLayoutTypeAnswerCore));
        // Returning before Commit leaves the transaction to roll back on dispose, so nothing is
        // written.
        using var transaction = _connection.BeginTransaction(false);
        if (!JobMayBeWritten(transaction, jobId)) return;
        if (origin == "semantic-kind")
        {
            // A semantic-kind answer never replaces one that the operator's confirmations or fully
            // verified observations still stand behind.
            using var check = _connection.CreateCommand();
            check.Transaction = transaction;
            // True when a stored answer for this key is still protected. No later non-withdrawal
            // document-type reset may carry its name. It must also either come from operator
            // confirmations with a seal matching its name, or be legacy with at least
            // $minimumTruth distinct members. For legacy answers, each member needs a verified or
            // corrected observation of that name, and no member may have a verified observation of
            // another name.
            check.CommandText =
                "SELECT EXISTS(SELECT 1 FROM layout_type_answers a\n" +
                "WHERE a.job_id = $jobId AND a.layout_key = $layoutKey\n" +
                "  AND NOT EXISTS (\n" +
                "    SELECT 1 FROM learning_resets r\n" +
                "    WHERE r.job_id=a.job_id AND r.scope='document-type' AND r.origin<>'withdrawal'\n" +
                "      AND r.scope_name=a.answered_name COLLATE NOCASE\n" +
                "      AND r.created_at>=a.answered_at)\n" +
                "  AND (\n" +
                "    (a.answer_origin = 'operator-confirmations' AND a.named_kind_seal = a.answered_name)\n" +
                "    OR (a.answer_origin = 'legacy'\n" +
                "        AND (SELECT COUNT(DISTINCT m.value) FROM json_each(a.member_ids_json) m) >= $minimumTruth\n" +
                "        AND NOT EXISTS (\n" +
                "            SELECT 1 FROM json_each(a.member_ids_json) m\n" +
                "            WHERE NOT EXISTS (\n" +
                "                SELECT 1 FROM document_type_observations o\n" +
                "                WHERE o.job_id = a.job_id AND o.document_id = m.value\n" +
                "                  AND o.verified_type = a.answered_name COLLATE NOCASE\n" +
                "                  AND o.verification_source IN ('document-type-verified','document-type-correction')\n" +
                $"                  AND o.verified_at IS NOT NULL AND {TeachesType("o", "a.job_id")})\n" +
                "            OR EXISTS (\n" +
                "                SELECT 1 FROM document_type_observations o\n" +
                "                WHERE o.job_id = a.job_id AND o.document_id = m.value\n" +
                $"                  AND o.verified_type IS NOT NULL AND {TeachesType("o", "a.job_id")}\n" +
                "                  AND o.verified_type <> a.answered_name COLLATE NOCASE)))));";
            check.Parameters.AddWithValue("$jobId", jobId);
            check.Parameters.AddWithValue("$layoutKey", layoutKey);
            check.Parameters.AddWithValue("$minimumTruth", 3);
            // A protected answer makes the call return with nothing written and the revision
            // unchanged.
            if (Convert.ToInt32(check.ExecuteScalar(), CultureInfo.InvariantCulture) != 0) return;
        }
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // One row per job and layout key: a repeat answer replaces every stored field, origin and
        // timestamp included. The seal is set to the same trimmed name as answered_name.
        command.CommandText =
            "INSERT INTO layout_type_answers (job_id, layout_key, answered_name, answered_count, asked_count, member_ids_json, answered_at, answer_origin, naming_policy_version, named_kind_seal)\n" +
            "VALUES ($jobId, $layoutKey, $name, $answered, $asked, $members, $at, $origin, $namingPolicy, $name)\n" +
            "ON CONFLICT(job_id, layout_key) DO UPDATE SET\n" +
            "    answered_name = excluded.answered_name,\n" +
            "    answered_count = excluded.answered_count,\n" +
            "    asked_count = excluded.asked_count,\n" +
            "    member_ids_json = excluded.member_ids_json,\n" +
            "    answered_at = excluded.answered_at,\n" +
            "    answer_origin = excluded.answer_origin,\n" +
            "    naming_policy_version = excluded.naming_policy_version,\n" +
            "    named_kind_seal = excluded.named_kind_seal;";
        command.Parameters.AddWithValue("$jobId", jobId);
        command.Parameters.AddWithValue("$layoutKey", layoutKey);
        command.Parameters.AddWithValue("$name", answeredName.Trim());
        command.Parameters.AddWithValue("$answered", answeredCount);
        command.Parameters.AddWithValue("$asked", askedCount);
        command.Parameters.AddWithValue("$members", JsonSerializer.Serialize(memberDocumentIds, _json));
        // Stored as round-trip ISO 8601 UTC text, and the reset check in the query compares
        // created_at against it.
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$origin", origin);
        command.Parameters.AddWithValue("$namingPolicy", 1);
        command.ExecuteNonQuery();
        // The bump shares the transaction, so a recount in NameLayoutsFromConfirmations sees the
        // changed revision only once this write commits, and then discards its results.
        BumpSuggestionEvidenceRevision(transaction, jobId);
        transaction.Commit();
    }

    /// The answer at least two of the given answers agree on, compared case-insensitively; null when none do.
    public static string? MajorityAnswer(IReadOnlyList<string> answers) =>
        answers.Where(answer => !string.IsNullOrWhiteSpace(answer) && !IsNonAnswerTypeName(answer))
            .Select(answer => answer.Trim())
            .ToList()
            .GroupBy(answer => answer, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .FirstOrDefault(group => group.Count() >= 2)?.Key;

    internal IReadOnlyList<string> AnsweredLayoutKeys(string jobId)
    {
        // Unlike the unlocked read in NameLayoutsFromConfirmations, this one holds the gate, and
        // keys come back in the order the read returns them.
        using var guard = Enter(nameof(AnsweredLayoutKeys));
        return ReadLayoutTypeAnswersUnlocked(jobId).Select(row => row.LayoutKey).ToList();
    }
}
