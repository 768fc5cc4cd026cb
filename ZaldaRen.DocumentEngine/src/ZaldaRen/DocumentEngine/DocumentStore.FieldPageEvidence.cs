using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZaldaRen.CloudSemanticProtocol;
using Microsoft.Data.Sqlite;
using SkiaSharp;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// SQLite-backed durable store for document jobs.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
    /// <summary>
    /// Learns one job's per-field page evidence from its saved answers. A field
    /// whose examples still carry the stamps it was learned under keeps its
    /// stored prior; rows for fields the job no longer answers are dropped.
    /// </summary>
    private void LearnFieldPageEvidenceCore(string jobId, BarrageEvidence evidence, Func<SearchExample, LearningSlice> sliceOf)
    {
        var stored = ReadSnapshot((connection, transaction) => FieldPageRows(connection, transaction, jobId));
        // Fields are grouped case-insensitively, so keys that differ only in case share one stamp
        // and one stored row.
        var byField = evidence.Examples
            .GroupBy(pair => pair.Key.Item2, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var learned = new List<(string Field, FieldPagePrior Prior, string Stamp)>();
        var learnedAt = DateTimeOffset.UtcNow.ToString("O");
        foreach (var fieldGroup in byField)
        {
            // The stamp joins each example key's first part with its ledger stamp, sorted
            // ordinally, so the result does not depend on enumeration order. For example, keys "b"
            // and "a" with stamps "2" and "1" always give "a=1|b=2". A key with no stamp
            // contributes "a=".
            var stamp = string.Join("|", fieldGroup
                .Select(pair => pair.Key.Item1 + "=" + evidence.Stamps.GetValueOrDefault(pair.Key, ""))
                .Order(StringComparer.Ordinal));
            // When the stored stamp equals the new one, the examples have not changed since the
            // last learning, so the stored prior is kept and the field is skipped. If the prior
            // stored for that field failed to deserialize, its stamp still matches here, so it is
            // not relearned.
            if (stored.TryGetValue(fieldGroup.Key, out var before) && before.Stamp == stamp) continue;
            try
            {
                // This falls back to "text" both when no field entry matches and when the matching
                // entry's kind is null.
                var kind = evidence.Fields.FirstOrDefault(item =>
                    item.Item2.Equals(fieldGroup.Key, StringComparison.OrdinalIgnoreCase)).Item3 ?? "text";
                // Blank answers are dropped before learning, so a field whose answers are all
                // blank learns from an empty list.
                var examples = fieldGroup.SelectMany(pair => pair.Value).Where(example => example.Answer.Trim().Length > 0)
                    .Select(example => new FieldPageExample(
                        example.AllPages,
                        example.Answer,
                        CitedPage(evidence.Documents.GetValueOrDefault(example.Original), fieldGroup.Key, example.Answer),
                        sliceOf(example)))
                    .ToList();
                var prior = FieldPageEvidence.Learn(examples, kind, learnedAt);
                // A field where nothing is learned still gets a NothingLearned row with the new
                // stamp. That row keeps the field from being relearned until its examples change,
                // and ReadFieldPagePriors skips it because it is not adopted.
                learned.Add((fieldGroup.Key, prior ?? FieldPageEvidence.NothingLearned(examples, kind, learnedAt), stamp));
                if (prior is not null)
                {
                    var sb = new EngineLogLine(189, 9);
                    sb.AppendLiteral("Field page evidence for ");
                    sb.AppendFormatted(EngineLogTerm.Word(jobId));
                    sb.AppendLiteral(": ");
                    sb.AppendFormatted(prior.Words.Count);
                    sb.AppendLiteral(" kind word(s), ");
                    sb.AppendFormatted(prior.Labels.Count);
                    sb.AppendLiteral(" label(s), occurrence ");
                    sb.AppendFormatted(EngineLogTerm.Word(prior.Occurrence));
                    sb.AppendLiteral("; adopted ");
                    sb.AppendFormatted(prior.Adopted);
                    sb.AppendLiteral(": of ");
                    sb.AppendFormatted(prior.HeldBack);
                    sb.AppendLiteral(" held-back long documents it read the value's page first on ");
                    sb.AppendFormatted(prior.PutRight);
                    sb.AppendLiteral(" head and tail missed, missed ");
                    sb.AppendFormatted(prior.TurnedWrong);
                    sb.AppendLiteral(" it read, both read ");
                    sb.AppendFormatted(prior.BothRead);
                    sb.AppendLiteral(".");
                    EngineLog.Write(sb);
                }
            }
            catch (Exception error) when (error is not OutOfMemoryException and not OperationCanceledException)
            {
                EngineFailureLog.Handled(EngineFailureSite.FieldRuleSearch, error);
            }
        }
        // Stale fields are those stored but no longer present among the job's examples. Fields
        // that were skipped or that failed are not counted as stale.
        var stale = stored.Keys
            .Where(field => !byField.Any(group => group.Key.Equals(field, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // The write transaction is opened only when there is something to change.
        if (learned.Count == 0 && stale.Count == 0) return;
        // This guard is disposed in the finally block, so it is released on the early return below
        // as well.
        var guard = Enter("LearnFieldPageEvidenceCore");
        try
        {
            using var transaction = _connection.BeginTransaction();
            // The check runs inside the same transaction as the writes. When the job may not be
            // written, the method returns without committing, and every delete and upsert is
            // rolled back.
            if (!JobMayBeWritten(transaction, jobId)) return;
            foreach (var field in stale)
            {
                using var erase = _connection.CreateCommand();
                erase.Transaction = transaction;
                erase.CommandText = "DELETE FROM job_field_page_evidence WHERE job_id = $j AND field_name = $f;";
                erase.Parameters.AddWithValue("$j", jobId);
                erase.Parameters.AddWithValue("$f", field);
                erase.ExecuteNonQuery();
            }
            // Every row written in this run carries the same learnedAt timestamp.
            foreach (var (field, prior, stamp) in learned)
            {
                using var save = _connection.CreateCommand();
                save.Transaction = transaction;
                // The upsert on (job_id, field_name) leaves at most one row per field for each
                // job.
                save.CommandText = """
                INSERT INTO job_field_page_evidence(job_id, field_name, prior_json, ledger_stamp, learned_at)
                VALUES ($j, $f, $p, $s, $at)
                ON CONFLICT(job_id, field_name) DO UPDATE SET
                    prior_json = excluded.prior_json, ledger_stamp = excluded.ledger_stamp, learned_at = excluded.learned_at;
                """;
                save.Parameters.AddWithValue("$j", jobId);
                save.Parameters.AddWithValue("$f", field);
                save.Parameters.AddWithValue("$p", JsonSerializer.Serialize(prior, _json));
                save.Parameters.AddWithValue("$s", stamp);
                save.Parameters.AddWithValue("$at", learnedAt);
                save.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        finally { guard.Dispose(); }
    }

    /// <summary>
    /// The page a saved answer cites: the reading's evidence page when the
    /// reading cites evidence and its value matches the answer, null otherwise.
    /// </summary>
    internal static int? CitedPage(DocumentResult? document, string field, string answer)
    {
        // The key keeps only upper-cased letters and digits, so "ab-12" and "AB 12" compare equal.
        static string Key(string text) => new(text.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        var reading = document?.Fields.FirstOrDefault(item => item.Name.Equals(field, StringComparison.OrdinalIgnoreCase));
        // A page is returned only when the reading cites evidence lines or a page, its value
        // matches the answer under Key, and the answer has at least one letter or digit. The
        // returned page may itself be null.
        return reading is null
            || (reading.EvidenceLineIndexes is not { Count: > 0 } && !reading.EvidencePageCited)
            || Key(reading.Value) != Key(answer) || Key(answer).Length == 0
                ? null : reading.EvidencePageNumber;
    }

    internal IReadOnlyList<FieldPageEvidenceRow> ReadFieldPageEvidence(string jobId)
    {
        return ReadSnapshot((connection, transaction) =>
        {
            var rows = new List<FieldPageEvidenceRow>();
            using var select = connection.CreateCommand();
            select.Transaction = transaction;
            select.CommandText = """
            SELECT field_name, prior_json, learned_at
            FROM job_field_page_evidence WHERE job_id = $j ORDER BY field_name;
            """;
            select.Parameters.AddWithValue("$j", jobId);
            using var reader = select.ExecuteReader();
            while (reader.Read())
            {
                FieldPagePrior? prior = null;
                // Prior JSON that cannot be parsed becomes a null prior. That row then shows zero
                // counts and the fallback decision text instead of throwing.
                try { prior = JsonSerializer.Deserialize<FieldPagePrior>(reader.GetString(1), _json); }
                catch (JsonException) { }
                rows.Add(new FieldPageEvidenceRow(
                    reader.GetString(0),
                    prior?.Adopted ?? false,
                    reader.GetString(2),
                    prior?.Words ?? [],
                    prior?.Labels ?? [],
                    prior?.Occurrence,
                    prior?.HeldBack ?? 0,
                    prior?.PutRight ?? 0,
                    prior?.TurnedWrong ?? 0,
                    prior?.BothRead ?? 0,
                    prior?.Examples ?? 0,
                    prior?.Answers ?? 0,
                    prior?.Cited ?? 0,
                    prior?.Decision ?? "nothing learned (saved before 6.2.240, without its counts)"));
            }
            return rows;
        });
    }

    /// <summary>
    /// The job's adopted field page priors, by field name.
    /// </summary>
    internal IReadOnlyDictionary<string, FieldPagePrior> ReadFieldPagePriors(string jobId)
    {
        // Only adopted priors are returned. Rows with a null prior or with Adopted false are left
        // out.
        return ReadSnapshot((connection, transaction) => FieldPageRows(connection, transaction, jobId))
            .Where(row => row.Value.Prior is { Adopted: true })
            .ToDictionary(row => row.Key, row => row.Value.Prior!, StringComparer.OrdinalIgnoreCase);
    }

    private Dictionary<string, (FieldPagePrior? Prior, string Stamp)> FieldPageRows(
        SqliteConnection connection, SqliteTransaction? transaction, string jobId)
    {
        var rows = new Dictionary<string, (FieldPagePrior?, string)>(StringComparer.OrdinalIgnoreCase);
        using var select = connection.CreateCommand();
        select.Transaction = transaction;
        select.CommandText = """
        SELECT field_name, prior_json, ledger_stamp
        FROM job_field_page_evidence WHERE job_id = $j;
        """;
        select.Parameters.AddWithValue("$j", jobId);
        using var reader = select.ExecuteReader();
        while (reader.Read())
        {
            FieldPagePrior? prior = null;
            try { prior = JsonSerializer.Deserialize<FieldPagePrior>(reader.GetString(1), _json); }
            catch (JsonException) { }
            // Field names are keyed case-insensitively here. If two stored names differ only in
            // case, the row read last wins.
            rows[reader.GetString(0)] = (prior, reader.GetString(2));
        }
        return rows;
    }

    /// <summary>
    /// Confidence ceiling on a value that reads as uneven form text
    /// (see <see cref="IsUnevenFormText"/>).
    /// </summary>
    internal static double FormTextCeiling { get; set; } = 1.0;

    /// <summary>
    /// Confidence ceiling on a value the text did not print.
    /// </summary>
    internal static double UnprintedCeiling { get; set; } = 1.0;

    /// <summary>
    /// Confidence ceiling on a value the reader found in another box than the
    /// one the field's label names.
    /// </summary>
    internal static double OtherBoxCeiling { get; set; } = 1.0;

    /// <summary>
    /// Confidence ceiling on a value taken from the label's own box in place of
    /// one found in another box.
    /// </summary>
    internal static double OtherBoxReplacementCeiling { get; set; } = 1.0;

    /// <summary>
    /// Confidence ceiling on a value whose peer answers open with the same
    /// words and go on with more.
    /// </summary>
    internal static double LeadingWordsCeiling { get; set; } = 1.0;

    /// <summary>
    /// Confidence ceiling on a value written in a different shape than its
    /// peer answers.
    /// </summary>
    internal static double ShapeUnlikeCeiling { get; set; } = 1.0;

    /// <summary>
    /// Whether the peer warrant weighs written-shape disagreement.
    /// </summary>
    internal static bool WeighShapeUnlike { get; set; } = true;

    /// <summary>
    /// The shape the peer answers agree on when a text or identifier value is
    /// written otherwise, or null when the shapes do not split. At least four
    /// peers are needed.
    /// </summary>
    internal static string? ShapeUnlikePeers(string value, IEnumerable<string?> peerAnswers, string kind)
    {
        // Kinds other than text and identifier are not weighed. A null kind counts as text.
        static string Trimmed(string text) => ShapeTrimmed(text);
        if (!string.Equals(kind ?? "text", "text", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(kind, "identifier", StringComparison.OrdinalIgnoreCase)) return null;
        var mine = Trimmed(value);
        // A value with no letters or digits, or one shaped like a date, is never flagged.
        if (mine.Length == 0 || FieldPlacement.IsDateShapedIdentifier(mine)) return null;
        var peers = peerAnswers.OfType<string>().Select(Trimmed).Where(answer => answer.Length > 0).ToList();
        // With fewer than four non-blank peers there is not enough evidence to call a split.
        if (peers.Count < 4) return null;
        // Letter-bearing peers are checked first, and digit-bearing peers only when the letter
        // check settles nothing. A result from this path is the winning shape itself, while the
        // skeleton path below returns one winning peer answer.
        var settled = SettledShape(char.IsLetter) ?? SettledShape(char.IsDigit);
        if (settled is not null) return settled;
        var kindShape = WrittenShape(mine);
        var skeletonOf = ShapeMarks(kindShape);
        // The skeleton path needs a skeleton of at least four characters and at least four peers
        // that share it.
        if (skeletonOf.Length < 4) return null;
        var branded = peers.Where(answer => ShapeMarks(WrittenShape(answer)) == skeletonOf).ToList();
        if (branded.Count < 4) return null;
        // The most common shape wins. Ties go to the ordinally smaller shape, so the result does
        // not depend on peer order.
        var winner = branded.GroupBy(answer => WrittenShape(answer), StringComparer.Ordinal)
            .OrderByDescending(group => group.Count()).ThenBy(group => group.Key, StringComparer.Ordinal)
            .First();
        // The winner must reach 0.9 of the candidates and must differ from the value's
        // own shape.
        return winner.Count() >= 0.9 * branded.Count && winner.Key != kindShape ? winner.First() : null;

        string? SettledShape(Func<char, bool> marks)
        {
            if (!mine.Any(marks)) return null;
            var marked = peers.Where(answer => answer.Any(marks)).ToList();
            if (marked.Count < 4) return null;
            var top = marked.GroupBy(answer => WrittenShape(answer), StringComparer.Ordinal)
                .OrderByDescending(group => group.Count()).ThenBy(group => group.Key, StringComparer.Ordinal)
                .First();
            return top.Count() >= 0.9 * marked.Count && top.Key != WrittenShape(mine) ? top.Key : null;
        }
    }

    /// <summary>
    /// Whether a saved answer shows how the value is written: the reading is
    /// not the fast reader's while the answer is, or the answer was verified,
    /// confirmed or has answers behind its confidence.
    /// </summary>
    internal static bool ShowsHowWritten(FieldResult reading, FieldResult answer, bool answerConfirmed)
    {
        // Any one of these conditions is enough. The confidence basis is checked only when none of
        // them holds.
        if ((!FastReaderTrackRecord.IsFastReaderSource(reading.Source)
            && FastReaderTrackRecord.IsFastReaderSource(answer.Source))
            || answer.Verified || answerConfirmed) return true;
        return answer.ConfidenceBasis is { Answers: > 0 };
    }

    private static string ShapeTrimmed(string text)
    {
        // Leading and trailing characters that are not letters or digits are cut off. "(A-1)."
        // becomes "A-1", and text without any letter or digit becomes empty.
        var from = 0; var to = text.Length;
        while (from < to && !char.IsLetterOrDigit(text[from])) from++;
        while (to > from && !char.IsLetterOrDigit(text[to - 1])) to--;
        return text[from..to];
    }

    /// <summary>
    /// Letters as 'A', digits as '9', runs of white space as one space,
    /// everything else itself.
    /// </summary>
    private static string WrittenShape(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var c in ShapeTrimmed(text))
        {
            var shaped = char.IsLetter(c) ? 'A' : char.IsDigit(c) ? '9' : char.IsWhiteSpace(c) ? ' ' : c;
            // Runs of white space shrink to one space, so "AB  12" shapes to "AA 99".
            if (shaped != ' ' || builder.Length == 0 || builder[^1] != ' ') builder.Append(shaped);
        }
        return builder.ToString();
    }

    internal static bool WrittenLikePeers(string value, IReadOnlyList<string> peerAnswers)
    {
        var written = WrittenShape(value);
        // Four or more peers are needed, and at least half of them must share the value's shape.
        // With 4 peers, 2 matches is enough.
        return written.Length > 0 && peerAnswers.Count >= 4
            && peerAnswers.Count(answer => WrittenShape(answer) == written) >= 0.5 * peerAnswers.Count;
    }

    internal static bool CompleteOwnBox { get; set; }

    /// <summary>
    /// The single label answer that is the value followed by its parenthesised
    /// upper-case acronym, or null.
    /// </summary>
    internal static FieldPlacement.LabelAnswer? OwnBoxWhole(string value, IReadOnlyList<FieldPlacement.LabelAnswer>? answers)
    {
        // Only a list holding exactly one answer qualifies. Null, empty or lists with several
        // answers give null.
        if (answers is not [{ } whole]) return null;
        var mine = value.Trim();
        if (mine.Length == 0 || !whole.Value.StartsWith(mine + " ", StringComparison.Ordinal)) return null;
        // After the value and one space, only a parenthesised run of 2 to 8 upper-case letters or
        // digits may follow. For the value "World Health Organization", "World Health Organization
        // (WHO)" matches.
        return Regex.IsMatch(whole.Value[(mine.Length + 1)..], @"^\([\p{Lu}\p{N}]{2,8}\)$") ? whole : null;
    }

    internal static bool WeighLeadingWords { get; set; } = true;

    internal static bool ReplaceOtherBox { get; set; } = true;

    internal static bool OtherBoxUnlabelled { get; set; }

    internal static bool ReplaceOtherBoxIdentifiers { get; set; } = true;

    internal static bool WeighOtherBox { get; set; } = true;

    /// <summary>
    /// Whether a value reads as form text the reader carried across sittings:
    /// with at least three peers, most printings show it while fewer than half
    /// the answers agree, or half the peers print it while almost none of those
    /// answer it.
    /// </summary>
    internal static bool IsUnevenFormText(FieldPeerEvidence evidence, string value)
    {
        var collapsed = DocumentPipeline.CollapseForAgreement(value);
        // A value needs at least five collapsed characters including a letter. Then, with 10
        // peers, either printed on 8 or more and the same answer from fewer than 5, or printed on
        // 5 or more and the same answer from at most 10% of those printings.
        return evidence.Peers >= 3 && collapsed.Any(char.IsLetter) && collapsed.Length >= 5
            && ((evidence.PrintedOn >= 0.8 * evidence.Peers && evidence.SameAnswer < 0.5 * evidence.Peers)
                || (evidence.PrintedOn >= 0.5 * evidence.Peers && evidence.SameAnswer <= 0.1 * evidence.PrintedOn));
    }

    /// <summary>
    /// The record's own ceiling on a reading: the agreement confidence of the
    /// in-record readings that were right. With no in-record answers, or none
    /// wrong, there is no ceiling.
    /// </summary>
    internal static double RecordCeiling(FieldPeerEvidence evidence) =>
        evidence.RecordAnswers != 0 && evidence.RecordRight < evidence.RecordAnswers
            ? ShapeAgreementConfidence(evidence.RecordRight, evidence.RecordAnswers) : 1;

    /// <summary>
    /// Whether the peer warrant weighs the reader's record on its own field.
    /// </summary>
    internal static bool WeighReaderFieldRecord { get; set; }

    /// <summary>
    /// The result is the lowest of the reader's confidence and every ceiling that applies. A
    /// ceiling that does not apply counts as 1, so it never raises the reader's confidence.
    /// </summary>
    internal static double PeerWeighedConfidence(FieldPeerEvidence evidence, string value) => Math.Min(
        evidence.ReaderConfidence,
        Math.Min(Math.Min(Math.Min(Math.Min(
            IsUnevenFormText(evidence, value) ? FormTextCeiling : 1,
            evidence.PrintedHere ? 1 : UnprintedCeiling),
        WeighReaderFieldRecord ? RecordCeiling(evidence) : 1),
        WeighOtherBox && evidence.OtherBox ? OtherBoxCeiling : 1),
        Math.Min(
        WeighLeadingWords && evidence.LeadingWordsOf is not null ? LeadingWordsCeiling : 1,
        WeighShapeUnlike && evidence.ShapeUnlike is not null ? ShapeUnlikeCeiling : 1)));

    /// <summary>
    /// This is true whenever some applicable ceiling may cap the confidence. The form-text and
    /// unprinted checks count even when their ceilings are 1, so this can report lowering when
    /// PeerWeighedConfidence leaves the value unchanged.
    /// </summary>
    internal static bool EvidenceLowers(FieldPeerEvidence evidence, string value) =>
        IsUnevenFormText(evidence, value)
        || !evidence.PrintedHere
        || (WeighReaderFieldRecord && RecordCeiling(evidence) < evidence.ReaderConfidence)
        || (WeighOtherBox && evidence.OtherBox && OtherBoxCeiling < evidence.ReaderConfidence)
        || (WeighLeadingWords && evidence.LeadingWordsOf is not null && LeadingWordsCeiling < evidence.ReaderConfidence)
        || (WeighShapeUnlike && evidence.ShapeUnlike is not null && ShapeUnlikeCeiling < evidence.ReaderConfidence);

    private static string[] Words(string value) =>
        Regex.Split((value ?? "").ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(word => word.Length > 0).ToArray();

    /// <summary>
    /// The most frequent peer answer the text also prints that opens with the
    /// value's words and goes on with more words, or whose initials the value
    /// is; null when there is none.
    /// </summary>
    internal static string? LeadingWordsOfPeers(string value, IEnumerable<string?> peerAnswers, string collapsedText)
    {
        var words = Words(value);
        if (words.Length == 0) return null;
        // A peer qualifies when it extends the value's words with at least one more word
        // containing a letter, or when the value is its initials. In both cases the text must also
        // print the peer in collapsed form.
        return peerAnswers.OfType<string>().Where(answer => { var other = Words(answer); return (other.Length > words.Length && other.Take(words.Length).SequenceEqual(words, StringComparer.Ordinal) && other.Skip(words.Length).Any(word => word.Any(char.IsLetter)) || InitialsOf(words, other)) && collapsedText.Contains(DocumentPipeline.CollapseForAgreement(answer), StringComparison.Ordinal); })
            .GroupBy(answer => answer.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => group.Key)
            .FirstOrDefault();
    }
}
