/*
 * Records suggestion decisions in SQLite, applies an accepted suggestion's payload to a job
 * definition, and reads page header terms from stored features JSON. ApplySuggestionPayload picks
 * a branch by the suggestion kind, deserializes the payload with the shared _json options and
 * returns a new JobDefinition built with record `with` copies; it does not write to the database.
 * InsertSuggestionDecision writes one decision row inside a transaction the caller supplies and
 * returns the new id. The header-term readers return null or an empty set when the JSON is
 * malformed or lacks the expected shape, and they normalise terms to trimmed lower case.
 * ReadGapAnswers turns the answered gap pages from ReadGapPages into BoundaryGapAnswer values.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZaldaRen.DocumentEngine;

/// <summary>
/// SQLite-backed source of truth for jobs, manual versions, documents and corrections.
/// JSON is stored as text because these records are relational and replayable.
/// </summary>
internal sealed partial class DocumentStore : IDisposable
{
	/// <summary>
	/// Inserts a single suggestion_decisions row and returns its id, a fresh Guid in "N" format (32
	/// hex digits with no hyphens), so the caller can refer to the row it just wrote.
	/// </summary>
	private string InsertSuggestionDecision(SqliteTransaction transaction, SuggestionCandidate candidate, int jobSchemaVersion, string decision, string? beforeJson, string? afterJson, DateTimeOffset occurredAt)
	{
		using SqliteCommand command = _connection.CreateCommand();
		// Microsoft.Data.Sqlite requires a command on a connection that has a pending transaction
		// to carry that transaction, so the insert commits or rolls back together with the
		// caller's other writes.
		command.Transaction = transaction;
		command.CommandText = """
INSERT INTO suggestion_decisions(
    decision_id, candidate_id, job_id, decision, occurred_at,
    job_schema_version, before_json, after_json)
VALUES (
    $decisionId, $candidateId, $jobId, $decision, $occurredAt,
    $schemaVersion, $before, $after);
""";
		string decisionId = Guid.NewGuid().ToString("N");
		command.Parameters.AddWithValue("$decisionId", decisionId);
		command.Parameters.AddWithValue("$candidateId", candidate.Suggestion.Id);
		command.Parameters.AddWithValue("$jobId", candidate.JobId);
		command.Parameters.AddWithValue("$decision", decision);
		// The "O" round-trip format keeps full precision and the UTC offset, so the stored text
		// parses back to the same DateTimeOffset.
		command.Parameters.AddWithValue("$occurredAt", occurredAt.ToString("O"));
		command.Parameters.AddWithValue("$schemaVersion", jobSchemaVersion);
		// A missing before or after state is stored as SQL NULL through DBNull.Value rather than
		// as a C# null.
		command.Parameters.AddWithValue("$before", (object?)beforeJson ?? DBNull.Value);
		command.Parameters.AddWithValue("$after", (object?)afterJson ?? DBNull.Value);
		command.ExecuteNonQuery();
		return decisionId;
	}

	/// <summary>
	/// Kind strings are compared ordinally, so case matters. proposedNameOverride is used only by
	/// the document-type and new-field branches, and newTypeFields only by document-type. Each
	/// branch either returns a changed copy of current, returns current unchanged when the change
	/// already exists, or throws InvalidDataException.
	/// </summary>
	private JobDefinition ApplySuggestionPayload(JobDefinition current, SuggestionCandidate candidate, string? proposedNameOverride = null, IReadOnlyList<JobFieldDefinition>? newTypeFields = null)
	{
		if (candidate.Suggestion.Kind.Equals("document-type", StringComparison.Ordinal))
		{
			DocumentTypeSuggestionPayload payload = JsonSerializer.Deserialize<DocumentTypeSuggestionPayload>(candidate.PayloadJson, _json)
				?? throw new InvalidDataException("Document-type suggestion payload is invalid.");
			// A blank or whitespace-only override falls back to the payload's name; any other
			// override is trimmed, so "  Invoice " becomes "Invoice".
			string proposedName = string.IsNullOrWhiteSpace(proposedNameOverride)
				? payload.ProposedName
				: proposedNameOverride.Trim();
			payload = payload with { ProposedName = proposedName };
			// Name clashes are checked case-insensitively, so accepting "invoice" when "Invoice"
			// already exists returns the job unchanged, and accepting the same suggestion twice
			// adds nothing.
			if (current.DocumentTypes.Any(type => type.Name.Equals(payload.ProposedName, StringComparison.OrdinalIgnoreCase)))
			{
				return current;
			}
			Guid newTypeId = Guid.NewGuid();
			// The sixth argument is the current type count, which equals the index the new type
			// takes once it is appended below: with 3 existing types it is 3. A SupportCount of 12
			// gives the text "Suggested from 12 matching documents". A null newTypeFields becomes
			// an empty field list.
			JobDocumentTypeDefinition type = new(
				newTypeId.ToString("N"), payload.ProposedName, null,
				$"Suggested from {candidate.Suggestion.SupportCount} matching documents", "active",
				current.SchemaVersion, current.DocumentTypes.Count, [.. newTypeFields ?? Array.Empty<JobFieldDefinition>()]);
			return current with { DocumentTypes = [.. current.DocumentTypes, type] };
		}

		if (candidate.Suggestion.Kind.Equals("new-field", StringComparison.Ordinal))
		{
			NewFieldSuggestionPayload payload = JsonSerializer.Deserialize<NewFieldSuggestionPayload>(candidate.PayloadJson, _json)
				?? throw new InvalidDataException("New-field suggestion payload is invalid.");
			string fieldName = string.IsNullOrWhiteSpace(proposedNameOverride)
				? payload.ProposedName
				: proposedNameOverride.Trim();
			// Checked after the override fallback, so this throws only when both the override and
			// the payload name are blank.
			if (string.IsNullOrWhiteSpace(fieldName))
			{
				throw new InvalidDataException("A field needs a name.");
			}
			// The target type is found by exact id, not by name; a type deleted since the
			// suggestion was made makes acceptance fail instead of being skipped silently.
			JobDocumentTypeDefinition type = current.DocumentTypes.FirstOrDefault(type =>
				type.Id.Equals(payload.TypeId, StringComparison.Ordinal))
				?? throw new InvalidDataException("The suggestion's target document type no longer exists.");
			// As with types, a field whose name already exists in any casing leaves the job
			// untouched.
			if (type.Fields.Any(field => field.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase)))
			{
				return current;
			}
			// The last argument is the existing field count, e.g. 4 for a type with 4 fields,
			// which matches the new field's index after the append.
			JobFieldDefinition appended = new(
				Guid.NewGuid().ToString("N"), fieldName, null, payload.ValueKind,
				false, true, false, $"Suggested from {candidate.Suggestion.SupportCount} documents that print it",
				false, type.Fields.Count);
			// Only the type with the matching id is rebuilt with the appended field; every other
			// type is passed through as it is.
			return current with
			{
				DocumentTypes = [.. current.DocumentTypes.Select(type => type.Id.Equals(payload.TypeId, StringComparison.Ordinal)
					? type with { Fields = [.. type.Fields, appended] } : type)]
			};
		}
		if (candidate.Suggestion.Kind.Equals("barcode-field", StringComparison.Ordinal))
		{
			BarcodeFieldSuggestionPayload payload = JsonSerializer.Deserialize<BarcodeFieldSuggestionPayload>(
				candidate.PayloadJson, _json) ?? throw new InvalidDataException("Barcode-field suggestion payload is invalid.");
			// found is captured and set inside the Select lambda, so it is only meaningful after
			// ToList has forced the enumeration; checking it before the materialisation would
			// always see false.
			bool found = false;
			var types = current.DocumentTypes.Select(type => type.Id.Equals(payload.TypeId, StringComparison.Ordinal)
				? type with { Fields = type.Fields.Select(field =>
				{
					if (!field.Id.Equals(payload.FieldId, StringComparison.Ordinal)) return field;
					found = true;
					return field with
					{
						ReadBarcode = true, BarcodeSymbology = payload.Symbology,
						BarcodeValuePrefix = NullIfWhiteSpace(payload.ValuePrefix),
						LearnedFromCount = candidate.Suggestion.SupportCount
					};
				}).ToList() } : type).ToList();
			// Throws when either the type id or the field id matched nothing, because found is set
			// only inside a matched type.
			if (!found) throw new InvalidDataException("The suggestion's target field no longer exists.");
			return current with { DocumentTypes = types };
		}
		if (candidate.Suggestion.Kind.Equals("line-item-shift", StringComparison.Ordinal))
		{
			LineItemShiftSuggestionPayload payload = JsonSerializer.Deserialize<LineItemShiftSuggestionPayload>(
				candidate.PayloadJson, _json) ?? throw new InvalidDataException("Line-item shift suggestion payload is invalid.");
			bool found = false;
			var types = current.DocumentTypes.Select(type => type.Id.Equals(payload.TypeId, StringComparison.Ordinal)
				? type with { Fields = type.Fields.Select(field =>
				{
					if (!field.Id.Equals(payload.FieldId, StringComparison.Ordinal)) return field;
					found = true;
					return field with
					{
						ShiftLineItemColumns = true,
						LearnedFromCount = candidate.Suggestion.SupportCount
					};
				}).ToList() } : type).ToList();
			if (!found)
				throw new InvalidDataException("The suggestion's target table no longer exists.");
			return current with { DocumentTypes = types };
		}
		if (candidate.Suggestion.Kind.Equals("line-item-quantity-balance", StringComparison.Ordinal))
		{
			LineItemQuantityBalancePayload payload = JsonSerializer.Deserialize<LineItemQuantityBalancePayload>(
				candidate.PayloadJson, _json) ?? throw new InvalidDataException("Quantity-balance suggestion payload is invalid.");
			bool found = false;
			// The collection expressions enumerate eagerly, just as ToList does in the sibling
			// branches, so found is settled before the check below.
			List<JobDocumentTypeDefinition> types = [.. current.DocumentTypes.Select(type => type.Id.Equals(payload.TypeId, StringComparison.Ordinal)
				? type with { Fields = [.. type.Fields.Select(field =>
				{
					if (!field.Id.Equals(payload.FieldId, StringComparison.Ordinal)) return field;
					found = true;
					return field with
					{
						RepairUnbalancedQuantity = true,
						LearnedFromCount = candidate.Suggestion.SupportCount
					};
				})] } : type)];
			if (!found)
				throw new InvalidDataException("The suggestion's target table no longer exists.");
			return current with { DocumentTypes = types };
		}
		if (candidate.Suggestion.Kind.Equals("boundary-barcode", StringComparison.Ordinal))
		{
			BoundaryBarcodeSuggestionPayload payload = JsonSerializer.Deserialize<BoundaryBarcodeSuggestionPayload>(candidate.PayloadJson, _json)
				?? throw new InvalidDataException("Boundary-barcode suggestion payload is invalid.");
			// Switches the whole job to splitting documents on a barcode already present on the
			// pages, keeping the payload's value prefix as the text to match.
			return current with { SeparationMode = "existing-barcode", SeparationBarcodeText = payload.ValuePrefix };
		}
		if (candidate.Suggestion.Kind.Equals("separator-sheet", StringComparison.Ordinal))
		{
			// Reads no payload; the barcode text is cleared because this separation mode does not
			// use it.
			return current with { SeparationMode = "zaldaren-separator", SeparationBarcodeText = null };
		}
		if (candidate.Suggestion.Kind.Equals("boundary-opening", StringComparison.Ordinal))
		{
			BoundaryOpeningSuggestionPayload payload = JsonSerializer.Deserialize<BoundaryOpeningSuggestionPayload>(candidate.PayloadJson, _json)
				?? throw new InvalidDataException("Boundary-opening suggestion payload is invalid.");
			// A null profile list is treated as empty, both here and when the list is rebuilt
			// below.
			BoundaryOpeningProfile? existing = (current.BoundaryOpeningProfiles ?? []).FirstOrDefault(profile =>
				profile.Id.Equals(payload.ProfileId, StringComparison.Ordinal));
			// The starts-only flag is sticky: if either the payload or the existing profile has it
			// set, the result keeps it. Existing true with payload false gives true.
			bool starts = payload.StartsOnlyOnOpenings || existing?.StartsOnlyOnOpenings == true;
			// The payload's label wins over the existing one, but only while starts is true;
			// otherwise the label is dropped to null.
			string? copyKeyLabel = starts ? payload.CopyKeyLabel ?? existing?.CopyKeyLabel : null;
			// Replaces by id: the old profile with this id is removed and the new one appended, so
			// a replaced profile moves to the end. PrintedStart is carried over from the old
			// profile.
			var profiles = (current.BoundaryOpeningProfiles ?? []).Where(profile =>
				!profile.Id.Equals(payload.ProfileId, StringComparison.Ordinal)).Append(new BoundaryOpeningProfile(
				payload.ProfileId, payload.OpeningTerms, payload.SupportCount, starts, copyKeyLabel,
				existing?.PrintedStart)).ToList();
			return current with { BoundaryOpeningProfiles = profiles };
		}
		if (candidate.Suggestion.Kind.Equals("boundary-continuation", StringComparison.Ordinal))
		{
			BoundaryContinuationSuggestionPayload payload = JsonSerializer.Deserialize<BoundaryContinuationSuggestionPayload>(candidate.PayloadJson, _json)
				?? throw new InvalidDataException("Boundary-continuation suggestion payload is invalid.");
			// Same replace-by-id approach, but every value comes from the payload, with nothing
			// merged from the previous profile.
			var profiles = (current.BoundaryContinuationProfiles ?? []).Where(profile =>
				!profile.Id.Equals(payload.ProfileId, StringComparison.Ordinal)).Append(new BoundaryContinuationProfile(
				payload.ProfileId, payload.ContinuationTerms, payload.SupportCount, payload.Pair, payload.SharedIdentifier)).ToList();
			return current with { BoundaryContinuationProfiles = profiles };
		}
		if (candidate.Suggestion.Kind.Equals("field-instruction", StringComparison.Ordinal))
		{
			FieldInstructionSuggestionPayload payload = JsonSerializer.Deserialize<FieldInstructionSuggestionPayload>(candidate.PayloadJson, _json)
				?? throw new InvalidDataException("Field-instruction suggestion payload is invalid.");
			bool found = false;
			// Matching here is by names, compared case-insensitively, not by ids. With a blank
			// TypeName every type is searched; otherwise only types with that name are.
			var types = current.DocumentTypes.Select(type => !string.IsNullOrWhiteSpace(payload.TypeName) &&
				!type.Name.Equals(payload.TypeName, StringComparison.OrdinalIgnoreCase) ? type
				: type with { Fields = type.Fields.Select(field =>
				{
					if (!field.Name.Equals(payload.FieldName, StringComparison.OrdinalIgnoreCase)) return field;
					// An unscoped rule, one with no TypeName, does not overwrite a field that
					// already has an instruction. If two types each have "Total" and one already
					// carries an instruction, only the other is written.
					if (string.IsNullOrWhiteSpace(payload.TypeName) && !string.IsNullOrWhiteSpace(field.ReadingInstruction)) return field;
					found = true;
					return field with
					{
						ReadingInstruction = payload.Instruction,
						TableReadingPlan = payload.TableReadingPlan ?? field.TableReadingPlan,
						LearnedFromCount = candidate.Suggestion.SupportCount
					};
				}).ToList() }).ToList();
			// found stays false when no field was written, either because none matched or because
			// every match was protected by the rule above.
			if (!found) throw new InvalidDataException(
				"The suggestion's target field no longer exists, or already carries scoped guidance everywhere this rule could write.");
			return current with { DocumentTypes = types };
		}
		if (candidate.Suggestion.Kind.Equals("field-format", StringComparison.Ordinal))
		{
			FieldFormatSuggestionPayload payload = JsonSerializer.Deserialize<FieldFormatSuggestionPayload>(
				candidate.PayloadJson, _json) ?? throw new InvalidDataException("Field-format suggestion payload is invalid.");
			bool found = false;
			var types = current.DocumentTypes.Select(type => type.Id.Equals(payload.TypeId, StringComparison.Ordinal)
				? type with { Fields = type.Fields.Select(field =>
				{
					if (!field.Id.Equals(payload.FieldId, StringComparison.Ordinal)) return field;
					found = true;
					// Both values are replaced outright with the payload's, even when they are
					// null, and unlike the other field branches LearnedFromCount is left
					// unchanged.
					return field with { ValuePattern = payload.ValuePattern, FormatExample = payload.FormatExample };
				}).ToList() } : type).ToList();
			if (!found) throw new InvalidDataException("The suggestion's target field no longer exists.");
			return current with { DocumentTypes = types };
		}
		// Reached for any kind not matched above, including kinds that differ only in case, such
		// as "Document-Type".
		throw new InvalidDataException("Suggestion kind is not supported.");
	}
	private static JobDocumentTypeDefinition ResolveJobType(JobDefinition job, DocumentResult document)
	{
		// The type id takes precedence; the case-insensitive name match is used only when the
		// document has no id. FirstOrDefault yields null when nothing matches.
		return string.IsNullOrWhiteSpace(document.DocumentTypeId)
			? job.DocumentTypes.FirstOrDefault(type => type.Name.Equals(document.DocumentType, StringComparison.OrdinalIgnoreCase))
			: job.DocumentTypes.FirstOrDefault(type => type.Id.Equals(document.DocumentTypeId, StringComparison.Ordinal));
	}

	private static IReadOnlySet<string> ReadRightPageHeaderTerms(string featuresJson)
	{
		// A missing right side or malformed JSON gives an empty ordinal set instead of null.
		return ReadPageHeaderTerms(featuresJson, "right")?.HeaderTerms
			?? new HashSet<string>(StringComparer.Ordinal);
	}

	/// <summary>
	/// side names a top-level property of the features JSON, such as "right". The result is null
	/// when the JSON is malformed or headerTerms is missing or not an array; PageNumber is null
	/// when pageNumber is missing or not an Int32.
	/// </summary>
	private static (int? PageNumber, IReadOnlySet<string> HeaderTerms)? ReadPageHeaderTerms(
		string featuresJson,
		string side)
	{
		try
		{
			using JsonDocument document = JsonDocument.Parse(featuresJson);
			JsonElement root = document.RootElement;
			if (!root.TryGetProperty(side, out JsonElement image)
				|| !image.TryGetProperty("headerTerms", out JsonElement items)
				|| items.ValueKind != JsonValueKind.Array)
			{
				return null;
			}
			int? pageNumber = image.TryGetProperty("pageNumber", out JsonElement page)
					&& page.TryGetInt32(out int exactPage) ? exactPage : null;
			// Non-string and blank items are skipped and the rest are trimmed and lower-cased, so
			// ["Invoice", " invoice "] collapses to {"invoice"}.
			HashSet<string> terms = new(items.EnumerateArray()
				.Where(item => item.ValueKind == JsonValueKind.String)
				.Select(item => item.GetString()!)
				.Where(item => !string.IsNullOrWhiteSpace(item))
				.Select(item => item.Trim().ToLowerInvariant()), StringComparer.Ordinal);
			return (pageNumber, terms);
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// Unlike ReadRightPageHeaderTerms, this returns null rather than an empty set when the stored
	/// terms are absent, so callers can tell missing data from an empty list.
	/// </summary>
	private static IReadOnlySet<string>? ReadStoredPageBefore(string featuresJson)
	{
		try
		{
			using JsonDocument document = JsonDocument.Parse(featuresJson);
			if (!document.RootElement.TryGetProperty("right", out JsonElement image)
				|| !image.TryGetProperty("beforeHeaderTerms", out JsonElement items)
				|| items.ValueKind != JsonValueKind.Array)
				return null;
			// Items are trimmed and lower-cased before the length filter, so whitespace-only
			// strings are dropped as well.
			return items.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String)
				.Select(item => item.GetString()!.Trim().ToLowerInvariant())
				.Where(item => item.Length > 0).ToHashSet(StringComparer.Ordinal);
		}
		catch (JsonException)
		{
			return null;
		}
	}

	// A gap page someone answered: its right page was confirmed as a start or as a continuation.
	private static bool IsClosedPageHeaderTerms(
		(BoundaryObservationRow Row, IReadOnlySet<string> PageTerms, IReadOnlySet<string> PageBeforeTerms) page) =>
		page.Row.VerifiedStart is not null;

	// The answer a closed gap page gives: whether it opens a document, with its terms and those of the page before.
	private static BoundaryGapAnswer IsOpeningPageHeaderTerms(
		(BoundaryObservationRow Row, IReadOnlySet<string> PageTerms, IReadOnlySet<string> PageBeforeTerms) page) =>
		new(page.Row.BatchId, page.Row.RightPageNumber, page.Row.VerifiedStart == true, page.PageTerms, page.PageBeforeTerms);

	/// <summary>
	/// Keeps only pages whose VerifiedStart is set; a verified false becomes a continuation answer,
	/// while pages never answered (null) are dropped.
	/// </summary>
	private static IReadOnlyList<BoundaryGapAnswer> ReadGapAnswers(IReadOnlyList<BoundaryObservationRow> rows)
	{
		List<BoundaryGapAnswer> answers = new();
		answers.AddRange(ReadGapPages(rows).Where(IsClosedPageHeaderTerms)
			.Select(IsOpeningPageHeaderTerms));
		return answers;
	}
}
