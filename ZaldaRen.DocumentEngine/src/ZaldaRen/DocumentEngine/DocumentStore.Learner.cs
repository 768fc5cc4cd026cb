/*
 * Builds the shadow "case learner" acceptance report from stored, confirmed data. CaseLearnedToday
 * loads pages through a caller-supplied reader such as ReadCaseDocuments, trains a document-type
 * learner and a page-break learner on rows not marked for holdout, and scores both on the held-out
 * rows. It then adds per-field reader and judge evaluations. The helpers split the work: GapAt
 * pairs the two pages around a confirmed break, PoolFieldsAcrossTypes merges same-named fields
 * across document types, and ReadCaseFieldValues gathers verified answers for one field.
 */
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
	/// <summary>
	/// Maps an empty answer to null so the `?? today` fallback in InheritedReads can apply.
	/// </summary>
	private static string? Given(string value) => value.Length == 0 ? null : value;

	/// <summary>
	/// Blank readings give "" outright. Otherwise the mapped or given value is passed through the
	/// field with the listed values, and a null result keeps today's reading.
	/// </summary>
	private static string? InheritedReads(CaseValueLearner reader, bool mappingOnly, CaseDocument document, string today, CaseFieldEvidence field, IReadOnlySet<string> listed) =>
		reader.Blanks(document, today) ? "" : (field.Through(mappingOnly ? reader.Mapped(today) : Given(reader.Answer(document, today).Value), listed) ?? today);

	/// <summary>
	/// Only fields without Deliver whose kind is known take part. They are grouped by upper-cased
	/// field name and kind, so "Total" on two types with the same kind pools once with both types'
	/// examples. Singleton groups are dropped. The first member supplies the spelling and Same.
	/// </summary>
	internal static List<(CaseFieldEvidence Field, IReadOnlyList<string> Types)> PoolFieldsAcrossTypes(IReadOnlyList<CaseFieldEvidence> fields, Func<string, string, string?> kindOf) =>
		fields.Where(field => field.Deliver == null && kindOf(field.Type, field.Field) != null).GroupBy(field => (field.Field.ToUpperInvariant(), kindOf(field.Type, field.Field)!.ToUpperInvariant())).Where(group => group.Count() >= 2)
			.Select(group => (new CaseFieldEvidence(PooledType, group.First().Field, [.. group.SelectMany(field => field.Examples)], group.First().Same), (IReadOnlyList<string>)group.Select(field => field.Type).ToList())).ToList();

	/// <summary>
	/// Chooses, per field, whether a trained judge reads its value better than today's reading, each
	/// measured on validation rows and reported on held-out test rows (see FieldJudgeChoice.JudgeField).
	/// </summary>
	internal static List<(CaseJudgeToday Evaluation, CaseFieldJudge Saved)> ChooseFieldJudges(IReadOnlyList<CaseFieldEvidence> fields, IReadOnlyList<string> lists, bool final = false, IReadOnlyDictionary<(string Type, string Field), CaseFieldJudge>? inherited = null, ConcurrentDictionary<(string Type, string Field), InheritedFieldMeasure>? verdicts = null)
	{
		// Every slot starts null. Indexing by field position keeps results in input order whatever
		// order the work finishes in.
		var choice = new FieldJudgeChoice
		{
			pages = new(StringComparer.Ordinal), fields = fields, listed = lists.ToHashSet(StringComparer.OrdinalIgnoreCase),
			inherited = inherited, verdicts = verdicts, final = final, each = new (CaseJudgeToday, CaseFieldJudge?)?[fields.Count]
		};
		// Each field writes only its own slot; fields with nothing to offer leave theirs empty.
		CaseWork.For(fields.Count, choice.JudgeField);
		// Nullable annotations are erased at runtime, so this drops only the empty slots. A filled
		// slot stays even when its saved judge is null.
		return [.. choice.each.OfType<(CaseJudgeToday, CaseFieldJudge)>()];
	}

	private static AcceptanceLearnedToday CaseLearnedToday(IReadOnlyDictionary<string, (string Type, bool Text)> documents, IReadOnlyList<CaseConfirmedGap> gaps, IReadOnlyList<CaseFieldEvidence> fields, Func<HashSet<string>, IReadOnlyList<CaseConfirmedGap>, CaseStoredPages> readPages)
	{
		// Timed so the report can show how long learning took.
		var started = Stopwatch.StartNew();
		var identifiers = new HashSet<string>(documents.Keys, StringComparer.Ordinal);
		var read = readPages(identifiers, gaps);
		// The Text flag splits the rows: false rows train and true rows are held out. Only the
		// last CaseTrainingCap training rows are kept, in the order the reader returned them.
		var train = read.Documents.Where(item => documents.TryGetValue(item.Key, out var current) && !current.Text).TakeLast(CaseTrainingCap).ToList();
		var holdout = read.Documents.Where(item => documents.TryGetValue(item.Key, out var current) && current.Text).ToList();
		CaseWaiting? waiting = null;
		var types = new AcceptanceTypes(0, 0, Array.Empty<AcceptanceConfusion>());
		List<CaseDisagreement> mistakes = [];
		List<CaseDisagreement> agreements = [];
		// A type learner needs at least two distinct types to tell apart and some held-out rows to
		// score. Otherwise the report keeps zero counts and no waiting summary.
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
				// Type names match ignoring case. All mistakes are kept, but only the first 20
				// agreements are kept as samples.
				if (!string.Equals(answer.Type, truth, StringComparison.OrdinalIgnoreCase)) mistakes.Add(item);
				else if (agreements.Count < 20) agreements.Add(item);
			}
			var seen = new List<CaseDisagreement>();
			foreach (var (id, truth, document) in read.Waiting)
			{
				var answer = learner.Answer(document);
				// Unanswered documents may have no stored type. Those are listed as "(none)", so
				// every answer given for them counts as a disagreement.
				if (!string.Equals(answer.Type, truth, StringComparison.OrdinalIgnoreCase)) seen.Add(new CaseDisagreement(id, truth ?? "(none)", answer.Type, Math.Round(answer.Confidence, 3), answer.Why));
			}
			var auto = read.Waiting.Count;
			var bad = seen.Count;
			List<CaseDisagreement> keep = [];
			// Only the 2000 most confident disagreements are retained, while `bad` still counts
			// all of them.
			keep.AddRange(seen.OrderByDescending(item => item.Sure).Take(2000));
			waiting = new CaseWaiting(auto, bad, keep);
			var agreed = rows.Count(row => string.Equals(row.Type, row.Answer, StringComparison.OrdinalIgnoreCase));
			var total = rows.Count;
			List<AcceptanceConfusion> confusions = [];
			// Grouping uses the exact spellings, so mismatches that differ only in case would land
			// in separate groups. However, the earlier filter already drops pairs that match
			// ignoring case. Only the 20 most frequent confusions are kept.
			confusions.AddRange(rows.Where(row => !string.Equals(row.Type, row.Answer, StringComparison.OrdinalIgnoreCase)).GroupBy(row => (row.Type, row.Answer)).Select(group => new AcceptanceConfusion(group.Key.Type, group.Key.Answer, group.Count())).OrderByDescending(item => item.Documents).Take(20));
			types = new AcceptanceTypes(agreed, total, confusions);
		}
		// Confirmed gaps whose two pages were not both loaded are dropped before the train and
		// holdout split.
		List<(CaseConfirmedGap Gap, CaseGap Parts)> located = [.. gaps.Select(gap => (Gap: gap, Parts: GapAt(read.Pages, gap))).Where(item => item.Parts != null)];
		var trainGaps = located.Where(item => !item.Gap.Held).TakeLast(CaseTrainingCap).ToList();
		var holdoutGaps = located.Where(item => item.Gap.Held).ToList();
		var actual = new AcceptanceBreaks(0, 0, 0, 0);
		// The break learner is trained only if both starts and non-starts exist among training
		// gaps and there is something to score.
		if (holdoutGaps.Count > 0 && trainGaps.Any(item => item.Gap.Start) && trainGaps.Any(item => !item.Gap.Start))
		{
			var edge = CaseGapLearner.Train([.. trainGaps.Select(item => item.Parts)], [.. trainGaps.Select(item => item.Gap.Start)], TypeReplayCap, 4);
			int correct = 0;
			int missedStarts = 0;
			int falseStarts = 0;
			foreach (var (gap, document) in holdoutGaps)
			{
				var answer = edge.Answer(document!);
				// A wrong answer on a true start is a missed start; a wrong answer on a non-start
				// is a false start.
				if (answer.Start == gap.Start) correct++;
				else if (gap.Start) missedStarts++;
				else falseStarts++;
			}
			actual = new AcceptanceBreaks(correct, holdoutGaps.Count, missedStarts, falseStarts);
		}
		var pages = ChooseFieldReaders(fields, read.Lists).Select(item => item.Judgment).ToList();
		var judged = ChooseFieldJudges(fields, read.Lists).Select(item => item.Evaluation).ToList();
		// Mistakes are cut to the 200 most confident for the report.
		return new AcceptanceLearnedToday("case learner (ADR-0105, shadow)", train.Count, types, trainGaps.Count, actual, [.. mistakes.OrderByDescending(item => item.Sure).Take(200)], agreements, started.ElapsedMilliseconds, waiting, pages, judged);
	}

	private static CaseGap? GapAt(Dictionary<(string, long), CasePage> pages, CaseConfirmedGap gap)
	{
		// A gap lies between RightPage and the page before it in the same batch. For RightPage 5,
		// that is pages 4 and 5. Either page missing yields null.
		if (!pages.TryGetValue((gap.Batch, gap.RightPage), out var right) || !pages.TryGetValue((gap.Batch, gap.RightPage - 1), out var left)) return null;
		return new CaseGap(left, right);
	}

	private static CaseStoredPages ReadCaseDocuments(SqliteConnection connection, SqliteTransaction? transaction, string jobId, HashSet<string> documents, IReadOnlyList<CaseConfirmedGap> gaps, int? newest = default, bool withWaiting = false)
	{
		// Both sides of each gap are requested so that GapAt can later find them.
		var wanted = new HashSet<(string Batch, long Page)>(gaps.SelectMany(gap => new (string, long)[] { (gap.Batch, gap.RightPage - 1), (gap.Batch, gap.RightPage) }));
		// Waiting rows are requested, up to 2000, only when withWaiting is set.
		var rows = SelectCaseRows(connection, transaction, jobId, documents, wanted, newest, withWaiting ? 2000 : 0);
		var result = new List<KeyValuePair<string, CaseDocument>>();
		var pages = new Dictionary<(string Batch, long Page), CasePage>();
		var waiting = new List<(string Id, string Stored, CaseDocument Document)>();
		// One command is prepared and reused for each row, with only the rowid parameter changing.
		using var command = connection.CreateCommand();
		command.Transaction = transaction;
		command.CommandText = "SELECT document_json FROM batch_documents WHERE rowid = $r;";
		var parameter = command.Parameters.Add("$r", SqliteType.Integer);
		foreach (var row in rows)
		{
			parameter.Value = row.Row;
			using var parsed = JsonDocument.Parse((string)command.ExecuteScalar()!);
			var read = CaseReading.Pages(parsed.RootElement);
			// A row can be both wanted and unanswered, and then it is added to both lists.
			if (row.Wanted) result.Add(new KeyValuePair<string, CaseDocument>(row.Id, new CaseDocument(row.Id, read.Select(page => page.Page).ToList())));
			if (row.Unanswered) waiting.Add((row.Id, row.Stored, new CaseDocument(row.Id, read.Select(page => page.Page).ToList())));
			// Only pages some gap needs are kept. A later row with the same batch and page
			// overwrites an earlier one.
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
		// The field name is matched ignoring case here, and every stored spelling of it is
		// collected. The following `IN` query can then use exact text.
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
		// With no matching name, the second query is skipped.
		if (names.Count == 0) return result;
		using var read = connection.CreateCommand();
		read.Transaction = transaction;
		// Unverified observations are excluded. The ordering groups rows by name and then by
		// verification time, with rowid breaking ties.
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
