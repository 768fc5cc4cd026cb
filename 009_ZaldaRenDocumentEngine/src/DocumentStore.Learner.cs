using System.Diagnostics;
using System.Text.Json;
using System.Collections.Concurrent;
using SkiaSharp;
using ZaldaRen.CloudSemanticProtocol;
using ZaldaRen.SemanticReader;
using Microsoft.Data.Sqlite;

namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
	private static string? Given(string value) => value.Length == 0 ? null : value;

	private static string? InheritedReads(CaseValueLearner reader, bool mappingOnly, CaseDocument document, string today, CaseFieldEvidence field, IReadOnlySet<string> listed) =>
		reader.Blanks(document, today) ? "" : (field.Through(mappingOnly ? reader.Mapped(today) : Given(reader.Answer(document, today).Answer), listed) ?? today);

	internal static List<(CaseFieldEvidence Field, IReadOnlyList<string> Types)> PoolFieldsAcrossTypes(IReadOnlyList<CaseFieldEvidence> fields, Func<string, string, string?> kindOf) =>
		fields.Where(field => field.Deliver == null && kindOf(field.Type, field.Field) != null).GroupBy(field => (field.Field.ToUpperInvariant(), kindOf(field.Type, field.Field)!.ToUpperInvariant())).Where(group => group.Count() >= 2)
			.Select(group => (new CaseFieldEvidence(PooledType, group.First().Field, [.. group.SelectMany(field => field.Examples)], group.First().Same), (IReadOnlyList<string>)group.Select(field => field.Type).ToList())).ToList();

	internal static List<(CaseJudgeToday Evaluation, CaseFieldJudge Saved)> ChooseFieldJudges(IReadOnlyList<CaseFieldEvidence> fields, IReadOnlyList<string> lists, bool final = false, IReadOnlyDictionary<(string Type, string Field), CaseFieldJudge>? inherited = null, ConcurrentDictionary<(string Type, string Field), InheritedFieldMeasure>? verdicts = null)
	{
		List<(CaseJudgeToday Evaluation, CaseFieldJudge Saved)> output = [];
		var listed = lists.ToHashSet(StringComparer.OrdinalIgnoreCase);
		var pages = new ConcurrentDictionary<string, CaseDocument>(StringComparer.Ordinal);
		// Work runs in parallel, so each field writes only its own slot; null slots, for fields
		// with nothing to offer, are dropped when the results are gathered.
		var each = new (CaseJudgeToday Today, CaseFieldJudge Saved)?[fields.Count];
		CaseWork.For(fields.Count, index =>
		{
		var field = fields[index];
		var todayEvidence = field.Begin(listed);
		var parents = new List<(string Getter, string Value)>();
		if (field.Same != null) parents.Add((field.Same, ""));
		if (field.Deliver != null)
		{
			var reader = new CaseValueLearner(field.Deliver);
			var blanks = todayEvidence.Examples.Where(example => reader.Blanks(example.Document, todayEvidence.Today)).Select(example => example.Document.Id).ToHashSet(StringComparer.Ordinal);
			// Fields with fewer than 25 blank documents skip inheritance entirely and fall through
			// to the plain parent chain.
			if (blanks.Count >= 25)
			{
				var mappingOnly = field.Deliver.StartsWith("\0value-mapping", StringComparison.Ordinal);
				var key = (field.Type, field.Field);
				// An inherited gate is reused only when it is enabled, has a gate, and its Begin
				// prefix agrees with whether this reader is mapping-only; otherwise the field is
				// relearned below.
				var gate = inherited != null && inherited.TryGetValue(key, out var claim) && claim is { Enabled: true, Gate: not null, Begin: var end } && mappingOnly == field.Deliver.StartsWith(end, StringComparison.Ordinal) ? claim.Gate : null;
				if (gate != null)
				{
					// The three samples are the examples with a non-blank value, all examples, and
					// today's examples, in that order; each is read from its first document, and a
					// null read becomes "". All three sets must be non-empty or First throws.
					var explanation = new[] { field.Examples.Where(example => !string.IsNullOrWhiteSpace(example.Value)).ToList().AsReadOnly(), field.Examples, todayEvidence.Examples }.Select(samples => InheritedReads(reader, mappingOnly, samples.First().Document, todayEvidence.Today, field, listed) ?? "").ToArray();
					// A cached measure is trusted only while its file count, file hash and spec
					// all match the current gate; any change forces a fresh score, which is then
					// stored back in the shared verdicts map.
					if (!verdicts!.TryGetValue(key, out var measure) || measure.Files != gate.Count || measure.FileHash != gate.FileHash || measure.Spec != gate.Spec)
					{
						var learned = new CaseFieldJudge(field.Type, field.Field, !string.IsNullOrWhiteSpace(field.Begin(listed).Answer), false, null, gate.Count, (document, complete) => CaseCorrection.ReadJudge(reader, mappingOnly, [.. field.Examples.Where(example => !string.IsNullOrWhiteSpace(example.Value)).Concat(field.Examples).Concat(todayEvidence.Examples).DistinctBy(example => example.Document.Id)], todayEvidence.Today, document, complete), field.Through);
						var lines = CaseInheritedEvaluation.Score(learned, [.. field.Examples.Where(example => !string.IsNullOrWhiteSpace(example.Value))], field.Examples, todayEvidence.Examples, explanation, field.Eligible).Lines;
						verdicts[key] = measure = new InheritedFieldMeasure(gate.Count, gate.FileHash, gate.Spec, lines[0].Xs.Length == 2, lines);
					}
					if (measure.OnHistory && measure.Improves) each[index] = (todayEvidence with { Inherited = new CaseFieldDecision(CaseFieldDecisionKind.UsedProven, "inherited today-derived reading — same gate", []) }, new CaseFieldJudge(field.Type, field.Field, !string.IsNullOrWhiteSpace(field.Begin(listed).Answer), false, null, gate.Count, (document, complete) => CaseCorrection.ReadJudge(reader, mappingOnly, [.. field.Examples.Where(example => !string.IsNullOrWhiteSpace(example.Value)).Concat(field.Examples).Concat(todayEvidence.Examples).DistinctBy(example => example.Document.Id)], todayEvidence.Today, document, complete), field.Through, gate.Count, gate.FileHash, gate.Spec));
					return;
				}
				// With no today answer the learner itself becomes a parent; value-mapping learners
				// carry the today-date suffix version as their fallback value.
				if (string.IsNullOrWhiteSpace(field.Begin(listed).Answer)) parents.Add((field.Deliver, field.Deliver.StartsWith("\0value-mapping", StringComparison.Ordinal) ? CaseLearnerVersion.Of("\0suffix", CaseLearnerVersions.TodayDateSuffix) : ""));
				else
				{
					var examples = field.Examples.Where(example => !string.IsNullOrWhiteSpace(example.Value)).ToList();
					var explanation = new[] { examples.AsReadOnly(), field.Examples, todayEvidence.Examples }.Select(samples => InheritedReads(reader, mappingOnly, samples.First().Document, todayEvidence.Today, field, listed) ?? "").ToArray();
					if (!verdicts!.TryGetValue((field.Type, field.Field), out var measure))
					{
						var learned = new CaseFieldJudge(field.Type, field.Field, !string.IsNullOrWhiteSpace(field.Begin(listed).Answer), false, null, 0, (document, complete) => CaseCorrection.ReadJudge(reader, mappingOnly, [.. examples.Concat(field.Examples).Concat(todayEvidence.Examples).DistinctBy(example => example.Document.Id)], todayEvidence.Today, document, complete), field.Through);
						var lines = CaseInheritedEvaluation.Score(learned, examples.AsReadOnly(), field.Examples, todayEvidence.Examples, explanation, field.Eligible).Lines;
						verdicts[(field.Type, field.Field)] = measure = new InheritedFieldMeasure(0, "", null, lines[0].Xs.Length == 2, lines);
					}
					var displayed = measure.Lines.Select(line => line.File.Trim()).ToArray();
					// Outside the final pass an improving measure is accepted as is. In the final
					// pass it is accepted only when some line of up to 500 counted entries would
					// display differently once filled with today's reading, or when the line count
					// no longer matches the three explanation samples.
					if ((!final || measure.Lines.Length != explanation.Length || measure.Lines.Where((line, fileIndex) => CaseInheritedEvaluation.FillLine(line, explanation[fileIndex]) != displayed[fileIndex] && CaseNumbers.Counts(line.File) <= 500).Select(_ => true).FirstOrDefault(false))
						&& measure.OnHistory && measure.Improves)
					{
						each[index] = (todayEvidence with { Inherited = new CaseFieldDecision(CaseFieldDecisionKind.UsedProven, "inherited today-derived reading — " + measure.Lines[0].File, [.. measure.Lines.Where((_, fileIndex) => explanation[fileIndex] is "" or "today").Select((line, fileIndex) => new CaseExplanationEntry(line.File.Trim(), line.Think.Trim(), CaseInheritedEvaluation.FillLine(line, explanation[fileIndex]) == displayed[fileIndex]))]) }, new CaseFieldJudge(field.Type, field.Field, !string.IsNullOrWhiteSpace(field.Begin(listed).Answer), false, null, 0, (document, complete) => CaseCorrection.ReadJudge(reader, mappingOnly, [.. examples.Concat(field.Examples).Concat(todayEvidence.Examples).DistinctBy(example => example.Document.Id)], todayEvidence.Today, document, complete), field.Through, 0, "", null, displayed));
						return;
					}
					parents.Add((field.Deliver, field.Deliver.StartsWith("\0value-mapping", StringComparison.Ordinal) ? CaseLearnerVersion.Of("\0suffix", CaseLearnerVersions.TodayDateSuffix) : ""));
				}
			}
		}
		// No parent means no usable reading, so this field adds no judge at all.
		if (parents.Count == 0) return;
		each[index] = (todayEvidence with { Inherited = new CaseFieldDecision(CaseFieldDecisionKind.NotStrongEnough, "nothing had a measured gain") }, new CaseFieldJudge(field.Type, field.Field, !string.IsNullOrWhiteSpace(field.Begin(listed).Answer), false, null, 0,
			(document, complete) =>
			{
				var resolved = parents.Select(parent =>
				{
					// An empty getter marks the Same parent, which is read from the stored
					// document's parent pages instead of a learner.
					if (parent.Getter == "")
					{
						var saved = field.Through(document.Parent().Read(field.Field, 1024, [.. pages.GetOrAdd(document.Id, complete)]), listed);
						return (Saved: saved == null ? "" : saved, Today: saved ?? "");
					}
					var reader = new CaseValueLearner(parent.Getter);
					var answer = reader.Answer(document, parent.Value);
					// The learner's answer is used only when it is non-empty and passes the field
					// filter; otherwise the parent's fallback value is used.
					var under = Given(answer.Answer) is { } value && field.Through(value, listed) is { } usable ? usable : parent.Value;
					return (Saved: under, Today: under);
				}).Distinct().ToArray();
				// Several distinct readings are settled by following the judged stream; a single
				// reading is taken directly without that cost.
				var selected = resolved.Length == 1 ? resolved[0] : FieldOutcome(CaseCorrection.FollowJudgedStream(document, null, [.. pages.GetOrAdd(document.Id, complete)], today => Turning(fields, lists, today, resolved)));
				return (Saved: selected.Saved, Today: selected.Today, null);
			}, field.Through));
		});
		output.AddRange(each.OfType<(CaseJudgeToday Evaluation, CaseFieldJudge Saved)>());
		return output;
	}

	private static AcceptanceLearnedToday CaseLearnedToday(IReadOnlyDictionary<string, (string Type, bool Text)> documents, IReadOnlyList<CaseConfirmedGap> gaps, IReadOnlyList<CaseFieldEvidence> fields, Func<HashSet<string>, IReadOnlyList<CaseConfirmedGap>, CaseStoredPages> readPages)
	{
		var started = Stopwatch.StartNew();
		var identifiers = new HashSet<string>(documents.Keys, StringComparer.Ordinal);
		var read = readPages(identifiers, gaps);
		// Documents flagged Text are held back for scoring; the rest train, and only the newest
		// CaseTrainingCap of them are kept.
		var train = read.Documents.Where(item => documents.TryGetValue(item.Key, out var current) && !current.Text).TakeLast(CaseTrainingCap).ToList();
		var holdout = read.Documents.Where(item => documents.TryGetValue(item.Key, out var current) && current.Text).ToList();
		CaseWaiting? waiting = null;
		var types = new AcceptanceTypes(0, 0, Array.Empty<AcceptanceConfusion>());
		List<CaseDisagreement> mistakes = [];
		List<CaseDisagreement> agreements = [];
		// Type accuracy is scored only with at least two distinct trained types and at least one
		// held-back document; otherwise the zero result stands.
		if (train.Select(item => documents[item.Key].Type).Distinct(StringComparer.Ordinal).Count() >= 2 && holdout.Count > 0)
		{
			var learner = CaseLearner.Train([.. train.Select(item => item.Value)], [.. train.Select(item => documents[item.Key].Type)]);
			var rows = new List<(string Type, string Answer)>();
			foreach (var (id, document) in holdout)
			{
				var answer = learner.Answer(document);
				var truth = documents[id].Type;
				rows.Add((truth, answer.Type));
				var item = new CaseDisagreement(id, truth, answer.Type, Math.Round(answer.Confidence, 3), answer.Why);
				if (!string.Equals(answer.Type, truth, StringComparison.OrdinalIgnoreCase)) mistakes.Add(item);
				else if (agreements.Count < 20) agreements.Add(item);
			}
			var seen = new List<CaseDisagreement>();
			foreach (var (id, truth, document) in read.Waiting)
			{
				var answer = learner.Answer(document);
				if (!string.Equals(answer.Type, truth, StringComparison.OrdinalIgnoreCase)) seen.Add(new CaseDisagreement(id, truth ?? "(none)", answer.Type, Math.Round(answer.Confidence, 3), answer.Why));
			}
			var auto = read.Waiting.Count;
			var bad = seen.Count;
			List<CaseDisagreement> keep = [];
			// The most confident disagreements come first, and at most 2000 are kept; the counts
			// still cover every waiting document.
			keep.AddRange(seen.OrderByDescending(item => item.Sure).Take(2000));
			waiting = new CaseWaiting(auto, bad, keep);
			var agreed = rows.Count(row => string.Equals(row.Type, row.Answer, StringComparison.OrdinalIgnoreCase));
			var total = rows.Count;
			List<AcceptanceConfusion> confusions = [];
			confusions.AddRange(rows.Where(row => !string.Equals(row.Type, row.Answer, StringComparison.OrdinalIgnoreCase)).GroupBy(row => (row.Type, row.Answer)).Select(group => new AcceptanceConfusion(group.Key.Type, group.Key.Answer, group.Count())).OrderByDescending(item => item.Documents).Take(20));
			types = new AcceptanceTypes(agreed, total, confusions);
		}
		List<(CaseConfirmedGap Gap, CaseGap Parts)> located = [.. gaps.Select(gap => (Gap: gap, Parts: GapAt(read.Pages, gap))).Where(item => item.Parts != null)];
		var trainGaps = located.Where(item => !item.Gap.Held).TakeLast(CaseTrainingCap).ToList();
		var holdoutGaps = located.Where(item => item.Gap.Held).ToList();
		var actual = new AcceptanceBreaks(0, 0, 0, 0);
		// The break learner needs held-back gaps and training gaps of both kinds, starts and
		// non-starts, to learn anything useful.
		if (holdoutGaps.Count > 0 && trainGaps.Any(item => item.Gap.Start) && trainGaps.Any(item => !item.Gap.Start))
		{
			var edge = CaseGapLearner.Train([.. trainGaps.Select(item => item.Parts)], [.. trainGaps.Select(item => item.Gap.Start)], TypeReplayCap, 4);
			int correct = 0;
			int missedStarts = 0;
			int falseStarts = 0;
			foreach (var (gap, document) in holdoutGaps)
			{
				var answer = edge.Answer(document!);
				// A wrong answer on a true start counts as a missed start; on a non-start it
				// counts as a false start.
				if (answer.Start == gap.Start) correct++;
				else if (gap.Start) missedStarts++;
				else falseStarts++;
			}
			actual = new AcceptanceBreaks(correct, holdoutGaps.Count, missedStarts, falseStarts);
		}
		var pages = ChooseFieldReaders(fields, read.Lists).Select(item => item.Judgment).ToList();
		var judged = ChooseFieldJudges(fields, read.Lists).Select(item => item.Evaluation).ToList();
		return new AcceptanceLearnedToday("case learner (ADR-0105, shadow)", train.Count, types, trainGaps.Count, actual, [.. mistakes.OrderByDescending(item => item.Sure).Take(200)], agreements, started.ElapsedMilliseconds, waiting, pages, judged);
	}

	private static CaseGap? GapAt(Dictionary<(string, long), CasePage> pages, CaseConfirmedGap gap)
	{
		// A gap needs both of its pages, the right page and the one before it in the same batch;
		// if either was not read the gap is dropped.
		if (!pages.TryGetValue((gap.Batch, gap.RightPage), out var right) || !pages.TryGetValue((gap.Batch, gap.RightPage - 1), out var left)) return null;
		return new CaseGap(left, right);
	}

	private static CaseStoredPages ReadCaseDocuments(SqliteConnection connection, SqliteTransaction? transaction, string jobId, HashSet<string> documents, IReadOnlyList<CaseConfirmedGap> gaps, int? newest = default, bool withWaiting = false)
	{
		// For each gap, both pages that meet at it are requested, so GapAt can later find them.
		var wanted = new HashSet<(string Batch, long Page)>(gaps.SelectMany(gap => new (string, long)[] { (gap.Batch, gap.RightPage - 1), (gap.Batch, gap.RightPage) }));
		// Waiting, unanswered documents are fetched only on request, up to 2000.
		var rows = SelectCaseRows(connection, transaction, jobId, documents, wanted, newest, withWaiting ? 2000 : 0);
		var result = new List<KeyValuePair<string, CaseDocument>>();
		var pages = new Dictionary<(string Batch, long Page), CasePage>();
		var waiting = new List<(string Id, string Stored, CaseDocument Document)>();
		using var command = connection.CreateCommand();
		command.Transaction = transaction;
		command.CommandText = "SELECT document_json FROM batch_documents WHERE rowid = $r;";
		var parameter = command.Parameters.Add("$r", SqliteType.Integer);
		foreach (var row in rows)
		{
			parameter.Value = row.Row;
			// Each row's JSON is loaded one by one through a single reused prepared command, with
			// only the row id rebound.
			using var parsed = JsonDocument.Parse((string)command.ExecuteScalar()!);
			var read = CaseReading.Pages(parsed.RootElement);
			if (row.Wanted) result.Add(new KeyValuePair<string, CaseDocument>(row.Id, new CaseDocument(row.Id, read.Select(page => page.Value).ToList())));
			if (row.Unanswered) waiting.Add((row.Id, row.Stored, new CaseDocument(row.Id, read.Select(page => page.Value).ToList())));
			// Only pages that some gap needs are kept in the page map.
			foreach (var (page, value) in read) if (wanted.Contains((row.Batch, page))) pages[(row.Batch, page)] = value;
		}
		return new CaseStoredPages(result, pages, waiting, ReadCaseLists(connection, transaction, jobId));
	}

	private static List<(string Document, string Value)> ReadCaseFieldValues(
		SqliteConnection connection,
		SqliteTransaction? transaction,
		string jobId,
		string field,
		HashSet<string> documents)
	{
		var names = new List<string>();
		using (var command = connection.CreateCommand())
		{
			command.Transaction = transaction;
			command.CommandText = "SELECT DISTINCT field_name FROM field_value_observations WHERE job_id = $j;";
			command.Parameters.AddWithValue("$j", jobId);
			using var reader = command.ExecuteReader();
			while (reader.Read()) if (string.Equals(reader.GetString(0), field, StringComparison.OrdinalIgnoreCase)) names.Add(reader.GetString(0));
		}
		List<(string Document, string Value)> result = [];
		// With no matching name there is nothing to read, and an empty list is returned.
		if (names.Count == 0) return result;
		using var read = connection.CreateCommand();
		read.Transaction = transaction;
		read.CommandText = @"SELECT document_id, verified_value FROM field_value_observations
WHERE job_id = $j AND field_name IN (SELECT value FROM json_each($names)) AND verified_value IS NOT NULL
  AND " + TeachesField("field_value_observations", "$j") + @"
ORDER BY field_name, verified_at, rowid;";
		read.Parameters.AddWithValue("$j", jobId);
		read.Parameters.AddWithValue("$names", JsonSerializer.Serialize(names));
		using var rows = read.ExecuteReader();
		while (rows.Read()) if (documents.Contains(rows.GetString(0))) result.Add((rows.GetString(0), rows.GetString(1)));
		return result;
	}
}
