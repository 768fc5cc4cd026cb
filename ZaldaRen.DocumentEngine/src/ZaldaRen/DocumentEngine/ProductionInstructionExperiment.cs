/*
 * Runs a champion-versus-challenger trial of alternative reading instructions, and optionally
 * table reading plans, for one schema field, and checks the retained original pages a production
 * reading comes from. RunAsync validates its inputs and filters the candidates. It then reads each
 * search document once with the champion schema and once per challenger, and scores the pairs with
 * ProductionScalarReplay.Measure. The best passing candidate reserves the final documents through
 * the reserve callback before it is measured again on them. Every reading must keep its document's
 * fingerprint and one shared context key. ProductionLearningSource picks the single document whose
 * page identities exactly match the originals.
 */
namespace ZaldaRen.DocumentEngine;

using ZaldaRen.CloudSemanticProtocol;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

internal static class ProductionInstructionExperiment
{
	/// <summary>
	/// With no plan the key is the bare instruction; otherwise instruction and plan are serialized
	/// together, so the same text with two different plans reserves under two different keys.
	/// </summary>
	internal static string CandidateIdentity(string instruction, TableReadingPlan? plan) =>
		plan is null ? instruction : JsonSerializer.Serialize(new { instruction, plan });

	internal static async Task<ProductionInstructionResult> RunAsync(
		DocumentTypeSchema champion,
		string fieldId,
		IReadOnlyList<string> proposal,
		IReadOnlyList<string> search,
		IReadOnlyList<string> final,
		IReadOnlyDictionary<string, string> fingerprints,
		IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> truth,
		IReadOnlyList<string> candidates,
		Func<string, DocumentTypeSchema, CancellationToken, Task<ProductionLearningReading>> read,
		Func<string, IReadOnlyList<string>, CancellationToken, Task<bool>> reserve,
		CancellationToken token = default,
		IReadOnlyDictionary<string, IReadOnlyList<LineItemRow>>? confirmedTables = null,
		IReadOnlyDictionary<string, TableReadingPlan>? tablePlans = null,
		IReadOnlyList<LearningRuleProposal>? typedCandidates = null)
	{
		token.ThrowIfCancellationRequested();
		// Rebuilding the field list keeps the schema used for baseline readings from sharing the
		// caller's collection.
		champion = champion with { Fields = [.. champion.Fields] };
		// SingleOrDefault also throws if two fields share this id.
		FieldSchema target = champion.Fields.SingleOrDefault(field => field.Id == fieldId) ??
			throw new InvalidDataException("Reading guidance requires a configured field.");
		bool tableTarget = target.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase);
		// Plans are keyed by exact instruction text, which is how plan() later looks them up.
		Dictionary<string, TableReadingPlan>? plans = tablePlans?.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
		if (plans is not null && !tableTarget)
			throw new InvalidDataException("Table strategies require a table target.");
		// Typed proposals carry their own plans, so they are rejected alongside a plan dictionary
		// or on a non-table field.
		if (typedCandidates is not null && (!tableTarget || plans is not null))
			throw new InvalidDataException("Typed table proposals require a single strategy owner.");
		if (plans is not null)
			foreach (TableReadingPlan strategy in plans.Values) strategy?.Validate();
		if (tableTarget && champion.Fields.Count(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)) != 1)
			throw new InvalidDataException("Table guidance requires one unambiguous configured table.");
		string[] searchIds = [.. search], finalIds = [.. final], all = [.. proposal.Concat(searchIds).Concat(finalIds)];
		Dictionary<string, string> sources = fingerprints.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
		Dictionary<string, IReadOnlyDictionary<string, string>> answers = truth.ToDictionary(
			pair => pair.Key,
			pair => (IReadOnlyDictionary<string, string>)pair.Value.ToDictionary(value => value.Key, value => value.Value, StringComparer.Ordinal),
			StringComparer.Ordinal);
		Dictionary<string, IReadOnlyList<LineItemRow>>? tables = confirmedTables?.ToDictionary(
			pair => pair.Key,
			pair => (IReadOnlyList<LineItemRow>)[.. pair.Value],
			StringComparer.Ordinal);
		// Plain strings become proposals whose plan comes from plan(): the field's current plan
		// when no dictionary was given, else the mapped one. Blank instructions and exact repeats
		// of the field's current instruction and plan are dropped, and duplicates collapse on the
		// instruction-plan pair.
		LearningRuleProposal[] rules = [.. (typedCandidates ?? candidates.Select(value => new LearningRuleProposal(value, "") { TableReadingPlan = plan(value) }))
			.Where(value => !string.IsNullOrWhiteSpace(value.Instruction) &&
				(value.Instruction != target.ReadingInstruction || value.TableReadingPlan != target.TableReadingPlan))
			.DistinctBy(value => (value.Instruction, value.TableReadingPlan))];
		foreach (LearningRuleProposal value in rules) value.TableReadingPlan?.Validate();
		// Each of the proposal, search and final sets needs at least four documents, and no id may
		// repeat across them. Every id needs a 64-hex-digit fingerprint, and no two fingerprints
		// may match even ignoring case. Every id needs confirmed answers. At most six
		// distinct candidates are allowed.
		if (proposal.Count < 4 || searchIds.Length < 4 || finalIds.Length < 4 ||
			all.Any(string.IsNullOrWhiteSpace) || all.Distinct(StringComparer.Ordinal).Count() != all.Length ||
			sources.Count != all.Length || all.Any(id => !sources.TryGetValue(id, out string? value) || value.Length != 64 ||
			!value.All(Uri.IsHexDigit) || !answers.ContainsKey(id)) ||
			sources.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != all.Length ||
			rules.Length > 6)
			throw new InvalidDataException("Reading guidance requires independent original proposal, search and final documents.");
		List<ProductionInstructionTrial> trials = [];
		// Counts every call to read, across search and final phases.
		int calls = 0;
		// Pinned by the first reading; every later reading must report the same key.
		string? context = null;
		TableReadingPlan plan(string instruction) => plans is null ? target.TableReadingPlan :
			plans.TryGetValue(instruction, out TableReadingPlan? value) ? value :
			throw new InvalidDataException("A table strategy is missing from its frozen proposal.");
		// Returns before any reading, so calls is zero here.
		if (rules.Length == 0) return new("no-candidates", null, trials, null, calls) { TargetFieldId = fieldId };
		// Caches champion readings per document id, so each document is read with the champion at
		// most once across all candidates.
		Dictionary<string, ProductionLearningReading> baseline = new(StringComparer.Ordinal);
		async Task<ProductionLearningReading> ReadOnceAsync(string id, DocumentTypeSchema schema)
		{
			token.ThrowIfCancellationRequested();
			ProductionLearningReading reading = await read(id, schema, token);
			// Incremented only after read returns, so a throwing read is not counted.
			calls++;
			token.ThrowIfCancellationRequested();
			if (!sources[id].Equals(reading.SourceFingerprint, StringComparison.OrdinalIgnoreCase) ||
				string.IsNullOrWhiteSpace(reading.ContextKey))
				throw new InvalidDataException("The guidance reading lost its original or job context identity.");
			context ??= reading.ContextKey;
			if (context != reading.ContextKey)
				throw new InvalidDataException("The job context changed during the guidance comparison.");
			return reading;
		}
		// Builds the challenger by replacing only the target field's instruction and plan; every
		// other field stays as in the champion.
		async Task<BarcodeReplayMeasurement> MeasureAsync(string instruction, TableReadingPlan? plan, string[] partition)
		{
			DocumentTypeSchema challenger = champion with { Fields = [.. champion.Fields.Select(field => field.Id == fieldId ?
				field with { ReadingInstruction = instruction, TableReadingPlan = plan } : field)] };
			List<ProductionScalarComparison> pairs = [];
			foreach (string id in partition)
			{
				if (!baseline.TryGetValue(id, out ProductionLearningReading? first))
					baseline[id] = first = await ReadOnceAsync(id, champion);
				ProductionLearningReading second = await ReadOnceAsync(id, challenger);
				// Each pair carries both readings, the confirmed answers and, when supplied, that
				// document's confirmed table rows.
				pairs.Add(new(id, first, second, answers[id], tables?.GetValueOrDefault(id)));
			}
			return ProductionScalarReplay.Measure(champion, pairs, token);
		}
		bool Passes(BarcodeReplayMeasurement measured) => tableTarget ? PassesTable(measured) :
			BarcodeFieldExperiment.Passes(measured, fieldId);
		// For tables the score is how many tables are fully right after the change; otherwise it
		// is the measurement's AfterRight count.
		int Score(BarcodeReplayMeasurement measured) => tableTarget ?
			measured.Tables.Count(table => table.Cells.AfterRight) : measured.AfterRight;
		ProductionInstructionTrial? winner = null;
		for (int index = 0; index < rules.Length; index++)
		{
			string instruction = rules[index].Instruction;
			ProductionInstructionTrial trial = new(instruction, await MeasureAsync(instruction, rules[index].TableReadingPlan, searchIds))
			{ TableReadingPlan = rules[index].TableReadingPlan };
			trials.Add(trial);
			// The strict comparison keeps the earlier candidate on a tie. For example, passing
			// scores 3, 5, 5 make the second candidate the winner. With 4 search documents and 3
			// candidates, this loop costs 4 + 12 = 16 read calls.
			if (Passes(trial.Measurement) && (winner is null || Score(trial.Measurement) > Score(winner.Measurement)))
				winner = trial;
		}
		if (winner is null)
			return new("search-held", null, trials.AsReadOnly(), null, calls) { TargetFieldId = fieldId };
		token.ThrowIfCancellationRequested();
		// The final set is claimed under the candidate's identity before any final reading. A
		// refusal returns without reading those documents.
		bool reserved = await reserve(CandidateIdentity(winner.Instruction, winner.TableReadingPlan), Array.AsReadOnly(finalIds), token);
		token.ThrowIfCancellationRequested();
		if (!reserved) return new("validation-already-reserved", winner.Instruction, trials.AsReadOnly(), null, calls)
		{ TargetFieldId = fieldId, WinnerPlan = winner.TableReadingPlan };
		// Final ids never overlap search ids, so each final document costs two fresh reads. With 4
		// final documents the earlier example reaches 24 calls.
		BarcodeReplayMeasurement validation = await MeasureAsync(winner.Instruction, winner.TableReadingPlan, finalIds);
		return new(Passes(validation) ? "validated" : "validation-held", winner.Instruction, trials.AsReadOnly(), validation, calls)
		{ TargetFieldId = fieldId, WinnerPlan = winner.TableReadingPlan };
	}

	/// <summary>
	/// Requires no unconfirmed fields, unmeasured tables, regressions or new warnings on correct
	/// values, and at least four tables. At least two tables must already have been right before,
	/// and every table must be preserved and right after. At least one table must have been wrong
	/// before, so the candidate has to fix something.
	/// </summary>
	internal static bool PassesTable(BarcodeReplayMeasurement measured) =>
		measured.UnconfirmedFields == 0 && measured.UnmeasuredTables == 0 &&
		measured.Regressions == 0 && measured.NewWarningsOnCorrectValues == 0 &&
		measured.Tables is { Count: >= 4 } tables &&
		tables.Count(table => table.Cells.BeforeRight) >= 2 &&
		tables.All(table => table.Preserved && table.Cells.AfterRight) &&
		tables.Any(table => !table.Cells.BeforeRight);
}

/// <summary>
/// One reading of a document, tagged with the fingerprint of the source it came from and the job
/// context it ran under.
/// </summary>
internal sealed record ProductionLearningReading(
	DocumentResult Document,
	string SourceFingerprint,
	string ContextKey
)
{
	/// <summary>
	/// JsonIgnore leaves these image lists out of serialized readings.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public IReadOnlyList<string> SourceImages { get; init; } = [];

	[System.Text.Json.Serialization.JsonIgnore]
	internal IReadOnlyList<(string Path, double Skew, float[] Ink)> SourceInk { get; init; } = [];

	/// <summary>
	/// Matches on preview path and exact skew. With no match, FirstOrDefault yields a default tuple
	/// whose Ink is null, so the fallback computes the grid.
	/// </summary>
	internal float[] InkFor(PageResult page, Func<PageResult, float[]> fallback) =>
		SourceInk.FirstOrDefault(item => item.Path == page.PreviewPath &&
			item.Skew == PageInkGrid.SkewOf(page)).Ink ?? fallback(page);
}

internal static class ProductionLearningSource
{
	internal static void RequireSameContext(string expected, string current)
	{
		// Compares ordinally; any difference raises DedicatedLearningYieldException instead of a
		// data error.
		if (!string.Equals(expected, current, StringComparison.Ordinal))
			throw new DedicatedLearningYieldException();
	}

	/// <summary>
	/// Copies the requested context and marks it as a learning replay for this job. It normalizes
	/// the extraction preference with ProcessingModePreference.Read, forces the standard OCR
	/// profile and leaves the processing mode unresolved.
	/// </summary>
	internal static SemanticWorkContext LocalExecution(
		SemanticWorkContext requested,
		JobDefinition job) =>
		requested with
		{
			Origin = SemanticExecutionOrigin.LearningReplay,
			JobId = job.Id,
			ExtractionPreference = ProcessingModePreference.Read(requested.ExtractionPreference),
			OcrProfile = "standard",
			ProcessingModeResolved = false
		};

	internal static void Validate(IReadOnlyList<PageResult> pages)
	{
		// Pages must be non-empty, with absolute source paths and positive page numbers. Page
		// numbers must be unique, and no two pages may share a path and source page.
		if (pages.Count == 0 || pages.Any(page => string.IsNullOrWhiteSpace(page.SourcePath) ||
			!Path.IsPathFullyQualified(page.SourcePath) || page.SourcePageNumber <= 0 || page.Number <= 0) ||
			pages.Select(page => page.Number).Distinct().Count() != pages.Count ||
			pages.Select(Identity).Distinct().Count() != pages.Count)
			throw new InvalidDataException("Production learning needs distinct retained original frames.");
	}

	internal static DocumentResult SelectExact(
		IReadOnlyList<PageResult> originals,
		DocumentTypeSchema schema,
		IReadOnlyList<DocumentResult> documents)
	{
		Validate(originals);
		var expected = originals.Select(Identity).ToArray();
		// Page identities must match in the same order, so a document holding the same frames
		// reordered is not a match.
		DocumentResult[] matches = [.. documents.Where(document =>
			document.Pages.Select(Identity).SequenceEqual(expected))];
		// Exactly one document must match, carry the schema's id and name, and have no not-read
		// reason on itself or any page.
		if (matches.Length != 1 || matches[0].DocumentTypeId != schema.Id ||
			matches[0].DocumentType != schema.Name ||
			!string.IsNullOrWhiteSpace(matches[0].NotReadReason) ||
			matches[0].Pages.Any(page => !string.IsNullOrWhiteSpace(page.NotReadReason)))
			throw new InvalidDataException("The production reading did not retain the exact document, type and readable original frames.");
		return matches[0];
	}

	/// <summary>
	/// Paths are made absolute and upper-cased, so spellings that differ only in case or relative
	/// form compare equal. A blank path maps to an empty path.
	/// </summary>
	private static (string Path, int Source) Identity(PageResult page) =>
		(string.IsNullOrWhiteSpace(page.SourcePath) ? "" : Path.GetFullPath(page.SourcePath).ToUpperInvariant(),
			page.SourcePageNumber);
}
