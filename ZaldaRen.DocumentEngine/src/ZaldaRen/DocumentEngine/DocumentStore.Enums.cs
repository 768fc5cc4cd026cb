/*
 * Declares enums nested in DocumentStore and a check for which source fingerprints lack confirmed
 * table evidence. The check reads the job under Enter to find the planned document type. If that
 * type has a line-items field, it loads the type's table repair evidence. A fingerprint is covered
 * when its own document id appears in the evidence, or when an evidence document outside the map
 * describes to that fingerprint.
 */
namespace ZaldaRen.DocumentEngine;

internal sealed partial class DocumentStore : IDisposable
{
	private enum ColdLoad
	{
		Here,
		OnSnapshot,
		Refused,
	}

	internal enum ConfirmationSealForm
	{
		Meaning,
		PathFree,
		WithPaths,
	}

	private enum FieldKeyScope
	{
		Type,
		Document,
		Layout,
		LookupReturn,
	}

	private enum FieldMoveKind
	{
		Rename,
		Removed,
		Returned,
	}

	private enum LayoutPublicationOutcome
	{
		Published,
		Failed,
	}

	internal enum LogTrimOutcome
	{
		Trimmed,
		Busy,
		Failed,
	}

	private enum ReprocessFrameState
	{
		Active,
		Terminal,
		Removed,
		/// <summary>A frame whose re-read has not settled yet.</summary>
		Pending,
	}

	private enum Resettled
	{
		Documents,
		WholeBatch,
		NotInSlices,
	}

	internal enum SaveReadingPart
	{
		Both,
		Rules,
		Batches,
	}

	internal enum SavedRuleChangeKind
	{
		None,
		ReportOnly,
		Full,
	}

	/// <summary>
	/// The fingerprints of <paramref name="fingerprints"/> that no confirmed table evidence of the
	/// planned document type covers. Empty when the type holds no line items or has no evidence.
	/// </summary>
	internal async Task<IReadOnlySet<string>> TableUncoveredSourcesAsync(string jobId, DedicatedFieldPlan plan, IReadOnlyDictionary<string, string> fingerprints, Action checkWork, CancellationToken token)
	{
		// Shared empty result for every early exit, using the same case-insensitive comparison as
		// the other fingerprint sets.
		HashSet<string> none = new(StringComparer.OrdinalIgnoreCase);

		JobDocumentTypeDefinition? type;
		// Only the job read sits inside the Enter scope; the evidence read and describing run
		// after it closes.
		using (Enter("TableUncoveredSourcesAsync"))
			type = ReadJob(jobId)?.DocumentTypes.SingleOrDefault(candidate => candidate.Name.Equals(plan.DocumentType, StringComparison.OrdinalIgnoreCase));

		if (type is null || !type.Fields.Any(field => field.Kind.Equals("line-items", StringComparison.OrdinalIgnoreCase)))
			return none;

		TableRepairEvidence? evidence = ReadTableRepairEvidence(jobId, type.Id);
		if (evidence is null)
			return none;

		HashSet<string> ids = evidence.Documents.Select(candidate => candidate.DocumentId).ToHashSet(StringComparer.Ordinal);
		// Keys are document ids and values are fingerprints. With {A:"f1", B:"f2"} and evidence
		// for A only, covered starts as {"f1"}.
		HashSet<string> covered = fingerprints
			.Where(pair => ids.Contains(pair.Key))
			.Select(pair => pair.Value)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Returns before any describing when direct id matches already cover every value.
		if (fingerprints.Values.All(covered.Contains))
			return none;

		// Evidence documents under other ids can still cover a fingerprint when their originals
		// describe to the same value.
		foreach (TableRepairDocumentEvidence document in evidence.Documents.Where(candidate => !fingerprints.ContainsKey(candidate.DocumentId)))
		{
			// Called once per document, before the possibly slow describe.
			checkWork();
			try
			{
				// I/O, data or access failures are swallowed, so that document adds no coverage.
				BarcodeSourceIdentity.Description description = await BarcodeSourceIdentity.DescribeAsync(document.Originals, token, null);
				covered.Add(description.Document);
			}
			catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
			{
			}
		}

		HashSet<string> uncovered = fingerprints.Values
			.Where(fingerprint => !covered.Contains(fingerprint))
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Logs only when something is left out.
		if (uncovered.Count > 0)
			EngineLog.Write($"Reading comparison left out originals without confirmed table evidence count={uncovered.Count} held={evidence.HeldDocumentIds.Count}");

		return uncovered;
	}
}
